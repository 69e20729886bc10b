/*
 * Turns raw bytes into a JsonNode tree and reads typed fields out of it under one rule: an absent
 * or JSON null field is null, and a field of the wrong type throws LearnWireException. Parse
 * returns null for anything the strict reader rejects. Try turns a throwing read into null, so a
 * decoder running its field reads inside Try sees only null for any malformed document. The
 * Required readers turn absence into the same exception.
 */
namespace CalneTo.Core.Learn;

using System.Text.Json;
using System.Text.Json.Nodes;

// The seam between the parser and its input. Everything that turns bytes into an
// untyped JSON tree lives here, so the rest of the parser never sees bytes and the
// tree it walks is the library's own mutable DOM (`JsonNode`).

/// <summary>A payload had a field of the wrong type — the only way a document can fail once it is well-formed JSON.</summary>
internal sealed class LearnWireException : Exception
{
    public LearnWireException() : base("A Learn payload had a field of the wrong type.") { }
}

internal static class LearnJson
{
    // Parse bytes into an untyped node tree. Null on empty input or any JSON syntax
    // the strict reader rejects — a network body can be a truncated prefix or a
    // trailing non-JSON byte, which a lenient parser would still consume as a value.
    public static JsonNode? Parse(ReadOnlySpan<byte> bytes)
    {
        // Empty input returns null before any reader is built.
        if (bytes.IsEmpty) return null;
        try
        {
            // Comments are rejected outright rather than skipped, so a payload carrying them
            // decodes to null.
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Disallow,
            });
            return JsonNode.Parse(ref reader);
        }
        // JsonNode.Parse signals malformed input by throwing; fold that into the
        // null the decoder already handles.
        catch (JsonException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    // Runs a read; a wrong-typed field or a rejected conversion yields null rather
    // than an exception.
    public static T? Try<T>(Func<T> read) where T : class
    {
        try
        {
            // Only these three exception types are absorbed; any other exception from read still
            // reaches the caller.
            return read();
        }
        catch (LearnWireException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    // --- Reading helpers --------------------------------------------------------
    // A value of the wrong type throws LearnWireException; an absent or null value
    // is just absent.

    public static JsonObject Object(JsonNode node) =>
        node as JsonObject ?? throw new LearnWireException();

    // Absent or JSON null reads as "no value", so callers keep one `?? fallback`
    // path; any non-null, non-object value (array, scalar) throws.
    public static JsonObject? OptionalObject(JsonNode? node) => node switch
    {
        _ when node == null => null,
        JsonObject obj => obj,
        _ => throw new LearnWireException(),
    };

    /// <summary>
    /// Applies the same rule to a named field, so a missing key and an explicit null both give
    /// null.
    /// </summary>
    public static JsonObject? OptionalObject(JsonObject o, string key) =>
        OptionalObject(Field(o, key));

    /// <summary>
    /// TryGetPropertyValue yields a null value for an explicit JSON null, so absent and null look
    /// the same to every reader.
    /// </summary>
    private static JsonNode? Field(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var value) ? value : null;

    // A string passes through; anything else throws.
    public static string? String(JsonObject o, string key) => StringValue(Field(o, key));

    public static string? StringValue(JsonNode? node)
    {
        if (node == null) return null;
        // GetValueKind checks the JSON token kind, so a number such as 5 throws rather than being
        // read as text.
        return node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : throw new LearnWireException();
    }

    // A JSON number arrives as long or double per the library's token rules, so read
    // both; non-integral values are not integers.
    public static long? Long(JsonObject o, string key)
    {
        var node = Field(o, key);
        if (node == null) return null;
        if (node is not JsonValue value || value.GetValueKind() != JsonValueKind.Number)
            throw new LearnWireException();
        // Tries long first; a token written as 7.0 or 1e3 fails that and goes through double.
        if (value.TryGetValue<long>(out var integral)) return integral;
        // The double path accepts only whole values within long range, so 7.0 gives 7 while 2.5
        // falls through and throws.
        if (value.TryGetValue<double>(out var d)
            && d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue)
            return (long)d;
        throw new LearnWireException();
    }

    // Integers decode through the wider type then saturate, so an oversized wire
    // value clamps rather than failing.
    public static int? Int(JsonObject o, string key)
    {
        var v = Long(o, key);
        // Clamp saturates, so 3000000000 becomes int.MaxValue and -3000000000 becomes int.MinValue
        // instead of wrapping.
        return v == null ? null : (int)Math.Clamp(v.Value, int.MinValue, int.MaxValue);
    }

    // A JSON boolean; any other kind is a wrong-typed field, not a missing one.
    public static bool? Bool(JsonObject o, string key)
    {
        var node = Field(o, key);
        if (node == null) return null;
        // A JSON string holding true is the wrong kind here and throws.
        return node is JsonValue value && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? value.GetValue<bool>()
            : throw new LearnWireException();
    }

    /// <summary>
    /// A non-array value such as an object or a string throws; absence and null give null.
    /// </summary>
    public static JsonArray? Array(JsonObject o, string key) => Field(o, key) switch
    {
        null => null,
        JsonArray arr => arr,
        _ => throw new LearnWireException(),
    };

    // Required integer; a missing or wrong-typed token rejects the whole document.
    public static long RequiredLong(JsonObject o, string key) =>
        Long(o, key) ?? throw new LearnWireException();

    /// <summary>
    /// Int saturates, so only absence or a wrong type fails here, never size.
    /// </summary>
    public static int RequiredInt(JsonObject o, string key) =>
        Int(o, key) ?? throw new LearnWireException();

    public static string RequiredString(JsonObject o, string key) =>
        String(o, key) ?? throw new LearnWireException();

    public static bool RequiredBool(JsonObject o, string key) =>
        Bool(o, key) ?? throw new LearnWireException();
}
