/*
 * Reads participant counts from a presence object, defaulting participants to 0 and leaving online
 * null when it is missing, and gives null for non-object input.
 */
namespace CalneTo.Core.Community;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>Number of participants in a community.</summary>
public sealed record CommunityPresence(int Participants, int? Online)
{
    /// <summary>From the "presence" value; null when absent.</summary>
    public static CommunityPresence? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        return new CommunityPresence(Wire.Int(o["participants"]) ?? 0, Wire.Int(o["online"]));
    }
}
