/*
 * Converts the open community room and its reader into a versioned JSON node and back, so a saved
 * room can be shown the moment the tab opens. Write records messages, pins, sequence markers,
 * flags, optional presence and an optional restriction. Message and Media encode each message
 * under the same keys that CommunityMessage.List reads back in Read. Read rejects anything that is
 * not an object with the current version and a messages array. It then returns null so the caller
 * starts fresh.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community;

/// <summary>The community room's warm-start restore: keep the loaded messages, pins,
/// presence count, and restriction identity so the tab opens instantly.</summary>
/// <remarks>Builds and reads the kept node only; the app writes the file and decides
/// whether to restore (only while the kept reader is still the active one).</remarks>
public static class CommunityKeep
{
    public const string File = "room.json";

    // The kept image's format version.
    private const int Version = 1;

    /// <summary>The kept room as a wire node — the image's messages (optionally minus
    /// a pending removal's messages).</summary>
    public static JsonObject Write(CommunityRoom room, CommunityStore.Reader reader,
        IEnumerable<string>? leaveOut = null)
    {
        // Ids in leaveOut are dropped from messages only, so a pinned message stays pinned even
        // when its id is listed. A null leaveOut skips nothing.
        var skip = leaveOut is null ? [] : leaveOut.ToHashSet();
        var obj = new JsonObject
        {
            ["v"] = Version,
            ["reader"] = reader.Id,
            ["name"] = reader.Name,
            ["messages"] = new JsonArray(room.Messages.Where(m => !skip.Contains(m.Id))
                .Select(m => (JsonNode?)Message(m)).ToArray()),
            ["pinned"] = new JsonArray(room.Pinned.Select(m => (JsonNode?)Message(m)).ToArray()),
            ["last_seq"] = room.LastSeq,
            ["event_seq"] = room.EventSeq,
            ["has_older"] = room.HasOlder,
            ["live"] = room.Live,
            ["room_closed"] = room.RoomClosed,
        };
        if (room.Presence is { } p)
            obj["presence"] = new JsonObject { ["participants"] = p.Participants, ["online"] = p.Online };
        // The restriction is saved only when both it and its end time are set. A restriction
        // without an end is left out and reads back as no restriction.
        if (room.Restriction is { } r && room.RestrictionEnds is { } ends)
            obj["restriction"] = new JsonObject
            {
                ["restricted"] = r.Restricted,
                ["restricted_until"] = r.RestrictedUntil,
                ["reason"] = r.Reason,
                ["strike"] = r.Strike,
                // The captured expiry, stamped so a restore re-derives no clock.
                ["ends"] = CommunityLogic.Stamp(ends),
            };
        return obj;
    }

    /// <summary>A kept room node back to its parts — <c>null</c> for a torn or foreign
    /// image (the caller declares the fresh state). The reader rides along; whether to
    /// restore is the app's decision.</summary>
    public static (CommunityRoom Room, CommunityStore.Reader Reader)? Read(JsonNode? node)
    {
        // If Wire.Int yields no value, the default 0 never equals Version 1, so unversioned images
        // are rejected along with images of any other version.
        if (node is not JsonObject o || Wire.Int(o["v"]).GetValueOrDefault() != Version || o["messages"] is not JsonArray) return null;
        var readerId = Wire.Str(o["reader"]);
        // An empty or missing reader id restores as the guest reader rather than a reader with a
        // blank id. A missing name becomes an empty string.
        var reader = readerId is { Length: > 0 }
            ? new CommunityStore.Reader(readerId, Wire.Str(o["name"]) ?? "")
            : CommunityStore.Reader.Guest;

        CommunityRestriction? restriction = null;
        DateTimeOffset? ends = null;
        // The restriction is rebuilt only when its stamped ends parses back to a date. Otherwise
        // both restriction and ends stay null.
        if (o["restriction"] is JsonObject re && CommunityLogic.Date(Wire.Str(re["ends"])) is { } at)
        {
            // Write keeps no value for the third field, so it restores as null.
            restriction = new CommunityRestriction(
                Wire.Bool(re["restricted"], false), Wire.Str(re["restricted_until"]),
                null, Wire.Str(re["reason"]), Wire.Int(re["strike"]));
            ends = at;
        }

        // Missing flags fall back to false and a missing last_seq to 0. event_seq stays nullable
        // and passes through as read.
        var room = CommunityRoom.Kept(
            messages: CommunityMessage.List(o["messages"]),
            pinned: CommunityMessage.List(o["pinned"]),
            presence: CommunityPresence.From(o["presence"]),
            roomClosed: Wire.Bool(o["room_closed"], false),
            lastSeq: Wire.Long(o["last_seq"]).GetValueOrDefault(),
            eventSeq: Wire.Long(o["event_seq"]),
            hasOlder: Wire.Bool(o["has_older"], false),
            live: Wire.Bool(o["live"], false),
            restriction: restriction,
            restrictionEnds: ends);
        return (room, reader);
    }

    /// <summary>Encode a message into its kept node — the <see cref="CommunityMessage.Parse"/>
    /// inverse.</summary>
    public static JsonObject Message(CommunityMessage m)
    {
        // Optional values that are null are still written as keys with JSON null. Only client,
        // media and media_items are added conditionally below.
        var obj = new JsonObject
        {
            ["message_id"] = m.Id,
            ["seq"] = m.Seq,
            ["user_id"] = m.UserId,
            ["user_name"] = m.UserName,
            ["user_photo"] = m.UserPhoto,
            ["message"] = m.Text,
            ["created_at"] = m.CreatedAt,
            ["reactions"] = new JsonArray(m.Reactions.Select(r => (JsonNode?)new JsonObject
                { ["user_id"] = r.UserId, ["emoji"] = r.Emoji, ["user_name"] = r.UserName, ["user_photo"] = r.UserPhoto }).ToArray()),
            ["parent_message_id"] = m.ParentMessageId,
            ["parent_user_name"] = m.ParentUserName,
            ["parent_preview"] = m.ParentPreview,
            ["has_active_streak"] = m.HasActiveStreak,
            ["edited_at"] = m.EditedAt,
            ["is_deleted"] = m.IsDeleted,
            ["is_hidden"] = m.IsHidden,
            ["user_reaction"] = m.UserReaction,
            ["reply_count"] = m.ReplyCount,
            ["mentions"] = new JsonArray(m.Mentions.Select(x => (JsonNode?)new JsonObject
                { ["user_id"] = x.UserId, ["name"] = x.Name }).ToArray()),
            ["reactions_only"] = m.ReactionsOnly,
            ["text_fallback"] = m.TextFallback,
        };
        if (m.Client is { } c) obj["client"] = new JsonObject { ["platform"] = c.Platform, ["label"] = c.Label };
        if (m.Media is { } media) obj["media"] = Media(media);
        // An empty media_items list is omitted rather than written as an empty array.
        if (m.MediaItems.Count > 0)
            obj["media_items"] = new JsonArray(m.MediaItems.Select(x => (JsonNode?)Media(x)).ToArray());
        return obj;
    }

    /// <summary>
    /// Any kind other than Image or Video is written as audio.
    /// </summary>
    private static JsonObject Media(CommunityMedia m) => new()
    {
        ["kind"] = m.Kind switch { CommunityMediaKind.Image => "image", CommunityMediaKind.Video => "video", _ => "audio" },
        ["url"] = m.Url,
        ["content_type"] = m.ContentType,
        ["width"] = m.Width,
        ["height"] = m.Height,
        ["duration_ms"] = m.DurationMs,
        ["poster_url"] = m.PosterUrl,
        ["waveform"] = new JsonArray(m.Waveform.Select(w => (JsonNode?)JsonValue.Create(w)).ToArray()),
        ["bytes"] = m.Bytes,
        ["thumbhash"] = m.Thumbhash,
        ["poster_thumbhash"] = m.PosterThumbhash,
        ["alt"] = m.Alt,
    };
}
