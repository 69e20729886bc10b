/*
 * Checks typed input against a target word, letter by letter, across scripts. Both the target and
 * each typed string pass through Norm, which yields an array of code points with case, some marks
 * and invisible characters folded away, so every comparison is a plain sequence test. Check then
 * reads the typed array as an exact match, a prefix of the word or of the alternate, or a wrong
 * turn. When PerLetter holds, Letters turns a prefix length back into whole displayed letters. The
 * committed text lets a stray final keystroke keep the progress already made.
 */
using System.Globalization;
using System.Text;

namespace CalneTo.Core.Me;

/// <summary>
/// The letter check for a word that must be typed: the word, how much of it has been typed,
/// and whether what was typed runs against it. An optional second spelling is accepted too.
/// Folding: decomposed and lowercased (invariant); marks on a Latin letter dropped, Arabic
/// vowel marks dropped, zero-width and direction controls, the soft hyphen and the nukta
/// dropped; hiragana reads as katakana, a chillu letter as its base plus virama, candrabindu
/// as anusvara and the dotless i as i. Only letters, marks, digits and the long-vowel mark count.
/// </summary>
public sealed class TypedWord
{
    readonly int[] _target;
    readonly int[]? _altTarget;

    public string Word { get; }
    public string? Alt { get; }

    public TypedWord(string word, string? alt = null)
    {
        Word = word;
        Alt = alt;
        _target = Norm(word);
        var altNorm = alt is null ? null : Norm(alt);
        // An alternate that folds to nothing, or to the same array as the word, is dropped, so
        // Check needs only a null test.
        _altTarget = altNorm is null || altNorm.Length == 0 || altNorm.AsSpan().SequenceEqual(_target) ? null : altNorm;
    }

    /// <summary>Whether the folded word maps one to one onto the word's own scalars, so progress can count letters.</summary>
    public bool PerLetter => _target.Length != 0 && _target.Length == Word.EnumerateRunes().Count();

    public TypedWordCheck Check(string typed, string? committed = null)
    {
        if (_target.Length == 0) return TypedWordCheck.Empty;
        var total = new StringInfo(Word).LengthInTextElements;
        var current = Norm(typed);
        if (current.Length == 0) return new TypedWordCheck(0, total, 0, false, false);
        if (current.AsSpan().SequenceEqual(_target) || (_altTarget is not null && current.AsSpan().SequenceEqual(_altTarget)))
            return new TypedWordCheck(total, total, 1, false, true);
        if (_target.AsSpan().StartsWith(current))
            return new TypedWordCheck(PerLetter ? Letters(current.Length) : 0, total,
                (double)current.Length / _target.Length, false, false);
        // A prefix of the alternate shows its fraction but no letter count, since Letters counts
        // against the word's own spelling.
        if (_altTarget is not null && _altTarget.AsSpan().StartsWith(current))
            return new TypedWordCheck(0, total, (double)current.Length / _altTarget.Length, false, false);
        // Example: for stop, typed sx fails both prefix tests. With committed st it keeps Matched
        // 2 and Fraction 0.5 and is not Wrong; with no committed text it falls through to Wrong.
        if (committed is not null)
        {
            var before = Norm(committed);
            var forward = _target.AsSpan().StartsWith(before);
            if (before.Length == 0 || forward || (_altTarget is not null && _altTarget.AsSpan().StartsWith(before)))
                return new TypedWordCheck(PerLetter && forward ? Letters(before.Length) : 0, total,
                    forward ? (double)before.Length / _target.Length : 0, false, false);
        }
        return new TypedWordCheck(0, total, 0, true, false);
    }

    /// <summary>The whole text elements of the word covered by a typed run of the given scalar count.</summary>
    int Letters(int scalars)
    {
        int at = 0, count = 0;
        var e = StringInfo.GetTextElementEnumerator(Word);
        while (e.MoveNext())
        {
            at += ((string)e.Current!).EnumerateRunes().Count();
            // The loop stops before a text element whose scalars would pass the count, so a
            // half-typed cluster is not counted; a word of one two-scalar element with one scalar
            // typed gives 0.
            if (at > scalars) break;
            count++;
        }
        return count;
    }

    internal static int[] Norm(string s)
    {
        var o = new List<int>();
        var latinBase = false;
        foreach (var rune in s.Normalize(NormalizationForm.FormD).ToLowerInvariant().EnumerateRunes())
        {
            var v = rune.Value;
            var cat = Rune.GetUnicodeCategory(rune);
            var mark = cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
            var letter = cat is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter or UnicodeCategory.TitlecaseLetter
                            or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter;
            // latinBase updates on every non-mark, so a following mark is dropped only when its
            // base is a Latin letter.
            if (!mark) latinBase = v is >= 0x61 and <= 0x7a or >= 0xc0 and <= 0x24f or >= 0x1e00 and <= 0x1eff;
            if (mark && latinBase) continue;
            if (mark && v is >= 0x64b and <= 0x65f or 0x670) continue;
            if (v is >= 0x200b and <= 0x200f or >= 0x202a and <= 0x202e or >= 0x2066 and <= 0x2069 or 0xfeff or 0xad or 0x93c) continue;
            if (v is >= 0x3041 and <= 0x3096) { o.Add(v + 0x60); continue; }
            if (v is >= 0xd7a and <= 0xd7f) { o.Add(ChilluBase[v - 0xd7a]); o.Add(0xd4d); continue; }
            if (v == 0x901) { o.Add(0x902); continue; }
            if (v == 0x131) { o.Add(0x69); continue; }
            // Anything else, such as spaces and punctuation, is left out, so typing it neither
            // advances nor breaks the match.
            if (mark || v == 0x30fc || letter || cat == UnicodeCategory.DecimalDigitNumber) o.Add(v);
        }
        return [.. o];
    }

    static readonly int[] ChilluBase = [0xd23, 0xd28, 0xd30, 0xd32, 0xd33, 0xd15];
}

/// <summary>One read of what has been typed against the word: how much of it has been typed, whether it runs wrong, and whether it is all there.</summary>
public readonly record struct TypedWordCheck(int Matched, int Total, double Fraction, bool Wrong, bool Done)
{
    public static readonly TypedWordCheck Empty = new(0, 0, 0, false, false);
}
