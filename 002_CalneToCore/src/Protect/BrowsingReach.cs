/*
 * Turns the browsing status that the service returns into a per-browser state list, and from that
 * list builds the "Where it works" rows for the browsers found on this PC. Data moves in this
 * order: From(status) makes a BrowsingReach, then Rows(installed) asks StateOf for each supported
 * browser, and each WhereRow turns its state into words and into whether it can be tapped.
 * Supported links each display name to its service name, and both sides are matched through it.
 * BrowsingWords holds every text for the browsing screen: the short-video switches, the channel
 * list and the per-site daily limits.
 */
using CalneTo.Core.Protect;

namespace CalneTo.Core.Protect;

/// <summary>
/// Which browsers CalneTo sees, in the words the person will read.
///
/// <para>Three states, because they mean three different things to fix: a
/// browser CalneTo is in, one that carries CalneTo but has not been opened since,
/// and one CalneTo is not in at all (a browser with no profile on this PC does
/// not appear, which is why the list is auto-detected rather than fixed).</para>
/// </summary>
public sealed record BrowsingReach(bool Carried, IReadOnlyList<BrowserLink> Browsers)
{
    /// <summary>
    /// Not carried, with no rows, so AnyConnected is false and StateOf always answers Checking.
    /// </summary>
    public static BrowsingReach Unknown { get; } = new(false, Array.Empty<BrowserLink>());

    /// <summary>
    /// Carried is checked first, so a Connected row still counts as nothing connected when the
    /// service does not carry CalneTo.
    /// </summary>
    public bool AnyConnected => Carried && Browsers.Any(b => b.State == BrowserLinkState.Connected);

    /// <summary>
    /// Built from the browsing status the service returns. The text comes
    /// from the service, so it is matched against what CalneTo reaches rather
    /// than shown raw: an unrecognised entry is dropped, because a browser
    /// named in words nobody has translated would be screen garbage, which
    /// CalneTo does not produce.
    /// </summary>
    public static BrowsingReach From(BrowsingStatus? status)
    {
        // A null status gets the shared Unknown value rather than a new empty one.
        if (status is null)
            return Unknown;
        var rows = new List<BrowserLink>();
        // A null browser list is read as empty, so the result keeps the status's Carried flag but
        // has no rows.
        foreach (var found in status.Browsers ?? Array.Empty<BrowsingStatus.Browser>())
        {
            // Names are trimmed and lowercased before matching, so " Chrome " becomes "chrome". A
            // null name becomes "", which matches no service name, so that entry is dropped.
            var name = (found.Name ?? "").Trim().ToLowerInvariant();
            // Entries not in Supported are skipped. For a browser listed twice, only the first
            // entry is kept, even if a later one has a different state.
            if (!Supported.Any(s => s.wire == name) || rows.Any(r => r.Browser == name))
                continue;
            // State strings are matched exactly and with case. Anything else, including null or
            // "Connected", becomes Checking.
            var state = found.State switch
            {
                "connected" => BrowserLinkState.Connected,
                "needsCalneTo" => BrowserLinkState.NeedsCalneTo,
                _ => BrowserLinkState.Checking,
            };
            rows.Add(new BrowserLink(name, state));
        }
        // Rows keep the order the service listed them in, not the order of Supported.
        return new(status.Carried, rows);
    }

    /// <summary>
    /// Looks up by display name, ignoring case, and returns the state in the matching row. An
    /// unknown display name gives a null service name, which no row has, so the answer is Checking.
    /// Carried is not consulted here.
    /// </summary>
    public BrowserLinkState StateOf(string displayName)
    {
        var wire = Supported.FirstOrDefault(s =>
            string.Equals(s.displayName, displayName, StringComparison.OrdinalIgnoreCase)).wire;
        return Browsers.FirstOrDefault(b => b.Browser == wire)?.State ?? BrowserLinkState.Checking;
    }

    /// <summary>
    /// The "Where it works" rows, for the browsers that are here — the ones
    /// with a profile on this PC. Asking where Brave works on a PC with no
    /// Brave answers a question nobody was asking.
    /// </summary>
    public IReadOnlyList<WhereRow> Rows(IEnumerable<string> installed)
    {
        // Installed names go into a case-insensitive set, so duplicates merge and "chrome" matches
        // "Chrome". Rows follow the order of Supported, and names outside it are ignored:
        // {"chrome", "Safari"} gives one row, Chrome. While not carried, every row shows Checking,
        // whatever state was stored.
        var here = installed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Supported.Where(s => here.Contains(s.displayName))
            .Select(s => new WhereRow(s.displayName, Carried ? StateOf(s.displayName) : BrowserLinkState.Checking))
            .ToList();
    }

    /// <summary>The browsers CalneTo reaches, in the words the person reads.</summary>
    public static IReadOnlyList<(string displayName, string wire)> Supported { get; } = new[]
    {
        ("Edge",    "edge"),
        ("Chrome",  "chrome"),
        ("Brave",   "brave"),
        ("Firefox", "firefox"),
    };
}

/// <summary>
/// One row of the "Where it works" list: a display name and the state that picks its words.
/// </summary>
public sealed record WhereRow(string Name, BrowserLinkState State)
{
    /// <summary>
    /// Any state other than Connected or NeedsCalneTo, Checking included, shows the Checking text.
    /// </summary>
    public string Words => State switch
    {
        BrowserLinkState.Connected  => BrowsingWords.Connected,
        BrowserLinkState.NeedsCalneTo => BrowsingWords.AddCalneTo,
        _                            => BrowsingWords.Checking,
    };

    /// <summary>Whether the row takes a tap. "Checking" is a state, not an action.</summary>
    public bool Opens => State == BrowserLinkState.NeedsCalneTo;
}

/// <summary>
/// The words of the Browsing screen, in one place so they agree with each
/// other and with the lock's decision dialog.
/// </summary>
public static class BrowsingWords
{
    /// <summary>
    /// Every property here calls Languages.Lang anew on each read, so no text is cached in this
    /// class.
    /// </summary>
    public static string Reels        => Languages.Lang.T("Reels & Shorts");
    public static string ReelsLine    => Languages.Lang.T("Shorts, Reels and TikTok stay closed. Shorts and Reels in every browser CalneTo is in; TikTok everywhere on this PC.");
    public static string BlockReelsMore => Languages.Lang.T("Block Reels & more");
    public static string KeepBlocking => Languages.Lang.T("Keep blocking");
    public static string TurnOff      => Languages.Lang.T("Turn off");
    public static string LockTitle    => Languages.Lang.T("With Uninstall lock: a 72-hour wait");
    public static string LockLine     => Languages.Lang.T("Turning any of these on saves now. Turning one off takes 72 hours.");

    /// <summary>
    /// Any switch other than YouTube Shorts or Instagram Reels is named "TikTok", which is returned
    /// untranslated.
    /// </summary>
    public static string Name(Policy.VideoSwitch which) => which switch
    {
        Policy.VideoSwitch.YoutubeShorts => Languages.Lang.T("YouTube Shorts"),
        Policy.VideoSwitch.InstagramReels => Languages.Lang.T("Instagram Reels"),
        _ => "TikTok",
    };

    /// <summary>
    /// As in Name, the last branch covers TikTok and any other switch.
    /// </summary>
    public static string Line(Policy.VideoSwitch which) => which switch
    {
        Policy.VideoSwitch.YoutubeShorts => Languages.Lang.T("Shorts open as normal videos, and the Shorts shelf is hidden."),
        Policy.VideoSwitch.InstagramReels => Languages.Lang.T("The Reels tab and every reel stay shut. The rest of Instagram works."),
        _ => Languages.Lang.T("Closed in every browser and app on this PC."),
    };

    /// <summary>
    /// Fills the switch's translated name into the translated question, so "YouTube Shorts" gives
    /// "Let YouTube Shorts play again?".
    /// </summary>
    public static string OffTitle(Policy.VideoSwitch which) => Languages.Lang.F("Let {0} play again?", Name(which));
    /// <summary>
    /// Only TikTok gets the singular "It'll open" line. Shorts and Reels get the plural "They'll
    /// show".
    /// </summary>
    public static string OffLine(Policy.VideoSwitch which) => which == Policy.VideoSwitch.Tiktok
        ? Languages.Lang.T("It’ll open on this PC again. You can block it again any time.")
        : Languages.Lang.T("They’ll show again. You can block them again any time.");

    public static string WhereItWorks => Languages.Lang.T("Where it works");
    public static string Connected    => Languages.Lang.T("Connected");
    public static string AddCalneTo     => Languages.Lang.T("Add CalneTo");
    public static string Checking     => Languages.Lang.T("Checking…");
    public static string NoBrowsers   => Languages.Lang.T("No browsers found on this PC");

    /// <summary>
    /// The note under the browsers: what a browser without CalneTo does, or a
    /// nudge to add CalneTo to each one.
    /// </summary>
    public static string ReachNote(bool doorShut) =>
        doorShut
            ? Languages.Lang.T("A browser without CalneTo opens only CalneTo’s page and its store.")
            : Languages.Lang.T("Add CalneTo to each browser you use, so these work there too.");
    public static string NotConnectedYet => Languages.Lang.T("CalneTo Service needs CalneTo’s update before it can hold these. Open CalneTo again after it updates.");

    /// <summary>
    /// The YouTube channel list's card and screen, and its words. The rule is
    /// in <see cref="ChannelList"/>; these are only the words.
    /// </summary>
    public static string Channels => Languages.Lang.T("YouTube channels");

    public static string ChooseChannels => Languages.Lang.T("Choose YouTube channels");

    public static string ChannelsLine => Languages.Lang.T("Keep the YouTube you need, and nothing else.");

    public static string WhichChannels => Languages.Lang.T("Which channels play");

    public static string NeverLocked => Languages.Lang.T("Never locked");

    public static string NeverLockedLine => Languages.Lang.T("Even with Uninstall lock on. What you need from YouTube changes week to week.");

    public static string HandledByReels => Languages.Lang.T("Handled by Reels & Shorts");

    public static string AddChannel => Languages.Lang.T("Add a channel");

    public static string HandlePlaceholder => Languages.Lang.T("@ handle");

    public static string HandleLabel => Languages.Lang.T("A channel’s handle");

    public static string Add => Languages.Lang.T("Add");

    public static string NotAHandle => Languages.Lang.T("That doesn’t look like a channel handle.");

    public static string AlreadyThere => Languages.Lang.T("That channel is on the list already.");

    /// <summary>
    /// The format is translated first and the number is filled into {0} afterwards, so translations
    /// must keep the placeholder.
    /// </summary>
    public static string Full => Languages.Lang.F(
        "That’s as many channels as CalneTo keeps ({0}). Remove one to add another.",
        200);

    public static string AllowEmpty => Languages.Lang.T("No channel is on the list yet, so every video is covered. Add the channels you need.");

    public static string NoChannels => Languages.Lang.T("No channels yet. Add one by its @handle.");

    /// <summary>
    /// Off, and any mode other than Allow or Block, reads "Off".
    /// </summary>
    public static string Mode(Policy.ChannelMode mode) => mode switch
    {
        Policy.ChannelMode.Allow => Languages.Lang.T("Allow list"),
        Policy.ChannelMode.Block => Languages.Lang.T("Block list"),
        _ => Languages.Lang.T("Off"),
    };

    public static string ModeTitle(Policy.ChannelMode mode) => mode switch
    {
        Policy.ChannelMode.Allow => Languages.Lang.T("Only these channels play"),
        Policy.ChannelMode.Block => Languages.Lang.T("These channels never play"),
        _ => Languages.Lang.T("Every channel plays"),
    };

    public static string ModeLine(Policy.ChannelMode mode) => mode switch
    {
        Policy.ChannelMode.Allow => Languages.Lang.T("Every other video on YouTube gets covered, in every browser CalneTo is in. Good for study, work or music."),
        Policy.ChannelMode.Block => Languages.Lang.T("Everything else on YouTube works as normal."),
        _ => Languages.Lang.T("Reels & Shorts and the Adult content blocker still work on YouTube."),
    };

    /// <summary>The card row's second line: which of the three, and how many.</summary>
    public static string RowLine(Policy.YouTube youtube)
    {
        // Off returns its own text and shows no count.
        var mode = youtube.ChannelMode;
        // Allow or Block joins the mode's title and the count with a middle dot. Allow with 3
        // channels gives "Only these channels play · 3 channels".
        return mode == Policy.ChannelMode.Off
            ? Languages.Lang.T("All channels play")
            : ModeTitle(mode) + " · " + Count(youtube.Channels.Count);
    }

    /// <summary>
    /// Only exactly 1 takes the singular. Zero reads "0 channels".
    /// </summary>
    public static string Count(int n) =>
        n == 1 ? Languages.Lang.T("1 channel") : Languages.Lang.F("{0} channels", n);

    /// <summary>The little word by a channel, telling you what the mode means for it.</summary>
    public static string Pill(Policy.ChannelMode mode) => mode switch
    {
        Policy.ChannelMode.Allow => Languages.Lang.T("Plays"),
        Policy.ChannelMode.Block => Languages.Lang.T("Never plays"),
        _ => Languages.Lang.T("Off"),
    };

    public static string RemoveChannel(string handle) => Languages.Lang.F("Remove {0}", handle);

    public static string ShowAll(int n) => Languages.Lang.F("Show all {0}", n);

    public static string ShowFewer => Languages.Lang.T("Show fewer");

    public static string BudgetNote => Languages.Lang.T(
        "A website’s time counts in every browser CalneTo is in, together. When it’s used up, the site closes everywhere on this PC until midnight.");

    public static string SiteHeadCounted => Languages.Lang.T("Website · counted in every browser CalneTo is in");

    /// <summary>
    /// Both numbers are minutes, filled into the text in the order used, then limit.
    /// </summary>
    public static string UsedAcross(int used, int limit) =>
        Languages.Lang.F("{0} of {1} min used today, across browsers", used, limit);

    public static string SiteLimitLine(string host) => Languages.Lang.F(
        "CalneTo counts the minutes {0} is open in front, in every browser CalneTo is in, together. When they’re used up, {0} closes everywhere on this PC until midnight. A 10-minute warning comes first.", host);

    public static string BrowserShare(string browser, int minutes) =>
        Languages.Lang.F("{0} · {1} min", browser, minutes);

    public static string NothingYet => Languages.Lang.T("Nothing used today yet");

    public static string UsedToday(int used, int limit) => Languages.Lang.F("{0} of {1} minutes used today", used, limit);

    /// <summary>
    /// The name a browser shows: the known ones by their own names, anything
    /// else capitalised.
    /// </summary>
    public static string BrowserName(string raw) => raw switch
    {
        "chrome" => "Chrome",
        "brave" => "Brave",
        "edge" => "Edge",
        "firefox" => "Firefox",
        _ => raw.Length == 0 ? raw : char.ToUpperInvariant(raw[0]) + raw[1..],
    };
}
