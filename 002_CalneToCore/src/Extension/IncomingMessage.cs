/*
 * Turns one unframed message body into an IncomingMessage, or into null. Parse requires a JSON
 * object with a known type string and an integer v. Every other field is optional and is read by a
 * small helper that returns null when the field is missing or has the wrong JSON kind. As a
 * result, one bad optional field never rejects the whole message.
 */
using System.Globalization;

namespace CalneTo.Core.Extension;

/// <summary>One message from the extension, as read from the browser.</summary>
public sealed record IncomingMessage(
    IncomingKind Type,
    long V,
    string? ExtId = null,
    string? Version = null,
    string? Browser = null,
    string? Profile = null,
    bool? IncognitoAllowed = null,
    bool? SiteAccess = null,
    string? RulesVersion = null,
    string? State = null,
    string? Kind = null,
    IReadOnlyList<string>? Sites = null,
    IReadOnlyList<string>? Keywords = null,
    string? Site = null,
    string? Page = null,
    string? Day = null,
    string? Host = null,
    long? Seconds = null)
{
    /// <summary>One message as it arrived from the browser, or <c>null</c> if it is one the
    /// protocol does not know or one it has written wrongly.</summary>
    public static IncomingMessage? Parse(ReadOnlySpan<byte> json)
    {
        System.Text.Json.JsonDocument doc;
        try
        {
            // With MaxDepth 16, deeper nesting throws JsonException, as malformed JSON does, and
            // both are read below as null.
            System.Text.Json.Utf8JsonReader reader = new(
                json, new System.Text.Json.JsonReaderOptions { MaxDepth = 16 });
            // A false result or a null document means no JSON value could be read from the bytes.
            if (!System.Text.Json.JsonDocument.TryParseValue(ref reader, out var parsed)
                || parsed is null)
            {
                return null;
            }
            doc = parsed;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
        // The document is disposed on every path out of this block, after the fields have been
        // read out into strings and lists.
        using (doc)
        {
            System.Text.Json.JsonElement root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }
            // A missing type, or one that is not a JSON string such as a number, gives null.
            if (!root.TryGetProperty("type", out var t) || t.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return null;
            }
            // Matching is exact and case-sensitive, so "Hello" counts as unknown.
            IncomingKind? kind = t.GetString() switch
            {
                "hello" => IncomingKind.Hello,
                "beat" => IncomingKind.Beat,
                "blocked" => IncomingKind.Blocked,
                "bye" => IncomingKind.Bye,
                "adopt" => IncomingKind.Adopt,
                "add" => IncomingKind.Add,
                "open" => IncomingKind.Open,
                "usage" => IncomingKind.Usage,
                _ => null,
            };
            if (kind is null)
            {
                return null;
            }
            // v must be an integer within long range; 1.5 or "1" makes the whole message null.
            if (!root.TryGetProperty("v", out System.Text.Json.JsonElement v)
                || v.ValueKind != System.Text.Json.JsonValueKind.Number
                || !v.TryGetInt64(out long ver))
            {
                return null;
            }
            return new IncomingMessage(
                kind.Value,
                ver,
                Text(root, "extId"),
                Text(root, "version"),
                Text(root, "browser"),
                Text(root, "profile"),
                Flag(root, "incognitoAllowed"),
                Flag(root, "siteAccess"),
                TextOrNumber(root, "rulesVersion"),
                Text(root, "state"),
                Text(root, "kind"),
                Texts(root, "sites"),
                Texts(root, "keywords"),
                Text(root, "site"),
                Text(root, "page"),
                Text(root, "day"),
                Text(root, "host"),
                Whole(root, "seconds"));
        }
    }

    // The extension writes what it knows about itself. What does not parse, or is not what it
    // claims to be, is read as though it were not there, rather than refused line by line.
    private static string? Text(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e) || e.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }
        return e.GetString();
    }

    private static bool? Flag(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e))
        {
            return null;
        }
        // Only the JSON literals true and false count; the string "true" or the number 1 reads as
        // null.
        return e.ValueKind switch { System.Text.Json.JsonValueKind.True => true, System.Text.Json.JsonValueKind.False => false, _ => null };
    }

    private static long? Whole(System.Text.Json.JsonElement root, string name)
    {
        // Fractions and numbers outside long range give null, as they do for v.
        if (!root.TryGetProperty(name, out var e)
            || e.ValueKind != System.Text.Json.JsonValueKind.Number
            || !e.TryGetInt64(out long n))
        {
            return null;
        }
        return n;
    }

    private static string? TextOrNumber(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e))
        {
            return null;
        }
        if (e.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            string text = e.GetString() ?? "";
            // Strings are cut to their first 40 UTF-16 chars, so a 50-char value keeps only 40.
            return text.Length <= 40 ? text : text[..40];
        }
        // A whole number becomes its invariant digits, so 7 gives "7"; any other kind gives null.
        return e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetInt64(out long n)
            ? n.ToString(CultureInfo.InvariantCulture)
            : null;
    }

    private static List<string>? Texts(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var e) || e.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return null;
        }
        // The capacity is capped at 4096 to bound the up-front allocation; the list still grows
        // past that if the array is longer.
        List<string> list = new(Math.Min(e.GetArrayLength(), 4096));
        foreach (System.Text.Json.JsonElement item in e.EnumerateArray())
        {
            // One element that is not a string, such as null, drops the whole list, not just that
            // item.
            if (item.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                return null;
            }
            list.Add(item.GetString() ?? "");
        }
        return list;
    }
}
