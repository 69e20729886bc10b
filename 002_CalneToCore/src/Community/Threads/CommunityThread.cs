/*
 * Turns one JSON object from the server into an immutable thread record, and an optional nested
 * rank object into a score breakdown. CommunityThread.Read pulls each field through the Wire
 * helpers and ThreadsKeys, falling back to empty strings, zero counts or null instead of failing,
 * and it hands the rank node to ThreadRank.Read. A row without an id is dropped entirely, and a
 * rank without a readable score becomes null. The record replaces the compiler's equality so that
 * two threads read from the same JSON compare equal even though each holds its own reasons list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// One thread as the engine projects it — the listing and detail row. `rank` is the server's honest
/// breakdown (null when scoring is off); everything else is copyable as-is. Ids/timestamps stay
/// strings so a future id shape or client needs no decoder change.
/// </summary>
public sealed record CommunityThread
{
    /// <summary>The stable thread id — parse it, never build one.</summary>
    public required string Id { get; init; }
    /// <summary>The immutable URL slug. Empty for the deleted/purged-derived copy.</summary>
    public string Slug { get; init; } = "";
    /// <summary>A known topic or a coaching cluster the engine had to route somewhere real.</summary>
    public string Topic { get; init; } = "";
    /// <summary>The bounded headline.</summary>
    public string Title { get; init; } = "";
    /// <summary>The full body. Null on list rows where the caller chose the compact projection.</summary>
    public string? Body { get; init; }
    /// <summary>A short plain excerpt; always safe text, never HTML.</summary>
    public string? Excerpt { get; init; }
    /// <summary>The detected language tag, e.g. `de`, `en`, `und`.</summary>
    public string Lang { get; init; } = "";
    /// <summary>Who may see it.</summary>
    public ThreadVisibility Visibility { get; init; }
    /// <summary>The moderation state; null when the server had no data to derive it from.</summary>
    public ThreadPostState? State { get; init; }
    /// <summary>The privacy-safe author label — a derived display alias, never a raw id.</summary>
    public string AuthorAlias { get; init; } = "";
    /// <summary>
    /// Falls back to 0 in Read when Wire.Int yields no value, so a missing count reads the same as
    /// a real zero.
    /// </summary>
    public int ReplyCount { get; init; }
    public int HelpfulCount { get; init; }
    /// <summary>The thread version — the `(expected_version)` a close/reopen pin.</summary>
    public int Version { get; init; }
    /// <summary>Structurally locked: no further replies.</summary>
    public bool Locked { get; init; }
    /// <summary>Edited after it was posted — sticky once set.</summary>
    public bool Edited { get; init; }
    /// <summary>
    /// Kept as the raw wire string, empty when absent; LastActivityAtTime below gives the parsed
    /// view.
    /// </summary>
    public string LastActivityAt { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    /// <summary>This thread's author is the signed-in account — the UI's marker, not a grant.</summary>
    public bool Mine { get; init; }
    /// <summary>Whether the server would let this thread be web-indexed — null when unknown.</summary>
    public string? IndexState { get; init; }
    /// <summary>Why an index state is what it is — each one already honest to show.</summary>
    public IReadOnlyList<string> IndexReasons { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The server's honest ranking breakdown — score plus the bounded bonuses it was built
    /// from. Null when the server's scoring is off; an absent key is never a zero.
    /// </summary>
    public ThreadRank? Rank { get; init; }
    /// <summary>
    /// Re-parsed from the stored string on every access and never cached, so it always matches
    /// CreatedAt.
    /// </summary>
    public DateTimeOffset? CreatedAtTime => WireTime.Parse(CreatedAt);
    public DateTimeOffset? LastActivityAtTime => WireTime.Parse(LastActivityAt);

    /// <summary>
    /// Returns null rather than throwing when the id is absent, so callers reading a list can skip
    /// rows that have no id.
    /// </summary>
    public static CommunityThread? Read(System.Text.Json.Nodes.JsonObject o)
    {
        // Without an id no thread is built at all, since every other field has a fallback but an
        // id is never made up.
        if (Wire.Str(o["id"]) is not { } id) return null;
        // Strings fall back to empty, but Body, Excerpt and IndexState stay null, so "not sent"
        // remains distinguishable from an empty value. A non-array index_reasons gives an empty
        // list, and entries for which Wire.Str yields null are dropped, so ["a", 5, "b"] keeps
        // only the entries it can read as strings.
        return new CommunityThread
        {
            Id = id,
            Slug = Wire.Str(o["slug"]) ?? "",
            Topic = Wire.Str(o["topic"]) ?? "",
            Title = Wire.Str(o["title"]) ?? "",
            Body = Wire.Str(o["body"]),
            Excerpt = Wire.Str(o["excerpt"]),
            Lang = Wire.Str(o["lang"]) ?? "",
            Visibility = ThreadsKeys.Visibility(Wire.Str(o["visibility"])),
            State = ThreadsKeys.State(Wire.Str(o["state"])),
            AuthorAlias = Wire.Str(o["author_alias"]) ?? "",
            ReplyCount = Wire.Int(o["reply_count"]) ?? 0,
            HelpfulCount = Wire.Int(o["helpful_count"]) ?? 0,
            Version = Wire.Int(o["version"]) ?? 0,
            Locked = Wire.Bool(o["locked"]),
            Edited = Wire.Bool(o["edited"]),
            LastActivityAt = Wire.Str(o["last_activity_at"]) ?? "",
            CreatedAt = Wire.Str(o["created_at"]) ?? "",
            Mine = Wire.Bool(o["mine"]),
            IndexState = Wire.Str(o["index_state"]),
            IndexReasons = o["index_reasons"] is System.Text.Json.Nodes.JsonArray reasons
                ? [.. reasons.Select(Wire.Str).OfType<string>()] : Array.Empty<string>(),
            Rank = ThreadRank.Read(o["rank"]),
        };
    }

    /// <summary>Value equality that compares the index reasons by content.</summary>
    public bool Equals(CommunityThread? other) =>
        other is not null
        && Id == other.Id
        && Slug == other.Slug
        && Topic == other.Topic
        && Title == other.Title
        && Body == other.Body
        && Excerpt == other.Excerpt
        && Lang == other.Lang
        && Visibility == other.Visibility
        && State == other.State
        && AuthorAlias == other.AuthorAlias
        && ReplyCount == other.ReplyCount
        && HelpfulCount == other.HelpfulCount
        && Version == other.Version
        && Locked == other.Locked
        && Edited == other.Edited
        && LastActivityAt == other.LastActivityAt
        && CreatedAt == other.CreatedAt
        && Mine == other.Mine
        && IndexState == other.IndexState
        && IndexReasons.SequenceEqual(other.IndexReasons)
        && Rank == other.Rank;

    /// <summary>
    /// Hashes only fields that Equals also compares, so threads that Equals calls equal always hash
    /// alike. Leaving IndexReasons out avoids hashing the list by reference, which would break that
    /// rule.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Title, HelpfulCount, ReplyCount, Version);
}

/// <summary>
/// The honest score breakdown — every field is a bounded contribution the server computed
/// from signals that never leave it. Null on the thread when the server's scoring is off;
/// an absent field is never a zero.
/// </summary>
public sealed record ThreadRank(
    double Score,
    bool Unanswered = false,
    bool Joined = false,
    double LangTier = 1.0)
{
    /// <summary>Null when the object is missing or carries no score — never a fabricated zero.</summary>
    public static ThreadRank? Read(System.Text.Json.Nodes.JsonNode? json)
    {
        // Returns null when the node is not an object, has no score, or holds a score that cannot
        // be read as a double, so a broken score is never turned into a zero.
        if (json is not System.Text.Json.Nodes.JsonObject o
            || o["score"] is not System.Text.Json.Nodes.JsonValue { } score
            || !score.TryGetValue<double>(out var s))
            return null;
        // The lang_tier value falls back to 1.0 only when it is missing or not readable as a
        // double. For example, {"score": 2.5} gives Score 2.5 and LangTier 1.0, with the two flags
        // taken from whatever Wire.Bool makes of absent keys.
        return new ThreadRank(s,
            Wire.Bool(o["unanswered"]),
            Wire.Bool(o["joined"]),
            o["lang_tier"] is System.Text.Json.Nodes.JsonValue { } t && t.TryGetValue<double>(out var v) ? v : 1.0);
    }
}
