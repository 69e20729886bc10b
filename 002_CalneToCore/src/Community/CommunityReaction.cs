/*
 * Reads one member's reaction from a JSON object, and reads a reaction array into a list, skipping
 * any entries that are not objects.
 */
namespace CalneTo.Core.Community;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>Reaction by one member.</summary>
public sealed record CommunityReaction(string UserId, string Emoji, string UserName = "", string? UserPhoto = null)
{
    /// <summary>From a JSON object.</summary>
    public static CommunityReaction? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Missing text fields become empty strings, while an empty or missing photo becomes null.
        return new CommunityReaction(
            Wire.Str(o["user_id"]) ?? "",
            Wire.Str(o["emoji"]) ?? "",
            Wire.Str(o["user_name"]) ?? "",
            Wire.Str(o["user_photo"]) is { Length: > 0 } p ? p : null);
    }

    /// <summary>From a JSON array of reaction objects.</summary>
    public static IReadOnlyList<CommunityReaction> List(JsonNode? node)
    {
        if (node is not JsonArray a) return Array.Empty<CommunityReaction>();
        return [.. a.Select(From).OfType<CommunityReaction>()];
    }
}
