/*
 * Turns keyword entries into match and exception rules and reports the first match rule that hits
 * a host name. The constructor sorts each entry by its leading '!', reads its anchor and keeps
 * only letters and digits. Match picks the labels to test, and Flatten gives each label's
 * hyphen-free bytes plus its boundary positions. Occurrences finds where a word sits on those
 * boundaries, and MatchLabel returns the first hit that no exception covers.
 */
using System.Text;

namespace CalneTo.Core.Rules;

/// Compact host-name keywords, evaluated on label boundaries.
///
/// Three anchors: plain matches anywhere within a label; <c>^word</c> only at
/// the start of a label; <c>=word</c> only as a whole label. A leading
/// <c>!</c> makes the entry an exception that cancels a match in the same host.
///
/// Matching is label-aware rather than anchored to the host name: the host is
/// split into labels, the last (top-level) label is skipped, and a leading
/// <c>www</c>-family label is skipped as well. Internationalised labels
/// (<c>xn--</c>) are skipped as a whole. A hyphen is a boundary, and so is a
/// change between digits and letters: <c>nsfw1</c> and <c>1doman</c> match
/// <c>=nsfw</c> and <c>=doman</c>.
///
/// Only entries built from <c>a</c>-<c>z</c>, <c>0</c>-<c>9</c> and <c>-</c>
/// are kept; hyphens in an entry are dropped.
public sealed class HostKeywords
{
    public enum Anchor { Anywhere, WordStart, WholeWord }
    public sealed record Rule(byte[] Word, Anchor Anchor)
    {
        public string Text => (Anchor == Anchor.WordStart ? "^" : Anchor == Anchor.WholeWord ? "=" : "") +
                              Encoding.ASCII.GetString(Word);
    }

    public IReadOnlyList<Rule> Matches { get; }
    public IReadOnlyList<Rule> Exceptions { get; }

    /// <summary>
    /// Only one anchor sign is read, and only after '!'. So "!^Foo-Bar" becomes an exception with
    /// WordStart and word "foobar", while "^!x" is dropped because '!' is not a letter or digit.
    /// </summary>
    public HostKeywords(IEnumerable<string> entries)
    {
        var matches = new List<Rule>();
        var exceptions = new List<Rule>();
        foreach (var raw in entries)
        {
            var text = raw.ToLowerInvariant().AsSpan();
            bool exception = text.Length > 0 && text[0] == '!';
            if (exception) text = text[1..];
            Anchor anchor = Anchor.Anywhere;
            if (text.Length > 0 && text[0] == '^') { anchor = Anchor.WordStart; text = text[1..]; }
            else if (text.Length > 0 && text[0] == '=') { anchor = Anchor.WholeWord; text = text[1..]; }
            var bytes = new List<byte>(text.Length);
            bool valid = true;
            foreach (var ch in text)
            {
                if (ch == '-') continue;                                       // hyphen matches nothing
                if (char.IsAsciiLetter(ch) || char.IsAsciiDigit(ch)) bytes.Add((byte)ch);
                else { valid = false; break; }                                 // reject, don't throw
            }
            // Dropping empty words, such as the one left from "-", keeps Word[0] valid in
            // Occurrences.
            if (!valid || bytes.Count == 0) continue;
            var rule = new Rule(bytes.ToArray(), anchor);
            (exception ? exceptions : matches).Add(rule);
        }
        Matches = matches;
        Exceptions = exceptions;
    }

    /// <summary>
    /// Exceptions alone can never block anything, so only match rules count.
    /// </summary>
    public bool IsEmpty => Matches.Count == 0;

    // MARK: matching

    public Rule? Match(string host)
    {
        // Words are compared byte for byte in lowercase, so the host should already be lowercased.
        if (Matches.Count == 0) return null;
        var labels = host.Split('.');
        if (labels.Length < 2) return null;
        int index = IsWww(labels[0]) ? 1 : 0;
        for (; index < labels.Length - 1; index++)
        {
            var label = labels[index];
            if (label.StartsWith("xn--", StringComparison.Ordinal)) continue;
            var rule = MatchLabel(label);
            if (rule is not null) return rule;
        }
        return null;
    }

    internal static bool IsWww(string label)
    {
        if (label.Length < 3) return false;
        if (label[0] != 'w' || label[1] != 'w' || label[2] != 'w') return false;
        for (int i = 3; i < label.Length; i++) if (!char.IsAsciiDigit(label[i])) return false;
        return true;
    }

    private Rule? MatchLabel(string label)
    {
        var (flat, edges) = Flatten(label);
        // Exception spans are found once, on the first candidate hit, and reused for every rule in
        // this label.
        List<(int Start, int End)>? exempt = null;
        foreach (var rule in Matches)
        {
            foreach (var start in Occurrences(rule, flat, edges))
            {
                int end = start + rule.Word.Length;
                exempt ??= Exceptions
                    .SelectMany(e => Occurrences(e, flat, edges).Select(s => (s, s + e.Word.Length)))
                    .ToList();
                // A hit is cancelled only when a single exception span covers it. With match "sex"
                // and exception "essex", the label "essex" has "sex" at 2..5, which lies within
                // "essex" at 0..5, so nothing is returned.
                bool exempted = exempt.Exists(span => span.Item1 <= start && end <= span.Item2);
                if (!exempted) return rule;
            }
        }
        return null;
    }

    /// <summary>
    /// Example: "my-nsfw1" gives bytes "mynsfw1" and edges {0, 2, 6, 7}: both ends, the hyphen's
    /// position and the letter-to-digit switch.
    /// </summary>
    internal static (byte[] Flat, HashSet<int> Edges) Flatten(string label)
    {
        var flat = new List<byte>(label.Length);
        var edges = new HashSet<int> { 0 };
        int previous = -1;
        foreach (var ch in label)
        {
            // Resetting previous means no switch is tested across a hyphen; that position is
            // already an edge.
            if (ch == '-') { edges.Add(flat.Count); previous = -1; continue; }
            byte code = (byte)ch;
            if (previous >= 0 && IsDigit((byte)previous) != IsDigit(code)) edges.Add(flat.Count);
            flat.Add(code);
            previous = code;
        }
        edges.Add(flat.Count);
        return (flat.ToArray(), edges);
    }

    private static bool IsDigit(byte b) => b is >= 0x30 and <= 0x39;

    internal static IEnumerable<int> Occurrences(Rule rule, byte[] flat, HashSet<int> edges)
    {
        int n = rule.Word.Length;
        // Every start is tried, so overlapping occurrences are all yielded; a word longer than the
        // label yields nothing.
        for (int start = 0; start <= flat.Length - n; start++)
        {
            if (flat[start] != rule.Word[0] || !flat.AsSpan(start, n).SequenceEqual(rule.Word)) continue;
            switch (rule.Anchor)
            {
                case Anchor.Anywhere:
                    yield return start;
                    break;
                case Anchor.WordStart:
                    if (edges.Contains(start)) yield return start;
                    break;
                case Anchor.WholeWord:
                    // "nsfw1" has edges {0, 4, 5}, so "=nsfw" at 0..4 matches.
                    if (edges.Contains(start) && edges.Contains(start + n)) yield return start;
                    break;
            }
        }
    }
}
