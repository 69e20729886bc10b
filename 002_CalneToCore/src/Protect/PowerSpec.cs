/*
 * Describes each protection switch as a record of delegates that read and set one flag on a
 * PolicyDocument, so the page can act on any switch without knowing which flag it is. PowerPages
 * takes a spec, the policy and the current time and works out what the page shows: what a
 * switch-off does, the lock or wait line under it, the single routing fix, and the coverage rows.
 * Both the switch-off outcome and the lock line come from SleepMode.TurnOff.Of with the same
 * field, policy and time, so for a given moment the two always agree. RowMark turns a MarkKind
 * into the shared words.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// The words a switch-off asks to be sure of: its title, its line, the button that keeps it
/// and the button that turns it off.
/// </summary>
public sealed record ConfirmOff(string Title, string Line, string Keep, string TurnOff);

/// <summary>
/// Everything Protect needs to know. Read only, deciding nothing.
/// </summary>
/// <param name="Name">Its name on the page.</param>
/// <param name="Field">The <see cref="PolicyField"/> that holds it.</param>
public sealed record PowerSpec(
    string Name,
    PolicyField Field,
    Func<PolicyDocument, bool> IsOn,
    Action<PolicyDocument> On,
    Action<PolicyDocument> Off,
    ConfirmOff? Confirm = null)
{
    /// <summary>Block adult sites.</summary>
    public static PowerSpec AdultBlocker { get; } = new(
        ProtectWords.AdultBlocker,
        PolicyField.AdultBlocker,
        p => p.Blocker.Adult,
        p => p.Blocker.Adult = true,
        p => p.Blocker.Adult = false,
        new(
            Lang.T("Turn off the guard?"),
            Lang.T("I’ll stop blocking adult content, and your streak ends."),
            Keep: Lang.T("Keep Ember on guard"),
            TurnOff: Lang.T("Turn off")));

    /// <summary>Google, Bing, DuckDuckGo and YouTube show only safe results.</summary>
    public static PowerSpec SafeSearch { get; } = new(
        ProtectWords.SafeSearch,
        PolicyField.SafeSearch,
        p => p.Blocker.SafeSearch,
        p => p.Blocker.SafeSearch = true,
        p => p.Blocker.SafeSearch = false);

    /// <summary>YouTube’s moderate Restricted Mode, raised to strict.</summary>
    public static PowerSpec YouTubeStrict { get; } = new(
        Lang.T("YouTube’s strict level"),
        PolicyField.YouTubeStrict,
        p => p.Blocker.YouTubeStrict,
        p => p.Blocker.YouTubeStrict = true,
        p => p.Blocker.YouTubeStrict = false);
}

/// <summary>
/// Where one of the things Protect switches on stands, and why. The stopping of it is decided
/// in <c>CalneTo.Core.SleepMode</c>, which this page never restates.
/// </summary>
public static class PowerPages
{
    // ---- what is written on the page ----

    /// <summary>Blocking adult content.</summary>
    public static string AdultBlockerLine => Lang.T("Blocks adult sites in every app, browser and account on this PC. Free, always.");

    /// <summary>Forcing safe results.</summary>
    public static string SafeSearchLine => Lang.T("Google, Bing, DuckDuckGo and YouTube show only safe results on this PC, in every browser.");

    /// <summary>YouTube’s stronger Restricted Mode.</summary>
    public static string StrictTitle => Lang.T("Strict on YouTube");

    /// <summary>
    /// The tradeoff, named honestly. YouTube strict hides a few videos and their comments along
    /// with the explicit ones.
    /// </summary>
    public static string StrictLine => Lang.T("YouTube’s Restricted Mode is moderate to start. Strict hides more videos, and their comments.");

    /// <summary>What Protection covers. The whole of it, said plainly.</summary>
    public static string CoversTitle => Lang.T("What it covers");

    /// <summary>What a locked device is asked to wait.</summary>
    public static string WaitOnLock => Lang.T("With Uninstall lock: a 72-hour wait. Turning this off takes 72 hours. Long enough for an urge to pass.");

    /// <summary>The button that does the one thing the router needs.</summary>
    public static string FixIt => Lang.T("Fix it");

    /// <summary>What an early switch-off does, decided by Sleep Mode and said plainly.</summary>
    public static SwitchAsk Ask(PowerSpec spec, PolicyDocument policy, bool turnOn, DateTimeOffset now)
    {
        // Turning a switch on never consults Sleep Mode. Only a switch-off can be held or delayed.
        if (turnOn)
        {
            return SwitchAsk.TurnOn;
        }

        // Maps Sleep Mode's verdict onto the page. For AtOnce, only a spec that carries a
        // ConfirmOff asks first. Of the three specs, only AdultBlocker has one, so switching
        // SafeSearch off at once gives Off straight away. The discard arm sends StartsWait, and
        // any other kind, to Wait.
        return SleepMode.TurnOff.Of(spec.Field, policy, now).Kind switch
        {
            SleepMode.TurnOffKind.AtOnce => spec.Confirm is null ? SwitchAsk.TurnOff : SwitchAsk.Confirm,
            SleepMode.TurnOffKind.Held => SwitchAsk.Held,
            _ => SwitchAsk.Wait,
        };
    }

    /// <summary>The standing line under the adult blocker, when Sleep Mode is holding it.</summary>
    public static SleepMode.SleepCallout? LockLine(
        PowerSpec spec,
        PolicyDocument policy,
        DateTimeOffset now,
        System.Globalization.CultureInfo? culture = null,
        TimeZoneInfo? zone = null)
    {
        // A switch that is already off has nothing to hold, so no callout is shown even if Sleep
        // Mode has a lock set. Nothing limits this method to the adult blocker; any spec works.
        if (!spec.IsOn(policy))
        {
            return null;
        }

        // This is the same call Ask makes, so the line shown under the switch matches what a tap
        // on it would do at the same moment.
        var turn = SleepMode.TurnOff.Of(spec.Field, policy, now);
        // Held shows the lock with its end time only when Until has a value. Held without an Until
        // falls through to null. StartsWait shows the fixed WaitOnLock text. AtOnce and every
        // other kind show nothing.
        return turn.Kind switch
        {
            SleepMode.TurnOffKind.Held when turn.Until is { } until => new(
                SleepMode.SleepWords.LockedUntil(until, now, culture, zone),
                SleepMode.CalloutHue.Brand,
                SleepMode.SleepGlyph.Lock),
            SleepMode.TurnOffKind.StartsWait => new(
                WaitOnLock,
                SleepMode.CalloutHue.Brand,
                SleepMode.SleepGlyph.Hourglass),
            _ => null,
        };
    }

    /// <summary>
    /// The wait a locked device is under while a switch-off is set going, or <c>null</c>.
    /// </summary>
    public static SleepMode.SleepCallout? WaitLine(
        PowerSpec spec,
        PolicyDocument policy,
        DateTimeOffset now,
        System.Globalization.CultureInfo? culture = null,
        TimeZoneInfo? zone = null)
    {
        // Unlike LockLine, this does not check whether the switch is on. The phase, the wording
        // and whether anything comes back at all are left entirely to SleepMode.WaitPhase and
        // SleepWords.Wait.
        return SleepMode.SleepWords.Wait(
            SleepMode.WaitPhase.Of(spec.Field, policy, now),
            now,
            culture,
            zone);
    }

    /// <summary>
    /// The one step the router needs, then none once it is done.
    /// </summary>
    public static PowerFix? Fix(PowerSpec spec, ProtectInputs i)
    {
        // The checks run left to right, so policy is bound to a non-null value before IsOn reads
        // it. Example: Reach is Ready but SafeSearch is false, so Fix for SafeSearch returns null
        // even when routing is broken.
        if (i.Reach != ProtectReach.Ready || i.Policy is not { } policy || !spec.IsOn(policy))
        {
            return null;
        }

        // Every spec gets the same routing fix. The spec only decides whether that fix is shown.
        return RoutingFix(i);
    }

    /// <summary>The routing layer’s own step, anywhere Protection is switched on.</summary>
    public static PowerFix? RoutingFix(ProtectInputs i)
    {
        // Ready is checked again because RoutingFix is public and can be called directly, without
        // going through Fix.
        if (i.Reach != ProtectReach.Ready)
        {
            return null;
        }

        // Only SetUp and Broken produce a fix. These are the same two kinds RowMark.NeedsDoing
        // counts as needing something done. On, Checking and every other kind give null, so the
        // page offers at most one step.
        return ProtectRows.Layer(i, Setup.SetupLayer.Routing).Kind switch
        {
            MarkKind.SetUp => new(
                Lang.T("CalneTo isn’t set up on this PC yet"),
                Lang.T("Every browser and app asks CalneTo first once it is.")),
            MarkKind.Broken => new(
                Lang.T("Browsers and apps aren’t asking CalneTo"),
                Lang.T("Until they do, nothing is blocked. CalneTo shows the step, and ticks it once it’s done.")),
            _ => null,
        };
    }

    /// <summary>What adult blocking reaches on its own, each one with its truth.</summary>
    public static IReadOnlyList<CoverRow> AdultBlockerCovers(ProtectInputs i)
    {
        // When Policy is null, the null-conditional gives a null bool, and `is true` turns that
        // into false rather than throwing.
        var on = i.Reach == ProtectReach.Ready && i.Policy?.Blocker.Adult is true;
        // Only a routing layer marked On counts. SetUp, Broken and Checking all leave the first
        // three rows uncovered.
        var hosts = on && ProtectRows.Layer(i, Setup.SetupLayer.Routing).Kind == MarkKind.On;
        // This is false whenever blocking is off, so the network row never shows coverage from the
        // lock alone.
        var locked = on && ProtectRows.Layer(i, Setup.SetupLayer.NetworkLock).Kind == MarkKind.On;

        // The last row needs both layers. Example: blocking on, routing On and network lock Off
        // gives true, true, true, false. With blocking off, all four rows are false.
        return
        [
            new(Lang.T("Every app and account on this PC"), hosts),
            new(Lang.T("New sites, checked as you go"), hosts),
            new(Lang.T("Private windows in every browser"), hosts),
            new(Lang.T("Every network this PC joins"), hosts && locked),
        ];
    }
}

/// <summary>
/// What a row shows where its state is a fact rather than a switch, the reason a device can’t be
/// protected, a fix, that a device is set going, that this is somebody else’s device.
/// </summary>
public sealed record RowMark(MarkKind Kind, string? Text = null)
{
    /// <summary>
    /// These are shared instances with null Text, and Words gives them the ProtectWords text.
    /// Because records compare by value, new(MarkKind.On) equals RowMark.On. Only a Value mark
    /// reaches the last arm of Words, which shows its Text, or an empty string when Text is null.
    /// </summary>
    public static readonly RowMark Checking = new(MarkKind.Checking);
    public static readonly RowMark On = new(MarkKind.On);
    public static readonly RowMark Off = new(MarkKind.Off);
    public static readonly RowMark SetUp = new(MarkKind.SetUp);
    public static readonly RowMark Broken = new(MarkKind.Broken);
    public static readonly RowMark NotConnected = new(MarkKind.NotConnected);
    public static readonly RowMark Locked = new(MarkKind.Locked);
    public static readonly RowMark Ended = new(MarkKind.Ended);
    public static readonly RowMark Warrior = new(MarkKind.Warrior);

    /// <summary>A plain measurement, its own ordinary text.</summary>
    public static RowMark Value(string text) => new(MarkKind.Value, text);

    /// <summary>Whether it still wants something doing.</summary>
    public bool NeedsDoing => Kind is MarkKind.SetUp or MarkKind.Broken;

    /// <summary>The words shown, in the words the rest of the app uses.</summary>
    public string Words => Kind switch
    {
        MarkKind.Checking => ProtectWords.Checking,
        MarkKind.On => ProtectWords.On,
        MarkKind.Off => ProtectWords.Off,
        MarkKind.SetUp => ProtectWords.SetUp,
        MarkKind.Broken => ProtectWords.NeedsFix,
        MarkKind.NotConnected => ProtectWords.NotConnected,
        MarkKind.Locked => ProtectWords.Locked,
        MarkKind.Ended => ProtectWords.Ended,
        MarkKind.Warrior => ProtectWords.Warrior,
        _ => Text ?? "",
    };
}

/// <summary>
/// One of "what it covers", said plainly.
/// </summary>
public sealed record CoverRow(string Title, bool Covered);

/// <summary>One step the page needs. There is only ever one, and this is it.</summary>
public sealed record PowerFix(string Problem, string Line);
