/*
 * Converts an article body into a flat list of Block records, and each block's text into Span
 * runs. Parse walks the lines once with a shared index. Each line is trimmed and tested against
 * the block openers in a fixed order. A multi-line block's inner loop advances the index past
 * every line it takes, so the outer loop resumes at the first line that block did not consume.
 * Heading, paragraph, item, quote and callout text goes through ParseInline, which recurses into
 * link labels and bold or italic runs so nested formatting ends up as flags on each Span. CtaLine
 * and OrderedItem serve both Parse and StartsNewBlock, so a paragraph stops on the same lines that
 * would open a CTA or ordered list.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace CalneTo.Core.Learn;

/// <summary>
/// A tiny markdown subset for Learn articles.
/// Supported: paragraphs, <c>#</c>/<c>##</c>/<c>###</c> headings,
/// <c>- x</c> / <c>1. x</c> lists, <c>&gt; quotes</c>, <c>**bold**</c>, <c>*italic*</c>,
/// <c>[text](url)</c> links, <c>[[cta:key|Label]]</c> buttons,
/// and a <c>!! </c> key-point callout.
/// </summary>
public static class LearnMarkdown
{
    /// <summary>
    /// CtaKey lets callers read a CTA's key from any Block without a type test; it is the Key of a
    /// Cta and null for every other kind.
    /// </summary>
    public abstract record Block
    {
        /// <summary>
        /// The key of a <c>[[cta:key|Label]]</c> block;
        /// <see langword="null"/> for non-CTA blocks.
        /// </summary>
        public string? CtaKey => this is Cta c ? c.Key : null;
    }

    /// <summary>
    /// Parse only produces Level 2 or 3, because a single # line is demoted to 2.
    /// </summary>
    public sealed record Heading(int Level, ValueList<Span> Spans) : Block;
    public sealed record Paragraph(ValueList<Span> Spans) : Block;
    /// <summary>
    /// Each item holds the spans of one source line; Ordered records only the list kind, and the
    /// numbers written before the items are dropped.
    /// </summary>
    public sealed record Bullets(bool Ordered, ValueList<ValueList<Span>> Items) : Block;
    public sealed record Quote(ValueList<Span> Spans) : Block;
    public sealed record Callout(ValueList<Span> Spans) : Block;
    public sealed record Cta(string Key, string Label) : Block;
    public sealed record Divider : Block;

    /// <summary>
    /// The member-only fold — <c>[[premium]]</c> on its own line.
    /// </summary>
    public sealed record Premium : Block;

    /// <summary>
    /// Formatting nests by copying: an outer link, bold or italic run sets its flag or Url on every
    /// span its content produced, so "**[x](u)**" gives one Span x with Bold true and Url u.
    /// </summary>
    public sealed record Span(
        string Text,
        bool Bold = false,
        bool Italic = false,
        string? Url = null);

    public static IReadOnlyList<Block> Parse(string body)
    {
        // CRLF is folded before a lone CR so a Windows line break becomes one newline rather than
        // two; an extra empty line would end a quote, list, callout or paragraph early.
        var lines = body
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        var blocks = new List<Block>();
        var i = 0;
        while (i < lines.Length)
        {
            // Lines are trimmed, so indentation carries no meaning and indented list items join
            // the same flat list.
            var line = lines[i].Trim();
            if (line.Length == 0)
            {
                i++;
                continue;
            }

            if (line is "---" or "***")
            {
                blocks.Add(new Divider());
                i++;
                continue;
            }

            if (line == "[[premium]]")
            {
                blocks.Add(new Premium());
                i++;
                continue;
            }

            if (CtaLine(line) is { } cta)
            {
                blocks.Add(new Cta(cta.Key, cta.Label));
                i++;
                continue;
            }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                blocks.Add(new Heading(3, ParseInline(line[4..].Trim())));
                i++;
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                blocks.Add(new Heading(2, ParseInline(line[3..].Trim())));
                i++;
                continue;
            }

            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                // The page title is the article's title, so a `#` heading would
                // just repeat it. Demote authors who reach for it.
                blocks.Add(new Heading(2, ParseInline(line[2..].Trim())));
                i++;
                continue;
            }

            if (line.StartsWith("!! ", StringComparison.Ordinal))
            {
                // Consecutive "!! " lines merge into one callout, joined by spaces; a blank line
                // or any line without that prefix ends it.
                var sb = new StringBuilder(line[3..].Trim());
                i++;
                while (i < lines.Length && lines[i].Trim().StartsWith("!! ", StringComparison.Ordinal))
                {
                    sb.Append(' ').Append(lines[i].Trim()[3..].Trim());
                    i++;
                }

                blocks.Add(new Callout(ParseInline(sb.ToString())));
                continue;
            }

            // The opener needs "> " or a bare ">", but the loop below takes every following line
            // that starts with '>', whether or not a space follows.
            if (line.StartsWith("> ", StringComparison.Ordinal) || line == ">")
            {
                var sb = new StringBuilder();
                while (i < lines.Length)
                {
                    var ql = lines[i].Trim();
                    if (!ql.StartsWith('>')) break;
                    var quoted = ql.Length == 1 ? "" : ql[1..].Trim();
                    if (quoted.Length == 0)
                    {
                        // An empty quoted line adds a break as "\n\n", except at the very start;
                        // for "> a", "> b", ">", "> c" the text is "a b\n\nc", because a line
                        // after a break gets no joining space, and ParseInline keeps the newlines
                        // as plain characters.
                        if (sb.Length > 0) sb.Append("\n\n");
                    }
                    else
                    {
                        if (sb.Length > 0 && !sb.ToString().EndsWith("\n\n", StringComparison.Ordinal)) sb.Append(' ');
                        sb.Append(quoted);
                    }
                    i++;
                }
                blocks.Add(new Quote(ParseInline(sb.ToString())));
                continue;
            }

            // A line opening with "* " is a bullet, not italic; both markers may mix within one
            // list, and each item is exactly one line.
            if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                var items = new List<ValueList<Span>>();
                while (i < lines.Length)
                {
                    var l = lines[i].Trim();
                    if (!l.StartsWith("- ", StringComparison.Ordinal) && !l.StartsWith("* ", StringComparison.Ordinal))
                        break;
                    items.Add(ParseInline(l[2..].Trim()));
                    i++;
                }

                blocks.Add(new Bullets(Ordered: false, items.ToValueList()));
                continue;
            }

            if (OrderedItem(line) is not null)
            {
                var items = new List<ValueList<Span>>();
                // Any number followed by a dot continues the list, so lines marked "1.", "1.",
                // "7." form one three-item list.
                while (i < lines.Length && OrderedItem(lines[i].Trim()) is { } rest)
                {
                    items.Add(ParseInline(rest.Trim()));
                    i++;
                }

                blocks.Add(new Bullets(Ordered: true, items.ToValueList()));
                continue;
            }

            // A plain paragraph runs until a blank line or the next block element.
            var sb2 = new StringBuilder(line);
            i++;
            while (i < lines.Length)
            {
                var l = lines[i].Trim();
                // StartsNewBlock matches any line starting with # or >, even without the space
                // Parse needs for a heading or quote, so such a line ends this paragraph and, if
                // it opens no block, starts a new one.
                if (l.Length == 0 || StartsNewBlock(l)) break;
                sb2.Append(' ').Append(l);
                i++;
            }

            blocks.Add(new Paragraph(ParseInline(sb2.ToString())));
        }

        return blocks;
    }

    /// <summary>
    /// Mirrors the openers Parse checks, so a paragraph ends where a divider, fold, CTA, heading,
    /// callout, quote or list would start.
    /// </summary>
    private static bool StartsNewBlock(string line) =>
        line is "---" or "***" or "[[premium]]"
        || CtaLine(line) is not null
        || line.StartsWith('#')
        || line.StartsWith("!! ", StringComparison.Ordinal)
        || line.StartsWith('>')
        || line.StartsWith("- ", StringComparison.Ordinal)
        || line.StartsWith("* ", StringComparison.Ordinal)
        || OrderedItem(line) is not null;

    /// <summary>
    /// Parses a whole-line <c>[[cta:key|Label]]</c>. The key is a stable identifier
    /// (<c>pro_monthly</c>); the label carries the copy. A line without a
    /// <c>|Label</c> part is not a CTA.
    /// </summary>
    public static (string Key, string Label)? CtaLine(string line)
    {
        // Only a whole line counts, since Parse passes each trimmed line and both the prefix and
        // the closing brackets are required.
        if (!line.StartsWith("[[cta:", StringComparison.Ordinal) || !line.EndsWith("]]", StringComparison.Ordinal))
            return null;
        // A near-empty line must not yield a negative substring.
        if (new StringInfo(line).LengthInTextElements <= "[[cta:]]".Length)
            return null;

        // Strips the six-character "[[cta:" prefix and the closing "]]".
        var inner = line[6..^2];
        // Only the first bar splits, so the label may itself contain further bars.
        var bar = inner.IndexOf('|', StringComparison.Ordinal);
        if (bar < 0)
            return null;
        var key = inner[..bar];
        var label = inner[(bar + 1)..];
        // The key is checked untrimmed and must be lowercase ASCII letters or underscores, so
        // digits, capitals or a space make the line ordinary paragraph text.
        if (key.Length == 0 || !key.All(c => char.IsAsciiLetterLower(c) || c == '_') || label.Length == 0)
            return null;

        // For "[[cta:pro_monthly| Go Pro ]]" the result is ("pro_monthly", "Go Pro").
        return (key, label.Trim());
    }

    /// <summary>
    /// The item text that follows a <c>1.</c> style list marker and its whitespace,
    /// or <see langword="null"/> for any other line. Every branch of the parser
    /// recognises ordered items through this, so a block can't open on a line it
    /// never consumes; the item separator is whitespace of any length.
    /// </summary>
    public static string? OrderedItem(string line)
    {
        // Reads the leading digit run; for "12.\tStep" the digits end at index 2, the dot puts
        // markerEnd at 3, the tab is skipped and "Step" is returned.
        var i = 0;
        while (i < line.Length && char.IsAsciiDigit(line[i])) i++;
        if (i == 0 || i >= line.Length || line[i] != '.') return null;
        var markerEnd = i + 1;

        // Consume the whole separator run.
        var start = markerEnd;
        while (start < line.Length && char.IsWhiteSpace(line[start])) start++;
        // No whitespace after the dot means no item, so "1.5 kg" stays paragraph text; a bare "1."
        // also returns null because Parse has already trimmed any trailing space.
        return start == markerEnd ? null : line[start..];
    }

    public static ValueList<Span> ParseInline(string text)
    {
        // An empty input yields an empty list, so a link or bold run with empty content adds no
        // spans at all.
        if (text.Length == 0) return ValueList<Span>.Empty;

        var spans = new List<Span>();
        var plain = new StringBuilder();
        // Flush emits the pending unformatted text as its own span before each formatted run and
        // once at the end, so plain and formatted text keep their order.
        void Flush()
        {
            if (plain.Length == 0) return;
            spans.Add(new Span(plain.ToString()));
            plain.Clear();
        }

        var k = 0;
        while (k < text.Length)
        {
            // [text](url)
            if (text[k] == '[' && IndexOf(text, ']', k + 1) is { } rb
                && rb + 1 < text.Length && text[rb + 1] == '('
                && IndexOf(text, ')', rb + 2) is { } rp)
            {
                // A link needs the first ']' after '[' to be followed at once by '(' and a later
                // ')'; otherwise the '[' falls through and is kept as plain text.
                Flush();
                var label = text[(k + 1)..rb];
                var url = text[(rb + 2)..rp].Trim();
                // The label is parsed recursively, so bold or italic inside it keeps its flags and
                // every resulting span gets the trimmed Url.
                foreach (var inner in ParseInline(label))
                    spans.Add(inner with { Url = url });
                k = rp + 1;
                continue;
            }

            // **bold**
            if (text[k] == '*' && k + 1 < text.Length && text[k + 1] == '*'
                && IndexOfPair(text, k + 2) is { } bold)
            {
                // Bold closes at the next "**" after the opener, so its content cannot hold a
                // "**"; single stars inside still become italic through the recursive call.
                Flush();
                foreach (var inner in ParseInline(text[(k + 2)..bold]))
                    spans.Add(inner with { Bold = true });
                k = bold + 2;
                continue;
            }

            // *italic*
            if (text[k] == '*' && IndexOf(text, '*', k + 1) is { } italic && italic > k + 1)
            {
                // The check italic > k + 1 keeps an empty pair literal; with an unclosed bold,
                // "**a*" keeps the first star as text and then reads "*a*" as italic a.
                Flush();
                foreach (var inner in ParseInline(text[(k + 1)..italic]))
                    spans.Add(inner with { Italic = true });
                k = italic + 1;
                continue;
            }

            plain.Append(text[k]);
            k++;
        }

        Flush();
        return spans.ToValueList();
    }

    /// <summary>
    /// Returns null both when start is past the end and when the character is absent, so callers
    /// can match with a pattern and never hand string.IndexOf an out-of-range start.
    /// </summary>
    private static int? IndexOf(string text, char c, int start)
    {
        if (start >= text.Length) return null;
        var at = text.IndexOf(c, start);
        return at < 0 ? null : at;
    }

    /// <summary>
    /// Needs at least two characters from start to hold a closing pair; otherwise null.
    /// </summary>
    private static int? IndexOfPair(string text, int start)
    {
        if (start + 1 >= text.Length) return null;
        var at = text.IndexOf("**", start, StringComparison.Ordinal);
        return at < 0 ? null : at;
    }
}
