/*
 * Supplies the wording for the "Block new apps" switch and the policy logic behind it. SwitchingOn
 * and Allowing return Action<PolicyDocument> changes for the caller to apply, while Off sets the
 * flag directly. Counted, Kept and Waiting share one filter: a program flagged by windowsOwn or
 * WindowsApps.IsSystemId is dropped before the list is consulted. Whether a program is already
 * listed is always decided by IsKnown, which trims and compares case-insensitively. Waiting
 * returns nothing unless Workarounds.NewApps is true, so the allow list only fills up once the
 * switch is on.
 */
using CalneTo.Core.Guard;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>"Block new apps": the one switch that closes the door on a<br/>
/// program you install tomorrow.<br/>
/// Turning it on notes the programs already installed, and those keep working<br/>
/// for ever. From then on only those notes are allowed. Anything offered<br/>
/// later stays closed until its tick is given. Windows' own programs<br/>
/// (WindowsApps.IsSystemId) are never part of the list either way, so a<br/>
/// Windows update can't shut the computer or the store down. The list is kept<br/>
/// in PolicyDocument.KnownApps.<br/>
/// Specification: Protect — New apps.md.
/// </summary>
public static class NewApps
{
    /// <summary>The one on/off switch.</summary>
    public static string Title => Lang.T ("Block new apps");

    /// <summary>What the switch is, said once. The row and the<br/>
    /// manager's line share it so the two can't drift apart.</summary>
    public static string Line => Lang.T
        ("Apps installed from now on stay closed until you allow them. Windows’ own apps never count.");

    /// <summary>The heading of the allow list on the manager.</summary>
    public static string WaitingTitle => Lang.T ("Waiting to be allowed");

    /// <summary>Nothing waiting: the frame says so and never goes blank.</summary>
    public static string NothingWaiting => Lang.T ("Nothing’s waiting. Apps you install show up here.");

    /// <summary>While the worker's first list is on the way.</summary>
    public static string Reading => Lang.T ("Reading this PC’s apps…");

    /// <summary>With Uninstall lock on, any tick waits out the lock's 72 hours.</summary>
    public static string LockedAllow =>
        Lang.T ("Uninstall lock is on, so allowing one takes a 72-hour wait. It stays closed meanwhile.");

    /// <summary>The heading over the three short steps.</summary>
    public static string HowTitle => Lang.T ("How it works");

    /// <summary>The manager's row button.</summary>
    public static string Allow => Lang.T ("Allow");

    /// <summary>The tick's toast.</summary>
    public static string ReadyToAllow => Lang.T ("Ready to allow");

    /// <summary>The question that catches a program installed after setup:<br/>
    /// always the same.</summary>
    public static string OfferTitle => Lang.T ("Keep new apps out");

    /// <summary>
    /// Body of the offer question under OfferTitle; unlike Line it leaves out the sentence about
    /// Windows' own apps.
    /// </summary>
    public static string OfferLine => Lang.T ("Apps installed from now on stay closed until you allow them.");

    /// <summary>The heading of the recently allowed list, and its empty text.</summary>
    public static string RecentTitle => Lang.T ("Recently allowed");

    /// <summary>
    /// Empty-state text for the list headed by RecentTitle.
    /// </summary>
    public static string NoneRecent => Lang.T ("Apps you allow show up here.");

    /// <summary>The in-app question asked before New apps turns on. It says what<br/>
    /// turning on does, so nobody is asked cold.</summary>
    public static string AskTitle => Lang.T ("Turn on Block new apps?");

    /// <summary>
    /// Declining action for the ask headed by AskTitle.
    /// </summary>
    public static string NotNow => Lang.T ("Not now");

    /// <summary>
    /// Accepting action for the same ask.
    /// </summary>
    public static string TurnOn => Lang.T ("Turn on");

    /// <summary>How many programs keep working once the switch is on.</summary>
    public static string KeepWorking(int n) => n == 1
        ? Lang.T ("1 app on this PC keeps working as it is.")
        : Lang.F ("{0} apps on this PC keep working as they are.", n);

    /// <param name="n">How many programs will be noted right now.</param>
    public static string AskLine(int n) => n == 1
        ? Lang.T ("CalneTo notes the 1 app on this PC now, and it keeps working. An app installed after this stays closed until you allow it here.")
        : Lang.F ("CalneTo notes the {0} apps on this PC now, and they keep working. An app installed after this stays closed until you allow it here.", n);

    /// <summary>"Allowed (stamp)", with the stamp written the way the rest of the<br/>
    /// manager writes a time: day or date first, then the hour.</summary>
    public static string AllowedAt(DateTimeOffset at, DateTimeOffset now,
        System.Globalization.CultureInfo? culture = null,
        TimeZoneInfo? zone = null) =>
        Lang.F ("Allowed {0}", SleepWords.ShortWithTime (at, now, culture, zone));

    /// <summary>How many of these programs will be NOTED. Windows' own<br/>
    /// (WindowsApps.IsSystemId, or windowsOwn) never are, so the count the ask<br/>
    /// quotes is the one the note really produces.</summary>
    public static int Counted<T>(IEnumerable<T> apps, Func<T, string> id, Func<T, bool>? windowsOwn = null) =>
        apps.Count (a => windowsOwn?.Invoke (a) != true && !WindowsApps.IsSystemId (id (a)));

    /// <summary>How many of these programs the list already holds. Windows' own<br/>
    /// programs never count.</summary>
    /// <param name="windowsOwn">Whether a program is a Windows file.</param>
    public static int Kept<T>(IEnumerable<T> apps, Func<T, string> id, PolicyDocument policy,
        Func<T, bool>? windowsOwn = null) =>
        apps.Count (a => windowsOwn?.Invoke (a) != true && !WindowsApps.IsSystemId (id (a)) && IsKnown (policy, id (a)));

    /// <summary>The three short steps the manager's page shows.</summary>
    public static IReadOnlyList<string> Steps =>
    [
        Lang.T ("Switching it on notes every app on this PC. Those keep working as they are."),
        Lang.T ("An app installed after that stays closed, however it’s opened."),
        Lang.T ("Allow it here and it opens. With Uninstall lock on, allowing waits 72 hours."),
    ];

    /// <summary>Taking the switch up notes what this PC has right now.<br/>
    /// Null when there is nothing to note. Empty or whitespace ids are<br/>
    /// skipped. Merging names in is a set union by case-insensitive match,<br/>
    /// so the same program never comes out twice.</summary>
    public static Action<PolicyDocument>? SwitchingOn(IEnumerable<string> ids)
    {
        // Blank ids are dropped, and ids that differ only in case collapse to the first spelling
        // seen, so ["App", "app", " "] becomes ["App"]. Ids are not trimmed here, so " App" and
        // "App" both survive, although IsKnown would treat them as one.
        var known = ids.Where (id => !string.IsNullOrWhiteSpace (id))
            .Distinct (StringComparer.OrdinalIgnoreCase).ToList ();
        // With nothing to note, no change is produced at all, not even the flag, so the switch
        // cannot be turned on with an empty note.
        if (known.Count == 0) return null;
        // The ids were filtered once, when SwitchingOn was called; every application of the
        // delegate reuses that same list.
        return policy =>
        {
            // The flag and the noted list are set in one delegate, so applying it never leaves the
            // switch on without the current programs being listed.
            policy.Workarounds.NewApps = true;
            // The union keeps every existing entry and adds only new ones, keeping the first
            // spelling on a case-insensitive match, then the whole list is rebuilt in ordinal
            // order. Example: existing ["b"] with noted ["A", "B"] gives the union ["b", "A"],
            // which sorts to ["A", "b"] because uppercase sorts first ordinally.
            policy.KnownApps = [.. policy.KnownApps.Union (known, StringComparer.OrdinalIgnoreCase)
                .Order (StringComparer.Ordinal)];
        };
    }

    /// <summary>What turning off does: the switch goes down. The list stays<br/>
    /// as it is.</summary>
    public static void Off(PolicyDocument policy) => policy.Workarounds.NewApps = false;

    /// <summary>The change a tick hands the policy writer: the program is<br/>
    /// added to the list unless it is already there.</summary>
    public static Action<PolicyDocument>? Allowing(string id)
    {
        // Nothing is checked when Allowing is called; the test runs when the delegate is applied,
        // against the policy as it is then.
        return policy =>
        {
            // The IsKnown test stops "App " from being added when "app" is listed. The id goes in
            // as given, untrimmed and not lower-cased as AllowField makes it, and is appended
            // rather than sorted.
            if (!IsKnown (policy, id)) policy.KnownApps.Add (id);
        };
    }

    /// <summary>Whether the program is already allowed (name, case-insensitive, surrounding space ignored).</summary>
    public static bool IsKnown(PolicyDocument policy, string id) =>
        policy.KnownApps.Any (known => string.Equals (known.Trim (), id.Trim (), StringComparison.OrdinalIgnoreCase));

    /// <summary>The policy field an allow writes, with the id trimmed and lower-cased.</summary>
    public static PolicyField AllowField(string id) => PolicyField.KnownApp (id.Trim ().ToLowerInvariant ());

    /// <summary>Every program on this PC the switch hasn't allowed, in the list's<br/>
    /// order. Windows' own and the ones already noted are never waiting.<br/>
    /// Empty while the switch is off.</summary>
    public static IReadOnlyList<T> Waiting<T>(IEnumerable<T> apps, Func<T, string> id, PolicyDocument policy,
        Func<T, bool>? windowsOwn = null) =>
        !policy.Workarounds.NewApps
            ? []
            : [.. apps.Where (a => windowsOwn?.Invoke (a) != true && !WindowsApps.IsSystemId (id (a)) && !IsKnown (policy, id (a)))];
}
