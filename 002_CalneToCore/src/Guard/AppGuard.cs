/*
 * Decides, from a policy document, a usage ledger and a clock in a given time zone, whether one
 * app is blocked now and until when. Rest runs its checks in a fixed order, and the first match
 * wins: never-rested apps, an SOS period, the sleep window, unknown new apps, then the app's own
 * rule. Windows are minute-of-day pairs tested by Covers, and their boundaries are turned into
 * moments through Next and ZoneClock. NextChange gathers those same boundaries so a caller knows
 * when the answer may change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Guard;

/// <summary>
/// The parent's choice about rest, applied to one app at a time.
/// </summary>
/// <remarks>
/// Pure. You give it the policy, the usage, the clock and the install folder;
/// it gives you back a reason or nothing.
/// </remarks>
public static class AppGuard
{
    /// <summary>
    /// Asks whether the app is let through at that moment, by the policy alone.
    /// </summary>
    /// <remarks>
    /// During an SOS period only the apps that <see cref="WindowsApps.IsSosReach"/>
    /// accepts are let through. Otherwise an app is let through only while the
    /// sleep window is on and covers the moment, and the sleep policy lists it.
    /// </remarks>
    public static bool IsLetThrough(
        WindowsApp app, PolicyDocument policy,
        DateTimeOffset now, TimeZoneInfo zone, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(policy);

        // Only an SOS end strictly after now counts. During SOS the sleep allow list plays no
        // part.
        if (policy.SosUntil is DateTimeOffset until && until > now)
            return WindowsApps.IsSosReach(app, windowsFolder);

        return policy.Sleep.On
            && Covers(policy.Sleep.Window, MinuteOfDay(now, zone))
            && policy.Sleep.AllowApps.Contains(app.Id);
    }

    /// <summary>
    /// Why this app is blocked right now: the policy and the usage, read together.
    /// </summary>
    /// <returns>
    /// <see langword="null"/> when the app is allowed.
    /// </returns>
    /// <remarks>
    /// An app that <see cref="WindowsApps.IsNeverRested"/> accepts is never blocked.
    /// </remarks>
    public static RestReason? Rest(
        WindowsApp app, PolicyDocument policy, UsageLedger usage,
        DateTimeOffset now, TimeZoneInfo zone, string installFolder, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(usage);

        // This check runs before all others, so these apps stay open even during SOS or bedtime.
        if (WindowsApps.IsNeverRested(app, installFolder, windowsFolder)) return null;

        var minute = MinuteOfDay(now, zone);

        // Apps that IsSosReach accepts are not let through here. As in IsLetThrough, the sleep
        // window plays no part during SOS, so they fall through to the new-app and rule checks
        // below.
        if (policy.SosUntil is DateTimeOffset until && until > now
            && !WindowsApps.IsSosReach(app, windowsFolder))
            return new(RestKind.Sos, until);

        if (policy.Sleep.On
            && !(policy.SosUntil > now)
            && Covers(policy.Sleep.Window, minute)
            && !policy.Sleep.AllowApps.Contains(app.Id))
            return new(RestKind.Sleep, NextEnd(policy.Sleep.Window, now, zone));

        // Known apps are matched by id without regard to case. This block has no end of its own,
        // so Until stays null.
        if (policy.Workarounds.NewApps
            && !WindowsApps.IsSystemApp(app, windowsFolder)
            && !policy.KnownApps.Any(known => string.Equals(known, app.Id, StringComparison.OrdinalIgnoreCase)))
            return new(RestKind.NewApp, null);

        var rule = Rule(app.Id, policy);
        if (rule is null) return null;

        switch (rule.Kind)
        {
            case RuleKind.Always:
                return new(RestKind.Always, null);

            case RuleKind.Limit:
                // A limit rule without LimitMinutes is read as zero, so usage is never below it
                // and the app is always blocked. With 60 minutes allowed and 45 used, the app is
                // allowed. At 60 used, it is blocked until the start of the next local day.
                var limit = TimeSpan.FromMinutes(rule.LimitMinutes ?? 0);
                return usage.Used(rule.BundleID, now, zone) < limit
                    ? null
                    : new(RestKind.LimitReached, ZoneClock.StartOfNextDay(now, zone));

            case RuleKind.BlockedAt:
                foreach (var window in rule.Windows)
                    if (Covers(window, minute))
                        return new(RestKind.BlockedTime, NextEnd(window, now, zone));
                return null;

            case RuleKind.AllowedAt:
                if (rule.Windows.Any(window => Covers(window, minute)))
                    return null;
                // The block ends at the earliest coming start among the allowed windows. With no
                // windows at all, the app is never inside one, so it stays blocked with no end
                // given.
                return new(
                    RestKind.OutsideAllowedTime,
                    rule.Windows.Count == 0
                        ? null
                        : rule.Windows.Min(window => NextStart(window, now, zone)));

            default:
                return null;
        }
    }

    /// <summary>
    /// Time left of the day's limit, for the balloon. <c>null</c> when the
    /// rule has none.
    /// </summary>
    public static TimeSpan? Remaining(
        string appId, PolicyDocument policy, UsageLedger usage, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(usage);

        var rule = Rule(appId, policy);
        // Only a limit rule with a set number of minutes gives a value. Unlike Rest, a missing
        // LimitMinutes gives null here rather than zero.
        if (rule is not { Kind: RuleKind.Limit, LimitMinutes: int minutes }) return null;

        var left = TimeSpan.FromMinutes(minutes) - usage.Used(rule.BundleID, now, zone);
        // Overuse is clamped: a 30-minute limit with 45 minutes used returns zero rather than
        // minus 15.
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>
    /// The rule that speaks for this app. <c>null</c> for an app the parent has
    /// never mentioned.
    /// </summary>
    public static AppRule? Rule(string appId, PolicyDocument policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // The first rule whose BundleID matches without regard to case wins, so a later duplicate
        // entry is never used.
        return policy.Apps.FirstOrDefault(rule =>
            string.Equals(rule.BundleID, appId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name the usage of an app is counted under: the key of its rule when
    /// it has one, the app's own id otherwise.
    /// </summary>
    public static string UsageKey(string appId, PolicyDocument policy) =>
        Rule(appId, policy)?.BundleID ?? appId;

    /// <summary>
    /// The next moment at which a rule or a window changes on its own.
    /// </summary>
    public static DateTimeOffset? NextChange(PolicyDocument policy, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(policy);

        var candidates = new List<DateTimeOffset>();

        if (policy.SosUntil is DateTimeOffset until && until > now) candidates.Add(until);

        // Boundary minutes go into a set, so a minute shared by several windows becomes a moment
        // only once. Windows whose From equals To cover the whole day and never change, so they
        // are skipped.
        var minutes = new HashSet<int>();
        if (policy.Sleep.On && policy.Sleep.Window.From != policy.Sleep.Window.To)
            minutes.UnionWith([policy.Sleep.Window.From, policy.Sleep.Window.To]);

        foreach (var rule in policy.Apps.Where(r => r.Kind is RuleKind.BlockedAt or RuleKind.AllowedAt))
            foreach (var window in rule.Windows.Where(w => w.From != w.To))
                minutes.UnionWith([window.From, window.To]);

        // The end of the day is a change of state too: past midnight the usage
        // starts over, and a limit that was reached is allowed again.
        if (policy.Apps.Any(r => r.Kind == RuleKind.Limit)) minutes.Add(0);

        // Each minute becomes its next occurrence as ZoneClock.Next gives it. The earliest of
        // these and the SOS end is returned, or null when nothing in the policy changes on its
        // own.
        candidates.AddRange(minutes.Select(m => Next(m, now, zone)));

        return candidates.Count == 0 ? null : candidates.Min();
    }

    internal static int MinuteOfDay(DateTimeOffset now, TimeZoneInfo zone) =>
        ZoneClock.MinuteOfDay(now, zone);

    internal static DateTimeOffset NextEnd(DailyWindow window, DateTimeOffset now, TimeZoneInfo zone) =>
        Next(window.To, now, zone);

    internal static DateTimeOffset NextStart(DailyWindow window, DateTimeOffset now, TimeZoneInfo zone) =>
        Next(window.From, now, zone);

    internal static DateTimeOffset Next(int minute, DateTimeOffset now, TimeZoneInfo zone) =>
        ZoneClock.Next(minute, now, zone);

    // From..To may wrap the midnight: a night window has From at bedtime and To
    // at waking, and the half of it before midnight has to count too.
    internal static bool Covers(DailyWindow window, int minute)
    {
        if (window.From == window.To) return true; // the whole day
        // An ordinary window includes From and excludes To. For a wrapping window from 1260 to
        // 420, minute 1380 passes the first test and 300 the second, while 600 fails both.
        return window.From < window.To
            ? minute >= window.From && minute < window.To
            : minute >= window.From || minute < window.To;
    }
}
