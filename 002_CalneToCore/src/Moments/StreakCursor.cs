/*
 * Merges per-streak progress cursors, keeping only those whose start lies within a second of the
 * current streak's start.
 */
namespace CalneTo.Core.Moments;

/// <summary>How far a streak's looks and stages have been shown, tied to the streak's start instant.</summary>
public sealed record StreakCursor(long StreakStart, int LookDay, int StageDay)
{
    /// <summary>Whether this cursor belongs to the streak that started at <paramref name="start"/> (within a second).</summary>
    public bool IsFor(long? start) => start is long s && Math.Abs(StreakStart - s) < 1000L;

    /// <summary>
    /// Combines two cursors for the streak at <paramref name="start"/>: cursors of another streak are ignored,
    /// and where both apply the furthest day of each wins.
    /// </summary>
    public static StreakCursor? Merge(StreakCursor? a, StreakCursor? b, long? start)
    {
        // A null start matches no cursor, so the merge then returns null; a cursor at 10000 fits
        // start 10999 but not 11000.
        var first = a is not null && a.IsFor(start) ? a : null;
        var second = b is not null && b.IsFor(start) ? b : null;

        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        // E.g. days (3, 5) and (4, 2) merge to (4, 5), keeping the first cursor's start.
        return new StreakCursor(first.StreakStart, Math.Max(first.LookDay, second.LookDay), Math.Max(first.StageDay, second.StageDay));
    }
}
