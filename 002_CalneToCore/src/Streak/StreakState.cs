/*
 * Holds the immutable streak record: whether blocking is on, the running streak's start, and the
 * list of ended spans. ResetStreak returns a new state together with a StreakReset that Undo can
 * later match to reverse it. Equality compares the spans element by element.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Linq;

namespace CalneTo.Core.Streak;

/// <summary>What a reset did: the ended streak's start and the moment of the reset, which is both
/// the ended streak's end and the new streak's start.</summary>
/// <param name="EndedStartMs">When the ended streak began.</param>
/// <param name="AtMs">The reset's time.</param>
public readonly record struct StreakReset(long EndedStartMs, long AtMs)
{
    /// <summary>The ended streak's length in whole days.</summary>
    public int EndedDays => StreakMath.Days(Math.Max(AtMs - EndedStartMs, 0));
}

/// <summary>Whether adult-content blocking is on, the running streak's start and the past spans.</summary>
public sealed record StreakState
{
    private readonly IReadOnlyList<PastStreak> _pastStreaks = Array.Empty<PastStreak>();

    public bool AdultBlockerOn { get; init; }

    /// <summary>The running streak's start in Unix milliseconds; <c>null</c> with no streak running.</summary>
    public long? StreakStartMs { get; init; }

    /// <summary>The ended spans, earliest first.</summary>
    public IReadOnlyList<PastStreak> PastStreaks
    {
        get => _pastStreaks;
        // A null assignment becomes an empty list, so PastStreaks is never null.
        init => _pastStreaks = value ?? Array.Empty<PastStreak>();
    }

    /// <summary>Ends the running streak at <paramref name="atMs"/> (never before its start) and starts
    /// the next one there; <c>null</c> with no streak running.</summary>
    public (StreakState Next, StreakReset Reset)? ResetStreak(long atMs)
    {
        if (StreakStartMs is not { } start)
            return null;
        // For example, start 5000 with atMs 3000 gives an end of 5000, a zero-length span.
        var end = Math.Max(atMs, start);
        // With start 1000 and atMs 5000, the span (1000, 5000) is appended and the new streak
        // starts at 5000.
        var past = PastStreaks.Concat(new[] { new PastStreak(start, end) }).ToArray();
        var next = this with { PastStreaks = past, StreakStartMs = end };
        return (next, new StreakReset(start, end));
    }

    /// <summary>Takes a reset back; <c>null</c> when the reset isn't the last thing the record did.</summary>
    public StreakState? Undo(StreakReset reset)
    {
        // Undo applies only when the current start equals the reset time and the last span is
        // exactly the ended one, so any later reset or turn-off blocks it.
        if (StreakStartMs != reset.AtMs || PastStreaks.Count == 0 ||
            PastStreaks[^1] != new PastStreak(reset.EndedStartMs, reset.AtMs))
            return null;
        // AdultBlockerOn is left as it is; only the span and the start are restored.
        return this with { PastStreaks = PastStreaks.Take(PastStreaks.Count - 1).ToList(),
                           StreakStartMs = reset.EndedStartMs };
    }

    // Two states are equal when their flag, start and spans match, span by span.
    public bool Equals(StreakState? other) =>
        other is not null && AdultBlockerOn == other.AdultBlockerOn &&
        StreakStartMs == other.StreakStartMs && PastStreaks.SequenceEqual(other.PastStreaks);

    /// <summary>
    /// Only the span count is hashed, which is enough to keep the hash consistent with the
    /// element-wise Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(AdultBlockerOn, StreakStartMs, PastStreaks.Count);
}
