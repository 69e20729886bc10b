/*
 * Parses one typing-indicator entry from a JSON object. Anything that isn't an object yields null,
 * a missing user id or name becomes an empty string, and a missing photo stays null.
 */
namespace CalneTo.Core.Community;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>Someone currently typing — rendered as "X…".</summary>
public sealed record CommunityTyper(string UserId, string Name, string? Photo = null)
{
    /// <summary>Parse from JSON; null if invalid.</summary>
    public static CommunityTyper? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        return new CommunityTyper(Wire.Str(o["user_id"]) ?? "", Wire.Str(o["name"]) ?? "", Wire.Str(o["profile_photo"]));
    }
}
