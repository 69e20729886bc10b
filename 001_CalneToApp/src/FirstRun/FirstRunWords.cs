/*
 * Holds the first-run screens' text as static properties. Each one calls Lang.T or Lang.F every
 * time it is read, so a change of language shows on the next read and nothing is cached. The story
 * and help parts return new arrays of BrainWords and HelpWords records, each pairing lines with a
 * title or label. HealDays is a compile-time constant that is filled into the story's last line
 * and can be read on its own.
 */
using CalneTo.Core.FirstRun;
using CalneTo.Core.Languages;

namespace CalneTo.App.FirstRun;

/// <summary>
/// The first-run screens' words: the parts of the chain, the welcome,
/// the story of what Ember does, the test page and the returning-user
/// page.
/// </summary>
public static class FirstRunWords
{
    /// <summary>
    /// The days the story asks the user to give.
    /// </summary>
    public const int HealDays = 90;

    /// <summary>
    /// Four labels for the parts of the chain, in order. A new array is built on every read.
    /// </summary>
    public static string[] Parts =>
    [
        Lang.T("Why"),
        Lang.T("Switch on"),
        Lang.T("Try it"),
        Lang.T("Keep it"),
    ];

    /// <summary>
    /// Back and Continue are generic step buttons.
    /// </summary>
    public static string Back => Lang.T("Back");
    public static string Continue => Lang.T("Continue");
    /// <summary>
    /// Hi and Promise are the welcome lines, and GetStarted and HaveAccount the two choices under
    /// them.
    /// </summary>
    public static string Hi => Lang.T("Hi! I’m Ember.");
    public static string Promise => Lang.T("I’ll help you quit porn.");
    public static string GetStarted => Lang.T("Get started");
    public static string HaveAccount => Lang.T("I already have an account");

    // The story: a healthy brain, flooded, dulled, and healed again.
    public static BrainWords[] Story =>
    [
        new([Lang.T("A healthy brain looks like this.")], Lang.T("Focused & active")),
        new([Lang.T("Porn floods it."), Lang.T("Too much, too fast.")], Lang.T("Overloaded")),
        new([Lang.T("Over time, it turns down."), Lang.T("Real life feels flat. Joy fades.")], Lang.T("Foggy & inactive")),
        new([Lang.T("But it can heal."), Lang.F("I keep porn out. You give it {0} days.", HealDays)], Lang.T("Healthy again")),
    ];

    // What Ember does, a title and its lines each.
    public static HelpWords[] Help =>
    [
        new(Lang.T("I block it before you see it."), [
            Lang.T("Porn is one click away."),
            Lang.T("I stop adult sites in every browser and app, even in private windows."),
        ]),
        new(Lang.T("I grow when you do."), [
            Lang.T("I count every day you stay clean."),
            Lang.T("Day by day, my flame grows brighter."),
        ]),
    ];

    /// <summary>
    /// Blocked is a single word label. Day fills n into the "Day {0}" pattern, so Day(3) gives that
    /// pattern with 3 in place.
    /// </summary>
    public static string Blocked => Lang.T("Blocked");
    public static string Day(int n) => Lang.F("Day {0}", n);

    // The test page.
    public static string ShowMeHow => Lang.T("Show me how");
    /// <summary>
    /// SwitchMeOn and ShowMeHow are the switch-on step's buttons. The Test ones introduce the test
    /// page, and OpenTest and SkipTest are its choices.
    /// </summary>
    public static string SwitchMeOn => Lang.T("Switch me on");
    public static string TestTitle => Lang.T("Let’s make sure I’m working.");
    public static string TestLine => Lang.T("I’ll open a safe test page.");
    public static string TestNote => Lang.T("The test page has nothing explicit on it. It’s just on my blocked list, so I should step in.");
    public static string OpenTest => Lang.T("Open the test page");
    public static string SkipTest => Lang.T("Skip the test");

    /// <summary>
    /// The words for while the test page opens and for when it gets blocked.
    /// </summary>
    public static string Opening => Lang.T("Opening the test page…");
    public static string TestPassed => Lang.T("Test passed");
    public static string SteppedIn => Lang.T("Ember stepped in.");
    public static string BlockedLine => Lang.T("That one’s blocked. Nice, I’m working.");

    /// <summary>
    /// The words for when the test page was not blocked: a title, a line, the retry and fix
    /// choices, and the offline message.
    /// </summary>
    public static string NotBlockedTitle => Lang.T("Hmm, that page didn’t get blocked.");
    public static string CheckPowers => Lang.T("Let me check my powers.");
    public static string TryAgain => Lang.T("Try the test again");
    public static string FixIt => Lang.T("Fix it");
    public static string Offline => Lang.T("You’re offline. Connect and try again.");

    // The returning-user page.
    public static string BackTitle => Lang.T("Welcome back");
    /// <summary>
    /// BackLine, StartFresh and FreshNote belong to the returning-user page under BackTitle.
    /// ComesBack heads the list that follows.
    /// </summary>
    public static string BackLine => Lang.T("Sign in and your streak and badges come right back.");
    public static string StartFresh => Lang.T("Start fresh");
    public static string FreshNote => Lang.T("Starting fresh doesn’t touch your old account.");
    public static string ComesBack => Lang.T("What comes back");

    /// <summary>
    /// The items in that list.
    /// </summary>
    public static string YourStreak => Lang.T("Your streak");
    public static string YourBadges => Lang.T("Your badges");
    public static string YourGarden => Lang.T("Your garden");
    public static string Warrior => Lang.T("Warrior");

    /// <summary>
    /// A single status label.
    /// </summary>
    public static string SignedIn => Lang.T("Signed in");
}
