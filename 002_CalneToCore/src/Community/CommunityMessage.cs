/*
 * Turns loosely typed JSON post records from the community feed into immutable CommunityMessage
 * values. Any record that is not an object or lacks a message id is dropped. List passes each
 * array element through From, which reads every key through the Wire helpers and falls back to
 * empty strings, null, false or zero when a key is missing. Same lets a caller compare a freshly
 * parsed post with a cached one, and Cursor exposes the paging position. MentionRef supplies the
 * parsed mention list.
 */
using System.Linq;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community;

/// A single Community post. Keys absent from the record are left empty.
public sealed record CommunityMessage
{
    public required string Id { get; init; }                          // message_id
    /// <summary>
    /// Raw sequence as read. Zero or negative values survive here and are filtered out only by
    /// Cursor, so Seq 0 gives Cursor null while Seq 42 gives 42.
    /// </summary>
    public long? Seq { get; init; }
    public string UserId { get; init; } = "";
    public string UserName { get; init; } = "";
    public string? UserPhoto { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Kept as the server's string; nothing here parses it into a date.
    /// </summary>
    public string CreatedAt { get; init; } = "";
    /// <summary>
    /// Filled only from an array. Elements that CommunityReaction.From rejects are skipped, so the
    /// list can be shorter than the wire array.
    /// </summary>
    public IReadOnlyList<CommunityReaction> Reactions { get; init; } = Array.Empty<CommunityReaction>();
    public string? ParentMessageId { get; init; }
    public string? ParentUserName { get; init; }
    public string? ParentPreview { get; init; }
    public bool HasActiveStreak { get; init; }
    public string? EditedAt { get; init; }
    public bool IsDeleted { get; init; }
    public bool IsHidden { get; init; }
    /// <summary>
    /// From turns an empty string into null, so an empty reaction and a missing one compare equal
    /// in Same.
    /// </summary>
    public string? UserReaction { get; init; }
    /// <summary>
    /// A missing or unreadable reply_count becomes 0.
    /// </summary>
    public int ReplyCount { get; init; }
    public IReadOnlyList<MentionRef> Mentions { get; init; } = Array.Empty<MentionRef>();
    public CommunityClient? Client { get; init; }
    /// <summary>
    /// Compared with Equals in Same, so two null values count as the same.
    /// </summary>
    public CommunityMedia? Media { get; init; }
    public bool ReactionsOnly { get; init; }
    /// Items from `media_items`, at most 10.
    public IReadOnlyList<CommunityMedia> MediaItems { get; init; } = Array.Empty<CommunityMedia>();
    public bool TextFallback { get; init; }

    /// `media_items` when the server sent any, else the single `media`
    /// wrapped in a list, else empty.
    public IReadOnlyList<CommunityMedia> AllMedia =>
        MediaItems.Count > 0 ? MediaItems : (Media is null ? Array.Empty<CommunityMedia>() : [Media]);

    /// Server cursor: the record Seq when it is positive, else null.
    public long? Cursor => Seq is > 0 ? Seq : null;

    /// Field-by-field comparison of the parsed content, with list contents
    /// compared element by element; used to tell whether a cached post changed.
    public bool Same(CommunityMessage other) =>
        other is not null
        && Id == other.Id
        && Seq == other.Seq
        && UserId == other.UserId
        && UserName == other.UserName
        && UserPhoto == other.UserPhoto
        && Text == other.Text
        && CreatedAt == other.CreatedAt
        && ParentMessageId == other.ParentMessageId
        && ParentUserName == other.ParentUserName
        && ParentPreview == other.ParentPreview
        && HasActiveStreak == other.HasActiveStreak
        && EditedAt == other.EditedAt
        && IsDeleted == other.IsDeleted
        && IsHidden == other.IsHidden
        && UserReaction == other.UserReaction
        && ReplyCount == other.ReplyCount
        && Client == other.Client
        && Equals(Media, other.Media)
        && ReactionsOnly == other.ReactionsOnly
        && TextFallback == other.TextFallback
        && Reactions.SequenceEqual(other.Reactions)
        && Mentions.SequenceEqual(other.Mentions)
        && MediaItems.SequenceEqual(other.MediaItems);

    /// Parse one wire record. null when it is not an object or has no
    /// message_id — the row is not addressable.
    public static CommunityMessage? From(JsonNode? node)
    {
        // Arrays, plain values and null all return null, which List then filters out.
        if (node is not JsonObject o) return null;
        var id = Wire.Str(o["message_id"]);
        // A missing message_id rejects the whole record, because Id is required and has no
        // fallback.
        if (id is null) return null;
        return new CommunityMessage
        {
            Id = id,
            Seq = Wire.Long(o["seq"]),
            UserId = Wire.Str(o["user_id"]) ?? "",
            UserName = Wire.Str(o["user_name"]) ?? "",
            UserPhoto = Wire.Str(o["user_photo"]),
            Text = Wire.Str(o["message"]) ?? "",
            CreatedAt = Wire.Str(o["created_at"]) ?? "",
            Reactions = o["reactions"] is JsonArray reactions
                ? reactions.Select(CommunityReaction.From).OfType<CommunityReaction>().ToList()
                : Array.Empty<CommunityReaction>(),
            ParentMessageId = Wire.Str(o["parent_message_id"]),
            ParentUserName = Wire.Str(o["parent_user_name"]),
            ParentPreview = Wire.Str(o["parent_preview"]),
            HasActiveStreak = Wire.Bool(o["has_active_streak"]),
            EditedAt = Wire.Str(o["edited_at"]),
            IsDeleted = Wire.Bool(o["is_deleted"]),
            IsHidden = Wire.Bool(o["is_hidden"]),
            UserReaction = Wire.Str(o["user_reaction"]) is { Length: > 0 } reaction ? reaction : null,
            ReplyCount = Wire.Int(o["reply_count"]) ?? 0,
            Mentions = MentionRef.List(o["mentions"]),
            Client = CommunityClient.From(o["client"]),
            Media = CommunityMedia.From(o["media"]),
            ReactionsOnly = Wire.Bool(o["reactions_only"]),
            MediaItems = o["media_items"] is JsonArray items
                ? items.Select(CommunityMedia.From).OfType<CommunityMedia>().Take(10).ToList()
                : Array.Empty<CommunityMedia>(),
            TextFallback = Wire.Bool(o["text_fallback"]),
        };
    }

    /// <summary>
    /// Non-array input yields an empty list. Rejected records are dropped, while the remaining
    /// posts keep their wire order.
    /// </summary>
    public static IReadOnlyList<CommunityMessage> List(JsonNode? node) =>
        node is JsonArray a
            ? a.Select(From).OfType<CommunityMessage>().ToList()
            : Array.Empty<CommunityMessage>();
}
