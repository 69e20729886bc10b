/*
 * Pure arithmetic over millisecond clock readings: the span of a streak on this device or another,
 * trimmed by how recent the last heartbeat is, and its count of whole days. Nothing here reads a
 * clock; callers pass now.
 */
namespace CalneTo.Core.Streak;

/// <summary>
/// The arithmetic the streak's date code is allowed to have. Pure functions of clock readings, kept
/// separate so it is something a reviewer can see.
/// </summary>
public static class StreakMath
{
    /// <summary>
    /// A gap longer than this since the last sign of life is not trusted for duration arithmetic
    /// (48 h).
    /// </summary>
    public const long TrustGapMs = 48 * HourMs;

    /// <summary>Still running by the server's reckoning while within this of the clock.</summary>
    public const long RunningWindowMs = 12 * HourMs;

    public const long HourMs = 3_600_000L;
    public const long DayMs = 86_400_000L;

    /// <summary>
    /// A running span deserves trust only if its last sign of life is recent enough.
    /// </summary>
    public static bool Alive(long? lastBeat, long now) => lastBeat is { } beat && now - beat <= TrustGapMs;

    /// <summary>
    /// This device's own span. A run still going counts to now when it is this device's own or its
    /// last sign of life is recent enough, otherwise to that last sign of life. An ended run counts
    /// to its end, cleaned against the last sign of life when there is one; anything else counts to
    /// the last sign of life. Without a start or an end to count to there is no span.
    /// </summary>
    public static Span? OwnSpan(long? start, long? lastBeat, long? end, bool active, bool mine, long now)
    {
        if (start is null)
            return null;
        // Example with the 48 h trust gap: another device's open run whose last beat is 50 h old
        // stops at that beat, while one beaten 10 h ago, or this device's own run, counts to now.
        // An ended run that claims to end 60 h after its last beat ends at the beat instead.
        long? stop =
            active && end is null
                ? (mine || Alive(lastBeat, now) ? now : lastBeat)
            : end is { } e
                ? (lastBeat is { } beat ? CleanEnd(beat, e) : e)
            : lastBeat;
        // A stop in the future is clamped to now. A stop before the start gives a negative length,
        // which Days counts as zero.
        return stop is null
            ? null
            : new Span(start.Value, Math.Min(stop.Value, now));
    }

    /// <summary>
    /// Whether another device's run is still going: the server's word when it has one, otherwise an
    /// open run whose last sign of life is within the running window.
    /// </summary>
    public static bool OthersRunning(bool active, long? end, long? lastBeat, bool? serverRunning, long now) =>
        serverRunning is { } running
            ? running
            : active && end is null && lastBeat is { } beat && now - beat <= RunningWindowMs;

    /// <summary>
    /// Same shape as OwnSpan, but another device's run counts to now only while OthersRunning says
    /// so. Otherwise it stops at the cleaned last beat, or at its own end when no beat is known.
    /// </summary>
    public static Span? OthersSpan(long? start, long? lastBeat, long? end, bool active,
        bool? serverRunning, long now)
    {
        if (start is null)
            return null;
        var stop =
            OthersRunning(active, end, lastBeat, serverRunning, now) ? now
            : lastBeat is not null ? CleanEnd(lastBeat.Value, end)
            : end is { } e ? e
            : (long?)null;
        return stop is null
            ? null
            : new Span(start.Value, Math.Min(stop.Value, now));
    }

    public readonly record struct Span(long Start, long Stop)
    {
        /// <summary>
        /// Example: 90 000 000 ms is one day and 2.5 h, so Days is 1.
        /// </summary>
        public int Days => StreakMath.Days(Stop - Start);
    }

    /// <summary>A stretch's own end is believed only while it is within the trust gap of its last
    /// sign of life; otherwise the last sign of life is its end.</summary>
    public static long CleanEnd(long lastBeat, long? end) =>
        end is { } endMs && endMs <= lastBeat + TrustGapMs ? endMs : lastBeat;

    /// <summary>Whole days making up a span, never rounded.</summary>
    public static int Days(long ms) => (int)(Math.Max(ms, 0) / DayMs);
}
