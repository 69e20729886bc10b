/*
 * Prepares draft titles, bodies and replies for sending and measures them. Clean normalises to
 * NFC, drops invisible and control characters, turns whitespace into single spaces, caps
 * blank-line runs and trims. Graphemes counts the cleaned text as a reader sees it. Check and
 * CheckReply compare those counts with ThreadsLimits, defaulting to ThreadsLimits.Server, and
 * return the cleaned text with the count they measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalneTo.Core.Community.Threads;

/// <summary>The client guard (§Text): normalise, bound, and the form the composers clamp with.</summary>
public static class ThreadsText
{
    /// <summary>
    /// The title is cleaned as a single line and the body keeps its line breaks. The title is
    /// checked against both bounds but the body only against BodyMax, so an empty body raises no
    /// problem. Several problems can be reported together, for example a short title and a long
    /// body.
    /// </summary>
    public static ThreadDraftCheck Check(string title, string body, ThreadsLimits? limits = null)
    {
        limits ??= ThreadsLimits.Server;
        var t = Clean(title, keepLines: false);
        var b = Clean(body, keepLines: true);
        var tN = Graphemes(t);
        var bN = Graphemes(b);
        var problems = new List<ThreadTextProblem>();
        if (tN < limits.TitleMin) { problems.Add(ThreadTextProblem.TitleTooShort); }
        if (tN > limits.TitleMax) { problems.Add(ThreadTextProblem.TitleTooLong); }
        if (bN > limits.BodyMax) { problems.Add(ThreadTextProblem.BodyTooLong); }
        return new ThreadDraftCheck(t, b, tN, bN, problems);
    }

    public static ThreadReplyCheck CheckReply(string body, ThreadsLimits? limits = null)
    {
        limits ??= ThreadsLimits.Server;
        var t = Clean(body, keepLines: true);
        var n = Graphemes(t);
        // The empty test comes first, so a reply made only of spaces or invisible characters
        // cleans to "", counts 0 and gets ReplyEmpty. At most one problem is ever returned.
        ThreadTextProblem? problem =
            n < 1 ? ThreadTextProblem.ReplyEmpty :
            n > limits.ReplyMax ? ThreadTextProblem.ReplyTooLong :
            null;
        return new ThreadReplyCheck(t, n, problem);
    }

    // ----- Neutralise (§Text) -----

    /// <summary>NFC, no invisibles, collapse blank-line runs to two, trim.</summary>
    public static string Clean(string text, bool keepLines)
    {
        string nfc;
        // If normalisation throws, the raw text is used so that cleaning still goes ahead.
        try { nfc = text.Normalize(NormalizationForm.FormC); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or ArgumentException) { nfc = text; }

        // The list starts with one builder, so lines[^1] always exists.
        var lines = new List<StringBuilder> { new() };
        foreach (System.Text.Rune rune in nfc.EnumerateRunes())
        {
            var v = rune.Value;
            // Carriage returns are dropped, so CRLF becomes a single break.
            if (v == '\r') { continue; }
            if (v == '\n' && keepLines) { lines.Add(new StringBuilder()); continue; }
            // In single-line mode a newline becomes a space. Tabs become spaces in both modes.
            if (v is '\t' or '\n') { lines[^1].Append(' '); continue; }       // single-line field
            if (IsInvisible(rune)) { continue; }
            // Any other Unicode whitespace becomes a plain space, which the split below collapses.
            lines[^1].Append(System.Text.Rune.IsWhiteSpace(rune) ? ' ' : rune.ToString());
        }
        var kept = new List<string>();
        var run = 0;
        foreach (var built in lines)
        {
            // Splitting on spaces and rejoining collapses runs of spaces and trims the line, so a
            // line of only spaces becomes empty.
            var l = string.Join(' ', built.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // run counts consecutive empty lines. Leading empty lines are dropped, and at most two
            // in a row are kept, so five blank lines between paragraphs leave two.
            if (l.Length == 0)
            {
                run++;
                if (run > 2) { continue; }
                if (kept.Count == 0) { continue; }
            }
            else
            {
                run = 0;
            }
            kept.Add(l);
        }
        // Trailing empty lines are joined as newlines, and this trim removes them because newline
        // counts as whitespace.
        return TrimSpace(string.Join('\n', kept));
    }

    internal static bool IsInvisible(System.Text.Rune rune)
    {
        var v = rune.Value;
        if (v == 0x200D) { return false; }                             // ZWJ — emoji, not control
        // This category also covers tab, newline and carriage return, but Clean deals with those
        // before it calls this method.
        if (System.Text.Rune.GetUnicodeCategory(rune) == System.Globalization.UnicodeCategory.Control) { return true; }
        if (v is 0x00AD or 0x180E or 0x200B or 0x200C or 0x200E or 0x200F) { return true; }
        if (v is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069) { return true; }
        if (v is >= 0x2060 and <= 0x2064) { return true; }
        if (v == 0xFEFF) { return true; }
        return false;
    }

    private static string TrimSpace(string text)
    {
        // Unicode-aware trim without Trim() char lists (which don't cover non-BMP/unusual space).
        var runes = text.EnumerateRunes().ToList();
        var start = runes.FindIndex(r => !System.Text.Rune.IsWhiteSpace(r));
        // If no rune is non-whitespace, the text was empty or all whitespace.
        if (start < 0) { return ""; }
        var end = runes.FindLastIndex(r => !System.Text.Rune.IsWhiteSpace(r));
        var sb = new StringBuilder();
        for (var i = start; i <= end; i++) { sb.Append(runes[i].ToString()); }
        return sb.ToString();
    }

    // ----- Graphemes (UAX #29 practical approximation) -----

    public static int Graphemes(string text)
    {
        // Adds one per base rune and skips, with continue, each rune that joins the current
        // cluster. A letter followed by a combining mark counts 1. Two runes around U+200D count
        // 1, because the joiner sets joinerJoins and the next rune is absorbed.
        var count = 0;
        var regionals = 0;
        var joinerJoins = false;
        var inIndicConjunct = false;
        foreach (var rune in text.EnumerateRunes())
        {
            if (inIndicConjunct)
            {
                inIndicConjunct = false;
                // Only a letter is absorbed; any other rune after a virama is handled as usual.
                if (IsLetter(rune)) { continue; }              // consonant after a virama stays part of the cluster
            }
            var v = rune.Value;
            if (v == 0x200D) { joinerJoins = true; continue; }
            if (v is 0x094D or 0x09CD or 0x0A4D or 0x0ACD or 0x0B4D or 0x0BCD or 0x0C4D or 0x0CCD or 0x0D4D)
            {
                inIndicConjunct = true;                         // conjunct viramas (Devanagari / Bengali / …)
                continue;
            }
            // Marks are skipped before the range test, so they do not reset regionals.
            if (Extends(rune)) { continue; }
            // Runes in this range pair up: the first of each pair counts and the second is
            // skipped, so four in a row count 2 and three also count 2.
            if (v is >= 0x1F1E6 and <= 0x1F1FF)
            {
                regionals++;
                if (regionals % 2 == 0) { continue; }
            }
            else
            {
                regionals = 0;
            }
            // The rune after a joiner is absorbed whatever it is, and the flag then clears. A
            // joiner at the very end adds nothing.
            if (joinerJoins) { joinerJoins = false; continue; }
            count++;
        }
        return count;
    }

    private static bool IsLetter(System.Text.Rune rune)
    {
        var category = System.Text.Rune.GetUnicodeCategory(rune);
        return category is System.Globalization.UnicodeCategory.UppercaseLetter
            or System.Globalization.UnicodeCategory.LowercaseLetter
            or System.Globalization.UnicodeCategory.TitlecaseLetter
            or System.Globalization.UnicodeCategory.ModifierLetter
            or System.Globalization.UnicodeCategory.OtherLetter;
    }

    /// <summary>
    /// The three combining-mark categories and the listed ranges extend the previous cluster.
    /// </summary>
    private static bool Extends(System.Text.Rune rune)
    {
        var category = System.Text.Rune.GetUnicodeCategory(rune);
        if (category is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark)
        {
            return true;
        }
        var v = rune.Value;
        return v is (>= 0x1F3FB and <= 0x1F3FF)
            or (>= 0xE0020 and <= 0xE007F)
            or (>= 0xFE00 and <= 0xFE0F)
            or (>= 0xE0100 and <= 0xE01EF);
    }
}
