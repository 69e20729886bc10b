/*
 * Serves translated strings. Lang keeps the one installed LangTable in a volatile static that
 * every T and F call reads, so a Use call switches the language for all later lookups at once and
 * then raises Changed. A LangTable comes from Load or Parse over per-language JSON and may keep an
 * English table behind it. It resolves a key in its own entries first, then in English, then falls
 * back to the key text. Keys with arguments store plural forms, and F picks one by the number in
 * the argument the entry names before formatting.
 */
namespace CalneTo.Core.Languages;

/// <summary>
/// The call sites' way in: a static that reads through the installed <see cref="LangTable"/>.
/// </summary>
public static class Lang
{
    /// <summary>
    /// Volatile so that a table swapped in by Use on one thread is seen by lookups on other
    /// threads; each call reads the reference once, so it never mixes two tables.
    /// </summary>
    private static volatile LangTable s_table = LangTable.English;

    /// <summary>Fires on the thread that called <see cref="Use"/>. Read <see cref="Current"/> for the language itself.</summary>
    public static event System.Action? Changed;

    /// <summary>The tag of the installed table.</summary>
    public static string Current => s_table.Tag;

    /// <summary>Whether <see cref="Current"/> is laid out right to left — <c>ar</c>, <c>fa</c>, <c>ur</c>.</summary>
    public static bool RightToLeft => AppLanguage.IsRightToLeft(Current);

    public static void Use(LangTable table)
    {
        System.ArgumentNullException.ThrowIfNull(table);
        // Installing the table already in place does nothing and raises no Changed; a different
        // table with the same tag still counts as a change.
        if (ReferenceEquals(table, s_table)) return;
        s_table = table;
        // Raised after the swap, so handlers that read Current or call T already see the new
        // language.
        Changed?.Invoke();
    }

    /// <summary>Resolve a key that has no argument in it. Keys with arguments go through <see cref="F"/>.</summary>
    public static string T(string english) => s_table.T(english);

    /// <summary>Resolve a key that has arguments in it, through its plural forms.</summary>
    /// <remarks>
    /// Formatted in the <i>current culture</i>, not the invariant one.
    /// </remarks>
    public static string F(string english, params object[] args) => s_table.F(System.Globalization.CultureInfo.CurrentCulture, english, args);
}

/// <summary>
/// One language's resolved strings, with English as the fallback.
/// </summary>
/// <remarks>
/// The host supplies where the file is; this holds no filesystem access of its own.
/// </remarks>
public sealed class LangTable
{
    /// <summary>The untranslated table: every key reads back as itself. <see cref="Lang"/>'s initial value.</summary>
    public static LangTable English { get; } = new("en", new(StringComparer.Ordinal), null!);

    /// <summary>
    /// Keyed ordinally: a key matches only with exactly the same characters and case.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Entry> _entries;
    /// <summary>
    /// Null for English itself and for a table parsed without one; lookups then stop at this table
    /// and fall back to the key.
    /// </summary>
    private readonly LangTable _english;

    private LangTable(string tag, System.Collections.Generic.Dictionary<string, Entry> entries, LangTable english)
    {
        Tag = tag;
        _entries = entries;
        _english = english;
    }

    public string Tag { get; }
    public int Count => _entries.Count;
    public System.Collections.Generic.IEnumerable<string> Keys => _entries.Keys;

    /// <summary>Parse one <c>.json</c>. Malformed input yields a table with nothing in it — the English text shows.</summary>
    public static LangTable Parse(string tag, System.ReadOnlySpan<byte> json, LangTable english = null!)
    {
        var entries = new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.Ordinal);
        try
        {
            if (json.StartsWith(System.Text.Encoding.UTF8.Preamble)) json = json[System.Text.Encoding.UTF8.Preamble.Length..];
            var reader = new System.Text.Json.Utf8JsonReader(json, new System.Text.Json.JsonReaderOptions
            {
                // Comments are skipped and trailing commas allowed.
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // A document whose top level is not an object gives an empty table rather than an
            // error.
            if (!reader.Read() || reader.TokenType != System.Text.Json.JsonTokenType.StartObject) return new(tag, entries, english);

            // Stops at the first token that is not a property name, normally the root object's
            // closing brace.
            while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
            {
                string key = reader.GetString()!;
                reader.Read();

                // A string value is a key without plural forms, and Arg -1 keeps Entry.Pick from
                // ever choosing by count; arrays, numbers and other values are skipped whole. A
                // later duplicate key overwrites an earlier one.
                if (reader.TokenType == System.Text.Json.JsonTokenType.String) entries[key] = new(reader.GetString()!, -1, null);
                else if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject) reader.Skip();
                else
                {
                    // An object holds "arg", the index of the argument that picks the form, and one string per plural category.
                    var forms = new string?[6];
                    // Argument 0 is used when the object gives no "arg".
                    int arg = 0;
                    while (reader.Read() && reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
                    {
                        string which = reader.GetString()!;
                        reader.Read();
                        if (which == "arg" && reader.TokenType == System.Text.Json.JsonTokenType.Number) arg = reader.GetInt32();
                        else if (reader.TokenType == System.Text.Json.JsonTokenType.String && PluralRules.Parse(which) is { } category) forms[(int)category] = reader.GetString()!;
                        else reader.Skip();
                    }
                    // "other" is the one form every language has.
                    if (forms[(int)PluralCategory.Other] is { } other) entries[key] = new(other, arg, forms);
                }
            }
        }
        catch (System.Exception e) when (e is System.Text.Json.JsonException or System.FormatException) { entries.Clear(); }
        // Invalid JSON throws partway through, so the entries read before the error are cleared as
        // well and no table is left half filled.
        return new(tag, entries, english);
    }

    /// <summary>Load <c>{tag}.json</c>. <paramref name="open"/> returns <c>null</c> when the tag ships no file.</summary>
    public static LangTable Load(string tag, System.Func<string, System.IO.Stream?> open)
    {
        // English is read first even when another tag is asked for, so the result can fall back to
        // it; a missing or unreadable en.json leaves the built-in English, which has no entries.
        var english = Read("en", open, null);
        if (tag == "en") return english ?? English;
        // Example: tag "de" with no de.json returns the table read from en.json; with neither file
        // present, LangTable.English.
        return Read(tag, open, english) ?? english ?? English;
    }

    private static LangTable? Read(string tag, System.Func<string, System.IO.Stream?> open, LangTable? english)
    {
        try
        {
            // The asset name is the tag plus .json, so "zh-Hans" opens zh-Hans.json.
            using var stream = open(tag + ".json");
            if (stream is null) return null;
            using var buffer = new System.IO.MemoryStream();
            stream.CopyTo(buffer);
            // GetBuffer avoids a copy; the span is cut to Length because the buffer can be longer
            // than the data written into it.
            return Parse(tag, buffer.GetBuffer().AsSpan(0, (int)buffer.Length), english!);
        }
        catch (System.IO.IOException) { return null; } // unreadable asset -> English
    }

    /// <summary>
    /// Looks only at this table, not at the English fallback.
    /// </summary>
    public bool Has(string key) => _entries.ContainsKey(key);

    /// <summary>Resolve a key that has no argument in it; an unknown key reads back as itself.</summary>
    public string T(string english) => _entries.TryGetValue(english, out var e) ? e.Text : _english is not null && _english._entries.TryGetValue(english, out var fallback) ? fallback.Text : english;

    /// <summary>Resolve a key with arguments: pick the plural form by the number they name, then substitute.</summary>
    /// <remarks>
    /// Never throws on a bad format: it falls back to the key formatted, then to the key itself.
    /// </remarks>
    public string F(System.IFormatProvider culture, string english, object[] args)
    {
        // With no arguments there is nothing to count or format, so the plain lookup serves.
        if (args.Length == 0) return T(english);
        string format;
        // The fallback entry picks with the "en" rules, because its forms are English ones.
        if (_entries.TryGetValue(english, out var entry)) format = entry.Pick(Tag, args);
        else if (_english is not null && _english._entries.TryGetValue(english, out var fallback)) format = fallback.Pick("en", args);
        else format = english;
        // Example: format "{0} of {1}" with one argument throws FormatException; the key itself is
        // then tried with the same arguments, and if that throws as well the raw key comes back.
        try { return string.Format(culture, format, args); }
        catch (FormatException) { try { return string.Format(culture, english, args); } catch (FormatException) { return english; } }
    }

    /// <summary>
    /// One plural form of a key, without substituting — or the key's only text when it has no plural,
    /// or <c>null</c> when this table does not have the key.
    /// </summary>
    internal string? Form(string key, PluralCategory category) =>
        _entries.TryGetValue(key, out var entry) ? entry.Forms is { } forms ? forms[(int)category] : entry.Text : null;

    /// <summary>Every text this table holds for a key: its plural forms, or its only text; nothing when the key is missing.</summary>
    public System.Collections.Generic.IEnumerable<string> Texts(string key)
    {
        if (!_entries.TryGetValue(key, out var entry)) yield break;
        if (entry.Forms is null)
        {
            yield return entry.Text;
            yield break;
        }
        // Yields only the categories the JSON supplied, in PluralCategory index order.
        foreach (string? form in entry.Forms)
        {
            if (form is not null) yield return form;
        }
    }

    /// <summary>The value's integer, or <c>null</c> when it is not a whole number.</summary>
    private static long? AsCount(object value) => value switch
    {
        int v => v,
        long v => v,
        short v => v,
        byte v => v,
        uint v => v,
        ulong v => v <= long.MaxValue ? (long)v : null,
        // Only a whole number picks by rule; the cap keeps the conversion to long exact.
        double v when System.Math.Floor(v) == v && System.Math.Abs(v) < 1e15 => (long)v,
        decimal v when decimal.Floor(v) == v && System.Math.Abs(v) < 1_000_000_000_000_000m => (long)v,
        string s when long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long parsed) => parsed,
        _ => null,
    };

    /// <summary>
    /// One key: its text, its argument number (-1 when there is none) and one form per <see cref="PluralCategory"/>
    /// (<c>null</c> when the key has no plural).
    /// </summary>
    private sealed record Entry(string Text, int Arg, string?[]? Forms)
    {
        /// <summary>
        /// Chooses by count only when the entry has forms, its Arg lies within args and that
        /// argument is a whole number by AsCount. A category the JSON left out falls back to Text,
        /// which holds the "other" form. Example: Arg 0 with args [2.5] gives Text; with args [3]
        /// it gives the form for whatever category PluralRules.For returns for 3.
        /// </summary>
        public string Pick(string tag, object[] args)
            => Forms is { } forms && Arg is >= 0 and var n && n < args.Length && AsCount(args[n]) is { } count
                ? forms[(int)PluralRules.For(tag, count)] ?? Text
                : Text;
    }
}
