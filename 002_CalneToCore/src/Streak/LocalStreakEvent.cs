/*
 * Pairs an event kind with its millisecond time, and each static helper fixes one kind so callers
 * need not name the enum.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Streak;

/// <summary>
/// One streak change as the device keeps it: what happened and when.
/// </summary>
public readonly record struct LocalStreakEvent(LocalStreakEventKind Kind, long At)
{
    /// <summary>
    /// The time is stored exactly as passed in; no helper checks it or compares it with other
    /// events.
    /// </summary>
    public static LocalStreakEvent Started(long at) =>
        new(LocalStreakEventKind.Started, at);

    public static LocalStreakEvent Reset(long at) =>
        new(LocalStreakEventKind.Reset, at);

    public static LocalStreakEvent Ended(long at) =>
        new(LocalStreakEventKind.Ended, at);

    /// <summary>A streak change taken back.</summary>
    public static LocalStreakEvent Undone(long at) =>
        new(LocalStreakEventKind.Undone, at);
}
