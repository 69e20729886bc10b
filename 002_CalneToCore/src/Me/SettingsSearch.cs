/*
 * Folds text to one searchable form and uses it both to decide whether a settings row matches a
 * query and to find the span of a row's title to highlight. Matches and Lit both pass the query
 * and the text through Fold, so a word typed with or without accents, in any case, meets the same
 * folded letters.
 */
using System.Globalization;
using System.Text;

namespace CalneTo.Core.Me;

/// <summary>
/// The settings search: the matching and highlighting rule, so the same word is found the
/// same way everywhere.
/// </summary>
public static class SettingsSearch
{
    /// <summary>
    /// Whether a sentence matches: a folded sentence holding every folded word, in any order.
    /// Every word must appear; an empty query matches nothing.
    /// </summary>
    public static bool Matches(string title, string line, string keys, string query)
    {
        // Splitting with a null separator breaks on any whitespace; a query of only spaces yields
        // no words and so matches nothing.
        var words = Fold(query).Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        // The spaces joining title, line and keys keep a query word, which holds no whitespace,
        // from matching across two of them.
        var hay = Fold($"{title} {line ?? ""} {keys}");
        return words.All(w => hay.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>The matched substring of a title as a range in ITS OWN characters, or null. Where folding changes the title's length it gives null, since the offsets then belong to the folded string, not the title being marked.</summary>
    public static (int Start, int Length)? Lit(string title, string query)
    {
        var q = Fold(query.Trim());
        if (q.Length == 0) return null;
        var folded = Fold(title);
        // Example: a title holding e plus a combining accent is two chars but folds to one, so its
        // offsets would be one char off; null is returned instead.
        if (folded.Length != title.Length) return null;
        var at = folded.IndexOf(q, StringComparison.Ordinal);
        return at < 0 ? null : (at, q.Length);
    }

    /// <summary>
    /// The rule: lowercased and ACCENT-folded, so a word typed with or without an accent
    /// finds the other. A non-spacing mark drops only after a letter below U+0530 (Latin,
    /// Greek, Cyrillic); the marks of later scripts stay, since they belong to the letter.
    /// Curly quotes read as straight ones, and the result recomposes to NFC.
    /// </summary>
    public static string Fold(string text)
    {
        var out_ = new StringBuilder(text.Length);
        char prev = '\0';
        var decomposed = text.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            var nonMark = CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark;
            // prev is the last non-mark char and starts at NUL, so a mark at the very start is
            // dropped; a mark is kept only when its base is at or above U+0530.
            if (nonMark || prev >= 0x530)
            {
                if (nonMark) prev = c;
                out_.Append(c switch
                {
                    '‘' or '’' => '\'',
                    '“' or '”' => '"',
                    _ => char.ToLowerInvariant(c),
                });
            }
        }
        // Example: É decomposes to E plus an acute mark, the mark drops and E lowers to e; any
        // kept marks of later scripts recompose here.
        return out_.ToString().Normalize(NormalizationForm.FormC);
    }
}
