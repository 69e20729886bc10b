/*
 * Turns server JSON nodes into immutable community records, each built by a static From factory
 * that only reads the node it is given. CommunitySync.From builds the other records: it reads
 * message lists through CommunityMessage.List and reads the mutation array, the restriction and
 * the presence through their own factories. The nested factories return null for anything that is
 * not a JSON object. A missing key never throws; it becomes an empty list, a zero, false or null,
 * and callers must treat those as meaning "not sent".
 */
namespace CalneTo.Core.Community;

using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

// ── Community data model ──
//
// Wire-shaped records for the Communities surface. A community message is never
// an agent conversation turn, so these records live in their own namespace rather
// than alongside the shared domain records.

/// <summary>A participant's current conversation-ban state (per-community, per-user).</summary>
/// <param name="Restricted">True when the actor is currently banned.</param>
/// <param name="RestrictedUntil">
/// ISO-8601 expiry of a timed ban; null when the server sends none.
/// </param>
/// <param name="ExpiresInSeconds">
/// Server-computed seconds until a timed ban lifts; null when the server sends none.
/// </param>
/// <param name="Reason">Ban reason as entered at the action; may be null.</param>
/// <param name="Strike">Tier the ban was applied at; may be null.</param>
public sealed record CommunityRestriction(
    bool Restricted,
    string? RestrictedUntil = null,
    long? ExpiresInSeconds = null,
    string? Reason = null,
    int? Strike = null)
{
    /// <summary>The unrestricted sentinel.</summary>
    public static readonly CommunityRestriction None = new(false);

    /// <summary>
    /// Returns null, not None, when the node is missing or not an object, so a caller can tell an
    /// absent restriction from an explicit unrestricted one. Inside an object, a missing
    /// "restricted" key is read with false as the fallback, and the other fields stay null.
    /// </summary>
    public static CommunityRestriction? From(JsonNode? node) =>
        node is not JsonObject o ? null : new CommunityRestriction(
            Restricted: Wire.Bool(o["restricted"], false),
            RestrictedUntil: Wire.Str(o["restricted_until"]),
            ExpiresInSeconds: Wire.Long(o["expires_in_seconds"]),
            Reason: Wire.Str(o["reason"]),
            Strike: Wire.Int(o["strike"]));
}

/// <summary>
/// An edit/tombstone/hide/delete event, surfaced on sync/event responses so an
/// expanded thread refreshes without a full refetch.
/// </summary>
/// <param name="EventSeq">Event sequence used by replay/sync; 0 when absent.</param>
/// <param name="MessageId">The affected message, or "" when absent.</param>
/// <param name="Kind">What changed; null for an unknown kind.</param>
/// <param name="Message">Optional replacement text.</param>
/// <param name="TextFallback">
/// The community's text-fallback preference; null when the key is absent or not a boolean.
/// </param>
public sealed record CommunityMutation(
    long EventSeq,
    string MessageId,
    CommunityMutationKind? Kind,
    string? Message = null,
    bool? TextFallback = null)
{
    /// <summary>
    /// The switch maps only the four known lowercase kind strings, and any other or missing kind
    /// gives a null Kind instead of failing. For example, {"event_seq":7,"kind":"pinned"} still
    /// yields a record with EventSeq 7, MessageId "" and Kind null, so consumers must handle a null
    /// Kind. TextFallback is read through TryGetValue&lt;bool&gt;, so a JSON string such as "true"
    /// yields null.
    /// </summary>
    public static CommunityMutation? From(JsonNode? node) =>
        node is not JsonObject o ? null : new CommunityMutation(
            EventSeq: Wire.Long(o["event_seq"]) ?? 0,
            MessageId: Wire.Str(o["message_id"]) ?? "",
            Kind: Wire.Str(o["kind"]) switch
            {
                "edited" => CommunityMutationKind.Edited,
                "tombstoned" => CommunityMutationKind.Tombstoned,
                "hidden" => CommunityMutationKind.Hidden,
                "deleted" => CommunityMutationKind.Deleted,
                _ => null,
            },
            Message: Wire.Str(o["message"]),
            TextFallback: o["text_fallback"] is JsonValue j && j.TryGetValue<bool>(out var tb) ? tb : null);
}

/// <summary>The kind of room mutation carried by a <see cref="CommunityMutation"/>.</summary>
public enum CommunityMutationKind
{
    /// <summary>
    /// Each member matches one wire kind string in CommunityMutation.From, so a new member also
    /// needs a new switch arm there, or it will never be produced.
    /// </summary>
    Edited,
    Tombstoned,
    Hidden,
    Deleted,
}

/// <summary>
/// A sync/poll/event response: live messages, pinned messages, and the
/// sequence/restriction/presence/closed envelope. The client paginates a sync that
/// reports <see cref="HasMore"/>.
/// </summary>
public sealed record CommunitySync
{
    /// <summary>Live messages.</summary>
    public IReadOnlyList<CommunityMessage> Messages { get; init; } = [];
    /// <summary>The separate pinned-message set.</summary>
    public IReadOnlyList<CommunityMessage> Pinned { get; init; } = [];
    /// <summary>Sequence cursor (`last_seq`); 0 when absent.</summary>
    public long LastSeq { get; init; }
    /// <summary>Whether the window has more rows (`has_more`).</summary>
    public bool HasMore { get; init; }
    /// <summary>The gap could not be reconstructed from mutations: refresh everything before polling forward.</summary>
    public bool SnapshotRequired { get; init; }
    /// <summary>The edit/tombstone/hide/delete replay window; malformed rows are skipped.</summary>
    public IReadOnlyList<CommunityMutation> Mutations { get; init; } = [];
    /// <summary>Continue replay from here in the next poll; 0 when absent.</summary>
    public long NextEventSeq { get; init; }
    /// <summary>This participant's conversation-ban state; null when absent.</summary>
    public CommunityRestriction? Restriction { get; init; }
    /// <summary>Advisory presence of active participants; null when absent.</summary>
    public CommunityPresence? Presence { get; init; }
    /// <summary>True when the room is read-only.</summary>
    public bool RoomClosed { get; init; }

    /// <summary>
    /// With null data every data?[...] lookup is null, so the result is all defaults: empty lists,
    /// zero cursors, false flags and null restriction and presence. Each element of "mutations"
    /// goes through CommunityMutation.From, and OfType drops the nulls from non-object rows. For
    /// example, [{"kind":"edited"}, 5] yields one mutation with EventSeq 0 and MessageId "". Rows
    /// with an unknown kind are kept.
    /// </summary>
    public static CommunitySync From(JsonNode? data) => new()
    {
        Messages = CommunityMessage.List(data?["messages"]),
        Pinned = CommunityMessage.List(data?["pinned_messages"]),
        LastSeq = Wire.Long(data?["last_seq"]) ?? 0,
        HasMore = Wire.Bool(data?["has_more"], false),
        SnapshotRequired = Wire.Bool(data?["snapshot_required"], false),
        Mutations = data?["mutations"] is JsonArray ja ? [.. ja.Select(CommunityMutation.From).OfType<CommunityMutation>()] : [],
        NextEventSeq = Wire.Long(data?["next_event_seq"]) ?? 0,
        Restriction = CommunityRestriction.From(data?["restriction"]),
        Presence = CommunityPresence.From(data?["presence"]),
        RoomClosed = Wire.Bool(data?["room_closed"], false),
    };
}

/// <summary>An older-page response for a thread.</summary>
/// <param name="Messages">The older rows.</param>
/// <param name="OldestSeq">
/// The sequence of the oldest returned row — the next page's `before` cursor — or
/// 0 when absent.
/// </param>
/// <param name="HasMore">Whether more older pages remain.</param>
public sealed record CommunityHistory(
    IReadOnlyList<CommunityMessage> Messages,
    long OldestSeq,
    bool HasMore)
{
    /// <summary>
    /// A missing "has_more" reads as false and a missing "oldest_seq" as 0, so a response without
    /// them ends paging. A 0 cursor should not be sent as the next page's before value.
    /// </summary>
    public static CommunityHistory From(JsonNode? data) => new(
        Messages: CommunityMessage.List(data?["messages"]),
        OldestSeq: Wire.Long(data?["oldest_seq"]) ?? 0,
        HasMore: Wire.Bool(data?["has_more"], false));
}

/// <summary>
/// The report receipt. `already_reported` is a success distinct from
/// `reported:true` — the type keeps the two paths apart so the client never
/// collapses a dedupe into a second fresh report.
/// </summary>
public sealed record CommunityReportReceipt(bool Reported, bool AlreadyReported = false)
{
    /// <summary>
    /// The two flags use opposite fallbacks: Reported defaults to true and AlreadyReported to
    /// false. A body of {"already_reported":true} therefore gives (true, true), and null data gives
    /// (true, false), so an empty success body still counts as a fresh report.
    /// </summary>
    public static CommunityReportReceipt From(JsonNode? data) => new(
        Reported: Wire.Bool(data?["reported"], true),
        AlreadyReported: Wire.Bool(data?["already_reported"], false));
}
