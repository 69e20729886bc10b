using System.Linq;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community;

/// A user mentioned in a post: the user's id and display name.
public sealed record MentionRef(string UserId, string Name)
{
    /// Parses a post's mentions array. Entries without a user id or a name
    /// are dropped.
    public static IReadOnlyList<MentionRef> List(JsonNode? node) =>
        node is JsonArray arr
            ? arr.OfType<JsonObject>()
                .Select(o => new MentionRef(Wire.Str(o["user_id"]) ?? "", Wire.Str(o["name"]) ?? ""))
                .Where(m => m.UserId.Length > 0 && m.Name.Length > 0)
                .ToList()
            : Array.Empty<MentionRef>();
}
