/*
 * Builds the small JSON text frames written over the community socket and the topic lists used
 * with them. There are three frames: subscribe with a topic list, typing on or off, and a fixed
 * ping. Each frame carries a type string, with any payload under data, and is serialized straight
 * to a string.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Community;

/// <summary>Thin frames the app writes over the community socket.</summary>
public static class CommunitySay
{
    /// <summary>Subscribe to the named topics.</summary>
    public static string Subscribe(IReadOnlyList<string> topics)
    {
        // Each topic becomes its own JSON string node. An empty list still sends an empty topics
        // array rather than leaving the field out.
        var obj = new JsonObject
        {
            ["type"] = "subscribe",
            ["data"] = new JsonObject { ["topics"] = new JsonArray(topics.Select(t => (JsonNode)JsonValue.Create(t)!).ToArray()) },
        };
        return obj.ToJsonString();
    }

    /// <summary>Tell the room we are typing (or stopped).</summary>
    public static string Typing(bool on) => new JsonObject
    {
        ["type"] = "typing.update",
        ["data"] = new JsonObject { ["is_typing"] = on },
    }.ToJsonString();

    /// <summary>Keep the connection warm.</summary>
    public static string Ping => """{"type":"ping"}""";

    /// <summary>The open room's topics — the room plus its presence stream.</summary>
    public static readonly IReadOnlyList<string> RoomTopics = ["community", "community.presence"];

    /// <summary>The away push's topic.</summary>
    public static readonly IReadOnlyList<string> AwayTopics = ["community.head"];
}
