/*
 * Builds a client platform and label pair from a JSON object, giving null for any other node and
 * empty strings for missing fields.
 */
namespace CalneTo.Core.Community;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>Client platform and label.</summary>
public sealed record CommunityClient(string Platform, string Label)
{
    /// <summary>Null for a non-object value.</summary>
    public static CommunityClient? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        return new CommunityClient(Wire.Str(o["platform"]) ?? "", Wire.Str(o["label"]) ?? "");
    }
}
