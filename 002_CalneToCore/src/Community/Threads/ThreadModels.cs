/*
 * Decodes the community service's JSON into immutable records for a thread page, its replies and
 * highlights, the reader's subscription, and a paged thread list. Each record has a static Read
 * that takes a JSON node and returns null when the required part is missing, so callers must check
 * the result before use. ThreadPage.Read builds on CommunityThread.Read, on ThreadReply.Read for
 * both replies and highlights, and on ThreadSubscription.Read. ThreadList.Read never returns null.
 * Missing flags decode as false, missing counts as zero, and a missing depth as 1. Placeholder
 * keeps a reply's place in the tree (id, parent, depth, child count and time) but drops the body,
 * alias and reader flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>One reply in a thread. Rides inline under its parent.</summary>
public sealed record ThreadReply
{
    /// <summary>Stable reply id.</summary>
    public required string Id { get; init; }

    /// <summary><c>null</c> for a direct reply to the thread.</summary>
    public string? ParentId { get; init; }

    /// <summary>Nesting depth; 1 for a direct reply.</summary>
    public int Depth { get; init; } = 1;

    /// <summary>Display identity.</summary>
    public string? Alias { get; init; }

    /// <summary>The author posted this reply.</summary>
    public bool IsAuthor { get; init; }

    /// <summary>Plain text.</summary>
    public string? Body { get; init; }

    /// <summary>How often the reply was marked helpful.</summary>
    public int HelpfulCount { get; init; }

    /// <summary>Replies beneath this one.</summary>
    public int ChildCount { get; init; }

    /// <summary>ISO-8601.</summary>
    public string CreatedAt { get; init; } = "";

    /// <summary>Edited after posting.</summary>
    public bool Edited { get; init; }

    /// <summary>A placeholder stub; the body is gone but its children may not be.</summary>
    public bool Removed { get; init; }

    /// <summary>The reader's own.</summary>
    public bool Mine { get; init; }

    /// <summary>The reader marked this one helpful.</summary>
    public bool MyHelpful { get; init; }

    /// <summary>The thread's state note, when this reply moved it.</summary>
    public ThreadPostState? State { get; init; }

    /// <summary><see cref="CreatedAt"/> as a time, or <c>null</c> when unparsable.</summary>
    public DateTimeOffset? CreatedAtTime => WireTime.Parse(CreatedAt);

    /// <summary>Decodes one reply; <c>null</c> when it has no id.</summary>
    public static ThreadReply? Read(JsonObject o)
    {
        // The id is the only required field. Every other field has a fallback, so a reply sent
        // with just an id decodes as a direct reply with depth 1, zero counts and all flags false.
        var id = Wire.Str(o["id"]);
        if (id is null) return null;
        // The depth fallback of 1 matches the property initializer, so a reply without a depth
        // sits directly under the thread either way.
        return new ThreadReply
        {
            Id = id,
            ParentId = ThreadsKeys.NonEmpty(Wire.Str(o["parent_id"])),
            Depth = Wire.Int(o["depth"]) ?? 1,
            Alias = ThreadsKeys.NonEmpty(Wire.Str(o["alias"])),
            IsAuthor = Wire.Bool(o["is_author"], false),
            Body = Wire.Str(o["body"]),
            HelpfulCount = Wire.Int(o["helpful_count"]) ?? 0,
            ChildCount = Wire.Int(o["child_count"]) ?? 0,
            CreatedAt = Wire.Str(o["created_at"]) ?? "",
            Edited = Wire.Bool(o["edited"], false),
            Removed = Wire.Bool(o["removed"], false),
            Mine = Wire.Bool(o["mine"], false),
            MyHelpful = Wire.Bool(o["my_helpful"], false),
            State = ThreadsKeys.State(Wire.Str(o["state"])),
        };
    }

    /// <summary>This reply collapsed to the stub a removed one leaves behind.</summary>
    public ThreadReply Placeholder => new()
    {
        Id = Id,
        ParentId = ParentId,
        Depth = Depth,
        ChildCount = ChildCount,
        CreatedAt = CreatedAt,
        Removed = true,
    };
}

/// <summary>Whether the viewer follows a thread.</summary>
public sealed record ThreadSubscription(bool Subscribed, bool Muted)
{
    /// <summary>Decodes one subscription.</summary>
    public static ThreadSubscription? Read(JsonNode? json)
    {
        // Any node that is not an object, including null, yields no subscription rather than an
        // unsubscribed one. This is why ThreadPage.Subscription can be null.
        if (json is not JsonObject o) return null;
        return new ThreadSubscription(Wire.Bool(o["subscribed"], false), Wire.Bool(o["muted"], false));
    }
}

/// <summary>One thread with its replies.</summary>
public sealed record ThreadPage(
    CommunityThread Thread,
    IReadOnlyList<ThreadReply> Replies,
    IReadOnlyList<ThreadReply> Highlights,
    string? NextCursor,
    bool MyHelpful,
    bool Mine,
    bool CanReply,
    ThreadSubscription? Subscription)
{
    /// <summary>Decodes a thread page; <c>null</c> when the thread is absent.</summary>
    public static ThreadPage? Read(JsonNode? json)
    {
        // A page is built only when "thread" is an object and CommunityThread.Read accepts it.
        // Replies sent without a valid thread are discarded.
        if (json?["thread"] is not JsonObject t) return null;
        var thread = CommunityThread.Read(t);
        if (thread is null) return null;
        // Highlights go through the same reply decoder as Replies, so both lists share one shape
        // and one rule for skipping entries.
        return new ThreadPage(
            thread,
            ThreadsKeys.List(json["replies"], ThreadReply.Read),
            ThreadsKeys.List(json["highlights"], ThreadReply.Read),
            ThreadsKeys.NonEmpty(Wire.Str(json["next_cursor"])),
            Wire.Bool(json["my_helpful"], false),
            Wire.Bool(json["mine"], false),
            Wire.Bool(json["can_reply"], false),
            ThreadSubscription.Read(json["subscription"]));
    }
}

/// <summary>One page of the thread list, with counts per language.</summary>
public sealed record ThreadList(
    IReadOnlyList<CommunityThread> Items,
    string? NextCursor,
    IReadOnlyDictionary<string, int> LanguageCounts)
{
    /// <summary>Decodes one list page.</summary>
    public static ThreadList Read(JsonNode? json)
    {
        // The counts start empty, so a missing or non-object language_counts gives an empty
        // dictionary rather than null.
        var counts = new Dictionary<string, int>();
        if (json?["language_counts"] is JsonObject c)
        {
            foreach (var (lang, node) in c)
            {
                // Only entries for which Wire.Int yields a value are kept. Any other entry drops
                // that language from the counts instead of recording zero.
                if (Wire.Int(node) is { } count) counts[lang] = count;
            }
        }
        // Every access uses json?, so a null input still returns a list object instead of null.
        return new ThreadList(
            ThreadsKeys.List(json?["items"], CommunityThread.Read),
            ThreadsKeys.NonEmpty(Wire.Str(json?["next_cursor"])),
            counts);
    }
}
