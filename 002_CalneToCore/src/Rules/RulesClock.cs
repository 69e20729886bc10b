/*
 * Gives the rules engine the local minute of day, and the wait until its next check, which is set
 * just after the next minute mark and capped at ten seconds.
 */
using CalneTo.Core.Guard;

namespace CalneTo.Core.Rules;

/// <summary>
/// Minute-of-day and check timing for the rules engine.
/// </summary>
public static class RulesClock
{
    /// <summary>Longest the engine waits before checking again.
    /// </summary>
    public static readonly TimeSpan MostBetweenTicks = TimeSpan.FromSeconds(10);

    /// <summary>Lets the OS tick over once before reading the minute.
    /// </summary>
    private static readonly TimeSpan PastTheMinute = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// Local minute of day of <paramref name="now"/> in <paramref name="zone"/>.
    /// </summary>
    public static int MinuteOfDay(DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return ZoneClock.MinuteOfDay(now, zone);
    }

    /// <summary>
    /// Time until the next check: to just past the next minute mark,
    /// never longer than <see cref="MostBetweenTicks"/>.
    /// </summary>
    /// <remarks>
    /// Derived from wall time rather than measured from the last
    /// check, so the checks stay aligned to the minute.
    /// </remarks>
    public static TimeSpan UntilNextTick(DateTimeOffset now)
    {
        // Example: at 12:00:55 UTC, 55 s are past the minute, so toNext is 5 s and the result is
        // 5.02 s. At 12:00:30, 30.02 s is capped to 10 s. Exactly on the mark, the full minute
        // left is also capped to 10 s.
        var pastTheTick = now.UtcTicks % TimeSpan.TicksPerMinute;
        var toNext = TimeSpan.FromTicks(TimeSpan.TicksPerMinute - pastTheTick);
        var toCheck = toNext + PastTheMinute;
        return toCheck < MostBetweenTicks ? toCheck : MostBetweenTicks;
    }
}
