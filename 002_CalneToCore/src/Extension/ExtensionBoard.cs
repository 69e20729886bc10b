/*
 * Turns what is known about each browser's extension (whether it is installed, switched on,
 * talking and allowed) into a row with a mark, a sentence and up to two button actions. Row is the
 * single decision point, and it checks its cases in a fixed priority order. Line, Button and Link
 * then supply each row's text, button labels and destinations. Asks and Browsing run Row over
 * every browser in a BrowsersStatus, to build the list of browsers that need the user and a
 * one-word state per browser. The other classes map the browser enum to and from its wire, display
 * and program names, and hold the extension ids, store and page links, and message names.
 */
using System.Text.Json.Serialization;
using CalneTo.Core.Languages;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Extension;

/// <summary>The Browsers page's line for each browser, and the one fact the tray's icon and balloons share.</summary>
public static class ExtensionBoard
{
    /// <summary>The mark for a browser that needs the user to look at it.</summary>
    public static RowMark NeedsLook => RowMark.Value(Lang.T("Needs a look"));

    /// <summary>The verdict for one browser, read from what has been heard about it and its profiles on this PC.</summary>
    /// <param name="browser">The browser.</param>
    /// <param name="s">What the browser has said about itself, or <c>null</c> while nothing is known yet.</param>
    /// <param name="door">Whether CalneTo's redirect keeps the browser to CalneTo's page and its store.</param>
    /// <param name="privateOffByProfile">A browser-account rule turns CalneTo off in every private window there.</param>
    /// <param name="now">What time it is.</param>
    /// <param name="settingsInPlace">
    /// Whether this browser's own settings carry CalneTo's gate: <c>null</c> while they are being read,
    /// <c>false</c> while they are still being put there.
    /// </param>
    /// <param name="reopen">This browser has to be reopened to finish taking CalneTo's settings.</param>
    public static ExtensionRow Row(
        LockedBrowser browser, BrowserLinkStatus? s, bool door, bool privateOffByProfile, DateTimeOffset now,
        bool? settingsInPlace = true, bool reopen = false)
    {
        // Nothing else is read until both the report and the settings state are known, so an
        // unknown report always shows Checking, even when the settings are in place.
        if (s is null || settingsInPlace is null)
        {
            // The row carries the enum line and its rendered sentence side by side, so callers can
            // branch on the line without parsing text.
            return new ExtensionRow(browser, RowMark.Checking, ExtensionLine.Checking,
                Line(ExtensionLine.Checking, browser, door));
        }
        // A pending reopen counts only once the settings are fully in place. With settingsInPlace
        // false, the SettingsPending branch below wins instead.
        if (reopen && settingsInPlace == true)
        {
            // Reopen is the only button here, and the empty second action is passed by name.
            return new ExtensionRow(browser, RowMark.SetUp, ExtensionLine.ReopenToFinish,
                Line(ExtensionLine.ReopenToFinish, browser, door),
                ExtensionAction.Reopen, Secondary: null);
        }
        // This comes before every extension check, so while the settings are still being written,
        // no extension fault is reported.
        if (settingsInPlace == false)
        {
            return new ExtensionRow(browser, RowMark.SetUp, ExtensionLine.SettingsPending,
                Line(ExtensionLine.SettingsPending, browser, door));
        }

        // Cached because most later branches test not talking. Shadowed and TwoCopies are checked
        // before it and apply even while the extension is talking.
        var talking = s.Talking;

        // Shadowed gets no button, because none of the row actions addresses it.
        if (s.Shadowed)
        {
            return new ExtensionRow(browser, NeedsLook, ExtensionLine.Shadowed, Line(ExtensionLine.Shadowed, browser, door));
        }
        // Two or more installed copies send the user to the extensions page, where the sentence
        // asks them to keep the store copy and remove the rest.
        if (s.TwoCopies)
        {
            // OpenExtensions is the only button here. Its link comes from
            // BrowserLinks.ExtensionsPage via Link.
            return new ExtensionRow(browser, NeedsLook, ExtensionLine.TwoCopies,
                Line(ExtensionLine.TwoCopies, browser, door), ExtensionAction.OpenExtensions);
        }
        // A browser whose own settings keep the extension out is reported only while nothing is
        // talking. The sentence points to DNS protection, and there is no button.
        if (!talking && s.KeptOut)
        {
            // There is no button because the sentence says the user cannot change this setting.
            return new ExtensionRow(browser, NeedsLook, ExtensionLine.KeptOut, Line(ExtensionLine.KeptOut, browser, door));
        }

        // Installed, but not one copy is switched on: either the browser paused it for a new permission, or it is off.
        if (!talking && s.Copies > 0 && s.CopiesOn == 0)
        {
            // For example, Copies 2, CopiesOn 0 and PausedForPermissions true give
            // AllowPermission. The same counts with the flag false give SwitchedOff.
            var line = s.PausedForPermissions ? ExtensionLine.AllowPermission : ExtensionLine.SwitchedOff;
            // Both cases share the OpenExtensions button, since switching a copy back on happens
            // on the browser's extensions page.
            return new ExtensionRow(browser, NeedsLook, line,
                Line(line, browser, door),
                ExtensionAction.OpenExtensions);
        }

        // Zero copies and nothing talking means the extension was never added. This case is
        // reached only after the copies-off case, which needs Copies above zero.
        if (!talking && s.Copies is 0)
        {
            // Two buttons, in order: add from the store, then connect.
            return new ExtensionRow(browser, RowMark.SetUp, ExtensionLine.AddAndConnect,
                Line(ExtensionLine.AddAndConnect, browser, door), ExtensionAction.AddFromStore, ExtensionAction.Connect);
        }
        // TooOld is reported only when some copy is switched on. The sentence says the extension
        // updates itself, so no button is offered.
        if (!talking && s.CopiesOn > 0 && s.TooOld)
        {
            // Asks later drops this line, so an outdated extension never prompts the user.
            return new ExtensionRow(browser, RowMark.SetUp, ExtensionLine.OlderCalneTo,
                Line(ExtensionLine.OlderCalneTo, browser, door));
        }

        // No beat has ever been heard. A copy that is switched on only needs connecting, while
        // anything else is treated as not yet added.
        if (s.LastBeat is null)
        {
            // For example, Copies 1 and CopiesOn 1 give NotConnected with Connect. CopiesOn 0
            // falls back to AddAndConnect with both buttons.
            return s.CopiesOn > 0
                ? new ExtensionRow(browser, RowMark.SetUp, ExtensionLine.NotConnected,
                    Line(ExtensionLine.NotConnected, browser, door), ExtensionAction.Connect, Secondary: null)
                : new ExtensionRow(browser, RowMark.SetUp, ExtensionLine.AddAndConnect,
                    Line(ExtensionLine.AddAndConnect, browser, door), ExtensionAction.AddFromStore, ExtensionAction.Connect);
        }

        // A CalneTo that was talking and then said nothing: Connect re-asks, and it is one click.
        if (s.Running && !talking)
        {
            // This is the only branch that shows the Off mark. It offers Connect first and Reopen
            // second.
            return new ExtensionRow(browser, RowMark.Off, ExtensionLine.Quiet,
                Line(ExtensionLine.Quiet, browser, door),
                ExtensionAction.Connect, ExtensionAction.Reopen);
        }

        // A null state or "on" passes through. "paused" becomes Paused, and any other reported
        // state, such as "off", is shown as SwitchedOff.
        if (s.State is not (null or "on"))
        {
            // Only the exact string "paused" chooses Paused, and the comparison is case-sensitive.
            var line = s.State == "paused" ? ExtensionLine.Paused : ExtensionLine.SwitchedOff;
            // Neither of these rows gets a button.
            return new ExtensionRow(browser, NeedsLook,
                line,
                Line(line, browser, door));
        }
        // Only an explicit false matches, so a browser that never reports site access (null) is
        // not flagged.
        if (s.SiteAccess == false)
        {
            // Connect is offered because the sentence asks the user to open the extension's page
            // and press Allow there.
            return new ExtensionRow(browser, NeedsLook, ExtensionLine.SiteAccess,
                Line(ExtensionLine.SiteAccess, browser, door), ExtensionAction.Connect);
        }
        // When an account rule already turns the extension off in private windows, asking the user
        // to allow them is skipped. A null IncognitoAllowed is not flagged either.
        if (!privateOffByProfile && s.IncognitoAllowed == false)
        {
            // This is the last check before Connected, and like the other Needs a look rows above
            // it, it has no button.
            return new ExtensionRow(browser, NeedsLook, ExtensionLine.PrivateWindows,
                Line(ExtensionLine.PrivateWindows, browser, door));
        }

        // Every distinct profile's own beat, capped at the copies that are switched on.
        var profiles = s.CopiesOn > 0 ? Math.Min(Math.Max(s.Profiles, 1), s.CopiesOn) : Math.Max(s.Profiles, 1);
        // For example, Profiles 3 and CopiesOn 2 give min(max(3,1),2) = 2, so the sentence ends "·
        // 2 profiles". Profiles 0 and CopiesOn 0 give 1, which shows plain "Connected".
        return new ExtensionRow(browser, RowMark.On, ExtensionLine.Connected,
            Line(ExtensionLine.Connected, browser, door, profiles), Profiles: profiles);
    }

    /// <summary>The sentence a row shows for one state of one browser.</summary>
    /// <param name="line">The state.</param>
    /// <param name="browser">The browser.</param>
    /// <param name="door">Whether the browser opens only CalneTo's page and its store until CalneTo is connected.</param>
    /// <param name="profiles">How many profiles a connected CalneTo is on.</param>
    public static string Line(ExtensionLine line, LockedBrowser browser, bool door, int profiles = 0)
    {
        // Looked up once and used by every arm except Checking and Connected.
        var name = browser.DisplayName();
        // Where door is true, the sentence adds that the browser opens only the extension's page
        // and its store until the problem is fixed. Any line not listed, including one added to
        // the enum later, gets the reinstall sentence.
        return line switch
        {
            ExtensionLine.Checking => Lang.T("Checking…"),
            ExtensionLine.NotConnected => door
                ? Lang.F("CalneTo is in {0}. Connect it: until then {1} opens only CalneTo’s page and its store.", name, name)
                : Lang.F("CalneTo is in {0}. Connect it, so this PC knows it’s running and it blocks your words too.", name),
            ExtensionLine.AddAndConnect => door
                ? Lang.F("Waiting for CalneTo. {0} opens only its store until then.", name)
                : Lang.F("Add CalneTo to {0}, then connect it, so this PC knows it’s running.", name),
            ExtensionLine.Quiet => door
                ? Lang.F("CalneTo in {0} isn’t talking to this PC. Connect it again: until then {1} opens only CalneTo’s page and its store.", name, name)
                : Lang.F("CalneTo in {0} isn’t talking to this PC right now. Connect it again: it takes one click in {1}.", name, name),
            ExtensionLine.SwitchedOff => door
                ? Lang.F("CalneTo is switched off in {0}. Switch it on in its extensions: until then {1} opens only CalneTo’s page and its store.", name, name)
                : Lang.F("CalneTo is switched off in {0}. It switches itself back on while the blocker is on.", name),
            ExtensionLine.AllowPermission => door
                ? Lang.F("{0} paused CalneTo until you accept its new permission. Switch it on in its extensions and accept it: until then {1} opens only CalneTo’s page and its store.", name, name)
                : Lang.F("{0} paused CalneTo until you accept its new permission. Switch it on in its extensions and accept it.", name),
            ExtensionLine.SiteAccess =>
                Lang.F("{0} hasn’t let CalneTo onto any site, so it can’t check pages there. Open CalneTo’s page in {1} and press Allow.", name, name),
            ExtensionLine.KeptOut =>
                Lang.F("{0} is managed by your organisation, and its settings keep CalneTo out. CalneTo’s DNS protection still blocks adult sites there.", name),
            ExtensionLine.Paused =>
                Lang.F("CalneTo is paused in {0} for now. CalneTo’s DNS protection still blocks adult sites there.", name),
            ExtensionLine.PrivateWindows =>
                Lang.F("CalneTo can’t run in its private windows yet. Allow that in CalneTo’s settings in {0}.", name),
            ExtensionLine.Connected => profiles > 1
                ? Lang.T("Connected · follows this PC") + " · " + Lang.F("{0} profiles", profiles)
                : Lang.T("Connected · follows this PC"),
            ExtensionLine.OlderCalneTo =>
                Lang.F("CalneTo in {0} is an older version that can’t connect to this PC. It updates by itself, usually within a day.", name),
            ExtensionLine.TwoCopies =>
                Lang.F("CalneTo is in {0} more than once. Keep the one from {1} and remove the others on its Extensions page.",
                    name, BrowserLinks.StoreName(BrowserLinks.StoreFor(browser))),
            ExtensionLine.ReopenToFinish =>
                Lang.F("{0} was open before CalneTo’s settings came in. Reopen it to finish.", name),
            ExtensionLine.SettingsPending =>
                Lang.F("CalneTo is putting its settings in place in {0}. It takes a minute.", name),
            _ => Lang.F("Something on this PC keeps {0} from talking to CalneTo. Reinstalling CalneTo puts it right.", name),
        };
    }

    /// <summary>The label of a row's button.</summary>
    public static string Button(ExtensionAction action, LockedBrowser browser) => action switch
    {
        ExtensionAction.AddFromStore => Lang.F("Add CalneTo to {0}", browser.DisplayName()),
        ExtensionAction.Connect => Lang.T("Connect"),
        ExtensionAction.Reopen => Lang.F("Reopen {0}", browser.DisplayName()),
        _ => Lang.T("Open extensions"),
    };

    /// <summary>What to say when a browser was asked to quit and is still running.</summary>
    public static string DidntQuit(LockedBrowser browser) =>
        Lang.F("{0} didn’t quit. It may be asking about open tabs or a download: answer it, then try again.", browser.DisplayName());

    /// <summary>What to say when CalneTo took in a browser's sites and words, or <c>null</c> when there were none.</summary>
    public static string? Adopted(LockedBrowser browser, int sites, int words)
    {
        // Both counts are formatted up front, even when only one of them ends up in the sentence.
        var name = browser.DisplayName();
        // The count is passed through Lang.F, so the wording of "sites" stays in the translation
        // rather than in this code.
        var siteText = Lang.F("{0} sites", sites);
        // The same applies to "words".
        var wordText = Lang.F("{0} words", words);
        // The arm order matters: (0, 0) has to come before the wildcard arms, or nothing adopted
        // would still produce a sentence. For example, sites 5 and words 0 match (_, 0) and give
        // "…your 5 sites from …".
        return (sites, words) switch
        {
            (0, 0) => null,
            (_, 0) => Lang.F("CalneTo for Windows now has your {0} from {1}.", siteText, name),
            (0, _) => Lang.F("CalneTo for Windows now has your {0} from {1}.", wordText, name),
            _ => Lang.F("CalneTo for Windows now has your {0} and {1} from {2}.", siteText, wordText, name),
        };
    }

    /// <summary>The button beside <see cref="Adopted"/>.</summary>
    public static string AdoptedShow => Lang.T("Show");

    /// <summary>Where a row's button goes: empty for <see cref="ExtensionAction.Reopen"/>, which opens nothing.</summary>
    public static string Link(ExtensionAction action, LockedBrowser browser) => action switch
    {
        ExtensionAction.AddFromStore => BrowserLinks.Listing(browser),
        ExtensionAction.Connect => BrowserLinks.Door(browser),
        ExtensionAction.Reopen => "",
        _ => BrowserLinks.ExtensionsPage(browser),
    };

    /// <summary>The running browsers that need the user, those without CalneTo first.</summary>
    /// <param name="status">What is known about the browsers, or <c>null</c>.</param>
    /// <param name="now">What time it is.</param>
    /// <param name="dismissed">Browsers the user said they don't use.</param>
    public static IReadOnlyList<ExtensionRow> Asks(BrowsersStatus? status, DateTimeOffset now, IReadOnlySet<LockedBrowser>? dismissed = null)
    {
        // Nothing is asked when nothing is known, when the extension is not required, or while
        // DoorsGuard is set.
        if (status is null || !status.RequireCalneTo || status.DoorsGuard)
        {
            // An empty list also makes AskTitle return an empty string.
            return [];
        }

        // The rows are collected in the order of status.Browsers and only reordered by the final
        // sort.
        var asks = new List<ExtensionRow>();
        // Each entry is treated as the report for one browser and passed straight to Row.
        foreach (var link in status.Browsers)
        {
            // Entries with a browser name FromWire does not know, and browsers that are not
            // running, are skipped.
            if (LockedBrowsers.FromWire(link.Browser) is not { } browser || !link.Running)
            {
                // Skipped browsers produce no row, so a browser that is not running never prompts
                // the user.
                continue;
            }
            // A dismissed set only removes browsers. When it is null, no browser is filtered out.
            if (dismissed is not null && dismissed.Contains(browser))
            {
                // A dismissed browser is left out whatever its state.
                continue;
            }

            // door is forced to true, so every prompt uses the sentence about the browser opening
            // only the extension's page and store. Settings in place and no reopen skip the
            // settings and reopen branches.
            var row = Row(browser, link, true, status.LockInHolds, now, true, false);
            // OlderCalneTo is left out because its sentence says the extension updates itself.
            if (row.NeedsAnything && row.Line != ExtensionLine.OlderCalneTo)
            {
                // Only rows that pass both tests are kept for the prompt list.
                asks.Add(row);
            }
        }
        // OrderBy is stable, so rows that need the extension come first and each group keeps the
        // order of status.Browsers.
        return [.. asks.OrderBy(a => a.NeedsCalneTo ? 0 : 1)];
    }

    /// <summary>The title over <see cref="Asks"/>.</summary>
    public static string AskTitle(IReadOnlyList<ExtensionRow> asks)
    {
        // A null list throws here instead of being read as "nothing to ask".
        ArgumentNullException.ThrowIfNull(asks);

        // Only rows that need the extension are named in the title. Rows that only need a look
        // fall through to the last line.
        var names = asks.Where(a => a.NeedsCalneTo).Select(a => a.Browser.DisplayName()).ToList();
        // With two or more such browsers, the names are passed to OtherBrowsers.Names and the
        // plural verb is used.
        if (names.Count > 1)
        {
            // The combined names fill the plural template.
            return Lang.F("{0} need CalneTo", OtherBrowsers.Names(names));
        }
        // One browser gets the singular verb.
        if (names.Count == 1)
        {
            // The browser's display name is used directly.
            return Lang.F("{0} needs CalneTo", names[0]);
        }
        // When no row needs the extension, the title names only the first row's browser, which is
        // the first in status.Browsers order. An empty list gives an empty string.
        return asks.Count != 0 ? Lang.F("{0} needs a look", asks[0].Browser.DisplayName()) : "";
    }

    /// <summary>Each known browser's state in a word, or <c>null</c> while nothing is known.</summary>
    public static BrowsingStatus? Browsing(BrowsersStatus? status, DateTimeOffset now)
    {
        // A missing status gives null, so callers can tell "unknown" apart from "no browsers".
        if (status is null)
        {
            // This is the only null path. Once status is present, a result is always returned,
            // even when its list is empty.
            return null;
        }

        // One entry per browser with a known name, whether or not it is running.
        var browsers = new List<BrowsingStatus.Browser>();
        // Unlike Asks, this ignores Running, RequireCalneTo and any dismissed browsers.
        foreach (var link in status.Browsers)
        {
            // The same FromWire filter as in Asks.
            if (LockedBrowsers.FromWire(link.Browser) is not { } browser)
            {
                // An unknown name is skipped rather than reported with a guessed state.
                continue;
            }

            // Here door follows RequireCalneTo. Only the mark kind is used: Checking and On map to
            // their own words, and every other kind, whether a set-up step, off or needs a look,
            // becomes "needsCalneTo".
            var state = Row(browser, link, status.RequireCalneTo, status.LockInHolds, now, true, false).Mark.Kind switch
            {
                MarkKind.Checking => "checking",
                MarkKind.On => "connected",
                _ => "needsCalneTo",
            };
            // The browser's name is stored as it arrived on the wire, not re-spelled from the
            // enum.
            browsers.Add(new BrowsingStatus.Browser(link.Browser, state));
        }
        // The first argument is always true here. The null result above covers the unknown case.
        return new BrowsingStatus(true, browsers);
    }

    /// <summary>The label for dismissing a browser the user doesn't use.</summary>
    public static string NotUsing(LockedBrowser browser) =>
        Lang.F("I don’t use {0}", browser.DisplayName());

    /// <summary>Whether the lock-in is on and no longer holds.</summary>
    public static bool ProtectionLost(BrowsersStatus? status) =>
        status is not null && status.LockIn && !status.LockInHolds;
}
/// <summary>
/// The browsers CalneTo knows, named the way the extension, the user and Windows' process list spell them, and the
/// order every place lists them.
/// </summary>
public static class LockedBrowsers
{
    /// <summary>The name the extension uses for the browser.</summary>
    public static string Wire(this LockedBrowser browser) => browser switch
    {
        LockedBrowser.Chrome => "chrome",
        LockedBrowser.Edge => "edge",
        LockedBrowser.Brave => "brave",
        _ => "firefox",
    };

    /// <summary>The browser the extension named, or <c>null</c> for one CalneTo doesn't know.</summary>
    public static LockedBrowser? FromWire(string? name) => name switch
    {
        "chrome" => LockedBrowser.Chrome,
        "edge" => LockedBrowser.Edge,
        "brave" => LockedBrowser.Brave,
        "firefox" => LockedBrowser.Firefox,
        _ => null,
    };

    /// <summary>The browser's name as the user knows it.</summary>
    public static string DisplayName(this LockedBrowser browser) => browser switch
    {
        LockedBrowser.Chrome => "Chrome",
        LockedBrowser.Edge => "Edge",
        LockedBrowser.Brave => "Brave",
        _ => "Firefox",
    };

    /// <summary>The browser with this display name, or <c>null</c>.</summary>
    public static LockedBrowser? FromName(string? name) => name switch
    {
        "Chrome" => LockedBrowser.Chrome,
        "Edge" => LockedBrowser.Edge,
        "Brave" => LockedBrowser.Brave,
        "Firefox" => LockedBrowser.Firefox,
        _ => null,
    };

    /// <summary>The browser's program file name.</summary>
    public static string Program(this LockedBrowser browser) => browser switch
    {
        LockedBrowser.Chrome => "chrome.exe",
        LockedBrowser.Edge => "msedge.exe",
        LockedBrowser.Brave => "brave.exe",
        _ => "firefox.exe",
    };

    /// <summary>The browser a program file name belongs to, in any case, or <c>null</c>.</summary>
    public static LockedBrowser? FromProgram(string? fileName) => fileName?.ToLowerInvariant() switch
    {
        "chrome.exe" => LockedBrowser.Chrome,
        "msedge.exe" => LockedBrowser.Edge,
        "brave.exe" => LockedBrowser.Brave,
        "firefox.exe" => LockedBrowser.Firefox,
        _ => null,
    };

    /// <summary>The order the browsers are listed in.</summary>
    public static IReadOnlyList<LockedBrowser> All { get; } = [
        LockedBrowser.Chrome, LockedBrowser.Edge, LockedBrowser.Brave, LockedBrowser.Firefox,
    ];

    /// <summary>The order the Browsers page lists them in.</summary>
    public static IReadOnlyList<LockedBrowser> PageOrder { get; } = [
        LockedBrowser.Chrome, LockedBrowser.Brave, LockedBrowser.Firefox, LockedBrowser.Edge,
    ];
}

/// <summary>The ids and names CalneTo's browser extension goes by.</summary>
public static class CalneToExtension
{
    /// <summary>The extension's id in the Chrome Web Store, also used by Brave.</summary>
    public const string ChromeId = "gnhpojlfpbcmdeakbncoafkhfkokcjah";

    /// <summary>The id the same extension runs under in Microsoft Edge.</summary>
    public const string EdgeId = "olgkfaojefofngmceomgkccnegaligkl";

    /// <summary>The first version that can connect to this PC.</summary>
    public const string FirstConnectingVersion = "1.5.0";

    /// <summary>The id of the unpacked development build.</summary>
    public const string DevelopmentId = "padekmnhighjgohcccnkdecfkgdbkmic";

    /// <summary>The extension's id in Firefox.</summary>
    public const string FirefoxId = "calneto@calneto.app";

    /// <summary>The name the native messaging host is registered under.</summary>
    public const string NativeHostName = "in.brideza.calneto";

    /// <summary>CalneTo's extension ids on a Chromium family browser: the published ones, and the unpacked dev build.</summary>
    /// <param name="includeDevelopment">Whether the unpacked build's id is included.</param>
    public static IReadOnlyList<string> ChromiumIds(bool includeDevelopment) =>
        includeDevelopment ? [ChromeId, EdgeId, DevelopmentId] : [ChromeId, EdgeId];

    /// <summary>Every id CalneTo answers to in any browser, for matching a profile's extensions to it.</summary>
    public static IReadOnlySet<string> KnownIds { get; } = new HashSet<string>([ChromeId, EdgeId, DevelopmentId, FirefoxId], StringComparer.Ordinal);
}

/// <summary>The addresses behind each browser's Browsers page row.</summary>
public static class BrowserLinks
{
    /// <summary>The Connect page's address.</summary>
    public const string Connect = "https://connect.example/mac/connect";

    /// <summary>The same address, carrying which browser the user is trying to connect.</summary>
    public static string Door(LockedBrowser browser) => Connect + "?browser=" + browser.Wire();

    /// <summary>The store each browser installs the extension from.</summary>
    public enum Store
    {
        /// <summary>
        /// StoreFor sends both Chrome and Brave here, so Listing gives both the same page, built
        /// from ChromeId.
        /// </summary>
        ChromeWebStore,
        /// <summary>
        /// Used only for Edge, whose listing is built from EdgeId.
        /// </summary>
        EdgeAddOns,
        /// <summary>
        /// StoreFor's default arm, so any browser not named there is sent to this store.
        /// </summary>
        FirefoxAddOns,
    }

    /// <summary>The store each browser installs extensions from.</summary>
    /// <remarks>Brave reads the Chrome Web Store.</remarks>
    public static Store StoreFor(LockedBrowser browser) => browser switch
    {
        LockedBrowser.Chrome => Store.ChromeWebStore,
        LockedBrowser.Edge => Store.EdgeAddOns,
        LockedBrowser.Brave => Store.ChromeWebStore,
        _ => Store.FirefoxAddOns,
    };

    /// <summary>The store's name.</summary>
    public static string StoreName(Store store) => store switch
    {
        Store.ChromeWebStore => "Chrome Web Store",
        Store.EdgeAddOns => "Edge Add-ons",
        _ => "Firefox Add-ons",
    };

    /// <summary>The store page CalneTo's extension is published at.</summary>
    public static string Listing(LockedBrowser browser) => StoreFor(browser) switch
    {
        Store.ChromeWebStore => "https://chromewebstore.google.com/detail/" + CalneToExtension.ChromeId,
        Store.EdgeAddOns => "https://microsoftedge.microsoft.com/addons/detail/" + CalneToExtension.EdgeId,
        _ => "https://addons.mozilla.org/firefox/addon/calneto/",
    };

    /// <summary>The browser's own extensions page.</summary>
    public static string ExtensionsPage(LockedBrowser browser) => browser switch
    {
        LockedBrowser.Chrome or LockedBrowser.Brave => "chrome://extensions/",
        LockedBrowser.Edge => "edge://extensions/",
        _ => "about:addons",
    };
}

/// <summary>The names of the messages the extension sends this PC.</summary>
public static class ExtensionOps
{
    /// <summary>A profile saying it is open, and which sites it blocks.</summary>
    public const string Beat = "browser-beat";

    /// <summary>A page in the browser asking for a blocked site.</summary>
    public const string Request = "browser-request";

    /// <summary>A browser saying what CalneTo has been given there.</summary>
    public const string Usage = "browser-usage";

    /// <summary>A browser asking what CalneTo should do now.</summary>
    public const string Watch = "browser-watch";

    /// <summary>What a browser last said is in its copy of the rules.</summary>
    public const string Copies = "browser-copies";

    /// <summary>The browser has heard its answer.</summary>
    public const string Take = "browser-take";

    /// <summary>A browser saying it applied what it was sent.</summary>
    public const string Applied = "browser-applied";

    /// <summary>A browser's pass message.</summary>
    public const string Pass = "browser-pass";

    /// <summary>How long a browser's question is watched on this side.</summary>
    public static readonly TimeSpan WatchFor = TimeSpan.FromSeconds(25);

    /// <summary>How many watches a native host keeps for one connection at once.</summary>
    public const int MaxWatches = 32;
}

/// <summary>What the browser asked its question with.</summary>
/// <param name="Record">The beat or the copies message.</param>
/// <param name="Known">The answer in hand when it arrived.</param>
/// <param name="Closed">The connection went away while this was being read.</param>
public sealed record BeatAsk(
    [property: JsonPropertyName("record")] Beat Record,
    [property: JsonPropertyName("known")] long Known,
    [property: JsonPropertyName("closed")] bool Closed = false);
