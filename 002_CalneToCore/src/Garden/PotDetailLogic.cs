/*
 * Computes what a pot's detail sheet shows from its card and the garden tallies: its badge, its
 * elapsed hours, the milestones it has reached with their dates, its progress to the next stage,
 * its share of the best run and its rank. Of builds each value in turn and calls Mark last, so the
 * badge follows the same precedence wherever it appears.
 */

namespace CalneTo.Core.Garden;

/// <summary>
///  The detail a pot's own sheet shows, computed from the pot card and the garden
///  tallies already held.
/// </summary>
public static class PotDetailLogic
{
    /// <summary>
    ///  The pot's single badge, highest-ranked flag first: growing outranks new, which
    ///  outranks best. A pot that is none of the three wears no badge at all.
    /// </summary>
    public static PotMark? Mark(Pot pot, bool isNew)
    {
        if (pot.Growing)
        {
            return PotMark.Now;
        }

        if (isNew)
        {
            return PotMark.New;
        }

        return pot.Best ? PotMark.Best : null;
    }

    /// <summary>
    ///  Assembles everything the detail screen reads from the pot card and the tallies
    ///  already in hand.
    /// </summary>
    public static PotDetail Of(Pot pot, GardenPots model, DateTimeOffset now, bool isNew = false)
    {
        // A growing pot's span runs to now, and an ended pot with no end date also stops at now.
        var end = pot.Growing ? now : pot.EndedAt ?? now;
        // A pot with no start date falls back on its day count.
        var start = pot.StartedAt ?? end - pot.Days * GardenLogic.Day;
        // Elapsed hours are floored, never negative and never fewer than Days * 24; for example, 3
        // days over a 50-hour span gives 72.
        var time = Math.Max(
            (long)(Math.Max((end - start).TotalSeconds, 0) / 3600),
            pot.Days * 24);
        // A milestone's date is the start plus the stage's first day, so it is derived rather than
        // recorded.
        var reached = PlantStages.All
            .Where(s => PlantStages.FromDay(s) <= pot.Days)
            .Select(s => new PotMilestone(s, PlantStages.FromDay(s), start + PlantStages.FromDay(s) * GardenLogic.Day))
            .ToList();
        PotNext? next = null;
        // Only a growing pot with a later stage gets a next step; an ended pot or the last stage
        // leaves it null.
        if (pot.Growing &&
            PlantStages.Next(pot.Days) is { } nextStage)
        {
            var fromDay = PlantStages.FromDay(pot.Stage);
            var span = PlantStages.FromDay(nextStage) - fromDay;
            // From a stage starting on day 7 to one starting on day 14, day 10 gives 3 / 7, about
            // 0.43; the Math.Max keeps a zero span from dividing by zero.
            var progress = (double)(pot.Days - fromDay) / Math.Max(span, 1);
            next = new PotNext(
                nextStage,
                PlantStages.FromDay(nextStage),
                PlantStages.FromDay(nextStage) - pot.Days,
                Math.Clamp(progress, 0d, 1d));
        }
        // Rounding away from zero, 3 of 7 days gives 42.857, shown as 43; the floor of 1 keeps any
        // pot visible, and a zero or negative Total shows 100.
        var best = model.Total <= 0
            ? 100
            : Math.Clamp(
                (int)Math.Round(pot.Days * 100.0 / model.Total, MidpointRounding.AwayFromZero),
                1,
                100);
        // Rank counts only pots with strictly more days, so tied pots share a rank.
        return new PotDetail(
            Days: pot.Days,
            Stage: pot.Stage,
            Start: start,
            End: pot.Growing ? null : pot.EndedAt,
            Hours: time,
            Rank: 1 + model.Pots.Count(p => p.Days > pot.Days),
            Of: model.Pots.Count,
            Share: best,
            Reached: reached,
            Next: next,
            Mark: Mark(pot, isNew));
    }
}
