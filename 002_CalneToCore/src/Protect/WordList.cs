/*
 * Normalises typed keywords and checks their length in text elements through StringInfo, and gives
 * a masked form that shows only the first letter.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CalneTo.Core.Protect;

/// <summary>
/// The Protect page's own word list: full keywords and phrases. It works
/// like the site list: one shape check sits behind it here, so the list and
/// the Add a word window say the same thing about the same text.
/// </summary>
public static class WordList
{
    /// A written word's shortest length, in what a person counts as letters.
    public const int MinLength = 2;

    /// The longest word the list holds.
    public const int MaxLength = 60;

    /// The text the keyword list stores for <paramref name="typed"/>, its
    /// runs of spacing made one space, or null where no word could be read.
    /// Length is counted in letters as a person reads them, never in UTF-16
    /// units, so a letter written with combining marks counts once.
    public static string? Word(string? typed)
    {
        // Splitting with a null separator breaks at any whitespace and drops empty pieces, so "
        // bad   word " becomes "bad word", and null or blank text becomes empty, which has zero
        // letters and returns null.
        var word = string.Join(' ', (typed ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var letters = new StringInfo(word).LengthInTextElements;
        return letters is < MinLength or > MaxLength ? null : word;
    }

    public static string Masked(string? word)
    {
        var w = new StringInfo(word ?? "");
        // One dot fewer than the letters, held between 3 and 9: a 3-letter word gives 3 dots and a
        // 20-letter one 9, so short and long words hide their true length.
        int dots = Math.Min(Math.Max(w.LengthInTextElements - 1, 3), 9);
        return (w.LengthInTextElements > 0 ? w.SubstringByTextElements(0, 1) : "")
            + ' ' + string.Join(' ', Enumerable.Repeat("•", dots));
    }

    public static int Letters(string? word) => new StringInfo(word ?? "").LengthInTextElements;
}
