/*
 * Normalises a typed, pasted or dictated sign-in code into six ASCII digits, screens addresses for
 * plausibility, and times resends and expiry from the moment a code was sent. Clean feeds
 * Complete, which gates sending; ResendIn and Clock drive the resend countdown, and Expired backs
 * EmailDraft.Live.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CalneTo.Core.Accounts;

/// <summary>The pure half of the email path: the six-digit code as a person types, pastes or dictates it, a plausibility check for the address, and the pacing rules the screen holds the buttons to.</summary>
public static partial class EmailCode
{
    /// <summary>Six digits, as the server counts them.</summary>
    public const int Length = 6;

    /// <summary>The server's window on a code, counted from when the mail went out.</summary>
    public static readonly TimeSpan Life = TimeSpan.FromMinutes(10);

    /// <summary>The floor between two requests of a code, counted start-to-start.</summary>
    public static readonly TimeSpan ResendWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Three digits, at most one space, no-break space, hyphen or dot, then three more, with no
    /// digit on either side: "123-456" matches, while "1234567" does not and falls through to the
    /// loop below.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])([0-9]{3})[ \u00A0\-.]?([0-9]{3})(?![0-9])")]
    private static partial Regex SixDigits();

    /// <summary>The digits as text, ready to send. Decimal digits of other scripts are folded to ASCII first; a three-and-three group is taken as it stands, otherwise the first six digits in order are collected.</summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Any character with a decimal digit value 0–9 in another script becomes the matching
        // ASCII digit; everything else passes through unchanged.
        text = new string(text.Select(c =>
        {
            var value = CharUnicodeInfo.GetDecimalDigitValue(c);
            return value is < 0 or > 9 ? c : (char)('0' + value);
        }).ToArray());
        var grouped = SixDigits().Match(text);
        if (grouped.Success) return grouped.Groups[1].Value + grouped.Groups[2].Value;

        // Fallback for other layouts, e.g. "12 34 56" gives "123456"; with fewer than six digits
        // the shorter result fails Complete.
        var digits = new StringBuilder(Length);
        foreach (var c in text)
        {
            if (c is < '0' or > '9') continue;
            digits.Append(c);
            if (digits.Length == Length) break;
        }
        return digits.ToString();
    }

    /// <summary>Whether <paramref name="code"/> is exactly six digits ready to send – the screen's gate for enabling the button.</summary>
    public static bool Complete(string? code) => code is { Length: Length } && code.All(c => c is >= '0' and <= '9');

    /// <summary>Whether the text plausibly is an email address: one <c>@</c> with something before it, a dotted domain after it, no whitespace, and a sane length.</summary>
    public static bool LooksLikeEmail(string? text)
    {
        var trimmed = (text ?? "").Trim();
        // Bounds are checked on the trimmed text, so surrounding spaces are allowed but inner
        // whitespace is not.
        if (trimmed.Length is < 5 or > 254 || trimmed.Any(char.IsWhiteSpace)) return false;

        var at = trimmed.LastIndexOf('@');
        // Rejects a missing @, an @ in first place, or more than one @.
        if (at < 1 || trimmed.IndexOf('@') != at) return false;

        var domain = trimmed.Substring(at + 1);
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.') && !domain.Contains("..");
    }

    /// <summary>How long until another code may be requested: zero when one may be asked now, otherwise a whole number of seconds, rounded up so the screen never counts to "0:00" while the button is still held.</summary>
    public static int ResendIn(DateTimeOffset sentAt, DateTimeOffset now)
    {
        // E.g. sent at 10:00:00, now 10:00:12.3: 17.7 seconds remain, shown as 18.
        var remaining = (sentAt + ResendWait - now).TotalSeconds;
        // The Min caps the wait at 30 when now lies before sentAt, as with a clock set back.
        return remaining <= 0 ? 0 : (int)Math.Ceiling(Math.Min(remaining, ResendWait.TotalSeconds));
    }

    /// <summary>Whether the code from the mail sent at <paramref name="sentAt"/> has lapsed by <paramref name="now"/> per its <see cref="Life"/>.</summary>
    public static bool Expired(DateTimeOffset sentAt, DateTimeOffset now) =>
        now - sentAt >= Life;

    /// <summary>Seconds as minutes and two-digit seconds, e.g. "0:30"; negative counts show as "0:00".</summary>
    public static string Clock(int seconds) => $"{Math.Max(0, seconds) / 60}:{Math.Max(0, seconds) % 60:00}";
}

/// <summary>A sent email code, as the server measures its window: from when the mail <b>went out</b>, not from when this screen was opened.</summary>
public sealed record EmailDraft(string Email, DateTimeOffset SentAt)
{
    /// <summary>Whether an attempt may still quote these digits – i.e., not yet <see cref="EmailCode.Expired(DateTimeOffset, DateTimeOffset)">expired</see> by <paramref name="now"/>.</summary>
    public bool Live(DateTimeOffset now) => !EmailCode.Expired(SentAt, now);
}
