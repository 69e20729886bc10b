/*
 * Translates Mac-style printf placeholders into .NET composite-format holes and inspects both
 * kinds. The Specifier pattern drives ArgCount, CountArg, ToNet and HasLoneSpecifier, so they all
 * agree on what counts as a placeholder. NetKey joins ArgCount and ToNet to turn a key written the
 * Mac way into the key the .NET tables use. Placeholders checks a .NET string's holes before
 * string.Format runs, and SourceKeys with ReadLiteral pull the literal keys out of C# source that
 * calls Lang.T or Lang.F. Everything here is static and stateless.
 */
namespace CalneTo.Core.Languages;

/// <summary>
/// Converts and inspects the placeholders of the language assets.
/// </summary>
/// <remarks>
/// Placeholders spell differently in Mac-style strings (<c>%1$@</c>, <c>%d</c>, <c>%%</c>) and
/// .NET (<c>{0}</c>, <c>{0:F1}</c>).
/// </remarks>
public static partial class CatalogFormat
{
    // %%, %s, %1$s, %#@form@ — not the .NET placeholder and not a literal percent.
    [System.Text.RegularExpressions.GeneratedRegex(
        @"%(?:%|#@(?<sub>\w+)@|(?:(?<pos>\d+)\$)?(?<flags>[-+ 0#']*)(?<width>\d*)(?<prec>\.\d+)?(?<len>ll|l|hh|h|q|z|t|j|L)?(?<conv>[@dDiuUxXoOfFeEgGcCsSaAp]))")]
    private static partial System.Text.RegularExpressions.Regex Specifier();

    /// <summary>How many arguments a key consumes.</summary>
    /// <remarks>The larger of the number of sequential specifiers and the highest positional one.</remarks>
    public static int ArgCount(string macKey)
    {
        // Example: "%@ and %3$d" has one sequential specifier and a highest position of 3, so the
        // result is 3; "%d of %d" gives 2; "100%%" gives 0.
        int highest = 0, sequential = 0;
        foreach (System.Text.RegularExpressions.Match m in Specifier().Matches(macKey))
        {
            // A literal percent and a %#@name@ plural reference consume no argument.
            if (m.Value == "%%" || m.Groups["sub"].Success)
                continue;
            if (m.Groups["pos"].Success) highest = System.Math.Max(highest, int.Parse(m.Groups["pos"].Value, System.Globalization.CultureInfo.InvariantCulture));
            else sequential++;
        }
        return System.Math.Max(sequential, highest);
    }

    /// <summary>
    /// The zero-based index of the first integer argument a Mac key consumes, or 0 when it has none.
    /// </summary>
    public static int CountArg(string macKey)
    {
        int sequential = 0;
        foreach (System.Text.RegularExpressions.Match m in Specifier().Matches(macKey))
        {
            if (m.Value == "%%" || m.Groups["sub"].Success)
                continue;
            // Mac positions are one-based, hence the minus one; unnumbered specifiers are counted
            // in the order they appear, and a positional one does not advance that count.
            int index = m.Groups["pos"].Success
                ? int.Parse(m.Groups["pos"].Value, System.Globalization.CultureInfo.InvariantCulture) - 1
                : sequential++;
            string conv = m.Groups["conv"].Value;
            // Example: "%@ has %d items" returns 1 and "%2$d by %1$@" returns 1; a key with no
            // integer specifier returns 0, the same as one whose integer is the first argument.
            if (conv is "d" or "D" or "i" or "u" or "U") return index;
        }
        return 0;
    }

    /// <param name="formatted">Whether the key carries placeholders at all — a key that does not passes through verbatim.</param>
    public static string? ToNet(string swift, bool formatted)
    {
        if (!formatted) return swift;
        var sb = new System.Text.StringBuilder(swift.Length + 8);
        // %s and %@ consume the *direct* arguments — .NET's {n} is positional and may repeat, so
        // this counter is what lets one key mix %s and %2$s and %@.
        int sequential = 0;
        int last = 0;
        foreach (System.Text.RegularExpressions.Match m in Specifier().Matches(swift))
        {
            // Text between specifiers is copied with its braces doubled, so a literal { in the Mac
            // string does not turn into a .NET hole.
            Escape(sb, swift.AsSpan(last, m.Index - last));
            last = m.Index + m.Length;

            if (m.Value == "%%") { sb.Append('%'); continue; }
            // A %#@name@ reference has to be filled in with Substitute before conversion; reaching
            // one here makes the whole key untranslatable.
            if (m.Groups["sub"].Success) return null;

            int index = m.Groups["pos"].Success
                ? int.Parse(m.Groups["pos"].Value, System.Globalization.CultureInfo.InvariantCulture) - 1
                : sequential++;
            // %0$d would give index -1, which .NET cannot express.
            if (index < 0) return null;

            // Example: "%1$@ of %d" becomes "{0} of {0}", because the sequential %d takes index 0
            // no matter what positional specifier came before it.
            sb.Append('{').Append(index.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Example: "%.1f" becomes "{0:F1}"; "%5d" loses its width and becomes "{0}".
            string conv = m.Groups["conv"].Value;
            // Precision is only honoured for %f; .NET would honour it for ints too.
            if (m.Groups["prec"].Success && conv is "f" or "F")
                sb.Append(":F").Append(m.Groups["prec"].Value.AsSpan(1));
            else
                switch (conv)
                {
                    case "@" or "s" or "S" or "d" or "i" or "u" or "U" or "D" or "f" or "F":
                        break;
                    // Hex, octal, exponent, character and pointer conversions have no mapping, so
                    // any one of them rejects the key.
                    default:
                        return null;
                }
            sb.Append('}');
        }
        // Copies the tail that follows the last specifier.
        Escape(sb, swift.AsSpan(last));
        // A '%' left over once every specifier is stripped is one this cannot translate.
        return HasLoneSpecifier(swift) ? null : sb.ToString();
    }

    /// <summary>Doubles braces so literal text survives <c>string.Format</c>.</summary>
    private static void Escape(System.Text.StringBuilder sb, System.ReadOnlySpan<char> text)
    {
        // Example: "a{b}" is appended as "a{{b}}".
        foreach (char c in text)
        {
            if (c is '{' or '}') sb.Append(c);
            sb.Append(c);
        }
    }

    /// <summary>
    /// Whether a <c>%</c> survives once every recognised specifier is stripped out.
    /// </summary>
    private static bool HasLoneSpecifier(string swift)
        => Specifier().Replace(swift, "").Contains('%');

    /// <param name="macKey">The <b>Mac</b> key, as written at the call site.</param>
    public static string NetKey(string macKey) => ToNet(macKey, ArgCount(macKey) > 0)!;

    /// <summary>Fill <c>%#@name@</c> in <paramref name="template"/> with <paramref name="form"/>, whose <c>%arg</c> becomes a positional specifier.</summary>
    /// <param name="specifier">The conversion the substituted placeholder uses, e.g. <c>d</c>.</param>
    public static string Substitute(string template, string name, string form, int argNum, string specifier)
        => template.Replace("%#@" + name + "@", form.Replace("%arg", "%" + argNum.ToString(System.Globalization.CultureInfo.InvariantCulture) + "$" + specifier, System.StringComparison.Ordinal), System.StringComparison.Ordinal);

    /// <summary>Which <c>{0}</c>-style holes a .NET format string uses — so a translation can be thrown out *before* <c>string.Format</c> finds one it cannot fill.</summary>
    /// <remarks>
    /// Returns <c>null</c> when the braces are malformed or a hole is not a plain number.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlySet<int>? Placeholders(string format)
    {
        // Example: "{0} of {1:N0}, {{x}}" yields {0, 1}; "{x}" and a lone "}" both give null, and
        // so does "{ 0}", because NumberStyles.None allows no whitespace.
        var ids = new System.Collections.Generic.HashSet<int>();
        for (int i = 0; i < format.Length; i++)
        {
            char c = format[i];
            if (c == '{')
            {
                // A doubled brace is an escaped literal and is skipped as a pair.
                if (i + 1 < format.Length && format[i + 1] == '{') { i++; continue; }
                // The field is everything between this brace and the first closing brace after it.
                int close = format.IndexOf('}', i);
                if (close < 0) return null;
                var field = format.AsSpan(i + 1, close - i - 1);
                // {0,-5:X4} and {0:F1} say the same thing {0} does.
                int cut = field.IndexOfAny(',', ':');
                if (cut >= 0) field = field[..cut];
                if (!int.TryParse(field, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int hole))
                    return null;
                ids.Add(hole);
                // Resumes after the closing brace, so that brace is not read again as a stray one.
                i = close;
            }
            else if (c == '}')
            {
                if (i + 1 < format.Length && format[i + 1] == '}') { i++; continue; }
                // A single } outside any hole would make string.Format throw, so the string is
                // rejected.
                return null;
            }
        }
        return ids;
    }

    /// <summary>
    /// A *call* of the loader, up to where its first argument begins.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\bLang\.(?<f>[TF])\(\s*")]
    private static partial System.Text.RegularExpressions.Regex Call();

    /// <summary>The literal each <c>Lang.T</c> / <c>Lang.F</c> call passes.</summary>
    /// <remarks>
    /// Walks <c>"…"</c> / <c>@"…"</c> with the same escapes the compiler does — <c>\\</c> and <c>\"</c>
    /// — rather than stopping at the first quote.
    /// </remarks>
    public static System.Collections.Generic.IEnumerable<string> SourceKeys(string source)
    {
        // A call whose first argument is not a literal, such as Lang.T(name), yields nothing.
        foreach (System.Text.RegularExpressions.Match call in Call().Matches(source))
        {
            string? key = ReadLiteral(source, call.Index + call.Length);
            if (key is not null) yield return key;
        }
    }

    /// <summary>One C# string literal starting at <paramref name="at"/>, or <c>null</c> — <c>T(someVariable)</c> is allowed.</summary>
    public static string? ReadLiteral(string source, int at)
    {
        // Both branches build the literal's value, not its source text, so escape sequences come
        // back as the characters they stand for.
        if (at >= source.Length) return null;
        var sb = new System.Text.StringBuilder();

        // Verbatim literal: backslashes are ordinary characters and the text may span lines.
        if (source[at] == '@' && at + 1 < source.Length && source[at + 1] == '"')
        {
            for (int i = at + 2; i < source.Length; i++)
            {
                if (source[i] != '"') { sb.Append(source[i]); continue; }
                // "" is an escaped quote; one bare quote is the end.
                if (i + 1 < source.Length && source[i + 1] == '"') { sb.Append('"'); i++; continue; }
                return sb.ToString();
            }
            // The verbatim literal never closed.
            return null;
        }
        // Anything else, including an identifier or an interpolated $"..." string, is not read as
        // a key.
        if (source[at] != '"') return null;

        for (int i = at + 1; i < source.Length; i++)
        {
            char c = source[i];
            if (c == '"') return sb.ToString();
            if (c is '\n' or '\r') return null; // not a string literal; do not read past the end of a line
            if (c != '\\') { sb.Append(c); continue; }
            // A backslash as the last character has nothing to escape.
            if (++i >= source.Length) return null;
            switch (source[i])
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case '0': sb.Append('\0'); break;
                // \uXXXX
                case 'u' when i + 4 < source.Length:
                    sb.Append((char)int.Parse(source.AsSpan(i + 1, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                default: sb.Append(source[i]); break; // \" \\ and any other escaped character
            }
        }
        return null; // never closed, so the source does not compile
    }
}
