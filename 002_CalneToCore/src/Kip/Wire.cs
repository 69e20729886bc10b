/*
 * Reads strings, whole numbers and flags out of untyped JSON nodes. Instead of throwing when a
 * node is missing or has another shape, each reader returns null, or the caller's default for
 * flags.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Kip;

/// Reading the untyped JSON the protocol speaks. Lenient both ways: a value of
/// the wrong shape reads as absent, so the caller's own defaults apply.
internal static class Wire
{
    public static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static int? Int(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue<int>(out var i))
        {
            return i;
        }

        // A number written with a fraction part of zero, such as 3.0, still reads as 3, while 3.5
        // or a value outside int range reads as absent.
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d) && d is >= int.MinValue and <= int.MaxValue)
        {
            return (int)d;
        }

        return null;
    }

    public static long? Long(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        if (v.TryGetValue<long>(out var l))
        {
            return l;
        }

        return v.TryGetValue<double>(out var d) && d == Math.Floor(d) ? (long)d : null;
    }

    public static bool Bool(JsonNode? n, bool otherwise = false) =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : otherwise;
}
