/*
 * Turns pasted text into one stored form: Parse tries a GUID first (returned lowercase), then a
 * "/c/" link, then Clean, whose result is accepted only at exactly six characters.
 */
using System.Text.RegularExpressions;

namespace CalneTo.Core.Challenges;

/// <summary>Normalising a challenge code.</summary>
///
/// <remarks>
/// A code is six characters - A-Z and the digits 0-9 - and it is always
/// stored the same way. Nobody types it that way: "j3gt-91", "J3GT 91",
/// and a whole app page address arrive instead.
/// </remarks>
public static partial class ChallengeCodes
{
    public const int Length = 6;

    /// <summary>A full challenge id - 36 characters of a GUID.</summary>
    [GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
    private static partial Regex IdPattern();

    /// <summary>An app page address - "/c/" and the code after it.</summary>
    [GeneratedRegex("(?i)/c/[A-Za-z0-9]{6}\\b")]
    private static partial Regex LinkPattern();

    /// <summary>Whatever was pasted, reduced to six code characters, or null.</summary>
    public static string? Parse(string text)
    {
        // A GUID is tried first because Clean would otherwise cut it to its first six letters and
        // digits and pass them off as a code.
        var id = IdPattern().Match(text);
        if (id != null && id.Success)
            return id.Value.ToLowerInvariant();

        var link = LinkPattern().Match(text);
        // The regex ends in exactly six code characters, so the last six are the code: "/c/abc123"
        // gives "ABC123".
        if (link != null && link.Success)
            return link.Value[^Length..].ToUpperInvariant();

        // Example: "j3gt-91" gives "J3GT91", while "ab-12" gives five characters and so null.
        var code = Clean(text);
        return code.Length == Length ? code : null;
    }

    /// <summary>The bare six characters, validated by no means.</summary>
    public static string Clean(string text)
    {
        var code = new System.Text.StringBuilder(Length);
        foreach (var ch in text)
        {
            if (!char.IsAsciiLetterOrDigit(ch))
                continue;
            code.Append(char.ToUpperInvariant(ch));
            // Longer input is cut at six rather than rejected, so only short results fail in
            // Parse.
            if (code.Length == Length)
                break;
        }
        return code.ToString();
    }

    /// <summary>"ABC-123".</summary>
    public static string Pretty(string code)
    {
        var clean = Clean(code);
        // Example: "j3gt91" becomes "J3G-T91".
        return clean.Length <= 3 ? clean : clean[..3] + '-' + clean[3..];
    }

    /// <summary>
    /// Compares only against the 36-character length of a formatted GUID.
    /// </summary>
    public static bool IsId(string text) => text.Length == new Guid().ToString().Length;
    public static bool IsPaste(string text) => text.Length > Length + 2;
}
