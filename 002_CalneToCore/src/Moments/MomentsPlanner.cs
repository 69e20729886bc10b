/*
 * Decides, from one snapshot of streak, visibility, challenge and badge state, which celebration
 * scenes a single beat plays and which streak cursors it leaves behind. MomentsInput carries
 * everything read, and MomentsPlanner.Plan derives the streak day and builds each candidate scene
 * independently. It then orders the scenes as lead (rekindle or return), main (stage-up or day),
 * the latest finished challenge and the leftover badges, and caps them at MaxScenes. A badge can
 * ride a scene instead of playing alone, and each badge is claimed at most once.
 */
namespace CalneTo.Core.Moments;

/// <summary>Everything the planner reads for one beat.</summary>
public sealed record MomentsInput
{
    /// <summary>The current time.</summary>
    public long Now { get; init; }

    /// <summary>Set only when the run just grew the streak.</summary>
    public MomentEntry Entry { get; init; }

    /// <summary>
    /// Plan reads Open to decide whether anything plays and Kinds to allow each scene type. Holdout
    /// is passed on to the show and also keeps the stage cursor from advancing.
    /// </summary>
    public required MomentGates Gates { get; init; }

    /// <summary>When the streak began. The cursor floor.</summary>
    public long? StreakStart { get; init; }

    /// <summary>
    /// Both cursors are merged with StreakStart in Plan, and the merged LookDay and StageDay are
    /// the floors that a new day or a new stage must exceed.
    /// </summary>
    public StreakCursor? LocalCursor { get; init; }
    public StreakCursor? ServerCursor { get; init; }

    /// <summary>When the player was last seen on this side.</summary>
    public long? LocalVisible { get; init; }

    /// <summary>When the player was last seen by the server.</summary>
    public long? ServerVisible { get; init; }

    /// <summary>
    /// Rekindle, challenge and badge candidates whose key is already in this set are dropped.
    /// </summary>
    public IReadOnlySet<string> SeenKeys { get; init; } = new HashSet<string>();
    public IReadOnlyList<ChallengeFinish> Challenges { get; init; } = [];
    public IReadOnlyList<BadgeMoment> Badges { get; init; } = [];

    /// <summary>The exchange reported a slip restart.</summary>
    public bool SlipRestarted { get; init; }
}

/// <summary>Picks the scenes one beat plays and the cursors it spends.</summary>
public static class MomentsPlanner
{
    /// <summary>A show plays at most three scenes.</summary>
    public const int MaxScenes = 3;

    /// <summary>One local calendar day.</summary>
    public const long DayMs = 24L * 60 * 60 * 1000;

    /// <summary>Two missed nights reads as a comeback, one as overnight.</summary>
    public const long ReturnAfterMs = 2 * DayMs;

    /// <summary>Day one and day two welcome the player back, never a
    /// stage-up or a count.</summary>
    public const int RekindleUntilDay = 1;

    /// <summary>A week, the challenge snapshot's lifetime.</summary>
    public const long ChallengeDays = 7;

    /// <summary><c>rekindledKey</c>: the streak's id.</summary>
    public static string RekindleKey(long streakStart) => $"rekindled:{streakStart}";

    /// <summary>The stage gates: the first day of each ember stage,
    /// ascending.</summary>
    public static readonly int[] Gates = [.. Enum.GetValues<Journey.EmberStage>()
        .Select(Journey.EmberStages.FromDay)
        .Where(d => d > 0)
        .Order()];

    /// <summary>The fixed set of big days.</summary>
    private static readonly HashSet<int> BigDays = [3, 5, 10, 21, 50];

    /// <summary>Big days: the fixed set and every fiftieth after.</summary>
    public static bool IsBigDay(int day) => BigDays.Contains(day) || (day >= 100 && day % 50 == 0);

    /// <summary>Whole days from <paramref name="start"/> to
    /// <paramref name="now"/>, the calendar-day floor.</summary>
    public static int DayOf(long start, long now) => (int)(Math.Max(now - start, 0) / DayMs);

    /// <summary>The highest gate at or below <paramref name="day"/>.</summary>
    public static int GateAtMost(int day) => Gates.LastOrDefault(g => g <= day);

    /// <summary>
    /// Each candidate scene is built from the input alone, and the list is assembled and trimmed
    /// afterwards, so the order of the candidates in the code does not set the order of play.
    /// </summary>
    public static MomentPlan Plan(MomentsInput input)
    {
        if (!input.Gates.Open)
        {
            // Nothing plays, and nothing is spent.
            return new MomentPlan(null, null, null);
        }

        var now = input.Now;
        var start = input.StreakStart;
        var day = start is long s ? (int?)DayOf(s, now) : null;
        var cursor = StreakCursor.Merge(input.LocalCursor, input.ServerCursor, start);
        var lookFloor = cursor?.LookDay;
        // Without any cursor, the stage floor is the gate reached by yesterday, so only a gate
        // crossed today counts as a stage-up. With no streak it is GateAtMost(-1), which is 0
        // because every gate is positive.
        var stageFloor = cursor?.StageDay ?? GateAtMost((day ?? 0) - 1);

        var stageUp = day is int d
            && GateAtMost(d) > stageFloor
            && input.Gates.Kinds.Contains(MomentKind.Stage)
            ? new MomentScene.Stage(stageFloor, d, null)
            : null;

        // With no look cursor, landed is false and no day scene can play.
        var landed = day is int d2 && lookFloor is int f && d2 > f;
        // This is the time since the most recent sighting on either side, or null when neither
        // side has one, which makes away false. For example, seen locally 3 days ago and by the
        // server 1 day ago gives 1 day, which is not a return.
        var head = new[] { input.LocalVisible, input.ServerVisible }.Where(x => x.HasValue).Max() is long v
            ? now - v
            : (long?)null;
        var away = head >= ReturnAfterMs && input.Gates.Kinds.Contains(MomentKind.Return);

        // A return reports growth from the look floor to today, or only up to the new gate when a
        // stage-up also plays. When the day is not past the floor, it reports the day as fresh.
        // StageDay is today when there is no stage-up, otherwise the old floor, which leaves the
        // climb to the stage scene.
        var backScene = away && head is long aw
            ? new MomentScene.Back(
                AwayDays: Math.Max((int)(aw / DayMs), 1),
                Streak: day is not int td ? new ReturnStreak.None()
                    : lookFloor is int kv && td > kv
                        ? new ReturnStreak.Grew(kv, stageUp is not null && GateAtMost(td) > kv ? GateAtMost(td) : td)
                        : new ReturnStreak.Fresh(td),
                StageDay: day is int sd ? (stageUp is null ? sd : stageFloor) : null,
                Rider: null)
            : null;

        // A stage-up replaces the day scene for the same beat. For example, day 150 past floor 149
        // is a big day, while day 120 is not.
        var dayScene = stageUp is null && landed && input.Gates.Kinds.Contains(MomentKind.Day)
            ? new MomentScene.Day(day!.Value, IsBigDay(day!.Value), null, lookFloor)
            : null;

        // A calm rekindle welcomes the player back after a slip restart:
        // there is no stage-up or count to celebrate.
        var rekindle = start is long rs && day is int sn
            && input.SlipRestarted && sn <= RekindleUntilDay
            && input.Gates.Kinds.Contains(MomentKind.Day)
            && !input.SeenKeys.Contains(RekindleKey(rs))
                ? new MomentScene.Rekindled(rs)
                : null;

        // Only the most recently ended eligible challenge plays, and one that ended exactly seven
        // days ago is already out.
        var finish = input.Gates.Kinds.Contains(MomentKind.Challenge)
            ? input.Challenges
                .Where(c => (c.Held || c.Best > 0) && c.EndMs <= now
                    && now - c.EndMs < ChallengeDays * DayMs
                    && !input.SeenKeys.Contains(c.Key))
                .MaxBy(c => c.EndMs)
            : null;

        // Badges are ordered oldest-earned first, which sets the order of the badge scenes
        // appended at the end.
        var badges = input.Gates.Kinds.Contains(MomentKind.Badge)
            ? input.Badges
                .Where(b => b.ExpiresAt > now && !input.SeenKeys.Contains(b.Key))
                .OrderBy(b => b.EarnedAt)
                .ToList()
            : [];

        var used = new HashSet<string>();
        // Searching from the end of the oldest-first list, this claims the latest-earned unclaimed
        // badge that matches the filter. It marks the badge used so that neither a later claim nor
        // the trailing badge scenes repeat it.
        BadgeMoment? FirstLeft(Func<BadgeMoment, bool> match)
        {
            var b = badges.LastOrDefault(x => !used.Contains(x.Key) && match(x));
            if (b is not null)
            {
                used.Add(b.Key);
            }
            return b;
        }

        var lead = rekindle as MomentScene ?? backScene;
        var main = stageUp as MomentScene ?? dayScene;
        // The challenge claims its own badge before the streak rider does, and the rider's filter
        // excludes challenge badges in any case.
        var challenge = finish is null
            ? null
            : new MomentScene.Challenge(finish, FirstLeft(b => b.ChallengeId == finish.Id));

        // The streak badge rides the stage or day scene, or a return that
        // speaks about the streak.
        var host = main;
        // A rekindle, or a return that has no streak, cannot host a badge.
        if (host is null && lead is MomentScene.Back { Streak: not ReturnStreak.None })
        {
            host = lead;
        }
        var streakRider = host is not null
            ? FirstLeft(b => b.ChallengeId is null)
            : null;

        // Attaches the streak rider to the host only and leaves every other scene as it is.
        MomentScene Rider(MomentScene scene)
        {
            return scene != host || streakRider is null
                ? scene
                : scene switch
                {
                    MomentScene.Back b => b with { Rider = streakRider },
                    MomentScene.Day d3 => d3 with { Rider = streakRider },
                    MomentScene.Stage s2 => s2 with { Rider = streakRider },
                    _ => scene,
                };
        }

        var scenes = new List<MomentScene>();
        if (lead is not null)
        {
            scenes.Add(Rider(lead));
        }
        if (main is not null)
        {
            scenes.Add(Rider(main));
        }
        if (challenge is not null)
        {
            scenes.Add(challenge);
        }
        // Unclaimed badges come last, so they are the first to be cut by the cap.
        scenes.AddRange(badges.Where(b => !used.Contains(b.Key)).Select(b => new MomentScene.Badge(b)));

        var spoken = scenes.Take(MaxScenes).ToList();
        // The show records how many built scenes were cut, and there is no show at all when
        // nothing qualified.
        var show = spoken.Count == 0
            ? null
            : new MomentShow(spoken, input.Gates.Holdout, scenes.Count - spoken.Count);

        // The look cursor never moves backward and ignores the cap. The stage cursor advances only
        // when a stage scene actually played in a show that is not a holdout.
        StreakCursor? next = day is int looked && start is long origin
            ? new StreakCursor(origin, Math.Max(looked, lookFloor ?? 0),
                show is not null && !input.Gates.Holdout && spoken.Any(x => x is MomentScene.Stage)
                    ? Math.Max(stageFloor, GateAtMost(looked))
                    : stageFloor)
            : null;

        // Quiet is the same cursor with the stage floor left unchanged.
        return new MomentPlan(
            show,
            next,
            next is null ? null : next with { StageDay = stageFloor });
    }
}

/// <summary>What one beat chose to show, and the cursors it leaves.</summary>
public sealed record MomentPlan(MomentShow? Show, StreakCursor? Cursor, StreakCursor? Quiet);
