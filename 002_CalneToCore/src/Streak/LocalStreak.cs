/*
 * Holds the streak state kept on the device: an optional current start and an ordered list of
 * closed past streaks. Each past streak gets its length from StreakMath.Days on a duration held at
 * zero or more. Equality compares the past lists entry by entry, and the hash uses only the start
 * and list count, so equal records always hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Streak;

/// <summary>
/// One closed past streak: when it started and when it was cut short.
/// </summary>
public readonly record struct PastStreak(long StartMs, long EndMs)
{
    /// <summary>
    /// The whole days the past streak lasted. Never negative: a clock that
    /// stepped backwards must not produce a streak of negative days.
    /// </summary>
    [JsonIgnore]
    public int Days => StreakMath.Days(Math.Max(EndMs - StartMs, 0));
}

/// <summary>
/// The streak kept on the device: when the current streak started, and the
/// past streaks the record holds.
/// </summary>
public sealed record LocalStreak
{
    /// <param name="startMs">The current streak's start, or null when there
    /// is none.</param>
    /// <param name="past">The past streaks; an empty list when null.</param>
    public LocalStreak(long? startMs, IReadOnlyList<PastStreak>? past = null)
    {
        // A null start means no streak is running; the start is stored as given and is not checked
        // against the past list.
        StartMs = startMs;
        // Turning null into an empty list lets Equals and GetHashCode read Past.Count and
        // SequenceEqual with no null check.
        Past = past ?? [];
    }

    /// <summary>
    /// The current streak's start, or null when there is none.
    /// </summary>
    public long? StartMs { get; init; }

    /// <summary>
    /// The past streaks. Empty until a streak is cut short.
    /// </summary>
    public IReadOnlyList<PastStreak> Past { get; init; }

    /// <summary>
    /// Equal when the starts match and the past lists hold the same entries
    /// in the same order.
    /// </summary>
    public bool Equals(LocalStreak? other) =>
        other is not null && StartMs == other.StartMs &&
        Past.SequenceEqual(other.Past);

    /// <summary>
    /// Hash on the start and the number of past streaks.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(StartMs, Past.Count);
}
