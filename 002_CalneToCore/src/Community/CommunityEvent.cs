/*
 * Parses one JSON text frame from the live chat connection into one of the nested event records,
 * or null when the frame cannot be used. Decode reads the envelope's type, optional seq and data
 * object, then branches on type. Each branch pulls its fields from data through the Wire helpers
 * and the payload types' own factories. Branches whose required id or payload is missing yield
 * null rather than a partial event.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community;

/// <summary>
/// A decoded community realtime event.
/// </summary>
public abstract record CommunityEvent
{
    public sealed record Hello(long LastSeq, int HeartbeatSeconds) : CommunityEvent;

    public sealed record Message(CommunityMessage Value) : CommunityEvent;

    /// <summary>
    /// Mentions and TextFallback stay null when the frame omits them, so null means absent rather
    /// than empty.
    /// </summary>
    public sealed record Edited(string Id, string Text, long? EditedAtMillis, IReadOnlyList<MentionRef>? Mentions = null, bool? TextFallback = null) : CommunityEvent;

    public sealed record Tombstoned(string Id) : CommunityEvent;

    public sealed record Hidden(string Id) : CommunityEvent;

    public sealed record Deleted(string Id) : CommunityEvent;

    public sealed record Reactions(string Id, IReadOnlyList<CommunityReaction> List) : CommunityEvent;

    public sealed record Typing(IReadOnlyList<CommunityTyper> Users) : CommunityEvent;

    /// <summary>Moderator restrict / suspend / ban of this device in the community they just read.</summary>
    public sealed record Restricted(CommunityRestriction Status) : CommunityEvent;

    /// <summary>A new signed head landed and would NOT byte-extend the caught-up window — clients refetch the bounded window, never the whole log (DOS-bounded).</summary>
    public sealed record Head(long Seq) : CommunityEvent;

    /// <summary>Coarse community participant count for the live readers pill (no identities ever).</summary>
    public sealed record Presence(CommunityPresence Value) : CommunityEvent;

    public sealed record Pong : CommunityEvent;

    /// <summary>Decodes one JSON text frame (Go-compatible envelope).</summary>
    /// <returns>The event, or <c>null</c> for unknown/malformed frames.</returns>
    public static CommunityEvent? Decode(string text)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(text);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            // Only JSON syntax and invalid-operation errors are turned into null here; any other
            // exception escapes to the caller.
            return null;
        }

        if (node is not JsonObject obj)
            return null;

        var type = Wire.Str(obj["type"]);
        // Without a readable type there is no branch to choose, so the frame is dropped.
        if (type == null)
            return null;
        var frameSeq = Wire.Long(obj["seq"]);
        // A missing or non-object data becomes an empty object, so every later lookup finds
        // nothing instead of failing, and each branch then applies its defaults or rejects the
        // frame.
        var data = obj["data"] as JsonObject ?? new JsonObject();

        switch (type)
        {
            case "hello":
                // Absent fields fall back to last seq 0 and a 30-second heartbeat.
                return new Hello(Wire.Long(data["last_seq"]) ?? 0, Wire.Int(data["heartbeat_seconds"]) ?? 30);
            case "message.new":
                var msg = CommunityMessage.From(data);
                if (msg == null)
                    return null;
                // A message without a positive seq of its own takes the envelope's seq. For
                // example, msg.Seq null with frame seq 42 gives Seq 42, while msg.Seq 7 is kept
                // whatever the frame says.
                if ((msg.Seq ?? 0) <= 0 && frameSeq is > 0)
                    msg = msg with { Seq = frameSeq };
                return new Message(msg);
            case "message.edited":
                var editId = Wire.Str(data["message_id"]);
                if (editId == null)
                    return null;
                return new Edited(
                    editId,
                    Wire.Str(data["message"]) ?? "",
                    Wire.Long(data["edited_at"]),
                    data["mentions"] is JsonArray editMentions ? MentionRef.List(editMentions) : null,
                    data["text_fallback"] is JsonValue textFallback && textFallback.TryGetValue<bool>(out var fallback) ? fallback : null);
            case "message.tombstoned":
                var tomb = Wire.Str(data["message_id"]);
                return tomb == null ? null : new Tombstoned(tomb);
            case "message.hidden":
                var hidden = Wire.Str(data["message_id"]);
                return hidden == null ? null : new Hidden(hidden);
            case "message.deleted":
                var deleted = Wire.Str(data["message_id"]);
                return deleted == null ? null : new Deleted(deleted);
            case "reaction.changed":
                var reactionId = Wire.Str(data["message_id"]);
                return reactionId == null ? null : new Reactions(reactionId, CommunityReaction.List(data["reactions"]));
            case "typing":
                // Entries that CommunityTyper.From rejects are filtered out by OfType, and a
                // missing users array still yields a Typing event with an empty list.
                IReadOnlyList<CommunityTyper> typers = data["users"] is JsonArray ta
                    ? new List<CommunityTyper>(ta.Select(CommunityTyper.From).OfType<CommunityTyper>())
                    : Array.Empty<CommunityTyper>();
                return new Typing(typers);
            case "community.restricted":
                var restriction = CommunityRestriction.From(data["restriction"]);
                return restriction == null ? null : new Restricted(restriction);
            case "community.head":
                // The seq inside data wins over the envelope seq. For example, no data seq and
                // frame seq 9 gives Head(9), and with neither present the 0 fallback drops the
                // frame.
                var headSeq = Wire.Long(data["seq"]) ?? frameSeq ?? 0;
                return headSeq <= 0 ? null : new Head(headSeq);
            case "community.presence":
                var presence = CommunityPresence.From(data);
                // A presence count of zero or less produces no event.
                return presence == null || presence.Participants <= 0 ? null : new Presence(presence);
            case "pong":
                return new Pong();
            default:
                // Unknown types are ignored, so new server event kinds do not break decoding.
                return null;
        }
    }
}
