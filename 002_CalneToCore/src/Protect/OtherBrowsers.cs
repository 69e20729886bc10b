/*
 * Holds the wording for the "Other browsers and Tor" switch and the logic its manager page needs.
 * Found runs each candidate through BrowserIdentity.Judge and keeps the blocked ones as a
 * deduplicated list sorted by name. AskLine and Names turn that list into a sentence, and
 * DefaultWarning checks whether the default browser is among them. Spec exposes the switch as a
 * PowerSpec that reads and writes Workarounds.NewBrowsers. TorLine and RowLine only read the
 * policy and never change it.
 */
using CalneTo.Core.Guard;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>One browser found on this PC and cut off from the internet. The<br/>
/// manager's page lists these under "On this PC", and the ask names them.</summary>
public sealed record FoundBrowser(string Name, string Path, BrowserKind Kind);

/// <summary>One program to judge, with what's known about it already: the<br/>
/// collected facts, whether the registry offers it, and its display name.</summary>
public sealed record BrowserCandidate(ProgramFacts Facts, bool Registered, string? DisplayName);

/// <summary>"Other browsers and Tor" on the manager's page: the wording, the<br/>
/// found list, and the switch itself.<br/>
/// Specification: Protect — Other browsers.md.
/// </summary>
public static class OtherBrowsers
{
    /// <summary>The Windows Settings page for default apps.</summary>
    public const string WindowsDefaultApps = "ms-settings:defaultapps";

    /// <summary>The switch's title.</summary>
    public static string Title => Lang.T ("Other browsers and Tor");

    /// <summary>
    /// Shown by RowLine when Workarounds.NewBrowsers is true.
    /// </summary>
    public static string OnLine => Lang.T ("No internet for them");

    /// <summary>
    /// Shown by RowLine when the switch is off or there is no policy.
    /// </summary>
    public static string OffLine => Lang.T ("Browsers without CalneTo lose the internet");

    /// <summary>Says who loses the internet, and says it separately for Tor.</summary>
    public static string PageLine => Lang.T ("Browsers without CalneTo, and Tor, get no internet while this is on.");

    /// <summary>
    /// The browsers named here are the same ones AskLine, AskNoneLine and KeepNone call unaffected,
    /// so the wordings must change together.
    /// </summary>
    public static string Footnote => Lang.T ("Chrome, Edge, Brave and Firefox keep their internet.");

    /// <summary>The steps the manager's page shows.</summary>
    public static IReadOnlyList<string> Steps =>
    [
        Lang.T ("CalneTo makes up a list of the other browsers on this PC. Each is given an address no one else can reach, for that sitting."),
        Lang.T ("The blocker sits in front of DNS, and DNS-over-HTTPS goes over the same door. Only the listed browsers get through."),
        Lang.T ("A browser installed after that sits behind the next managed sitting, and the list above names what it would lose."),
    ];

    /// <summary>The heading of the found list.</summary>
    public static string OnThisPc => Lang.T ("On this PC");

    /// <summary>While the search runs.</summary>
    public static string Reading => Lang.T ("Looking for browsers on this PC…");

    /// <summary>The found list's text when the PC has no other browsers.</summary>
    public static string NoneFound => Lang.T ("No other browsers on this PC");

    /// <summary>A found row's badge.</summary>
    public static string NoInternet => Lang.T ("No internet");

    /// <summary>A found row's change, said before the switch is on.</summary>
    public static string WouldLose => Lang.T ("Loses the internet when this is on");

    /// <summary>The ask shown before the switch turns on.</summary>
    public static string AskTitle => Lang.T ("Turn on Other browsers and Tor?");

    /// <summary>
    /// AskLine uses this when the found list is empty, so the ask never names an empty list.
    /// </summary>
    public static string AskNoneLine => Lang.T ("No other browsers on this PC. Any you add won’t go online. Chrome, Edge, Brave and Firefox work as before.");

    /// <summary>The choice's two headings.</summary>
    public static string KeepTitle => Lang.T ("Keep their internet");

    /// <summary>
    /// Heading over the found browsers, beside KeepTitle.
    /// </summary>
    public static string LoseTitle => Lang.T ("Lose their internet");

    /// <summary>The Keep side when none of those browsers is installed.</summary>
    public static string KeepNone => Lang.T ("Chrome, Edge, Brave and Firefox keep their internet. None of them is on this PC yet.");

    /// <summary>Tor can't connect while the adult blocker is on, with this<br/>
    /// switch on or off. Null when the adult blocker is off.</summary>
    public static string? TorLine(PolicyDocument? policy) =>
        policy?.Blocker.Adult == true ? Lang.T ("Tor can’t connect while the adult blocker is on, with this switch on or off.") : null;

    /// <summary>The ask's actions: one backs out without writing, the other<br/>
    /// turns the switch on.</summary>
    public static string NotNow => Lang.T ("Not now");

    /// <summary>
    /// Accepting action for the ask headed by AskTitle.
    /// </summary>
    public static string TurnOn => Lang.T ("Turn on");

    /// <summary>Offered on a row whose browser is the default.</summary>
    public static string ChooseDefault => Lang.T ("Choose another default");

    /// <summary>One row's state line.</summary>
    public static string RowLine(PolicyDocument? p) =>
        p?.Workarounds.NewBrowsers == true ? OnLine : OffLine;

    /// <summary>The ask's line, naming the browsers found. When the PC has none,<br/>
    /// it uses AskNoneLine.</summary>
    public static string AskLine(IReadOnlyList<FoundBrowser> found) =>
        found.Count == 0
            ? AskNoneLine
            : Lang.F ("Browsers CalneTo can’t reach won’t go online: {0} on this PC, and any other you add. Chrome, Edge, Brave and Firefox work as before.",
                Names ([.. found.Select (f => f.Name)]));

    /// <summary>The names joined as "A, B and C".</summary>
    public static string Names(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => Lang.F ("{0} and {1}", string.Join (", ", names.Take (names.Count - 1)), names[^1]),
    };

    /// <summary>A warning when the default browser is one of the browsers the<br/>
    /// switch cuts off: links would open in it and fail to load. Null when there<br/>
    /// is no default path, or when the default is not among the found ones.</summary>
    public static string? DefaultWarning(IReadOnlyList<FoundBrowser> found, string? defaultBrowserPath)
    {
        // Both the default path and each found path go through WindowsApps.Normalize, so they are
        // compared in the same form.
        var path = WindowsApps.Normalize (defaultBrowserPath);
        // A null from Normalize leaves nothing to compare, so there is no warning.
        if (path is null) return null;
        // The first found browser whose normalized path matches, ignoring case, is the one named.
        var doomed = found.FirstOrDefault (f => string.Equals (
            WindowsApps.Normalize (f.Path), path, StringComparison.OrdinalIgnoreCase));
        // Example: if Opera was found at path P and the default browser is P, the warning names
        // Opera; any other default gives null.
        return doomed is not null
            ? Lang.F ("{0} is your default browser. Links you open will open in it and won’t load.", doomed.Name)
            : null;
    }

    /// <summary>The blocked browsers among the candidates. Each name appears<br/>
    /// once, and the list is in alphabetical order. Empty when the PC has none.</summary>
    public static IReadOnlyList<FoundBrowser> Found(IEnumerable<BrowserCandidate> candidates,
        string installFolder, string windowsFolder)
    {
        // Fails before the dictionary is built, rather than partway through.
        ArgumentNullException.ThrowIfNull (candidates);
        // Keyed by name ignoring case, so "Opera" and "opera" from two paths collapse into one
        // row.
        var byName = new Dictionary<string, FoundBrowser> (StringComparer.OrdinalIgnoreCase);
        foreach (var (facts, registered, displayName) in candidates)
        {
            // The verdict alone decides whether the program is blocked, and gives its kind and
            // possibly its name.
            var v = BrowserIdentity.Judge (facts, registered, installFolder, windowsFolder);
            // Candidates that are not blocked add nothing, not even a name to the dictionary.
            if (!v.Blocked) continue;
            // The verdict's name first, then the display name, then the file name.
            var name = v.Name ?? WindowsApp.Blank (displayName)
                ?? Path.GetFileNameWithoutExtension (WindowsApps.FileName (facts.Path));
            // The first one with a name wins, so the same name never repeats.
            byName.TryAdd (name, new (name, facts.Path, v.Kind));
        }
        // Sorting by name, ignoring case, makes the list independent of the order the candidates
        // arrived in.
        return [.. byName.Values.OrderBy (f => f.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The switch for the manager's power frame, read and written<br/>
    /// through Workarounds.NewBrowsers.</summary>
    public static PowerSpec Spec { get; } = new (
        Title, PolicyField.NewBrowsers,
        p => p.Workarounds.NewBrowsers,
        p => p.Workarounds.NewBrowsers = true,
        p => p.Workarounds.NewBrowsers = false);
}
