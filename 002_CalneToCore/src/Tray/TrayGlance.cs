/*
 * Turns a today reading and a few inputs into one immutable snapshot for the tray panel. The
 * snapshot holds a state, tone, status line, optional action and door, four safeguard rows, the
 * Urge SOS line and a spoken summary. Read is the entry point: it derives the state with StateOf,
 * then passes that one state to the tone, status, action, row and spoken helpers. Those helpers
 * are pure switches and can also be called on their own. The label properties call Lang.T on every
 * access instead of storing a string.
 */
namespace CalneTo.Core.Tray;

/// <summary>
/// Positional record, so equality compares every field, but Rows compares by list reference rather
/// than by row contents.
/// </summary>
public sealed record TrayGlance(
    TrayState State,
    string Title,
    string Status,
    TrayTone Tone,
    string? ActionTitle,
    TrayDoor Door,
    IReadOnlyList<TrayRow> Rows,
    string SosLine,
    bool ShowsPledge,
    string? Footnote,
    string Spoken)
{
    public static string OpenCalneTo => Languages.Lang.T("Open CalneTo");
    public static string Pledge => Languages.Lang.T("Pledge");
    public static string HoldTitle => Languages.Lang.T("Hold for Urge SOS");
    public static string Holding => Languages.Lang.T("Keep holding");
    public static string HoldAction => Languages.Lang.T("Start Urge SOS");
    public static string FootnoteWords => Languages.Lang.T("This panel can start protection, never stop it.");

    public static string AdultSites => Languages.Lang.T("Adult sites");
    public static string EveryBrowser => Languages.Lang.T("Every browser and app");
    public static string SleepMode => Languages.Lang.T("Sleep mode");
    public static string UninstallLock => Languages.Lang.T("Uninstall lock");
    public static string Checking => Languages.Lang.T("Checking…");
    public static string NotConnected => Languages.Lang.T("Not connected");
    public static string Blocked => Languages.Lang.T("Blocked");
    public static string NotWorking => Languages.Lang.T("Not working");
    public static string OffWord => Languages.Lang.T("Off");
    public static string OnWord => Languages.Lang.T("On");
    public static string NotSetUp => Languages.Lang.T("Not set up");

    /// <summary>
    /// The first-run check comes before the status switch, so an unfinished setup shows SettingUp
    /// even while protection reports OnGuard. A null reading still throws first. Strict folds into
    /// OnGuard, Paused into NeedsFix and NotSetUp into Off, and any status not listed falls back to
    /// Loading.
    /// </summary>
    public static TrayState StateOf(bool firstRunDone, Today.TodayReading reading)
    {
        ArgumentNullException.ThrowIfNull(reading);
        if (!firstRunDone) return TrayState.SettingUp;
        return reading.Status switch
        {
            Today.TodayStatus.Checking => TrayState.Loading,
            Today.TodayStatus.OnGuard => TrayState.OnGuard,
            Today.TodayStatus.Strict => TrayState.OnGuard,
            Today.TodayStatus.Paused => TrayState.NeedsFix,
            Today.TodayStatus.Unreachable => TrayState.Unreachable,
            Today.TodayStatus.Off => TrayState.Off,
            Today.TodayStatus.NotSetUp => TrayState.Off,
            _ => TrayState.Loading,
        };
    }

    /// <summary>
    /// Only OnGuard is Good. Loading, SettingUp and Off stay Quiet rather than Problem.
    /// </summary>
    public static TrayTone ToneOf(TrayState state) => state switch
    {
        TrayState.OnGuard => TrayTone.Good,
        TrayState.NeedsFix => TrayTone.Problem,
        TrayState.Unreachable => TrayTone.Problem,
        _ => TrayTone.Quiet,
    };

    /// <summary>
    /// The fallback arm is what Unreachable gets.
    /// </summary>
    public static string StatusOf(TrayState state) => state switch
    {
        TrayState.Loading => Languages.Lang.T("Checking…"),
        TrayState.SettingUp => Languages.Lang.T("Setting up"),
        TrayState.OnGuard => Languages.Lang.T("Ember is on guard"),
        TrayState.NeedsFix => Languages.Lang.T("I’m missing a power."),
        TrayState.Off => Languages.Lang.T("Protection is off"),
        _ => Languages.Lang.T("Can’t reach protection"),
    };

    /// <summary>What the door labels itself as, where it does anything.</summary>
    public static string? ActionOf(TrayState state) => state switch
    {
        TrayState.NeedsFix or TrayState.Unreachable => Languages.Lang.T("Fix it"),
        TrayState.Off => Languages.Lang.T("Turn on protection"),
        _ => null,
    };

    /// <summary>
    /// Loading and SettingUp get the bare untranslated name.
    /// </summary>
    public static string SpokenOf(TrayState state) => state switch
    {
        TrayState.OnGuard => Languages.Lang.T("CalneTo, on guard"),
        TrayState.NeedsFix or TrayState.Unreachable => Languages.Lang.T("CalneTo, needs a fix"),
        TrayState.Off => Languages.Lang.T("CalneTo, protection off"),
        _ => "CalneTo",
    };

    /// <summary>Everything the reading says, shaped for the tray panel.</summary>
    public static TrayGlance Read(TrayInputs i)
    {
        ArgumentNullException.ThrowIfNull(i);
        var reading = Today.TodayReading.Read(i.Today);
        var state = StateOf(i.FirstRunDone, reading);
        var culture = i.Culture ?? System.Globalization.CultureInfo.CurrentCulture;
        var now = i.Today.Now;
        var settingUp = state == TrayState.SettingUp;
        // True only when Today.Status is non-null and WindowsSetup.Routed accepts it. A null
        // status counts as not routed.
        var routed = i.Today.Status is { } s && Setup.WindowsSetup.Routed(s);

        // Only Off weighs routing: with routing and CanSwitch the panel can turn protection on
        // itself, otherwise it sends the user to open CalneTo.
        var door = state switch
        {
            TrayState.NeedsFix or TrayState.Unreachable => TrayDoor.Fix,
            TrayState.Off => routed && reading.CanSwitch
                ? TrayDoor.TurnOn
                : TrayDoor.OpenCalneToInstead,
            _ => TrayDoor.None,
        };
        // For example, OnGuard with Days 12 gives "Day 12". Any other state, or null Days, gives
        // "CalneTo".
        var days = state == TrayState.OnGuard && i.Days is { } n
            ? Languages.Lang.F("Day {0}", n) : "CalneTo";

        // While setting up, rows are empty, the pledge is hidden and there is no footnote. The SOS
        // line is still built from the reading's policy.
        return new TrayGlance(
            State: state,
            Title: days,
            Status: StatusOf(state),
            Tone: ToneOf(state),
            ActionTitle: ActionOf(state),
            Door: door,
            Rows: settingUp ? [] : RowsOf(state, reading, routed, now, culture, i.Today.Zone),
            SosLine: SosLineOf(reading.Policy, i.SosMinutes, now, culture, i.Today.Zone),
            ShowsPledge: !settingUp,
            Footnote: settingUp ? null : FootnoteWords,
            Spoken: SpokenOf(state));
    }

    /// <summary>The four rows of the panel.</summary>
    public static IReadOnlyList<TrayRow> RowsOf(
        TrayState state, Today.TodayReading reading, bool routed, DateTimeOffset now,
        System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(reading);
        var policy = reading.Policy;
        var culture2 = culture ?? System.Globalization.CultureInfo.CurrentCulture;
        // Fills the sleep and uninstall rows when no policy is known: Checking while loading, Not
        // connected otherwise.
        var unknown = state == TrayState.Loading ? Checking : NotConnected;

        // Off and SettingUp both land in the last arm as Off with Problem tone.
        var (sites, siteTone) = state switch
        {
            TrayState.Loading => (Checking, TrayTone.Quiet),
            TrayState.Unreachable => (NotConnected, TrayTone.Problem),
            TrayState.OnGuard => (Blocked, TrayTone.Good),
            TrayState.NeedsFix => (NotWorking, TrayTone.Problem),
            _ => (OffWord, TrayTone.Problem),
        };

        // Unreachable stays Quiet here, unlike the sites row. OnGuard, Off and SettingUp depend
        // only on routing.
        var (everywhere, everyTone) = state switch
        {
            TrayState.Loading => (Checking, TrayTone.Quiet),
            TrayState.Unreachable => (NotConnected, TrayTone.Quiet),
            TrayState.NeedsFix => (OffWord, TrayTone.Problem),
            _ => routed ? (OnWord, TrayTone.Good) : (NotSetUp, TrayTone.Quiet),
        };

        // Null policy gives the unknown word, sleep off gives Off, otherwise the window's start
        // minute is shown, formatted in the chosen culture.
        var site = policy is null ? unknown : !policy.Sleep.On ? OffWord : Languages.Lang.F("From {0}", CalneTo.Core.SleepMode.SleepWords.Minute(policy.Sleep.Window.From, culture2));
        string uninstall;
        // A lock that does not hold reads Off, or the unknown word without a policy. A holding
        // lock with a future UninstallUntil shows either how it opens (card or key) for a no-date
        // value, or a month-and-day in the given zone. A past or missing date reads On.
        if (!reading.LockHolds)
            uninstall = policy is null ? unknown : OffWord;
        else if (policy?.Locks.UninstallUntil is { } until && until > now)
            uninstall = Policy.Locks.IsNoDate(until)
                ? (policy.Locks.Opener?.Form == Policy.OpenerForm.Card
                    ? Languages.Lang.T("With your card") : Languages.Lang.T("With your key"))
                : Languages.Lang.F("Until {0}",
                    TimeZoneInfo.ConvertTime(until, zone ?? TimeZoneInfo.Local).ToString("MMM d", culture2));
        else uninstall = OnWord;

        // Always exactly these four rows, in this order.
        return
        [
            new TrayRow(AdultSites, sites, siteTone),
            new TrayRow(EveryBrowser, everywhere, everyTone),
            new TrayRow(SleepMode, site, TrayTone.Quiet),
            new TrayRow(UninstallLock, uninstall, TrayTone.Quiet),
        ];
    }

    /// <summary>
    /// A SosUntil later than now means SOS is running, so its end time is shown. Otherwise the line
    /// describes the duration, singular only for exactly 1; zero or negative minutes use the plural
    /// form as given.
    /// </summary>
    public static string SosLineOf(
        Policy.PolicyDocument? policy, int minutes, DateTimeOffset now,
        System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        if (policy?.SosUntil is { } until && until > now)
            return Languages.Lang.F("Urge SOS until {0}", CalneTo.Core.SleepMode.SleepWords.Time(until, culture, zone));
        return minutes == 1
            ? Languages.Lang.T("Covers the PC for 1 minute")
            : Languages.Lang.F("Covers the PC for {0} minutes", minutes);
    }
}
