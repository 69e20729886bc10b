/*
 * Limits the held call to one per fifteen minutes. Due is a pure test on a given last time; Take
 * applies it to a process-wide last time and records the new call only when it passes.
 */
namespace CalneTo.Core.Today;

/// <summary>
/// Throttle for the held call: at most one every <see cref="Every"/>.
/// </summary>
public static class TodayCall
{
    /// <summary>
    /// Shared by every caller in the process and set only by Take; null until the first call is
    /// taken.
    /// </summary>
    private static DateTimeOffset? s_last;

    /// <summary>The shortest time between two calls.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Whether a call may be made: none made yet, the clock went backwards, or <see cref="Every"/> has passed.
    /// </summary>
    public static bool Due(DateTimeOffset? last, DateTimeOffset now)
    {
        // With no call taken yet, a call is always due.
        if (last is not { } at) return true;

        TimeSpan since = now - at;
        // A clock that went backwards lets the call through instead of blocking it. Example: last
        // at 10:00, now 10:14 is refused, and 10:15 is allowed.
        return since < TimeSpan.Zero || since >= Every;
    }

    /// <summary>Takes the call if it is due, remembering <paramref name="now"/> as the last one.</summary>
    public static bool Take(DateTimeOffset now)
    {
        if (!Due(s_last, now)) return false;

        // Recorded only on success, so refused attempts never push the next allowed time later.
        s_last = now;
        return true;
    }
}
