/*
 * Supplies every user-facing chat string through Lang, so wording is translated in one place. The
 * properties are expression-bodied and call Lang on every read, so a language change shows up on
 * the next access with nothing to rebuild. Reason and Say turn report reasons and refusals into
 * sentences. Countdown turns a remaining time into a whole-unit label, and Typing builds the
 * typing line from an ordered list of names.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Community;

public static class CommunityWords
{
    public static string Placeholder => Lang.T("Type your message...");
    public static string GuestPane => Lang.T("Log in to see the latest messages");
    public static string Deleted => Lang.T("This message was deleted");
    public static string Hidden => Lang.T("This message was hidden after being reported");
    public static string Edited => Lang.T("edited");
    public static string Copied => Lang.T("Message copied");
    public static string ClosedTitle => Lang.T("Community chat is closed");
    public static string ClosedLine => Lang.T("Closed for now because of abusive language");
    public static string RestrictedTitle => Lang.T("You’re in read-only mode");
    public static string RestrictedDialogTitle => Lang.T("Read-only mode");
    public static string RestrictedDialogBody => Lang.T("Several members reported your messages, so for now you can read the community chat but can’t send messages, reply, react, edit or report.");
    public static string RestrictedRepeat => Lang.T("This has happened before, so it lasts longer this time.");
    public static string DeleteTitle => Lang.T("Delete message?");
    public static string DeleteBody => Lang.T("Everyone in the chat will see that this message was deleted.");
    public static string ReportTitle => Lang.T("Report this message");
    public static string ReportThanks => Lang.T("Thanks — our team will review this.");
    public static string ReportAlready => Lang.T("You already reported this message.");
    public static string SendFailed => Lang.T("Couldn’t send your message. Check your connection and try again.");
    public static string EditEmpty => Lang.T("A message can’t be empty. Delete it instead.");
    public static string BlockBodyHere => Lang.T("You won’t see their messages on this PC. You can unblock them from Blocked people.");

    /// <summary>
    /// Any reason other than the three named ones reads as "Something else".
    /// </summary>
    public static string Reason(CommunityReportReason reason) => reason switch
    {
        CommunityReportReason.Spam => Lang.T("Spam or scam"),
        CommunityReportReason.Harassment => Lang.T("Harassment or bullying"),
        CommunityReportReason.Sexual => Lang.T("Sexual content"),
        _ => Lang.T("Something else")
    };

    /// <summary>
    /// NotYours and Gone share one sentence, so the reader is not told which case applies; Closed
    /// reuses ClosedTitle, and any unlisted refusal gets the generic retry line.
    /// </summary>
    public static string Say(CommunityRefusal refusal) => refusal switch
    {
        CommunityRefusal.NotYours or CommunityRefusal.Gone => Lang.T("This message is no longer available."),
        CommunityRefusal.TooLate => Lang.T("Messages can only be edited for 30 minutes after sending."),
        CommunityRefusal.TooMany => Lang.T("You’ve reported a lot recently. Please try again later."),
        CommunityRefusal.Restricted => Lang.T("You can’t do that in read-only mode"),
        CommunityRefusal.Closed => ClosedTitle,
        CommunityRefusal.Blocked => Lang.T("This message wasn’t posted because it goes against the chat rules."),
        _ => Lang.T("Couldn’t update the message. Please try again.")
    };

    // Whole-unit labels, no seconds and no decimals: "8 minutes left", "2 hours left", "3 days left".
    // Hours only appear under two days, so there is no partial-day label to misround.
    public static string Countdown(TimeSpan left)
    {
        // Zero or negative time shows the ending label, never a count.
        if (left <= TimeSpan.Zero)
        {
            return Lang.T("Ending now…");
        }

        // Each unit rounds up, so the label never understates the time: 59.5 minutes becomes 60,
        // which fails the under-60 test and goes on to hours, where it reads "1 hour left".
        var minutes = (int)Math.Ceiling(left.TotalMinutes);

        if (minutes < 60)
        {
            return minutes == 1 ? Lang.F("{0} minute left", 1) : Lang.F("{0} minutes left", minutes);
        }

        // 61 minutes gives a ceiling of 2 hours, so "2 hours left"; hour labels run up to 47.
        var hours = (int)Math.Ceiling(left.TotalHours);

        if (hours < 48)
        {
            return hours == 1 ? Lang.F("{0} hour left", 1) : Lang.F("{0} hours left", hours);
        }

        // 47.2 hours rounds up to 48 hours, which is not under 48, so it lands here as 2 days and
        // reads "2 days left".
        var days = (int)Math.Ceiling(left.TotalDays);

        return days == 1 ? Lang.T("1 day left") : Lang.F("{0} days left", days);
    }

    // Names who is typing; past two people the rest are counted.
    public static string Typing(IReadOnlyList<string> names)
    {
        // With three or more names only the first is shown and everyone else is counted, so four
        // names read as the first name plus "3 others"; an empty list gives an empty string.
        return names.Count switch
        {
            0 => "",
            1 => Lang.F("{0} is typing…", names[0]),
            2 => Lang.F("{0} and {1} are typing…", names[0], names[1]),
            _ => names.Count - 1 == 1
                ? Lang.F("{0} and {1} other are typing…", names[0], 1)
                : Lang.F("{0} and {1} others are typing…", names[0], names.Count - 1)
        };
    }
}
