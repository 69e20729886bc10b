// CalneTo — the step list: every step on one line, what it's called, how far
// it has got, and what a screen reader is to say about it.

using CalneTo.Core.Languages;

namespace CalneTo.Core.Setup;

/// <summary>
/// How one step shows on the list: which of the steps it stands for, where it
/// stands, and what a screen reader says about it.
/// </summary>
/// <remarks>
/// Nothing is said about a step the service hasn't answered about (STARTUP.md,
/// state one): the line says "Checking…" until there's something to say.
/// </remarks>
public sealed record StepItem(
    SetupLayer Layer,
    int Number,
    string Title,
    StepMark Mark,
    string StateWord,
    string Spoken);

/// <summary>
/// The step list, on the strings and the marks they show, and the page for a
/// step with one thing left to do.
/// </summary>
/// <remarks>
/// A layer nothing has been published for yet says "Checking…", never "Off":
/// that's a statement about the protection, and nothing has asked it.
/// </remarks>
public static class SetupWords
{
    /// <summary>The heading while protection is being switched on.</summary>
    public static string Ready => Lang.T("Getting ready…");

    /// <summary>The line under it while the first checks run.</summary>
    public static string ReadyLine => Lang.T("Switching on your protection.");

    /// <summary>The heading over a list with a step that didn't go on.</summary>
    public static string AlmostReady => Lang.T("Almost ready");

    /// <summary>The line under it.</summary>
    public static string AlmostLine => Lang.T("One thing didn’t switch on. Fix it and I’m on guard.");

    /// <summary>What the fix button on a step's page is called.</summary>
    public static string Fix => Lang.T("Fix");

    /// <summary>How long it takes before the wait is said to be taking long.</summary>
    public static readonly TimeSpan Slow = TimeSpan.FromSeconds(20);

    /// <summary>The ember's label while it's waiting out that wait at the panel.</summary>
    public static string HurryLabel => Lang.T("Ember. Click to stop waiting");

    /// <summary>What's announced when the last step goes on and the page shows everything on.</summary>
    /// <remarks>
    /// The heading and the readings say it on screen too: this is the
    /// one event a screen reader has to be told (FEATURES.md standard two).
    /// </remarks>
    public static string OnGuardSpoken => Lang.T("I’m on guard.");

    /// <summary>The words over the ember on the waiting strip.</summary>
    public static string ReadyLabel(ReadyItem item, bool failed) => item switch
    {
        ReadyItem.AdultSites when failed => Lang.T("Couldn’t switch on website blocking"),
        ReadyItem.AdultSites => Lang.T("Adult websites blocked in every browser and app"),
        ReadyItem.PrivateWindows when failed => Lang.T("Couldn’t cover private windows"),
        ReadyItem.PrivateWindows => Lang.T("Private windows covered"),
        _ => "",
    };

    /// <summary>The step list's heading.</summary>
    public static string ListTitle => Lang.T("Switch on");

    /// <summary>Under the list: where the check comes from.</summary>
    public static string Footnote => Lang.T("Each step ticks only when CalneTo Service says it’s done.");

    /// <summary>The button on a step's page that opens the skip sheet.</summary>
    public static string NotNow => Lang.T("Not now");

    /// <summary>The button that asks the service again.</summary>
    public static string CheckAgain => Lang.T("Check again");

    /// <summary>The skip-sheet heading.</summary>
    public static string SkipTitle => Lang.T("Skip for now?");

    /// <summary>The skip-sheet line.</summary>
    public static string SkipLine => Lang.T("I can’t block anything until I’m on, and your streak won’t start.");

    /// <summary>The skip-sheet stay button: back to the work.</summary>
    public static string SkipStay => Lang.T("Turn on protection");

    /// <summary>The skip-sheet destructive button.</summary>
    public static string SkipLeave => Lang.T("Skip for now");

    /// <summary>The heading of one step's row.</summary>
    public static string Title(SetupLayer layer) => layer switch
    {
        SetupLayer.Service => "CalneTo Service",
        SetupLayer.Routing => Lang.T("Every browser and app"),
        SetupLayer.NetworkLock => Lang.T("Network lock"),
        SetupLayer.Guard => Lang.T("Backup guard"),
        _ => "",
    };

    /// <summary>How far the service says a step has got.</summary>
    public static string StateWord(SetupStatus status) => status switch
    {
        SetupStatus.On => Lang.T("On"),
        SetupStatus.Checking => Lang.T("Checking…"),
        SetupStatus.Starting => Lang.T("Switching on") + "…",
        SetupStatus.Off => Lang.T("Off"),
        SetupStatus.CantRead => Lang.T("Can’t read"),
        _ => "",
    };

    /// <summary>
    /// The step the highlight shows: the first of the chain that isn't on
    /// yet, or null when they're all on.
    /// </summary>
    public static SetupLayer? Current(IReadOnlyDictionary<SetupLayer, SetupStatus> states) =>
        WindowsSetup.Layers.Cast<SetupLayer?>()
            .FirstOrDefault(l => !states.TryGetValue(l!.Value, out SetupStatus s) ||
                s != SetupStatus.On);

    // The list, top to bottom, in the order the service gets to them, with
    // what each says about itself to a screen reader.
    public static IReadOnlyList<StepItem> Items(IReadOnlyDictionary<SetupLayer, SetupStatus> states)
    {
        // The highlighted layer is the first in Layers that isn't On, and a missing entry counts
        // as not On. With Service On, Routing Starting, NetworkLock Starting and Guard Off it is
        // Routing. The cast to SetupLayer? in Current lets "none left" be null rather than the
        // default SetupLayer.
        SetupLayer? current = Current(states);
        // This is the total each row speaks; with Layers as it stands, four.
        var count = WindowsSetup.Layers.Count;
        List<StepItem> items = [];

        // The loop runs over positions rather than a foreach, so each row's 1-based number comes
        // from the index.
        for (var i = 0; i < count; i++)
        {
            // Rows follow the order of Layers, so Number and the spoken position match the order
            // the service works through.
            SetupLayer layer = WindowsSetup.Layers[i];
            // A layer with no entry shows as Checking, never Off, so the list claims nothing it
            // hasn't been told.
            SetupStatus status = states.TryGetValue(layer, out SetupStatus s)
                ? s : SetupStatus.Checking;
            // Arm order matters. On is always Done. Every other layer that isn't the highlighted
            // one is Later, even if it is Off or CantRead. Only the highlighted layer can be
            // Working (Checking or Starting) or Denied (Off or CantRead). With the example above
            // the marks are Done, Working, Later, Later, so Guard's Off stays hidden until Routing
            // and NetworkLock are On.
            StepMark mark = status switch
            {
                SetupStatus.On => StepMark.Done,
                _ when layer != current => StepMark.Later,
                SetupStatus.Checking or SetupStatus.Starting => StepMark.Working,
                _ => StepMark.Denied,
            };
            // Only finished rows and the highlighted one carry a state word. Rows waiting their
            // turn get an empty string, so NetworkLock, Starting behind Routing, shows and speaks
            // no state.
            string state = status == SetupStatus.On || layer == current ? StateWord(status) : "";
            // The four-slot template is picked only when there is a state word to fill its last
            // slot. Otherwise the row is spoken with just its position and title.
            string spoken = state.Length > 0
                ? Lang.F("Step {0} of {1}: {2}. {3}",
                    i + 1, count, Title(layer), state)
                : Lang.F("Step {0} of {1}: {2}",
                    i + 1, count, Title(layer));

            // Number is the same 1-based i + 1 the spoken line uses, so what is shown and what is
            // read agree.
            items.Add(new StepItem(layer, i + 1, Title(layer), mark, state, spoken));
        }

        // There is one item per layer, always in Layers order, whatever keys the dictionary holds.
        return items;
    }

    /// <summary>The page while the first read is still coming: nothing is said about a step.</summary>
    public static StepPage Checking =>
        new(Lang.T("Checking…"),
            Lang.T("Nothing is said about a step until CalneTo Service has answered."),
            null, null,
            new StepStatusLine(Lang.T("Checking…"), true),
            StepEmber.Watching);

    /// <summary>The page for the step that has one thing left to do.</summary>
    public static StepPage Page(SetupLayer layer, SetupStatus status, bool slow = false)
    {
        // Every page offers the skip sheet; the pages for a miss also ask again.
        StepButton neverMind = new(NotNow, StepPress.SkipSheet);
        // This button is used twice: as the primary button on the Off pages and inside the slow
        // Starting line.
        StepButton again = new(CheckAgain, StepPress.CheckAgain);
        // A local function, so each Starting arm builds its own line. When slow is set by the
        // caller, it adds the "taking longer" text and the Check again button to the line.
        StepStatusLine Starting() => slow
            ? new StepStatusLine(Lang.T("Switching on") + "…", true,
                Lang.T("This is taking longer than usual."), again)
            : new StepStatusLine(Lang.T("Switching on") + "…", true);

        // Each guarded arm sits before the plain arm of its status, which then catches every other
        // layer. The CantRead page has no primary button, only the skip. Off pages ask again,
        // while Starting pages offer only the skip and the status line. On has no arm of its own
        // and falls to the Checking page, as Checking does.
        return status switch
        {
            SetupStatus.Checking => Checking,

            SetupStatus.CantRead =>
                new StepPage(Lang.T("This copy of CalneTo can’t switch me on."),
                    Lang.T("Only CalneTo as installed on this PC can ask its service how protection stands. Open CalneTo from the Start menu."),
                    null, neverMind, null, StepEmber.Caring),

            SetupStatus.Off when layer == SetupLayer.Service =>
                new StepPage(Lang.T("CalneTo Service isn’t answering."),
                    Lang.T("Restart your PC. If I’m still quiet after that, install CalneTo again: your streak stays with your account."),
                    again, neverMind, null, StepEmber.Worried),

            SetupStatus.Off when layer == SetupLayer.Guard =>
                new StepPage(Lang.T("My backup guard isn’t running."),
                    Lang.T("It keeps me on guard if anything stops me. Restart your PC. If it’s still off, install CalneTo again."),
                    again, neverMind, null, StepEmber.Worried),

            SetupStatus.Off =>
                new StepPage(Lang.T("That didn’t switch on."),
                    Lang.T("Restart your PC. If it’s still off, install CalneTo again: your streak stays with your account."),
                    again, neverMind, null, StepEmber.Worried),

            SetupStatus.Starting when layer == SetupLayer.Routing =>
                new StepPage(Lang.T("I’m putting myself in front of every browser and app."),
                    Lang.T("Windows takes a moment to switch this on. Nothing to do: I’ll move on by myself."),
                    null, neverMind, Starting(), StepEmber.Determined),

            SetupStatus.Starting when layer == SetupLayer.NetworkLock =>
                new StepPage(Lang.T("I’m locking the network."),
                    Lang.T("This goes on once every browser and app goes through me. Nothing to do: I’ll move on by myself."),
                    null, neverMind, Starting(), StepEmber.Determined),

            SetupStatus.Starting =>
                new StepPage(Lang.T("Switching on") + "…",
                    Lang.T("Nothing to do: I’ll move on by myself."),
                    null, neverMind, Starting(), StepEmber.Determined),

            _ => Checking,
        };
    }
}
