/*
 * Builds every line of text the Sites & words page shows, as static properties and pure functions
 * that take counts, a row or a sorted entry and return a string, so the page only has to pick one.
 * Most members come in pairs: a sites form and a words form chosen by BlockList, with shorter
 * overloads that fall back to the sites form. Time-dependent text takes `now` plus an optional
 * culture and zone, and hands the formatting to SleepWords. Nothing is stored, and each
 * expression-bodied property runs its Lang call again on every read. The records at the end carry
 * lock state for the page to read.
 */
using System.Globalization;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>The words on screen for the Sites &amp; words page. There is no window or input of
/// its own here, so the wording can be checked without one and both platforms can print the
/// same thing.</summary>
public static class SitesWords
{
    // The two lists.
    public static string Title => Lang.T("Sites & keywords");

    // What each tab holds.
    public static string SitesTab => Lang.T("Sites");
    public static string WordsTab => Lang.T("Words");

    public static string WhichList => Lang.T("Which list");
    /// <summary>Each tab gets its own box.</summary>
    public static string Field => Lang.T("Search or add a site");
    /// <summary>
    /// Placeholder for the Words tab's box. FieldOf chooses between this and Field.
    /// </summary>
    public static string WordField => Lang.T("Search or add a word");
    public static string Clear => Lang.T("Clear the search");
    // The lines that say where an item comes into force. Sites go on the computer as a whole,
    // words only in browsers, so the two say different things.
    public static string SitesWhere => Lang.T("Blocked in every app on this PC.");
    public static string WordsWhere => Lang.T("Blocked in searches and pages in your browsers.");
    public static string PasteLine => Lang.T("Sites go on Sites, words on Words.");
    public static string PasteSitesLine => Lang.T("Each one goes on your list.");
    public static string SeeWarrior => Lang.T("See Warrior");
    public static string Select => Lang.T("Select");
    public static string SelectAll => Lang.T("Select all");
    public static string Done => Lang.T("Done");
    /// <summary>The word rows start hidden. The switch is this one.</summary>
    public static string ShowWords => Lang.T("Show words");
    public static string HideWords => Lang.T("Hide words");
    /// <summary>
    /// Explains why the word rows start hidden, next to the ShowWords and HideWords switch.
    /// </summary>
    public static string HiddenLine => Lang.T("Hidden by default, in case someone is looking at your screen.");
    public static string Keep => Lang.T("Keep it");
    public static string Remove => Lang.T("Remove");
    public static string Copy => Lang.T("Copy");
    public static string EmptyTitle => Lang.T("No sites of your own yet");
    public static string EmptyLine => Lang.T("Type a site above and press Enter.");
    public static string WordsEmptyTitle => Lang.T("No words of your own yet");
    public static string WordsEmptyLine => Lang.T("Type a word or phrase above. It’s hidden here once it’s added.");
    public static string NoMatch => Lang.T("Nothing on your list matches.");
    public static string EachWaits => Lang.T("Each waits 72 hours first, then can go.");
    public static string StartWaits => Lang.T("Start the waits");
    public static string Cancel => Lang.T("Cancel");
    public static string Kept => Lang.T("Kept. It stays blocked.");
    public static string Undo => Lang.T("Undo");
    public static string EmberLists => Lang.T("Ember’s adult lists");
    public static string OpenBlocker => Lang.T("Opens the Adult content blocker");
    public static string LockOn => Lang.T("Uninstall lock is on");
    public static string LockOnLine => Lang.T("Removing a site or a word takes 72 hours. Adding is instant.");
    public static string LockOff => Lang.T("No Uninstall lock");
    public static string LockOffLine => Lang.T("Adding and removing are both instant.");
    public static string ManyTitle => Lang.T("Add many at once");
    public static string ManyLine => Lang.T("Paste a list with commas between them. Each goes on its own list.");
    // What the plan will and won't carry. Free covers two of your own sites and two of your own
    // words, separately.
    public static string Free => Lang.F("of {0} free sites", 2);
    public static string FreeWords => Lang.F("of {0} free words", 2);
    public static string OfferTitle => Lang.T("Block more sites");
    /// <summary>
    /// The 1,000 and 200 in these lines are part of the text and must agree with the numbers in
    /// WarriorCapOf.
    /// </summary>
    public static string OfferLine => Lang.T("Free covers 2 of your own sites. Warrior blocks up to 1,000.");
    public static string OfferWordsTitle => Lang.T("Block more words");
    public static string OfferWordsLine => Lang.T("Free covers 2 of your own words. Warrior blocks up to 200.");

    /// <summary>
    /// The flag says whether the maintained adult lists are on. When they are off, the line still
    /// tells the user that their own entries block.
    /// </summary>
    public static string EmberListsLine(bool on) => on
        ? Lang.T("Kept up to date by Ember. Your sites and words add to them.")
        : Lang.T("Off. Your own sites and words still block.");

    // The ceiling Warrior raises each list to.
    public static string WarriorCap => WarriorCapOf(BlockList.Sites);
    /// <summary>
    /// Sites get 1000 and anything else gets 200. The number is formatted with N0 under the
    /// invariant culture, so 1000 always becomes "1,000", matching the separator written into
    /// OfferLine.
    /// </summary>
    public static string WarriorCapOf(BlockList kind) =>
        Lang.F("Up to {0} with Warrior", (kind == BlockList.Sites ? 1000 : 200).ToString("N0", CultureInfo.InvariantCulture));

    /// <summary>
    /// Any kind other than Sites gets the words form. FreeOf below follows the same rule.
    /// </summary>
    public static string FieldOf(BlockList kind) => kind == BlockList.Sites ? Field : WordField;
    public static string FreeOf(BlockList kind) => kind == BlockList.Sites ? Free : FreeWords;

    /// <summary>
    /// Count-only overload that always uses the sites wording.
    /// </summary>
    public static string Overline(int count) => Overline(BlockList.Sites, count);
    /// <summary>
    /// The count goes in as given, with no singular form, so 1 reads "Your sites · 1 · newest
    /// first".
    /// </summary>
    public static string Overline(BlockList kind, int count) =>
        kind == BlockList.Sites ? Lang.F("Your sites · {0} · newest first", count)
                                : Lang.F("Your words · {0} · newest first", count);

    // What the pill beside a row says.
    public static string Pill(SiteRow row, DateTimeOffset now, CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // A freshly added row says so before its removal state is looked at, even if a wait is
        // already recorded.
        if (row.Fresh) return Lang.T("Just added");
        // Each timed case needs Until. A Waiting, Ready or Held row with a null Until falls to the
        // default and reads as plainly blocked. Waiting shows the time left (Until minus now).
        // Ready shows until when the item can go. The default wording follows the row's kind:
        // sites block everywhere, words only in browsers.
        return row.Removal.Kind switch
        {
            TurnOffKind.Waiting when row.Removal.Until is { } until
                => Lang.F("Removing in {0}", SleepWords.Left(until - now)),
            TurnOffKind.Ready when row.Removal.Until is { } can
                => Lang.F("Can go now · until {0}", SleepWords.ShortWithTime(can, now, culture, zone)),
            TurnOffKind.Held when row.Removal.Until is { } by
                => SleepWords.LockedUntil(by, now, culture, zone),
            _ => row.Kind == BlockList.Sites ? Lang.T("Blocked everywhere") : Lang.T("Blocked in browsers"),
        };
    }

    public static string RemoveLabel(string item) => Lang.F("Remove {0}", item);
    /// <summary>A word's label does not name it.</summary>
    public static string RemoveLabel(BlockList kind, string item) =>
        kind == BlockList.Sites ? RemoveLabel(item) : Lang.T("Remove this word");

    public static string AddButton => Lang.T("Add");
    public static string AddMany => Lang.T("Add many");
    public static string AddManyLine => Lang.T("Paste sites and words, one per line or with commas between them. You see them here before they go on.");
    public static string OnePerLine => Lang.T("One per line");
    public static string NothingYet => Lang.T("Nothing to add yet.");
    /// <summary>The several-at-once step's title, line, eyebrow and the hint in its box.</summary>
    public static string SitesPlaceholder => Lang.T("Add sites and words");
    public static string H1 => Lang.T("Each one goes on its own list once you add it.");
    public static string H2 => Lang.T("Several at once");
    public static string BoxHint => Lang.T("example.com, another.com, a word");
    public static string Suggestions => Lang.T("Suggestions");
    // Searching the hidden words without opening them.
    public static string HiddenSearch(int n) => n == 1
        ? Lang.T("1 hidden word. Show words to search it.")
        : Lang.F("{0} hidden words. Show words to search them.", n);
    /// <summary>
    /// Gives only the letter count, so a hidden word's row can be announced without revealing the
    /// word.
    /// </summary>
    public static string HiddenWord(int letters) => Lang.F("Hidden word, {0} letters", letters);
    /// <summary>
    /// Zero selected turns into a prompt instead of "0 selected".
    /// </summary>
    public static string Picked(int n) => n == 0 ? Lang.T("Pick the ones to remove") : Lang.F("{0} selected", n);
    /// <summary>
    /// Sites-only overload. The empty word list sends it to the single-site line or to the count
    /// line.
    /// </summary>
    public static string Added(IReadOnlyList<string> sites) => Added(sites, Array.Empty<string>());
    public static string Added(IReadOnlyList<string> sites, IReadOnlyList<string> words)
    {
        // A single site is named, but a single word never is, keeping words hidden. Every other
        // mix goes through Both. For example, 3 sites and 1 word gives "Blocked" followed by the
        // site count and "1 word". With nothing at all, Both returns WordCount(0).
        if (sites.Count == 1 && words.Count == 0) return Lang.F("{0} is blocked everywhere", sites[0]);
        if (words.Count == 1 && sites.Count == 0) return Lang.T("Your word is blocked in your browsers");
        return Lang.F("Blocked {0}", Both(sites.Count, words.Count));
    }

    public static string Removed(IReadOnlyList<string> items) => Removed(items, BlockList.Sites);
    public static string Removed(IReadOnlyList<string> items, BlockList kind)
    {
        // For one item, a site is named and a word is not. For more, the whole list is counted as
        // the kind given.
        if (items.Count == 1)
            return kind == BlockList.Sites ? Lang.F("Removed {0}", items[0]) : Lang.T("Removed a word");
        return Lang.F("Removed {0}", kind == BlockList.Sites ? SiteCount(items.Count) : WordCount(items.Count));
    }
    // Removing several things says when the waits end rather than "in 72 hours".
    public static string WaitStarted(IReadOnlyList<string> items, int started, int gone,
                                     DateTimeOffset? until, DateTimeOffset now,
                                     CultureInfo? culture = null, TimeZoneInfo? zone = null)
        => WaitStarted(BlockList.Sites, items, started, gone, until, now, culture, zone);

    public static string WaitStarted(BlockList kind, IReadOnlyList<string> items, int started, int gone,
                                     DateTimeOffset? until, DateTimeOffset now,
                                     CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // A null until leaves the time slot as an empty string.
        var when = until is { } u ? SleepWords.ShortWithTime(u, now, culture, zone) : "";
        // Mixed outcome is checked first. For example, gone 2 and started 3 gives "2 removed. 3
        // wait 72 hours first, until …".
        if (gone > 0 && started > 0)
            return Lang.F("{0} removed. {1} wait 72 hours first, until {2}.", gone, started, when);
        // The plural sentence is used when more than one wait started or more than one item was
        // asked for, even if started is 1.
        if (started > 1 || items.Count > 1)
            return Lang.F("The 72-hour waits started. They can go from {0}.", when);
        // A single word is not named.
        if (kind != BlockList.Sites)
            return Lang.F("The 72-hour wait started. The word can go from {0}.", when);
        // A single site is named by the first item. An empty list passes null into the pattern.
        return Lang.F("The 72-hour wait started. {0} can go from {1}.", items.FirstOrDefault(), when);
    }

    /// <summary>
    /// Site counting is shared with ProtectWords. Word counting is local, with "1 word" as its
    /// singular.
    /// </summary>
    public static string SiteCount(int n) => ProtectWords.SiteCount(n);
    public static string WordCount(int n) => n == 1 ? Lang.T("1 word") : Lang.F("{0} words", n);
    /// <summary>
    /// Drops whichever side is zero, and joins the two with "and" only when both are non-zero.
    /// </summary>
    public static string Both(int sites, int words) => sites == 0 ? WordCount(words)
        : words == 0 ? SiteCount(sites) : Lang.F("{0} and {1}", SiteCount(sites), WordCount(words));

    /// <summary>What the Add button says once what is typed has been sorted.</summary>
    public static string Add(SiteEntry entry)
    {
        // Many uses counts. Otherwise a site is preferred to a word. If both lists are empty, the
        // word slot receives null.
        if (entry.Many) return Lang.F("Add {0}", Both(entry.Sites.Count, entry.Words.Count));
        return entry.Sites.FirstOrDefault() is { } s ? Lang.F("Add {0}", s)
             : Lang.F("Add the word “{0}”", entry.Words.FirstOrDefault());
    }
    /// <summary>Says where an entry goes in. The page passes which list it is adding to.</summary>
    public static string AddLine(SiteEntry entry, bool words = false)
    {
        // A single entry gets the words line only when it has words and no sites. Anything else,
        // including an empty entry, gets the sites line.
        if (!entry.Many) return entry.Sites.Count == 0 && entry.Words.Count > 0 ? WordsWhere : SitesWhere;
        var parts = new List<string>();
        // The words flag chooses the wording that speaks of both lists ("lists", "not a site or a
        // word").
        if (entry.Already > 0) parts.Add(words ? Lang.F("{0} already on your lists", entry.Already) : Lang.F("{0} already on your list", entry.Already));
        if (entry.Skipped > 0) parts.Add(words ? Lang.F("{0} not a site or a word", entry.Skipped) : Lang.F("{0} not a site", entry.Skipped));
        // Past counts items over a limit. Full means the paid plan's top limit was reached,
        // Checking means the plan isn't known yet, and any other reason, including null, means
        // over the free allowance.
        if (entry.Past > 0) parts.Add(entry.PastReason switch
        {
            // The too-many and the check cases say a different thing.
            SiteRefusal.Full => Lang.F("{0} past Warrior’s limit", entry.Past),
            SiteRefusal.Checking => Lang.F("{0} more once your plan is checked", entry.Past),
            _ => Lang.F("{0} more with Warrior", entry.Past),
        });
        // With nothing to report, a general hint is shown. Otherwise the parts are joined with " ·
        // ", for example "1 already on your list · 2 not a site".
        return parts.Count == 0 ? (words ? PasteLine : PasteSitesLine) : string.Join(" · ", parts);
    }

    /// <summary>The line that offers the other one, or nothing when the other one was empty.</summary>
    public static (string Button, string Where)? Other(SiteEntry entry)
    {
        // A site suggestion takes priority over a word, and each comes with the line saying where
        // it blocks.
        if (entry.OtherSite is { } site) return (Lang.F("Add {0} to Sites instead", site), SitesWhere);
        if (entry.OtherWord is { } word) return (Lang.F("Add the word “{0}” to Words", word), WordsWhere);
        return null;
    }
    /// <summary>One place the reasons live, so the deck and the single-add line cannot drift.</summary>
    public static string NothingFits(SiteEntry entry, bool words = false) =>
        entry.Past > 0 && entry.PastReason is { } reason ? Refusal(reason) : AddLine(entry, words);

    /// <summary>
    /// kind only changes the NeedsWarrior wording. NotCarried reuses BrowsingWords' text, and
    /// unknown values fall back to the same checking text as Checking.
    /// </summary>
    public static string Refusal(SiteRefusal refusal, BlockList kind = BlockList.Sites) => refusal switch
    {
        SiteRefusal.NotASite => Lang.T("That isn’t a website. Try something like example.com."),
        SiteRefusal.WordLength => Lang.T("Words are 2 to 60 letters."),
        SiteRefusal.Already => Lang.T("That’s on your list already."),
        SiteRefusal.NeedsWarrior => kind == BlockList.Sites
            ? Lang.F("Your {0} free sites are in use.", 2)
            : Lang.F("Your {0} free words are in use.", 2),
        SiteRefusal.Full => Lang.T("Your list is full."),
        SiteRefusal.NotCarried => BrowsingWords.NotConnectedYet,
        SiteRefusal.Checking => Lang.T("Checking your plan…"),
        _ => Lang.T("Checking your plan…"),
    };
}

/// <summary>
/// Lock state as a kind plus optional details. The defaults let callers give only the kind.
/// </summary>
public readonly record struct LockPhase(
    LockPhaseKind Kind,
    bool CanLock = false,
    DateTimeOffset? Until = null,
    OpenerForm? Form = null,
    string? Tag = null,
    DateTimeOffset? Since = null)
{
    /// <summary>
    /// Derived from Kind alone: Locked, LockedBy and Ended count as locked. CanLock, Until and
    /// the other fields don't affect it.
    /// </summary>
    public bool IsLocked => Kind is LockPhaseKind.Locked or LockPhaseKind.LockedBy or LockPhaseKind.Ended;
}

/// <summary>
/// Pairs a key with a SleepMode WaitPhase. As a record, two instances are equal when both values
/// match.
/// </summary>
public sealed record LockWait(string Key, Core.SleepMode.WaitPhase Phase);
/// <summary>
/// One line of text and whether the thing it names is held.
/// </summary>
public sealed record LockHoldLine(string What, bool Held);
