/*
 * Turns the protection reach, the current policy document, the plan and the clock into the single
 * phase the Lock screen shows, and wraps `LockPlan` for the lengths, first pick, date clamping and
 * the writes that add protection. An uninstall lock in the policy takes priority over anything the
 * plan says. Cooldown waits are filtered to live ones and sorted, countdowns and hold lines become
 * display strings, and `Opening` builds the policy that clears an uninstall lock once its date is
 * reached. `FieldNames` maps setting keys to screen titles and masks keyword text.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// The Lock screen's decisions in one place: the phase, the plan, the waits and the holds.
/// </summary>
public static class LockModel
{
    /// <summary>
    /// Which copy the Lock screen shows.
    /// </summary>
    public static LockPhase Phase(
        ProtectReach reach, PolicyDocument? policy, WarriorPlan? plan, bool signedIn, bool trustedTime,
        DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // Loading, Unreachable and CantRead end here before the policy is read; any other reach
        // falls through to the policy checks.
        switch (reach)
        {
            case ProtectReach.Loading:
                return new LockPhase(LockPhaseKind.Loading, CanLock: false, null, null, null, null);
            case ProtectReach.Unreachable:
                return new LockPhase(LockPhaseKind.NotConnected, CanLock: false, null, null, null, null);
            case ProtectReach.CantRead:
                return new LockPhase(LockPhaseKind.CantRead, CanLock: false, null, null, null, null);
        }
        // A reachable service with no policy yet still reads as Loading.
        if (policy is null)
            return new LockPhase(LockPhaseKind.Loading, CanLock: false, null, null, null, null);
        var locks = policy.Locks;

        // An uninstall lock without a date waits for its opener.
        if (locks.UninstallUntil is { } openAt && Locks.IsNoDate(openAt))
            return new LockPhase(LockPhaseKind.LockedBy, false, null,
                locks.Opener?.Form ?? OpenerForm.Key,
                locks.Opener?.Tag, locks.UninstallStartedAt);
        // The no-date case has already returned, so this is a real date. A date equal to `now`
        // counts as reached, the same rule `Opening` uses. Uninstall checks come before the plan
        // checks, so a pending lock shows even when there is no plan.
        if (locks.UninstallUntil is { } until)
        {
            if (until <= now) return new LockPhase(LockPhaseKind.Ended, false, until, null, null, null);
            return new LockPhase(LockPhaseKind.Locked, false, until, null, null, locks.UninstallStartedAt);
        }
        // Without a plan, a signed-in user is still being checked; a signed-out one needs a plan.
        if (plan is not { } p)
            return new LockPhase(signedIn ? LockPhaseKind.CheckingPlan : LockPhaseKind.Offer,
                false, null, null, null, null);
        // Only the three limit kinds below end the method here; every other kind goes on to the
        // offer check.
        var limit = LockLimit.Of(p, now);
        switch (limit.Kind)
        {
            case LockLimitKind.NeedsWarrior: return new LockPhase(LockPhaseKind.Offer, false, null, null, null, null);
            case LockLimitKind.Checking: return new LockPhase(LockPhaseKind.CheckingPlan, false, null, null, null, null);
            case LockLimitKind.PaymentProblem: return new LockPhase(LockPhaseKind.PaymentProblem, false, null, null, null, null);
        }
        // The phase is Picking only when the plan has some first choice starting from Month,
        // otherwise TooSoon. This is the only place `trustedTime` is passed through; every
        // other phase carries false.
        var offers = NewPlan(p, now, zone).FirstChoice(LockLength.Month) is not null;
        return new LockPhase(
            offers ? LockPhaseKind.Picking : LockPhaseKind.TooSoon,
            trustedTime, null, null, null, null);
    }

    /// <summary>
    /// Where the time reading came from: trusted, offline, unreachable or still checking.
    /// </summary>
    public static LockTime TimeOf(bool? trusted, string? outcome)
    {
        // A trusted reading wins whatever the outcome says. "Offline" matches anywhere in the
        // outcome, in any case. "no reading" and "refused" match only as case-sensitive prefixes,
        // so "Refused" falls through to Checking.
        if (trusted == true) return LockTime.Trusted;
        if (outcome is null) return LockTime.Checking;
        if (outcome.Contains("Offline", StringComparison.OrdinalIgnoreCase)) return LockTime.Offline;
        if (outcome.StartsWith("no reading", StringComparison.Ordinal)
            || outcome.StartsWith("refused", StringComparison.Ordinal))
            return LockTime.Unreachable;
        return LockTime.Checking;
    }

    /// <summary>A lock plan off the plan stamp alone; no plan reads as unknown.</summary>
    public static LockPlan NewPlan(WarriorPlan? plan, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        LockPlan.New(now, plan ?? WarriorPlan.Unknown, zone);

    /// <summary>The plan for extending a lock that runs until the given date.</summary>
    public static LockPlan ExtendPlan(
        DateTimeOffset until, WarriorPlan? plan, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        LockPlan.Extending(until, now, plan ?? WarriorPlan.Unknown, zone);

    /// <summary>
    /// Keeps each length whose single choice the plan fits, in the enum's declared order.
    /// </summary>
    public static IReadOnlyList<LockLength> Lengths(LockPlan plan) =>
        Enum.GetValues<LockLength>().Where(l => plan.Fits(LockChoice.Of(l))).ToList();

    /// <summary>
    /// Gives the end date of the plan's first choice, searching from `preferred`, or null when the
    /// plan offers none.
    /// </summary>
    public static DateTimeOffset? FirstPick(
        LockPlan plan, LockLength preferred = LockLength.Month) =>
        plan.FirstChoice(preferred) is { } choice ? plan.End(choice) : null;

    /// <summary>
    /// Only plans with a custom range change the date. With a range of 7 to 90 days ahead, a date
    /// 200 days ahead becomes the 90-day bound and a date 2 days ahead becomes the 7-day bound.
    /// </summary>
    public static DateTimeOffset Clamp(LockPlan plan, DateTimeOffset at)
    {
        if (plan.CustomRange is var (low, high)) return at < low ? low : at > high ? high : at;
        return at;
    }

    /// <summary>What one Lock is holding.</summary>
    public static IReadOnlyList<LockHoldLine> Holds() =>
        [new LockHoldLine(LockWords.HeldWhat, true), new LockHoldLine(LockWords.EverythingElse, false)];

    /// <summary>
    /// Unheld lines always read as a wait. Held lines with a missing or no-date end read as held
    /// until it opens. Otherwise the end is shown as month and day, converted to the zone and
    /// formatted in the culture.
    /// </summary>
    public static string HoldValue(
        LockHoldLine line, DateTimeOffset? until, System.Globalization.CultureInfo? culture = null,
        TimeZoneInfo? zone = null)
    {
        if (!line.Held) return LockWords.AWait;
        if (until is not { } end || Locks.IsNoDate(end)) return LockWords.UntilItOpens;
        return Lang.F("until {0}",
            Local(end, zone).ToString("MMM d", culture ?? System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>The live waits, soonest first.</summary>
    public static IReadOnlyList<LockWait> Waits(PolicyDocument policy, DateTimeOffset now) =>
        policy.Locks.Cooldowns
            .Select(pair => (Key: pair.Key, Phase: WaitPhase.Of(pair.Key, policy, now), Ends: pair.Value.EndsAt))
            .Where(w => w.Phase.IsLive)
            .OrderBy(w => w.Ends).ThenBy(w => w.Key, StringComparer.Ordinal)
            .Select(w => new LockWait(w.Key, w.Phase))
            .ToList();

    /// <summary>The clock reading of a wait; empty when there is no time to show.</summary>
    public static string WaitValue(
        WaitPhase phase, DateTimeOffset now, System.Globalization.CultureInfo? culture = null,
        TimeZoneInfo? zone = null) => phase.Kind switch
    {
        WaitPhaseKind.Running when phase.EndsAt is { } ends =>
            Lang.F("ready {0}", SleepWords.ShortWithTime(ends, now, culture, zone)),
        WaitPhaseKind.Ready when phase.LapsesAt is { } lapses =>
            Lang.F("ready until {0}", SleepWords.ShortWithTime(lapses, now, culture, zone)),
        _ => "",
    };

    /// <summary>The count and its unit left until the lock opens.</summary>
    public static (string Count, string Unit) Countdown(DateTimeOffset until, DateTimeOffset now)
    {
        // `LockCountdown` picks the unit. The singular wording is used only when the count is
        // exactly 1, so 0 reads as "0 minutes".
        var left = LockCountdown.Until(until, now);
        string unit = left.Unit switch
        {
            CountdownUnit.Days => left.Count == 1 ? Lang.T("day until it opens") : Lang.T("days until it opens"),
            CountdownUnit.Hours => left.Count == 1 ? Lang.T("hour until it opens") : Lang.T("hours until it opens"),
            _ => left.Count == 1 ? Lang.T("minute until it opens") : Lang.T("minutes until it opens"),
        };
        // The count is formatted with the invariant culture, so its digits never follow the user's
        // locale.
        return (left.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), unit);
    }

    /// <summary>What writing protection would put in the policy.</summary>
    public static PolicyDocument Locking(LockChoice choice, LockPlan plan, PolicyDocument current, DateTimeOffset now) =>
        plan.Applying(choice, current, now);

    /// <summary>Clears a dated uninstall lock whose date has come; null when there is nothing to open.</summary>
    public static PolicyDocument? Opening(PolicyDocument current, DateTimeOffset now)
    {
        // Returns null when there is no uninstall date, when it is the no-date marker, or when it
        // is still ahead. An until equal to `now` does open, matching the Ended phase.
        if (current.Locks.UninstallUntil is not { } until) return null;
        if (Locks.IsNoDate(until) || until > now) return null;
        // The changes go on the result of `Copy`, not on `current`. Both the date and its start
        // stamp are cleared together, so no start time is left behind without a lock.
        var next = current.Copy();
        next.Locks.UninstallUntil = null;
        next.Locks.UninstallStartedAt = null;
        return next;
    }

    /// <summary>Whole calendar days to a date in the given zone, never below zero.</summary>
    public static int DaysAhead(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo? zone = null) =>
        Math.Max((Local(date, zone).Date - Local(now, zone).Date).Days, 0);

    /// <summary>A debug build refuses a real lock unless the setup demo switch is set.</summary>
    public static string? DebugRefusal(bool debugBuild, string? setupDemo) =>
        debugBuild && string.IsNullOrEmpty(setupDemo)
            ? "This debug build locks only on its pretend service (CALNETO_SETUP_DEMO). Nothing was locked."
            : null;

    /// <summary>
    /// With no zone, the machine's local time is used. `DaysAhead` compares only the dates after
    /// this conversion: 23:00 to 01:00 the next day counts as 1 day, and past dates give 0.
    /// </summary>
    private static DateTimeOffset Local(DateTimeOffset date, TimeZoneInfo? zone) =>
        zone is null ? date.ToLocalTime() : TimeZoneInfo.ConvertTime(date, zone);
}

/// <summary>
/// How a setting's key reads on the screen.
/// </summary>
public static class FieldNames
{
    /// <summary>
    /// Prefixes are tried in order with ordinal, case-sensitive matching. Site and site-rule keys
    /// show the bare remainder and keyword keys are masked. App and known-app ids go through
    /// `appName` and fall back to the raw id when it is absent or returns null. Keys that match no
    /// prefix and no known name are shown unchanged.
    /// </summary>
    public static string Title(string key, Func<string, string?>? appName = null)
    {
        if (After(key, "site:") is { } site) return site;
        if (After(key, "keyword:") is { } word) return Lang.F("The word {0}", Masked(word));
        if (After(key, "allow:") is { } allowed) return Lang.F("Allowing {0}", allowed);
        if (After(key, "app:") is { } app) return Lang.F("{0}’s schedule", appName?.Invoke(app) ?? app);
        if (After(key, "siteRule:") is { } ruled) return ruled;
        if (After(key, "knownApp:") is { } known)
            return Lang.F("Allowing {0}", appName?.Invoke(known) ?? known);
        return key switch
        {
            "adult" => ProtectWords.AdultBlocker,
            "strict" => Lang.T("Strict"),
            "safeDNS" => Lang.T("Safe DNS"),
            "safeSearch" => ProtectWords.SafeSearch,
            "youTubeStrict" => Lang.T("YouTube’s strict level"),
            "privateWindows" => Lang.T("Private windows"),
            "newBrowsers" => Lang.T("Other browsers"),
            "vpnApps" => Lang.T("VPN apps"),
            "virtualMachines" => Lang.T("Virtual machines"),
            "newApps" => ProtectWords.BlockNewApps,
            "sleep" => ProtectWords.SleepMode,
            "morning" => Lang.T("Morning words"),
            "uninstallLock" => ProtectWords.UninstallLock,
            "lockIn" => Lang.T("Browser protection"),
            "requireCalneTo" => Lang.T("CalneTo in every browser"),
            _ => key,
        };
    }

    /// <summary>
    /// A word with only its first letter shown and the rest masked by three to nine marks.
    /// </summary>
    public static string Masked(string text)
    {
        // The mark count is the length minus one, held between 3 and 9. "cat" gives 3 marks, "c •
        // • •", and a 12-letter word gives 9. Very short and very long words therefore don't show
        // their true length.
        if (text.Length == 0) return text;
        int marks = Math.Min(Math.Max(text.Length - 1, 3), 9);
        return text[..1] + " " + string.Join(' ', Enumerable.Repeat("•", marks));
    }

    /// <summary>
    /// Ordinal, case-sensitive prefix test that returns everything after the prefix, or null when
    /// the key lacks it.
    /// </summary>
    private static string? After(string key, string prefix) =>
        key.StartsWith(prefix, StringComparison.Ordinal) ? key[prefix.Length..] : null;
}
