namespace CalneTo.Core.Community;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>Decoded community feed: messages, pinned messages, presence, closure flag.</summary>
public sealed record CommunityFeed(
    IReadOnlyList<CommunityMessage> Messages,
    IReadOnlyList<CommunityMessage> Pinned,
    CommunityPresence? Presence = null,
    bool RoomClosed = false)
{
    /// <summary>From the `feed` data object. Missing fields yield empty lists, null presence, false.</summary>
    public static CommunityFeed From(JsonNode? data) => new(
        Messages: CommunityMessage.List(data?["messages"]),
        Pinned: CommunityMessage.List(data?["pinned_messages"]),
        Presence: CommunityPresence.From(data?["presence"]),
        RoomClosed: Wire.Bool(data?["room_closed"], false));
}
