/*
 * Turns a community snapshot into the Everyone page model, or into nothing once the snapshot is
 * more than a day old. Of keeps only the stages this client recognises, sorts them by start day,
 * and makes them into beds with ranges and shares of the largest bed. It then picks the user's bed
 * from their day. The beds feed three things: the meadow strip, the user's tree in that strip, and
 * the headline card with its odds. Goal progress is computed from the snapshot alone, separately
 * from the beds.
 */
namespace CalneTo.Core.Garden;

/// <summary>The pure decisions behind the Everyone view: a snapshot, the clock and your day in, a render model out.</summary>
/// <remarks>
/// Everything here is plain numbers and <see cref="PlantStage"/> in, a model out. The meadow strip rounds
/// its row sizes with Java's <c>round(float)</c> and shuffles with <see cref="JavaRandom"/>.
/// </remarks>
public static class EveryoneLogic
{
	/// <summary>How many trees the meadow strip holds by default.</summary>
	public const int MeadowPlants = 28;

	/// <summary>Past this age a snapshot is not modelled — a day.</summary>
	public const long HardMs = 86_400_000L;

	/// <summary>The first bed start day for which odds are looked up.</summary>
	public const int OddsFromDay = 7;

	/// <summary>
	/// The page's render model. <c>Beds</c> carries the known stages in order of where they start;
	/// <c>Meadow</c> is the capped strip of trees (each in its row); <c>YouAt</c> indexes <c>Meadow</c>
	/// on a tree of your stage; <c>Here</c> is your stage with its count, how many stand past it and its
	/// odds; <c>Goal</c> is the progress toward the next milestone.
	/// </summary>
	// ┬── DTO ───────────────────────────────────────────────────────────────────────────────────────┘
	public sealed record Model(long Growing, long GrownDays, IReadOnlyList<Bed> Beds,
		IReadOnlyList<MeadowPlant> Meadow, int? YouAt, Here? Here, Goal Goal, long NewSeeds,
		long AgeMinutes);

	/// <summary>One known stage: where it starts and ends, how many are in it, its share of the biggest bed, and whether it is yours.</summary>
	// ┬── DTO ───────────────────────────────────────────────────────────────────────────────────────┘
	public sealed record Bed(PlantStage Stage, int From, int? To, long N, double Share, bool Mine);

	/// <summary>Where you-day is, for the page's headline card. <c>Ahead</c> is how many more trees stand past <c>Stage</c>.</summary>
	// ┬── DTO ───────────────────────────────────────────────────────────────────────────────────────┘
	public sealed record Here(PlantStage Stage, long N, long Ahead, GardenSnapshot.Odds? Odds);

	/// <summary>The progress toward the next milestone and, while anything grows, the days left to it.</summary>
	// ┬── DTO ───────────────────────────────────────────────────────────────────────────────────────┘
	public sealed record Goal(long At, double Progress, long ToGo, long? Days);

	/// <summary>
	/// The model for one snapshot.
	/// Null once the snapshot is past <see cref="HardMs"/>.
	/// </summary>
	// ┬── entry / orchestration ─────────────────────────────────────────────────────────────────────┘
	public static Model? Of(EveryoneFacts f)
	{
		GardenSnapshot s = f.Snapshot;
		// The age is floored at zero, so a snapshot stamped later than Now counts as brand new
		// rather than negative.
		long age = Math.Max(f.Now.ToUnixTimeMilliseconds() - s.BuiltAtMs, 0L);
		if (age > HardMs)
			return null;

		// Stages this client knows, ordered by where they start.
		List<(PlantStage Key, GardenSnapshot.Stage S, int I)> known = s.Stages
			.Select((st, i) => (Key: StageOf(st.Key), S: st, I: i))
			.Where(k => k.Key is not null)
			.Select(k => (Key: k.Key!.Value, k.S, k.I))
			.OrderBy(k => k.S.From).ThenBy(k => k.I)
			.ToList();

		// Because known is sorted by From, this keeps the last stage starting on or before the
		// day. For beds starting at 0, 7 and 30, day 12 gives the 7-day stage. Mine stays null
		// when there is no day or the day comes before every bed.
		PlantStage? mine = null;
		if (f.YourDay is { } d)
			foreach (var k in known)
				if (k.S.From <= d)
					mine = k.Key;

		// Shares scale to the biggest bed (at least 1 so an empty garden does not divide by zero).
		long biggest = Math.Max(known.Count == 0 ? 1 : known.Max(k => k.S.N), 1L);
		// Each To is one less than the next bed's From, and the last bed's To is null
		// (open-ended). With a biggest bed of 200, a bed of 50 gets Share 0.25.
		List<Bed> beds = known
			.Select((k, i) => new Bed(
				Stage: k.Key,
				From: k.S.From,
				To: i + 1 < known.Count ? known[i + 1].S.From - 1 : null,
				N: k.S.N,
				Share: (double)k.S.N / biggest,
				Mine: mine == k.Key))
			.ToList();

		// Only recognised beds reach the strip, so unknown wire keys never produce trees.
		IReadOnlyList<MeadowPlant> meadow = Meadow(beds);

		Here? here = null;
		if (mine is { } m)
		{
			// Ahead counts every tree in beds that start strictly later than the user's bed.
			Bed? bed = beds.FirstOrDefault(b => b.Stage == m);
			if (bed is not null)
				here = new Here(m, bed.N, beds.Where(b => b.From > bed.From).Sum(b => b.N), OddsFor(bed, s));
		}

		// YouAt is looked up only when a stage was found. AgeMinutes truncates, so 119 seconds
		// reads as 1.
		return new Model(s.Growing, s.GrownDays, beds, meadow, mine is { } ms ? YouAt(meadow, ms) : null, here, GoalOf(s),
			s.NewSeeds, AgeMinutes: age / 60_000L);
	}

	/// <summary>The odds for a bed — only for beds starting at <see cref="OddsFromDay"/> or later.</summary>
	// ┬── helpers ───────────────────────────────────────────────────────────────────────────────────┘
	public static GardenSnapshot.Odds? OddsFor(Bed bed, GardenSnapshot s) =>
		bed.From >= OddsFromDay
			? s.OddsList.FirstOrDefault(o => o.From == bed.From)
			: null;

	/// <summary>The stage a wire key names, or null for a key this client predates.</summary>
	// ┬── helpers ───────────────────────────────────────────────────────────────────────────────────┘
	public static PlantStage? StageOf(string key)
	{
		// Lowercasing first lets the key match regardless of its case. The first stage in
		// PlantStages.All whose key matches wins.
		string k = key.ToLowerInvariant();
		foreach (PlantStage s in PlantStages.All)
			if (PlantStages.Key(s) == k)
				return s;
		return null;
	}

	/// <summary>
	/// The meadow strip: about <paramref name="budget"/> trees, each allocated to a stage by share (at least
	/// one for every bed with trees, the spare going to the largest remainders), ordered from the highest
	/// stage down, split into three rows, shuffled within each row and placed with a little jitter.
	/// </summary>
	// ┬── helpers ───────────────────────────────────────────────────────────────────────────────────┘
	public static IReadOnlyList<MeadowPlant> Meadow(IReadOnlyList<Bed> beds, int budget = MeadowPlants)
	{
		long total = beds.Sum(b => b.N);
		if (total <= 0)
			return [];

		// Each bed's exact share of the budget is floored, but a nonempty bed always gets at least
		// one tree. For three beds of 10 with a budget of 28, raw is 9.33 each and alloc is 9, 9,
		// 9.
		double[] raw = beds.Select(b => (double)b.N / total * budget).ToArray();
		int[] alloc = beds.Select((b, i) => b.N > 0 ? Math.Max(1, (int)raw[i]) : 0).ToArray();

		// Spare can go negative when many tiny beds are raised to one tree. The loop then stops at
		// once and the strip exceeds the budget. Each bed gets at most one extra tree, handed out
		// by largest fraction and then by index, so in the example above bed 0 gets the 28th tree.
		int spare = budget - alloc.Sum();
		foreach (int i in Enumerable.Range(0, beds.Count)
			.Where(i => beds[i].N > 0)
			.Select(i => (i, frac: raw[i] - (int)raw[i]))
			.OrderByDescending(a => a.frac).ThenBy(a => a.i)
			.Select(a => a.i))
		{
			if (spare <= 0)
				break;
			alloc[i]++;
			spare--;
		}

		// Trees are sorted by the stage's numeric value, highest first. The offset tie-break keeps
		// bed order within equal stages, so the first row holds the most advanced trees.
		List<PlantStage> plants = Enumerable.Range(0, beds.Count)
			.SelectMany(i => Enumerable.Repeat(beds[i].Stage, Math.Max(alloc[i], 0)))
			.Select((stage, offset) => (stage, offset))
			.OrderByDescending(a => (int)a.stage).ThenBy(a => a.offset)
			.Select(a => a.stage)
			.ToList();

		// The generator starts from a fixed seed, and its draws run in a fixed order: each row's
		// shuffle, then two draws per tree.
		JavaRandom rng = new(11L);
		// For 28 trees, 8.4 rounds to 8 and 9.8 rounds to 10, giving rows of 8, 10 and 10. The
		// last row takes whatever remains.
		int edge = JavaRound(plants.Count * 0.3f), over = JavaRound(plants.Count * 0.35f);
		List<PlantStage>[] inRow =
		[
			plants.Take(edge).ToList(),
			plants.Skip(edge).Take(over).ToList(),
			plants.Skip(edge + over).ToList(),
		];

		var outsGap = new List<MeadowPlant>();
		for (int r = 0; r < inRow.Length; r++)
		{
			List<PlantStage> row = inRow[r];
			// The shuffle reorders the row list in place before positions are assigned.
			rng.Shuffle(row);
			for (int i = 0; i < row.Count; i++)
			{
				// Row position: evenly spaced then jittered (|jitter| <= 0.25 of a gap).
				float x = (i + 0.5f + (rng.NextFloat() - 0.5f) * 0.5f) / row.Count;
				// Clamping keeps x inside the strip. The last argument is a second draw shifted by
				// a half.
				outsGap.Add(new MeadowPlant(row[i], Math.Clamp(x, 0f, 1f), r, rng.NextFloat() - 0.5f));
			}
		}
		return outsGap;
	}

	/// <summary>
	/// Which meadow tree is you-day's: the first tree of your stage in the middle row, else the first
	/// tree of that stage anywhere in the strip.
	/// </summary>
	// ┬── helpers ───────────────────────────────────────────────────────────────────────────────────┘
	private static int? YouAt(IReadOnlyList<MeadowPlant> meadow, PlantStage stage)
	{
		// The middle row (Row 1) is preferred. Any other row is used only when the stage has no
		// tree there, and the result is null when the stage has no tree in the strip.
		for (int i = 0; i < meadow.Count; i++)
			if (meadow[i].Stage == stage && meadow[i].Row == 1)
				return i;
		for (int i = 0; i < meadow.Count; i++)
			if (meadow[i].Stage == stage)
				return i;
		return null;
	}

	/// <summary>The progress toward the next milestone — no day count while nothing is growing.</summary>
	// ┬── helpers ───────────────────────────────────────────────────────────────────────────────────┘
	public static Goal GoalOf(GardenSnapshot s)
	{
		// A milestone of zero or less is treated as 1, so the division below never divides by
		// zero.
		long at = Math.Max(s.MilestoneAt, 1L);
		long toGo = Math.Max(at - s.GrownDays, 0L);
		// Days is a ceiling division: 10 days to go with 3 growing gives (10 + 2) / 3 = 4.
		return new Goal(at, Progress: Math.Clamp((double)s.GrownDays / at, 0.0, 1.0), ToGo: toGo,
			Days: s.Growing <= 0 ? null : (toGo + s.Growing - 1) / s.Growing);
	}

	/// <summary>Java <c>Math.round(float)</c>: floor(x + 0.5), done in float the way Java does.</summary>
	// ┬── helpers ───────────────────────────────────────────────────────────────────────────────────┘
	private static int JavaRound(float x) => (int)MathF.Floor(x + 0.5f);
}
