/*
 * Supplies every user-facing string of the urge-SOS flow as static members. Each one is built on
 * access through Lang, so a language change shows up on the next read. Fixed text goes through
 * Lang.T, and text with a number or time goes through Lang.F with a `{0}` placeholder. Counted
 * phrases pick whole singular and plural sentences, so translators never assemble grammar from
 * parts. DoneSays is the only member that chooses among other members, and it relies on SosLogic's
 * verdict.
 */
namespace CalneTo.Core.Sos;

using CalneTo.Core.Languages;

/// <summary>
/// The words for the urge-SOS flow, in the simple writing level: short words, short sentences.
/// </summary>
public static class SosWords
{
    /// <summary>How long the auto-begun intro shows.</summary>
    public const long AutoIntroMs = 10_000;

    public static string Title => Lang.T("Urge SOS");

    public static string NotNow => Lang.T("Not now");

    /// <summary>
    /// The typographic apostrophes are part of the key text, so changing them to straight quotes
    /// changes what Lang looks up.
    /// </summary>
    public static string StartTitle => Lang.T("I’ve got you.");

    public static string StartLine => Lang.T("Urges rise, peak and fall — usually within minutes. Let’s ride this one out together.");

    public static string LockLead => Lang.T("Lock my apps for");

    public static string StayLead => Lang.T("Stay with me for");

    /// <summary>
    /// This short form is used for all numbers with no plural, unlike Minutes below.
    /// </summary>
    public static string MinValue(int m) => Lang.F("{0} min", m);

    /// <summary>
    /// One is a separate fixed string, so a language whose singular differs gets its own full
    /// sentence rather than "1 minutes".
    /// </summary>
    public static string Minutes(int m) => m == 1 ? Lang.T("1 minute") : Lang.F("{0} minutes", m);

    public static string Hold => Lang.T("Hold to start");

    public static string HoldKeep => Lang.T("Keep holding…");

    public static string HoldAction => Lang.T("Start panic mode");

    /// <summary>
    /// This and the phone variant are alternative lines about reaching people, and only one fits a
    /// given PC.
    /// </summary>
    public static string Allowed => Lang.T("Calls and messages still work from here");

    public static string AllowedPhone => Lang.T("Reach someone you trust from your phone");

    /// <summary>
    /// This wording matches a session whose Locked flag is false, where Ember only watches.
    /// </summary>
    public static string Unlocked => Lang.T("Protection isn’t answering, so your apps stay open");

    public static string LockedUntil(string time) => Lang.F("Locked until {0}", time);

    public static string Until(string time) => Lang.F("Until {0}", time);

    public static string BreatheIn => Lang.T("Breathe in…");

    public static string BreatheOut => Lang.T("Breathe out…");

    /// <summary>The phase with the count added.</summary>
    public static string BreatheInCount(int n) => Lang.F("Breathe in · {0}", n);

    public static string BreatheOutCount(int n) => Lang.F("Breathe out · {0}", n);

    public static string TimeLeft(string clock) => Lang.F("{0} left", clock);

    /// <summary>
    /// A new list is built on every read, so the five lines always come back in the current
    /// language and in this order.
    /// </summary>
    public static IReadOnlyList<string> Lines =>
    [
        Lang.T("You asked for help. That was the hard part."),
        Lang.T("This feeling is a wave. Waves pass."),
        Lang.T("You don’t have to fix anything right now. Just breathe."),
        Lang.T("Every minute here, it gets a little quieter."),
        Lang.T("Almost there. Slow the breath down."),
    ];

    public static string Call => Lang.T("Call");

    public static string Message => Lang.T("Message");

    public static string ReachCallTitle => Lang.T("Call someone you trust");

    public static string ReachMessageTitle => Lang.T("Message someone you trust");

    /// <summary>
    /// This line names Phone Link because it is shown when that app can't open here.
    /// </summary>
    public static string ReachLine => Lang.T("Phone Link can’t open on this PC, so reach them from your phone. I’m right here with you.");

    public static string Reasons => Lang.T("My reasons");

    public static string EmberBreathing => Lang.T("Ember, breathing with you");

    public static string Back => Lang.T("Back to breathing");

    public static string TimeUp => Lang.T("Done");

    public static string TimeUpAction => Lang.T("Time’s up. Back to the room");

    public static string ReasonsTitle => Lang.T("Remember why");

    public static string ReasonsLine => Lang.T("You told me these matter. They still do.");

    /// <summary>
    /// Like the other counted phrases, a one-day best gets its own sentence.
    /// </summary>
    public static string Best(int days) => days == 1
        ? Lang.T("Your best streak: 1 day.")
        : Lang.F("Your best streak: {0} days.", days);

    public static string BestLine => Lang.T("You’ve done this before.");

    public static string Change => Lang.T("Change my reasons");

    public static string PickTitle => Lang.T("What matters to you?");

    public static string PickLine => Lang.T("Pick up to 3. I’ll keep them here for moments like this.");

    /// <summary>
    /// The "of 3" matches SaveReasons, which keeps only the first three reasons handed to it.
    /// </summary>
    public static string PickCount(int n) => Lang.F("{0} of 3", n);

    public static string PickSave => Lang.T("Keep these");

    public static string PickPrivate => Lang.T("On this PC only");

    /// <summary>
    /// The discard arm returns "My faith" for SosReason values not listed above, including any
    /// value outside the named ones.
    /// </summary>
    public static string Name(SosReason r) => r switch
    {
        SosReason.Relationships => Lang.T("Better relationships"),
        SosReason.Focus => Lang.T("Sharper focus"),
        SosReason.SelfRespect => Lang.T("Self-respect"),
        SosReason.Health => Lang.T("My health"),
        SosReason.Energy => Lang.T("More energy"),
        SosReason.Family => Lang.T("My family"),
        SosReason.Confidence => Lang.T("Confidence"),
        SosReason.Future => Lang.T("My future"),
        SosReason.Freedom => Lang.T("Feeling free"),
        _ => Lang.T("My faith"),
    };

    public static string DoneTitle => Lang.T("You rode it out.");

    /// <summary>
    /// The short and long-night titles follow the same singular rule as Minutes.
    /// </summary>
    public static string DoneLine(int m) => m == 1
        ? Lang.T("1 minute. The wave passed.")
        : Lang.F("{0} minutes. The wave passed.", m);

    public static string LongTitle(int m) => m == 1
        ? Lang.T("1 minute. You stayed.")
        : Lang.F("{0} minutes. You stayed.", m);

    public static string LongLine => Lang.T("Still strong? Talking helps more than waiting.");

    public static string Beaten => Lang.T("Urges beaten");

    public static string Day(int d) => Lang.F("Day {0}", d);

    public static string Growing => Lang.T("still growing");

    public static string Strength => Lang.T("How strong is it now?");

    public static string Optional => Lang.T("Optional");

    /// <summary>
    /// There are five strength labels, from weakest to strongest, in display order.
    /// </summary>
    public static IReadOnlyList<string> Strengths =>
    [
        Lang.T("Gone"),
        Lang.T("Faint"),
        Lang.T("Some"),
        Lang.T("Strong"),
        Lang.T("Still strong"),
    ];

    public static string WordsGone => Lang.T("Gone or nearly. That was all you.");

    public static string WordsEasing => Lang.T("It’s easing. Each minute makes it quieter.");

    public static string WordsStill => Lang.T("Still loud? More time is right here, or call someone.");

    public static string Exit => Lang.T("I’m OK — exit");

    public static string More => Lang.T("More time");

    public static string CallSomeone => Lang.T("Call someone");

    public static string EmberGlad => Lang.T("Ember, glad");

    public static string EmberStaying => Lang.T("Ember, staying with you");

    /// <summary>What the done page tells the user.</summary>
    public static string DoneSays(SosDoneKind kind, int minutes, int? strength) =>
        SosLogic.DoneWords(strength) switch
        {
            SosDoneWords.Passed => kind == SosDoneKind.LongNight ? LongLine : DoneLine(minutes),
            SosDoneWords.Gone => WordsGone,
            SosDoneWords.Easing => WordsEasing,
            _ => WordsStill,
        };

    public static string MoreTitle => Lang.T("Need a little longer?");

    public static string MoreLine => Lang.T("That’s OK. Urges sometimes come in waves.");

    /// <summary>
    /// This is the button text on the ask for more time, one per minute choice offered.
    /// </summary>
    public static string MoreAdd(int m) => Lang.F("Add {0} min", m);

    /// <summary>
    /// This title greets a session begun by an urgent-mode pass, in place of the start page.
    /// </summary>
    public static string AutoTitle(int minutes) => minutes == 1
        ? Lang.T("Ember noticed a rough patch. Let’s take 1 minute.")
        : Lang.F("Ember noticed a rough patch. Let’s take {0} minutes.", minutes);

    public static string AutoLine => Lang.T("Auto panic mode · you set this up in Protect");

    /// <summary>The chip's short label.</summary>
    public static string Chip => Lang.T("Panic");

    public static string ChipLabel => Lang.T("Open Urge SOS");
}
