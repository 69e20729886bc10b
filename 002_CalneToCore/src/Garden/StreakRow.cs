/*
 * One past or running streak from the user's streak history (GET streaks/user), as the garden
 * keeps it: id, start, last beat and end in Unix milliseconds, and whether it is still active.
 */
namespace CalneTo.Core.Garden;

/// <summary>One streak of the user's history; times in Unix milliseconds, null when not known.</summary>
public sealed record StreakRow(string Id, long? StartMs, long? BeatMs, long? EndMs, bool Active)
{
    /// <summary>Whole days held: to the end, or to now while active, or to the last beat.</summary>
    public int Days(long nowMs) =>
        StartMs is not { } start ? 0
        : Streak.StreakMath.Days((EndMs ?? (Active ? nowMs : BeatMs ?? start)) - start);
}
