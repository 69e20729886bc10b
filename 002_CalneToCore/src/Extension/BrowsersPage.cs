/*
 * Turns the browser-reach read and the extensions' status into the rows, dots and footer line the
 * Browsers settings page shows, so the window only binds finished strings and marks. Rows walks
 * browsers in page order, keeps the ones the read reports installed, and hands each to
 * ExtensionBoard.Row with its filter, reopen and link state. The dot methods map a missing status
 * to Checking, so waiting never shows as Off. Others picks the footer note from the policy, and
 * OthersLine turns that note into translated text.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Extension;

/// <summary>
/// Everything the console's Browsers page says the same way in the middle and at both ends — held here out of the
/// XAML, the shape <see cref="ExtensionBoard"/> uses, so the pins hold what a user reads, not strings scattered
/// through a window. The page adds nothing to the rows: the network filter's reach (§47.12) is
/// <see cref="BrowserReach.Settings"/> and their Win32 reads.
/// </summary>
public static class BrowsersPage
{
    /// <summary>The one line under the title.</summary>
    public static string Intro => Lang.T(
        "CalneTo in every browser on this PC. CalneTo’s DNS protection blocks adult sites in all of them anyway; "
        + "CalneTo in the browser adds searches, your words and its block page.");

    /// <summary>The locked-away card's dash, while the status has not come back — a blank pane reads as a failure.</summary>
    public static string Checking => Lang.T("Checking…");

    /// <summary>
    /// The rows, one per installed browser, in page order; nothing until the reads have an answer. A null read
    /// gives no rows, and an empty <see cref="BrowserReach.Read.Installed"/> is the genuine none-installed answer,
    /// a quiet empty list. A browser the status does not list gets a link that says none.
    /// </summary>
    public static IReadOnlyList<ExtensionRow> Rows(BrowserReach.Read? read, BrowsersStatus? status, DateTimeOffset now)
    {
        // The method returns before the status is looked at, so a status that arrives on its own
        // never produces rows.
        if (read is null) return [];
        // A status that has not come back counts as lock mode off.
        var lockMode = status?.RequireCalneTo == true;
        var rows = new List<ExtensionRow>();
        foreach (var browser in LockedBrowsers.PageOrder)
        {
            var name = LockedBrowsers.DisplayName(browser);
            // Installed is matched by display name, while the status below is matched by wire
            // name.
            if (!read.Installed.Contains(name)) continue;
            // The Browsers of each Setting this browser has (§47.12), anded — find.rs::sync_all's definition, so
            // the dot never disagrees with the answer.
            var filtered = BrowserReach.Settings.Where(s => s.Browser == name).All(read.InPlace);
            // A null Reopen list means no browser needs reopening.
            var reopen = read.Reopen?.Contains(name) == true;
            // If the status lists a browser twice, only the first entry is used.
            var shadow = status?.Browsers.FirstOrDefault(l => l.Browser == LockedBrowsers.Wire(browser));
            rows.Add(ExtensionBoard.Row(browser,
                                        status is null
                                            ? null
                                            : shadow ?? new BrowserLinkStatus(LockedBrowsers.Wire(browser), false,
                                                  "none", null, null, false, 0, null, null, null, null, null, 0,
                                                  false, false, false, false, false),
                                        lockMode, status?.LockInHolds == true, now, filtered, reopen));
        }
        // There is at most one row per browser in PageOrder, and none for browsers that are not
        // installed.
        return rows;
    }

    /// <summary>
    /// What the Mode card's dot shows: Checking, then this PC's answer. On is the lock-away Mode; Off is Lock-in OR
    /// the extensions allowed. Read off <see cref="BrowsersStatus.RequireCalneTo"/> alone.
    /// </summary>
    public static RowMark DoorMark(BrowsersStatus? status) =>
        status is null ? RowMark.Checking : status.RequireCalneTo ? RowMark.On : RowMark.Off;

    /// <summary>
    /// What the Lock-in card's dot shows: Checking, then this PC's lock-in answer —
    /// <see cref="BrowsersStatus.LockIn"/> (lock_in) unless <see cref="BrowsersStatus.LockInHolds"/> (the manifests
    /// hold) says otherwise, which is Broken (the yellow triangle).
    /// </summary>
    public static RowMark ProtectionMark(BrowsersStatus? status) =>
        status is null ? RowMark.Checking
        : !status.LockIn ? RowMark.Off
        : status.LockInHolds ? RowMark.On
        : RowMark.Broken;

    /// <summary>Which line the page's bottom wears — or neither (§47.13).</summary>
    public static OtherBrowsersNote Others(PolicyDocument? policy) =>
        policy?.Blocker is { Adult: true } ? policy.Workarounds.NewBrowsers ? OtherBrowsersNote.Closed : OtherBrowsersNote.TorOnly
                                           : OtherBrowsersNote.Unknown;

    /// <summary>The line itself; the unknown answer is not a line to say — the card above carries the present answer.</summary>
    public static string? OthersLine(OtherBrowsersNote note) => note switch
    {
        OtherBrowsersNote.Closed => Lang.T("Other browsers and Tor have no internet while the blocker is on."),
        OtherBrowsersNote.TorOnly => Lang.T(
            "Tor has no internet while the blocker is on. Other browsers get the network filter only, unless you "
            + "switch on Other browsers and Tor in Block the workarounds."),
        _ => null,
    };

    /// <summary>The white card's one line — wiring.rs::card_line by the core's own words.</summary>
    public static string BaseLine(BrowserReach.Read? read) => BrowserReach.CardLine(read);
}
