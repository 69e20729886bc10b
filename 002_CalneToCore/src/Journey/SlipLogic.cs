/*
 * Pure helpers for a slip that each read one SlipFacts snapshot (Day, Best, Kept) and return new
 * values without changing it. They map a trigger to a Fix, decide whether a day count is kept, and
 * work out the total, the best, the shelf list and how often Glow was reached. Kept being null
 * means there is no history to count, which is not the same as an empty list. For that reason
 * TotalDays and TimesReached return null rather than zero.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// The Slip. What it resets and what it keeps, which "Fix" a trigger points
/// at, and the numbers the honest screen is allowed to show.
///
/// A wall of pure functions. The one rule every method here holds: a slip
/// resets the running count and nothing else. Your best and every streak on
/// the shelf come out of this exactly as they went in.
/// </summary>
public static class SlipLogic
{
    /// <summary>The flow has five screens. Used for "Step 2 of 5".</summary>
    public const int Steps = 5;

    /// <summary>
    /// The next goal after a slip. Fixed, and honest: it is the goal anyone
    /// reaches.
    /// </summary>
    public const EmberStage NextGoal = EmberStage.Glow;

    /// <summary>
    /// Which Fix a trigger points at, or none. "I slipped late at night"
    /// should end with sleep mode on, not an encouragement and a button back
    /// to the start. Only some triggers point somewhere useful; the rest
    /// get no Fix rather than a wrong one.
    /// </summary>
    public static SlipFix? Fix(SlipTrigger trigger) => trigger switch
    {
        SlipTrigger.LateNight or SlipTrigger.NoSleep => SlipFix.Sleep,
        SlipTrigger.Bored or SlipTrigger.Scrolling => SlipFix.ShortVideos,
        SlipTrigger.Stressed or SlipTrigger.Lonely => SlipFix.AutoSos,
        _ => null
    };

    /// <summary>
    /// The Fix to offer after a slip: the first trigger, in the order given, that points at a Fix
    /// not already on. Null when none does, and the flow then skips the offer step.
    /// </summary>
    public static SlipSuggestion? Suggestion(IReadOnlyList<SlipTrigger> triggers, SlipFacts f)
    {
        foreach (SlipTrigger t in triggers)
            if (Fix(t) is { } fix && f.Fixes.GetValueOrDefault(fix) != true)
                return new SlipSuggestion(fix, t);
        return null;
    }

    /// <summary>
    /// Every trigger, in the order the list shows them, plus "Other": a
    /// person who lost a day to work stress is not lied to by a list that
    /// has no word for it.
    /// </summary>
    public static readonly IReadOnlyList<SlipTrigger> Order =
    [
        SlipTrigger.LateNight, SlipTrigger.NoSleep, SlipTrigger.Scrolling,
        SlipTrigger.Bored, SlipTrigger.Alcohol, SlipTrigger.Stressed,
        SlipTrigger.Lonely, SlipTrigger.Other
    ];

    /// <summary>
    /// Whether a spark is still alive, shown or kept. Day 0 is a fresh
    /// start, not a streak, so it keeps nothing: a slip on Day 0 says
    /// "starts again today", not "keeps 0 days".
    /// </summary>
    public static bool Keeps(int? day) => day is >= 1;

    /// <summary>
    /// Every clean day in the member's whole history: the kept streaks plus
    /// the one on screen. Null when there is no kept history to add up.
    /// </summary>
    public static int? TotalDays(SlipFacts f) =>
        f.Kept is { } kept ? kept.Sum() + (f.Day ?? 0) : null;

    /// <summary>
    /// The best streak, which only goes up: never below today's spark, and
    /// never below any kept streak.
    /// </summary>
    public static int Best(SlipFacts f)
    {
        // A null Day counts as 0, so the stored best wins. For example, Best 10 and Day 14 gives
        // 14.
        var best = Math.Max(f.Best, f.Day ?? 0);
        // Max() throws on an empty sequence, so the Count > 0 pattern lets a null or empty Kept
        // add 0. Continuing the example, Kept [7, 12] leaves 14, because 12 is less.
        return Math.Max(best, f.Kept is { Count: > 0 } kept ? kept.Max() : 0);
    }

    /// <summary>
    /// The shelf after a slip: the spark on screen first, then everything
    /// before it. After a slip every kept day is a day someone worked for,
    /// and hiding it would be nicer and less true.
    /// </summary>
    public static IReadOnlyList<int> Shelf(SlipFacts f)
    {
        // Keeps passes only when Day has a value of at least 1, which is what makes the ! hold.
        // Day 5 gives [5], while Day 0 or null gives nothing.
        int[] on = Keeps(f.Day) ? [f.Day!.Value] : Array.Empty<int>();
        // A null Kept becomes empty here, so the shelf is then just the live spark or nothing.
        var earlier = f.Kept ?? Array.Empty<int>();
        // Nothing is sorted: the spark stays first, followed by Kept in its own order. Day 5 with
        // Kept [12, 3] gives [5, 12, 3].
        return [.. on, .. earlier];
    }

    /// <summary>
    /// How many times the member has reached the Glow stage, now or before.
    /// This is the number that makes the slip lesson land too: after one
    /// slip, they have been here before, so they can do it again.
    /// </summary>
    public static int? TimesReached(SlipFacts f)
    {
        // Without kept history the answer is null even when Day is set, so the screen can choose
        // the line that has no count.
        if (f.Kept is not { } kept) return null;
        // Today's count joins the kept ones, including Day 0, which only counts if it meets the
        // threshold below.
        var all = kept.Concat(f.Day is { } day ? [day] : []);
        // A streak counts when it is at or past the day Glow starts. If Glow starts on day g, then
        // Kept [g + 2, 1] with Day g counts 2.
        return all.Count(x => x >= EmberStages.FromDay(EmberStage.Glow));
    }
}
