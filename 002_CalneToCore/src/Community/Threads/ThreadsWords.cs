/*
 * Supplies the user-facing text for the community threads screens: feeds and sorting, joining and
 * leaving communities, reading and replying, reporting, composing a thread and the author's own
 * list. Each member is a static property or a small static method. It hands an English phrase to
 * Lang.T, or a format string and arguments to Lang.F, and returns the result. Nothing is stored,
 * so every read makes a fresh call. The methods choose one phrase from an enum value, a count or
 * an optional time string. Refusal maps the kinds of a ThreadsRefusal onto messages and reuses
 * several composer properties, so both places show the same wording.
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>
/// A static holder with no fields. Callers read members directly, as in ThreadsWords.Join, and need
/// no instance or setup call first.
/// </summary>
public static class ThreadsWords
{
    /// <summary>
    /// This is an expression-bodied property, so Lang.T runs on every get and not once at startup.
    /// The same holds for every property below.
    /// </summary>
    public static string Room => CalneTo.Core.Languages.Lang.T("Room");

    public static string Threads => CalneTo.Core.Languages.Lang.T("Threads");

    public static string Community => CalneTo.Core.Languages.Lang.T("Community");

    public static string Communities => CalneTo.Core.Languages.Lang.T("Communities");

    public static string MyThreads => CalneTo.Core.Languages.Lang.T("My threads");

    public static string NewThread => CalneTo.Core.Languages.Lang.T("New thread");

    public static string ForYou => CalneTo.Core.Languages.Lang.T("For you");

    public static string MyCommunities => CalneTo.Core.Languages.Lang.T("My communities");

    public static string All => CalneTo.Core.Languages.Lang.T("All");

    public static string SortAndLanguage => CalneTo.Core.Languages.Lang.T("Sort and language");

    public static string Languages => CalneTo.Core.Languages.Lang.T("Languages");

    public static string Sort => CalneTo.Core.Languages.Lang.T("Sort");

    /// <summary>
    /// Maps a sort to its short label. Only New and TopWeek are named. The discard arm catches
    /// every other value, including an int cast outside the enum's range, so such a sort is
    /// labelled "Active".
    /// </summary>
    public static string SortName(ThreadSort sort)
        => sort switch
        {
            ThreadSort.New => CalneTo.Core.Languages.Lang.T("New"),
            ThreadSort.TopWeek => CalneTo.Core.Languages.Lang.T("Top this week"),
            _ => CalneTo.Core.Languages.Lang.T("Active"),
        };

    /// <summary>
    /// The one-line explanation that goes with SortName. It uses the same three-way split, so any
    /// ThreadSort other than New or TopWeek gets the "new replies first" wording.
    /// </summary>
    public static string SortLine(ThreadSort sort)
        => sort switch
        {
            ThreadSort.New => CalneTo.Core.Languages.Lang.T("Newest threads first"),
            ThreadSort.TopWeek => CalneTo.Core.Languages.Lang.T("Most helpful in the last 7 days"),
            _ => CalneTo.Core.Languages.Lang.T("Threads with new replies first"),
        };

    public static string FirstTitle => CalneTo.Core.Languages.Lang.T("Pick a few to follow");

    public static string FirstLine
        => CalneTo.Core.Languages.Lang.T("They fill this feed. You can read and post anywhere without joining.");

    public static string EmptyJoinedTitle => CalneTo.Core.Languages.Lang.T("Nothing new in your communities");

    public static string EmptyJoinedLine => CalneTo.Core.Languages.Lang.T("Start a thread, or look in All.");

    public static string EmptyTitle => CalneTo.Core.Languages.Lang.T("No threads yet");

    public static string EmptyLine => CalneTo.Core.Languages.Lang.T("Start the first one.");

    public static string EmptyLanguageLine
        => CalneTo.Core.Languages.Lang.T("Try another language, or start the first one.");

    public static string FailedThreads => CalneTo.Core.Languages.Lang.T("Couldn’t load threads");

    public static string CheckConnection => CalneTo.Core.Languages.Lang.T("Check your connection and try again.");

    public static string TryAgain => CalneTo.Core.Languages.Lang.T("Try again");

    public static string OfflineShown
        => CalneTo.Core.Languages.Lang.T("You’re offline. These may not be the newest threads.");

    public static string StaleShown => CalneTo.Core.Languages.Lang.T("Couldn’t load the newest threads.");

    public static string MoreFailed => CalneTo.Core.Languages.Lang.T("Couldn’t load more.");

    /// <summary>
    /// The count reaches Lang.F as a plain int. Unlike RefuseBody and MoreReplies, it is not
    /// preformatted here, so any digit grouping is left to F.
    /// </summary>
    public static string SeeAll(int n) => CalneTo.Core.Languages.Lang.F("See all {0} communities", n);

    public static string CommunitiesLine
        => CalneTo.Core.Languages.Lang.T("Made by the CalneTo team. Joining fills My communities, and nobody can see what you join.");

    public static string MoreCommunities => CalneTo.Core.Languages.Lang.T("More communities");

    public static string Join => CalneTo.Core.Languages.Lang.T("Join");

    public static string Joined => CalneTo.Core.Languages.Lang.T("Joined");

    public static string FailedCommunities => CalneTo.Core.Languages.Lang.T("Couldn’t load communities");

    public static string LeaveLine
        => CalneTo.Core.Languages.Lang.T("Its threads stop showing in My communities. You can join again any time.");

    public static string Leave => CalneTo.Core.Languages.Lang.T("Leave");

    public static string Cancel => CalneTo.Core.Languages.Lang.T("Cancel");

    public static string NoCommunity => CalneTo.Core.Languages.Lang.T("This community isn’t here anymore.");

    public static string Back => CalneTo.Core.Languages.Lang.T("Back");

    /// <summary>
    /// Holds the same English text as SortName(ThreadSort.TopWeek), but it is a separate call.
    /// Changing the wording in one place does not change the other.
    /// </summary>
    public static string TopThisWeek => CalneTo.Core.Languages.Lang.T("Top this week");

    /// <summary>
    /// Builds a "label · n" string. The separator is part of the format text handed to F, and
    /// ThreadsCount and RepliesCount follow the same pattern.
    /// </summary>
    public static string JoinedCount(int n) => CalneTo.Core.Languages.Lang.F("Joined · {0}", n);

    /// <summary>
    /// The name is put into the format exactly as given. This class does no trimming or escaping of
    /// it, and the same applies to OpenCommunity, ReplyAs and AsAlias.
    /// </summary>
    public static string LeaveTitle(string name) => CalneTo.Core.Languages.Lang.F("Leave {0}?", name);

    public static string OpenCommunity(string name) => CalneTo.Core.Languages.Lang.F("Open {0}", name);

    public static string Author => CalneTo.Core.Languages.Lang.T("Author");

    public static string PublicOnCalneTo => CalneTo.Core.Languages.Lang.T("Public on calneto.app");

    public static string MembersOnly => CalneTo.Core.Languages.Lang.T("Members only");

    public static string Locked => CalneTo.Core.Languages.Lang.T("Locked");

    /// <summary>
    /// The longer of two texts for content under review; BeingChecked is the same phrase without
    /// the note about who can see it.
    /// </summary>
    public static string BeingCheckedOnlyYou
        => CalneTo.Core.Languages.Lang.T("Being checked · only you can see it");

    public static string BeingChecked => CalneTo.Core.Languages.Lang.T("Being checked");

    public static string RemovedByModerator => CalneTo.Core.Languages.Lang.T("Removed by a moderator");

    public static string ReplyRemoved => CalneTo.Core.Languages.Lang.T("Reply removed");

    public static string JustNow => CalneTo.Core.Languages.Lang.T("Just now");

    public static string HelpfulAction => CalneTo.Core.Languages.Lang.T("Helpful");

    public static string Reply => CalneTo.Core.Languages.Lang.T("Reply");

    public static string Share => CalneTo.Core.Languages.Lang.T("Share");

    public static string Report => CalneTo.Core.Languages.Lang.T("Report");

    public static string Edit => CalneTo.Core.Languages.Lang.T("Edit");

    public static string Delete => CalneTo.Core.Languages.Lang.T("Delete");

    public static string MostHelpful => CalneTo.Core.Languages.Lang.T("Most helpful");

    public static string NoReplies => CalneTo.Core.Languages.Lang.T("No replies yet");

    public static string Public => CalneTo.Core.Languages.Lang.T("Public");

    public static string Edited => CalneTo.Core.Languages.Lang.T("edited");

    /// <summary>
    /// Picks among three phrases. The pattern n is &gt; 0 is false for null, 0 and negative
    /// numbers, and all of these fall back to the countless "More replies". Exactly 1 gets its own
    /// singular text. Larger counts are formatted with "N0" in the current culture before they
    /// reach F, so 1234 becomes "1,234" under en-US and "1.234" under de-DE, with no decimals.
    /// </summary>
    public static string MoreReplies(int? n)
        => n is > 0
            ? (n == 1 ? CalneTo.Core.Languages.Lang.T("1 more reply") : CalneTo.Core.Languages.Lang.F("{0} more replies", n.Value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)))
            : CalneTo.Core.Languages.Lang.T("More replies");

    public static string ReplyAs(string alias) => CalneTo.Core.Languages.Lang.F("Reply as {0}", alias);

    public static string ReplyUnnamed => CalneTo.Core.Languages.Lang.T("Reply under a made-up name");

    public static string Send => CalneTo.Core.Languages.Lang.T("Send");

    public static string CancelReply => CalneTo.Core.Languages.Lang.T("Cancel reply");

    public static string SignInToReply => CalneTo.Core.Languages.Lang.T("Sign in to reply");

    public static string LockedLine
        => CalneTo.Core.Languages.Lang.T("Locked by a moderator. You can still read it and mark replies helpful.");

    /// <summary>
    /// Refusal also returns this property for ThreadsRefusalKind.NotOpen, so editing it changes
    /// that message as well.
    /// </summary>
    public static string HeldReplies => CalneTo.Core.Languages.Lang.T("Replies open once a moderator has checked it.");

    public static string ReplyHeld
        => CalneTo.Core.Languages.Lang.T("Your reply is being checked. Only you can see it for now.");

    /// <summary>
    /// The 5,000 limit is written into the text itself, not passed in. It will not follow a change
    /// to a reply length limit kept anywhere else.
    /// </summary>
    public static string ReplyTooLong
        => CalneTo.Core.Languages.Lang.T("Make your reply shorter (5,000 characters at most).");

    public static string GoneTitle => CalneTo.Core.Languages.Lang.T("This thread was removed");

    public static string GoneLine => CalneTo.Core.Languages.Lang.T("It was deleted, or a moderator took it down.");

    public static string BackToThreads => CalneTo.Core.Languages.Lang.T("Back to threads");

    public static string MembersOnlyLine => CalneTo.Core.Languages.Lang.T("Sign in to read this thread.");

    public static string SignIn => CalneTo.Core.Languages.Lang.T("Sign in");

    public static string FailedThread => CalneTo.Core.Languages.Lang.T("Couldn’t load this thread");

    public static string DeleteThreadTitle => CalneTo.Core.Languages.Lang.T("Delete this thread?");

    public static string DeleteReplyTitle => CalneTo.Core.Languages.Lang.T("Delete this reply?");

    public static string DeleteLine => CalneTo.Core.Languages.Lang.T("It leaves CalneTo and calneto.app within minutes.");

    public static string ThreadDeleted => CalneTo.Core.Languages.Lang.T("Thread deleted");

    public static string ReplyDeleted => CalneTo.Core.Languages.Lang.T("Reply deleted");

    public static string Copied => CalneTo.Core.Languages.Lang.T("Copied");

    public static string LinkCopied => CalneTo.Core.Languages.Lang.T("Link copied");

    public static string Shared => CalneTo.Core.Languages.Lang.T("Shared");

    public static string CopyFailed => CalneTo.Core.Languages.Lang.T("Couldn’t copy the link. Try again.");

    public static string CopyLink => CalneTo.Core.Languages.Lang.T("Copy Link");

    /// <summary>
    /// Any non-null time string selects the "Next in" form with that string inserted. Null gives
    /// the sentence without a time. The time appears as passed, with no formatting here.
    /// </summary>
    public static string SlowMode(string? time)
        => time is { } t
            ? CalneTo.Core.Languages.Lang.F("Slow mode: one reply a minute here. Next in {0}", t)
            : CalneTo.Core.Languages.Lang.T("Slow mode: one reply a minute here.");

    /// <summary>
    /// Uses the same null test as SlowMode. Without a time, the message asks the reader to wait a
    /// little while instead of naming a moment.
    /// </summary>
    public static string ReplyPace(string? time)
        => time is { } t
            ? CalneTo.Core.Languages.Lang.F("You can reply again in {0}", t)
            : CalneTo.Core.Languages.Lang.T("That’s a lot of replies at once. Try again in a little while.");

    public static string ReportThread => CalneTo.Core.Languages.Lang.T("Report this thread");

    public static string ReportReply => CalneTo.Core.Languages.Lang.T("Report this reply");

    public static string ReportLine
        => CalneTo.Core.Languages.Lang.T("Reports are private. Nobody is told who sent one.");

    public static string SendReport => CalneTo.Core.Languages.Lang.T("Send report");

    public static string ReportThanks => CalneTo.Core.Languages.Lang.T("Thanks — our team will review this.");

    public static string ReportAlready => CalneTo.Core.Languages.Lang.T("You already reported this.");

    /// <summary>
    /// Turns a report reason into its label. Six reasons are named. Any other value, including one
    /// outside the enum's defined members, reads "Something else".
    /// </summary>
    public static string Reason(ThreadReportReason reason) => reason switch
    {
        ThreadReportReason.Spam => CalneTo.Core.Languages.Lang.T("Spam"),
        ThreadReportReason.Harassment => CalneTo.Core.Languages.Lang.T("Harassment or hate"),
        ThreadReportReason.Sexual => CalneTo.Core.Languages.Lang.T("Sexual content"),
        ThreadReportReason.PersonalInfo => CalneTo.Core.Languages.Lang.T("Personal information"),
        ThreadReportReason.SelfHarm => CalneTo.Core.Languages.Lang.T("Self-harm"),
        ThreadReportReason.Minor => CalneTo.Core.Languages.Lang.T("Under 18"),
        _ => CalneTo.Core.Languages.Lang.T("Something else"),
    };

    public static string PickCommunity => CalneTo.Core.Languages.Lang.T("Pick a community");

    public static string TitleLabel => CalneTo.Core.Languages.Lang.T("Title");

    public static string TitlePrompt => CalneTo.Core.Languages.Lang.T("What’s on your mind?");

    public static string BodyLabel => CalneTo.Core.Languages.Lang.T("Say more");

    public static string VisibilityPublicLine => CalneTo.Core.Languages.Lang.T("Anyone can read it, even without CalneTo");

    public static string VisibilityMembersLine => CalneTo.Core.Languages.Lang.T("Only CalneTo members can read it");

    public static string AliasHint
        => CalneTo.Core.Languages.Lang.T("You’ll post under a made-up name. Every thread gets a new name.");

    public static string PrivacyHint => CalneTo.Core.Languages.Lang.T("Leave out names, places and contact details.");

    public static string Post => CalneTo.Core.Languages.Lang.T("Post");

    /// <summary>
    /// Refusal returns this property for ThreadsRefusalKind.ContactDetails. RefuseLinks, RefuseLink
    /// and RefuseWording are likewise returned for LinksLocked, LinkNotAllowed and ContentRefused.
    /// </summary>
    public static string RefuseContact => CalneTo.Core.Languages.Lang.T("Remove contact details to post");

    public static string RefuseLinks => CalneTo.Core.Languages.Lang.T("Links aren’t allowed yet");

    public static string RefuseLink => CalneTo.Core.Languages.Lang.T("Remove the link to post");

    public static string RefuseDuplicate => CalneTo.Core.Languages.Lang.T("You posted something very like this this week");

    public static string RefuseNoCommunity => CalneTo.Core.Languages.Lang.T("Pick a community to post in");

    public static string RefuseWording => CalneTo.Core.Languages.Lang.T("Change the wording to post");

    public static string RefuseOffline
        => CalneTo.Core.Languages.Lang.T("You’re offline. Your thread is kept here, so post when you’re back.");

    /// <summary>
    /// Holds the same English text as the Restricted arm in Refusal. However, Refusal calls Lang.T
    /// on its own copy of the phrase instead of reading this property, so the two can drift apart
    /// if only one is edited.
    /// </summary>
    public static string RefuseRestricted => CalneTo.Core.Languages.Lang.T("Your account is read-only for now");

    public static string RefuseFailed => CalneTo.Core.Languages.Lang.T("Couldn’t post. Try again.");

    public static string PostsHint => CalneTo.Core.Languages.Lang.T("Ctrl+Enter posts");

    public static string SeeIt => CalneTo.Core.Languages.Lang.T("See it");

    public static string Draft => CalneTo.Core.Languages.Lang.T("Draft");

    public static string CommunityLabel => CalneTo.Core.Languages.Lang.T("Community");

    /// <summary>
    /// The minimum goes to F as a raw int, so a minimum of 3 yields "(3 at least)". No unit is
    /// named, unlike RefuseBody, which says "characters".
    /// </summary>
    public static string RefuseShort(int min)
        => CalneTo.Core.Languages.Lang.F("Add a few more words to the title ({0} at least)", min);

    /// <summary>
    /// The maximum is passed unformatted, as in RefuseShort. A large limit is therefore not grouped
    /// here, so no "N0" step is applied.
    /// </summary>
    public static string RefuseLong(int max)
        => CalneTo.Core.Languages.Lang.F("Make the title shorter ({0} at most)", max);

    /// <summary>
    /// Preformats the limit with "N0" in the current culture, so max = 10000 shows as "10,000
    /// characters at most" under en-US. The argument F receives is a string, not an int.
    /// </summary>
    public static string RefuseBody(int max)
        => CalneTo.Core.Languages.Lang.F("Make it shorter ({0} characters at most)", max.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// Follows the same null rule as ReplyPace. A null time gives the open-ended "in a little
    /// while" wording, and any other string is inserted as given.
    /// </summary>
    public static string RefusePace(string? time)
        => time is { } t
            ? CalneTo.Core.Languages.Lang.F("You can start another thread in {0}", t)
            : CalneTo.Core.Languages.Lang.T("You can start another thread in a little while");

    // ---- Creating -------------------------------------------------------

    public static string ConsentTitle => CalneTo.Core.Languages.Lang.T("Posting in public");

    public static string ConsentLine
        => CalneTo.Core.Languages.Lang.T("Anyone can read a public thread, with or without CalneTo.");

    public static string Adult => CalneTo.Core.Languages.Lang.T("I’m 18 or older");

    public static string PostPublicly => CalneTo.Core.Languages.Lang.T("Post publicly");

    public static string KeepMembersOnly => CalneTo.Core.Languages.Lang.T("Keep my threads members-only");

    public static string HeldTitle => CalneTo.Core.Languages.Lang.T("Your thread is being checked");

    public static string HeldLine
        => CalneTo.Core.Languages.Lang.T("It appears once a moderator looks at it, usually within a day.");

    public static string SeeMyThreads => CalneTo.Core.Languages.Lang.T("See my threads");

    // ---- My threads -----------------------------------------------------

    public static string MineLine
        => CalneTo.Core.Languages.Lang.T("Only you see this list. Nothing here links back to you.");

    public static string RepliesLabel => CalneTo.Core.Languages.Lang.T("Replies");

    public static string DeleteThread => CalneTo.Core.Languages.Lang.T("Delete thread");

    public static string DeleteReply => CalneTo.Core.Languages.Lang.T("Delete reply");

    public static string MineHint
        => CalneTo.Core.Languages.Lang.T("Deleting asks once. A public thread or reply leaves calneto.app within minutes.");

    public static string MineEmptyTitle => CalneTo.Core.Languages.Lang.T("Nothing here yet");

    public static string MineEmptyLine
        => CalneTo.Core.Languages.Lang.T("Threads and replies you write show up here. Only you see them.");

    public static string FailedMine => CalneTo.Core.Languages.Lang.T("Couldn’t load your threads");

    public static string ThreadsCount(int n) => CalneTo.Core.Languages.Lang.F("Threads · {0}", n);

    public static string RepliesCount(int n) => CalneTo.Core.Languages.Lang.F("Replies · {0}", n);

    public static string AsAlias(string alias) => CalneTo.Core.Languages.Lang.F("as {0}", alias);

    /// <summary>
    /// Chooses text from refusal.Kind alone; no other member of the refusal is read, so any extra
    /// details it carries are not shown. Some kinds share one message: RateLimited with SlowMode,
    /// and NotFound with Gone. Five arms return properties defined above, so editing RefuseLink,
    /// for example, changes both the composer and this message. Any kind not listed falls through
    /// to the generic "Try again" text.
    /// </summary>
    public static string Refusal(ThreadsRefusal refusal) => refusal.Kind switch
    {
        ThreadsRefusalKind.Offline => CalneTo.Core.Languages.Lang.T("You’re offline. Try again when you’re back."),
        ThreadsRefusalKind.RateLimited or ThreadsRefusalKind.SlowMode
            => CalneTo.Core.Languages.Lang.T("That’s a lot at once. Try again in a little while."),
        ThreadsRefusalKind.Restricted => CalneTo.Core.Languages.Lang.T("Your account is read-only for now"),
        ThreadsRefusalKind.NotFound or ThreadsRefusalKind.Gone => CalneTo.Core.Languages.Lang.T("That’s no longer here."),
        ThreadsRefusalKind.Locked => CalneTo.Core.Languages.Lang.T("This thread is locked."),
        ThreadsRefusalKind.ContactDetails => RefuseContact,
        ThreadsRefusalKind.LinksLocked => RefuseLinks,
        ThreadsRefusalKind.LinkNotAllowed => RefuseLink,
        ThreadsRefusalKind.ContentRefused => RefuseWording,
        ThreadsRefusalKind.NotOpen => HeldReplies,
        ThreadsRefusalKind.Full => CalneTo.Core.Languages.Lang.T("This conversation can’t take more replies here."),
        ThreadsRefusalKind.OthersReplied => CalneTo.Core.Languages.Lang.T("Someone has replied, so it stays members-only."),
        ThreadsRefusalKind.NoteLength => CalneTo.Core.Languages.Lang.T("Make the note shorter."),
        _ => CalneTo.Core.Languages.Lang.T("Couldn’t do that. Try again."),
    };
}
