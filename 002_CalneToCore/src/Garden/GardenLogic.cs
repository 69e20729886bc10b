/*
 * Builds a garden view from streak records, where each streak of at least one day becomes a pot.
 * The running streak comes first, then the most recently ended best streak flagged as the record,
 * then the other ended streaks newest first. The result also carries the summed days, the count
 * and the best length. A second method finds end times present after but not before, and a third
 * gives each pot a key that stays distinct when end times repeat.
 */
namespace CalneTo.Core.Garden;

// ── garden pots: one pot per plant ─

public sealed record GardenPots(
    int Total, int Count, int Best,
    IReadOnlyList<Pot> Pots, bool Empty);

public sealed record PotMilestone(PlantStage Stage, int Day, DateTimeOffset At);

public sealed record PotNext(PlantStage Stage, int Day, int InDays, double Along);

public sealed record PotDetail(
    int Days,
    PlantStage Stage,
    DateTimeOffset Start,
    DateTimeOffset? End,
    long Hours,
    int Rank,
    int Of,
    int Share,
    IReadOnlyList<PotMilestone> Reached,
    PotNext Next,
    PotMark? Mark);

public static class GardenLogic
{
    public static readonly TimeSpan Day = TimeSpan.FromDays(1);

    public static GardenPots Garden(GardenFacts f)
    {
        var all = f.Plants.Where(p => p.Days >= 1).ToList();
        var current = all.FirstOrDefault(p => p.EndedAt == null);
        var done = all.Where(p => p.EndedAt != null)
            .OrderByDescending(p => p.EndedAt!.Value).ToList();
        var best = all.Count == 0 ? 0 : all.Max(p => p.Days);

        int? fresh = null;
        for (int i = 0; i < done.Count; i++)
        {
            if (done[i].Days != best) continue;
            // Among ended streaks tied at the best length, the latest end wins; equal end times
            // keep the one found first.
            if (fresh is { } k && !(done[i].EndedAt > done[k].EndedAt)) continue;
            fresh = i;
        }
        // The record flag is dropped when the running streak has reached the same length, e.g. an
        // ended 10 and a current 10.
        if (fresh is { } fi && current is not null && done[fi].Days <= current.Days)
            fresh = null;

        var rows = new List<(GardenPlant P, bool Record)>();
        if (current is not null) rows.Add((current, false));
        if (fresh is { } f2) rows.Add((done[f2], true));
        // Skipping the record's index keeps it from being listed twice.
        for (int i = 0; i < done.Count; i++)
            if (i != fresh) rows.Add((done[i], false));

        var pots = rows.Select(o => new Pot(
            o.P.Days, PlantStages.ForDay(o.P.Days),
            o.P.EndedAt, o.P.EndedAt == null, o.Record, o.P.StartedAt)).ToList();

        // Empty is true when no streak of one day or more has ended, even if one is running.
        return new GardenPots(all.Sum(p => p.Days), all.Count, best, pots,
            done.Count == 0);
    }

    // Plants ended in after but not in before: freshly planted.
    public static IReadOnlySet<DateTimeOffset> Planted(GardenFacts before, GardenFacts after)
    {
        var had = before.Plants.Where(p => p.EndedAt != null)
            .Select(p => p.EndedAt!.Value).ToHashSet();
        // Plants are matched by end time alone, so two plants ending at the same instant count as
        // one.
        return after.Plants.Where(p => p.EndedAt != null && !had.Contains(p.EndedAt.Value))
            .Select(p => p.EndedAt!.Value).ToHashSet();
    }

    public static IReadOnlyList<string> Keys(IReadOnlyList<Pot> pots)
    {
        var seen = new Dictionary<string, int>();
        var keys = new List<string>(pots.Count);
        foreach (var p in pots)
        {
            var stamp = p.EndedAt?.ToUnixTimeMilliseconds().ToString(
                System.Globalization.CultureInfo.InvariantCulture) ?? "now";
            // The counter numbers repeats per stamp: two pots ending at millisecond 1700 get keys
            // 1700 and 1700#2, and a running pot gets now.
            var k = seen.GetValueOrDefault(stamp) + 1;
            seen[stamp] = k;
            keys.Add(k == 1 ? stamp : $"{stamp}#{k}");
        }
        return keys;
    }
}
