/*
 * Reads optional string and boolean fields from a JSON object. The result tells whether the field
 * was usable, and the out value tells whether it was set.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Streak;

/// <summary>Readers over a JSON object. An absent key reads as <c>true</c> with a <c>null</c> value;
/// a key holding a value of the wrong kind reads as <c>false</c>.</summary>
internal static class Json
{
    public static bool Text(JsonObject o, string key, out string? value)
    {
        value = null;
        switch (o[key])
        {
            // A missing key, or an explicit JSON null, both come back from the indexer as null.
            case null:
                return true;
            // Only a JSON string is accepted; a number such as 5 is not turned into "5".
            case JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.String:
                value = v.GetValue<string>();
                return true;
            default:
                return false;
        }
    }

    public static bool Flag(JsonObject o, string key, out bool? value)
    {
        value = null;
        switch (o[key])
        {
            case null:
                return true;
            // Only the literals true and false are accepted; "true" as a string, or 1, return
            // false.
            case JsonValue v when v.GetValueKind() is System.Text.Json.JsonValueKind.True
                                                    or System.Text.Json.JsonValueKind.False:
                value = v.GetValue<bool>();
                return true;
            default:
                return false;
        }
    }
}
