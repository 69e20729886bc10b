/*
 * Cleans and judges what a reader types as support's emergency code, and turns the verdict on a
 * code into the answer and callout the window shows. Clean and Ready share one rule (upper-case,
 * keep only ASCII letters and digits), so the send button and the sent text agree. Boxes reads any
 * stored or typed text into the six drawn boxes. After combines the code check's verdict with what
 * the unlock pull then did. A Wait verdict becomes TooMany with a retry of at least 60 seconds, so
 * an Until only 30 seconds away, or no Until at all, still gives 60 seconds; Callout then turns
 * that into wording, hue and glyph.
 */
using System.Text;
using CalneTo.Core.Languages;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// Where a code from support is typed: six letters or digits. One rule for the window and the
/// check, so a code pasted with its dashes opens the lock too.
/// </summary>
public static class EmergencyCodeText
{
    /// <summary>
    /// Upper bound on what Clean keeps. Longer input is cut to this many characters rather than
    /// rejected, so Ready still passes it.
    /// </summary>
    public const int MaxLength = 10;
    /// <summary>
    /// The size of a support code: Ready needs at least this many cleaned characters, and Boxes
    /// looks for a word of exactly this length.
    /// </summary>
    public const int Length = 6;

    /// <summary>
    /// The code the reader meant, or null when there is none to send. One rule, so the window and
    /// the check agree on how long a code is.
    /// </summary>
    public static string? Clean(string? typed)
    {
        if (typed is null)
        {
            return null;
        }

        // Upper-casing comes first, so lowercase input survives as capitals: "ab-12 cd3" becomes
        // "AB12CD3". Dashes, spaces and any character outside ASCII letters and digits are
        // dropped.
        var kept = new string(typed.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Nothing left after cleaning gives null rather than an empty string. A 14-character paste
        // keeps only its first 10.
        return kept.Length == 0 ? null : kept[..Math.Min(kept.Length, MaxLength)];
    }

    /// <summary>
    /// Whether enough has been typed to send: at least six characters once cleaned.
    /// </summary>
    public static bool Ready(string? typed)
    {
        string? kept = Clean(typed);
        // Example: "ab-c1" cleans to "ABC1", four characters, so it is not ready; null or
        // all-punctuation input is never ready.
        return kept is not null && kept.Length >= Length;
    }

    /// <summary>
    /// The six characters drawn inside the window's boxes, one character to a box. The last
    /// six-character word is taken, so a stored code with a word stuck to it still reads as the
    /// code; otherwise the first six letters and digits.
    /// </summary>
    public static string Boxes(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        // Words are split on every character that is not an ASCII letter or digit, so a dash
        // separates words here, unlike in Clean.
        string upper = text.ToUpperInvariant();
        var words = new List<string>();
        var word = new StringBuilder();
        // One trailing separator so the last word is not lost; it adds no word of its own.
        foreach (char c in upper + " ")
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                word.Append(c);
            }
            else if (word.Length > 0)
            {
                words.Add(word.ToString());
                word.Clear();
            }
        }
        // The last six-character word wins: "NOTE ABC123" gives "ABC123", and with two
        // six-character words the later one is drawn.
        string? code = words.LastOrDefault(w => w.Length == Length);
        if (code is not null)
        {
            return code;
        }
        // With no word of exactly six, the words are joined and cut: "AB-12-CD3" gives "AB12CD",
        // while "AB1" stays three characters.
        string joined = string.Concat(words);
        return joined[..Math.Min(joined.Length, Length)];
    }

    /// <summary>
    /// The cleaned code the boxes paint and a wrong answer writes back into the field; empty when
    /// nothing is left after cleaning.
    /// </summary>
    public static string Normalize(string? typed) => Clean(typed) ?? "";

    /// <summary>Whether the answer on screen marks the boxes wrong: only a wrong code does.</summary>
    public static bool Wrong(EmergencyAnswer? answer) => answer?.Kind == EmergencyAnswerKind.Wrong;

    /// <summary>
    /// The spoken form of the boxes, read out with the field's label: how many of the six are
    /// filled, then the characters one by one.
    /// </summary>
    public static string BoxesName(string code) =>
        Lang.F("{0} of {1}: {2}", code.Length, Length, string.Join(" ", code.ToCharArray()));

    /// <summary>Whether the code Enter would send is still the one last taken.</summary>
    public static bool Enter(string? taken, string code) => taken == code;

    /// <summary>
    /// Whether nothing new is there to send on its own: the code is not full yet, or it is the
    /// one already sent.
    /// </summary>
    public static bool EnterAutoSubmit(string? sent, string code) => code.Length < Length || code == sent;
}

/// <summary>
/// What the window had to say about a code: opened, wrong, too many wrong codes (with the wait
/// before the next try), waiting for the time to be checked, or not arrived yet.
/// </summary>
public readonly record struct EmergencyAnswer(EmergencyAnswerKind Kind, TimeSpan RetryAfter = default)
{
    public EmergencyAnswerKind Kind { get; init; } = Kind;
    public TimeSpan RetryAfter { get; init; } = RetryAfter;

    /// <summary>
    /// True when the answer ends the typing: the lock opened or waits for the time, or too many
    /// wrong codes wait out their minutes. Edits leave it on screen and Enter sends nothing.
    /// </summary>
    public bool Locked => Kind is EmergencyAnswerKind.Opened or EmergencyAnswerKind.WaitsForTime
        or EmergencyAnswerKind.TooMany;

    /// <summary>Why the code was turned down, or null when it was not: a wrong code reads as a wrong phrase.</summary>
    public EmergencyRefused? Reason => Kind == EmergencyAnswerKind.Wrong ? EmergencyRefused.WrongPhrase : null;

    /// <summary>
    /// What the window had to say. `pulled` is what the step did when the code was accepted: an
    /// accepted code reads as opened only when the lock opened, as waiting for the time when the
    /// pull waits for it, and otherwise as "Wait", because the step is re-read soon after. Too many
    /// wrong codes waits at least a minute.
    /// </summary>
    public static EmergencyAnswer After(EmergencyCodeAnswer judged, UnlockPullResult? pulled,
        DateTimeOffset now) => judged.Kind switch
        {
            EmergencyCodeAnswerKind.Opened => pulled switch
            {
                UnlockPullResult.Opened => new(EmergencyAnswerKind.Opened),
                UnlockPullResult.WaitsForTime => new(EmergencyAnswerKind.WaitsForTime),
                _ => new(EmergencyAnswerKind.Wait),
            },
            EmergencyCodeAnswerKind.NotRight => new(EmergencyAnswerKind.Wrong),
            EmergencyCodeAnswerKind.Wait => new EmergencyAnswer(
                EmergencyAnswerKind.TooMany,
                TimeSpan.FromSeconds(Math.Max(((judged.Until ?? now) - now).TotalSeconds, 60))),
            _ => new(EmergencyAnswerKind.Wait),
        };
}

/// <summary>
/// The words the emergency code window shows, and the mapping from a code's answer to the
/// callout under the field.
/// </summary>
public static class EmergencyWords
{
    public static string Title => Lang.T("A code from CalneTo support");
    public static string Line => Lang.T("Type the code support gave you. It opens the lock only: everything Ember blocks stays on.");
    public static string OpenedTitle => Lang.T("Your uninstall lock is open");
    public static string OpenedLine => Lang.T("Support’s code opened the lock. Everything Ember blocks is still on.");
    public static string OpenTheLock => Lang.T("Open the lock");
    public static string Done => Lang.T("Done");
    public static string Cancel => Lang.T("Cancel");
    public static string FieldLabel => Lang.T("Support’s code");
    /// <summary>The code box's placeholder and its tooltip.</summary>
    public static string Placeholder => Lang.T("Six letters or digits");
    public static string BoxHint => Lang.T("Type or paste the code support gave you.");
    public static string Wrong => Lang.T("That code isn’t right. Check it and try again.");
    public static string Unreachable => Lang.T("CalneTo can’t reach its server right now. Your code wasn’t used; try again in a moment.");

    /// <summary>Whether the typed text may be sent: the same rule as the send button's.</summary>
    public static bool Valid(string? typed) => EmergencyCodeText.Ready(typed);

    /// <summary>
    /// Minutes are rounded up and never shown below 1: a 61-second wait reads as 2 minutes, and a
    /// zero or negative wait reads as 1.
    /// </summary>
    public static string TooMany(TimeSpan wait) =>
        Lang.F("Too many wrong codes. Try again in {0} minutes.",
            Math.Max((int)Math.Ceiling(wait.TotalSeconds / 60), 1));

    /// <summary>
    /// A null answer, Opened and Wait get no callout. answer!.Value is reached only after Kind
    /// matched TooMany, so answer is not null there, and the minutes come from the RetryAfter that
    /// After computed.
    /// </summary>
    public static SleepCallout? Callout(EmergencyAnswer? answer) => answer?.Kind switch
    {
        EmergencyAnswerKind.Wrong =>
            new(Wrong, CalloutHue.Coral, SleepGlyph.Alert),
        EmergencyAnswerKind.TooMany =>
            new(TooMany(answer!.Value.RetryAfter), CalloutHue.Coral, SleepGlyph.Clock),
        EmergencyAnswerKind.WaitsForTime =>
            new(SleepWords.OpensOnceTimeChecked, CalloutHue.Sun, SleepGlyph.Clock),
        EmergencyAnswerKind.Unreachable =>
            new(Unreachable, CalloutHue.Coral, SleepGlyph.Alert),
        _ => null,
    };

    /// <summary>
    /// Lines for the screens that offer the code window as a way out: for an emergency, a lost key
    /// or a lost card.
    /// </summary>
    public static string UseCode => Lang.T("Use a code");
    public static string EmergencyLine => Lang.T("In an emergency, CalneTo support can open it early.");
    public static string LostKeyLine => Lang.T("Lost your key? CalneTo support can open it early.");
    public static string LostCardLine => Lang.T("Lost your card? CalneTo support can open it early.");
    public static string CardLine => Lang.T("A code from CalneTo support opens the lock early. Everything Ember blocks stays on.");
}
