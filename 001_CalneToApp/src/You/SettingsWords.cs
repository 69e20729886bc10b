/*
 * Supplies the labels, hints and messages for the settings screens as static read-only properties
 * and a few small methods. Each property is expression-bodied, so every read calls Lang again
 * instead of keeping a stored string. Fixed phrases go through Lang.T, and phrases with a {0} slot
 * go through Lang.F with their argument. The two switch methods turn the feedback form's kind and
 * urgency choices into display text.
 */
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using CalneTo.Core.Me;

namespace CalneTo.App.You;

// Settings has its own phrases.
internal static class SettingsWords
{
    // ── YOU ──────────────────────────────────────────────────────
    public static string Inbox     => Lang.T("Inbox");
    public static string InboxLine => Lang.T("Replies, reactions and updates");
    /// <summary>
    /// The count is passed as the argument for {0}, so the phrase key stays the same for every
    /// count.
    /// </summary>
    public static string Unread(int n) => Lang.F("Unread: {0}", n);

    public static string Community => Lang.T("Community");
    public static string Longest   => Lang.T("Longest streaks on CalneTo");
    public static string LongestLine => Lang.T("Everyone’s current streak, the all-time board");

    public static string YourPeople     => Lang.T("Your people");
    public static string YourPeopleLine => Lang.T("Followers and following");

    /// <summary>
    /// The device rows reuse the GetApps title and line, so both places show the same text.
    /// </summary>
    public static string EveryDevice     => GetApps.Title;
    public static string EveryDeviceLine => GetApps.Line;

    public static string Feedback => Lang.T("Feedback");

    public static string HelpTitle => Lang.T("How can we help?");
    public static string HelpWrite => Lang.T("Write to us.");

    public static string WriteToUs => Lang.T("Write to us");
    public static string SendFeedback => Lang.T("Send feedback");
    public static string SendFeedbackLine => Lang.T("A problem, an idea, or anything else");
    public static string FeedbackIntro => Lang.T("We’d love to hear from you. Tell us what happened, or what would make things better.");

    public static string WhatIsIt   => Lang.T("What is it?");
    public static string Subject    => Lang.T("Subject");
    public static string SubjectHint => Lang.T("In a few words");
    public static string Message    => Lang.T("Message");
    public static string MessageHint => Lang.T("What happened, and what did you expect?");
    public static string HowUrgent  => Lang.T("How urgent?");
    public static string Send       => Lang.T("Send");

    /// <summary>
    /// The address goes in as an argument rather than inside the phrase, so both messages share it
    /// and neither phrase key contains it.
    /// </summary>
    public static string ByMail => Lang.F("It goes to {0} from your Mail app.", "support@calneto.example");
    public static string NoMail => Lang.F("Mail isn’t set up on this PC. Write to {0}.", "support@calneto.example");

    public static string Done => Lang.T("Done");
    public static string Back => Lang.T("Back");

    /// <summary>
    /// Any value without its own arm falls to the discard and reads "Praise", including Praise
    /// itself and any number cast to FeedbackKind; a new kind needs its own arm.
    /// </summary>
    public static string Kind(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Bug            => Lang.T("Bug"),
        FeedbackKind.Idea           => Lang.T("Idea"),
        FeedbackKind.General        => Lang.T("General"),
        FeedbackKind.Complaint      => Lang.T("Complaint"),
        _                           => Lang.T("Praise"),
    };

    /// <summary>
    /// Critical is reached only through the discard, so any unlisted urgency value also shows as
    /// "Critical".
    /// </summary>
    public static string Urgency(FeedbackUrgency urgency) => urgency switch
    {
        FeedbackUrgency.Low        => Lang.T("Low"),
        FeedbackUrgency.Medium     => Lang.T("Medium"),
        FeedbackUrgency.High       => Lang.T("High"),
        _                          =>Lang.T( "Critical"),
    };

    public static string Protect  => Lang.T("Protect");
    // A shortcut row says where it leads, e.g. “Open Protection”.
    public static string Open(string place) => Lang.F("Open {0}", place);
}
