/*
 * Maps the stored Sleep record to the popup's three-position switch and tells which lock a given
 * end time belongs to. Off, PlainOn and Strict rewrite On, Locked and LockedUntil in place on the
 * passed document, always all three at once. The remaining helpers turn a time into a minute of
 * the day and test it against a rest band.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.SleepMode;

/// <summary>
/// The rules behind the Sleep popup: which switch position a record puts the
/// box on, what a hold is held by, and how the record is switched.
/// </summary>
public static class SleepModeRules
{
    /// <summary>
    /// Off when there is no record or it is off; Strict when it is on and its
    /// lock holds at the trusted "now"; otherwise On, a lapsed lock included.
    /// </summary>
    public static SleepModeSwitch Mode(Sleep sleep, DateTimeOffset now)
    {
        // The null check comes first, so HeldUntil is never called on a missing record.
        if (sleep is null || !sleep.On) return SleepModeSwitch.Off;
        return sleep.HeldUntil(TrustedNow.Trusted(now)) is not null ? SleepModeSwitch.Strict : SleepModeSwitch.On;
    }

    /// <summary>
    /// Strict when Sleep's own hold ends at exactly that instant, otherwise the
    /// uninstall lock.
    /// </summary>
    public static SleepHeldBy HeldBy(DateTimeOffset until, PolicyDocument policy, DateTimeOffset now)
    {
        // DateTimeOffset equality compares instants, so an equal time in another offset still
        // matches. A null HeldUntil never matches, and that case goes to the uninstall lock.
        if (policy.Sleep.HeldUntil(TrustedNow.Trusted(now)) == until) return SleepHeldBy.Strict;
        return SleepHeldBy.UninstallLock;
    }

    /// <summary>
    /// Both flags down together, or one without the other keeps a hold with
    /// nothing left to hold it.
    /// </summary>
    public static void Off(PolicyDocument policy)
    {
        policy.Sleep.On = false;
        policy.Sleep.Locked = false;
        policy.Sleep.LockedUntil = null;
    }

    /// <summary>
    /// Back down to plain: on, nothing held.
    /// </summary>
    public static void PlainOn(PolicyDocument policy)
    {
        policy.Sleep.On = true;
        policy.Sleep.Locked = false;
        policy.Sleep.LockedUntil = null;
    }

    /// <summary>
    /// On and locked until the given instant, the flags and the date set together.
    /// </summary>
    public static void Strict(PolicyDocument policy, DateTimeOffset until)
    {
        policy.Sleep.On = true;
        policy.Sleep.Locked = true;
        policy.Sleep.LockedUntil = until;
    }

    /// <summary>
    /// Removes only the wait under that key, leaving every other countdown standing.
    /// </summary>
    public static void CancelWait(PolicyDocument policy, string key) => policy.Locks.Cooldowns.Remove(key);

    /// <summary>
    /// Minutes past midnight in the given zone, the local one by default.
    /// </summary>
    public static int MinuteOfDay(DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // ConvertTime keeps the instant and only shifts the offset. Seconds are dropped, so
        // 23:30:59 local gives 23 * 60 + 30 = 1410.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(now, zone ?? TimeZoneInfo.Local);
        return local.Hour * 60 + local.Minute;
    }

    /// <summary>
    /// Whether the minute falls inside the band that runs from
    /// <paramref name="from"/> to <paramref name="to"/>.
    /// </summary>
    public static bool Resting(int from, int to, int minute) => SleepDialGrip.Span(from, minute) < SleepDialGrip.Span(from, to);
}
