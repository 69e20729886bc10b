/*
 * Assembles the feedback e-mail: Ready gates the form, Subject and Body shape the text, and Mailto
 * wraps both into one mailto URI for the fixed support address.
 */
namespace CalneTo.Core.Me;

/// <summary>The feedback-mail recipe: the recipient, the subject and body, and the mailto shape.</summary>
public static class FeedbackMail
{
    public const string Support = "support@helpdesk.example";

    /// <summary>Whether a feedback form may submit: both the subject and the message carry text (whitespace does not count).</summary>
    public static bool Ready(string subject, string message) =>
        !string.IsNullOrWhiteSpace(subject) && !string.IsNullOrWhiteSpace(message);

    /// <summary>The mail subject: the kind in brackets, a space, then the typed subject trimmed.</summary>
    public static string Subject(string kind, string subject) => $"[{kind}] {subject.Trim()}";

    /// <summary>The mail body: the message trimmed, the separator, the urgency line, the app line and, where known, the account.</summary>
    public static string Body(string message, string howUrgent, string urgency,
        string version, int build, string system, string accountId) =>
        $"{message.Trim()}\n\n—\n{howUrgent} {urgency}\n"
        + $"CalneTo {version} ({build}) · {system}"
        + (string.IsNullOrEmpty(accountId) ? "" : "\nAccount " + accountId);

    /// <summary>The mailto the Compose button opens: the recipient, the escaped subject and body, and CRLF newlines.</summary>
    public static Uri Mailto(string subject, string body) =>
        new($"mailto:{Support}?subject={Esc(subject)}&body={Esc(body.Replace("\r\n", "\n").Replace("\n", "\r\n"))}");

    /// <summary>
    /// EscapeDataString percent-encodes spaces, ampersands and newlines, so a subject or body
    /// cannot break the query. The newline pass in Mailto runs first, so every line ends in exactly
    /// one CRLF and an existing CRLF is not doubled.
    /// </summary>
    static string Esc(string text) => Uri.EscapeDataString(text);
}
