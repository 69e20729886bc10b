// The viewer's own threads and replies, decoded from the wire.
namespace CalneTo.Core.Community.Threads;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>
/// Decodes the viewer's own threads and replies as one mixed list of rows. ThreadMineList.Read
/// hands the items array to ThreadMineItem.Read, which tells the two kinds apart by the kind field.
/// Key prefixes each id with its kind, so a thread and a reply that share an id still get different
/// keys.
/// </summary>
public sealed record ThreadMineItem
{
    public required ThreadMineKind Kind { get; init; }
    public required string Id { get; init; }
    public string ThreadId { get; init; } = "";
    public string ThreadTitle { get; init; } = "";
    public string Topic { get; init; } = "";
    public string Excerpt { get; init; } = "";
    public ThreadVisibility Visibility { get; init; }
    /// <summary>
    /// Published applies only when an initializer leaves State unset; Read always assigns it from
    /// ThreadsKeys.State.
    /// </summary>
    public ThreadPostState? State { get; init; } = ThreadPostState.Published;
    public string Alias { get; init; } = "";
    public int HelpfulCount { get; init; }
    public int ReplyCount { get; init; }
    public string CreatedAt { get; init; } = "";

    /// Stable unique row key ("thread:id"/"reply:id").
    public string Key => (Kind == ThreadMineKind.Thread ? "thread" : "reply") + ":" + Id;

    /// <summary>
    /// Returns null when kind is neither "thread" nor "reply" or when id is missing. Every other
    /// field falls back to an empty string or 0.
    /// </summary>
    public static ThreadMineItem? Read(JsonObject o)
    {
        var kind = Wire.Str(o["kind"]) switch
        {
            "thread" => (ThreadMineKind?)ThreadMineKind.Thread,
            "reply" => ThreadMineKind.Reply,
            _ => null,
        };
        if (kind is not { } k || Wire.Str(o["id"]) is not { } id) { return null; }
        return new ThreadMineItem
        {
            Kind = k,
            Id = id,
            ThreadId = Wire.Str(o["thread_id"]) ?? "",
            ThreadTitle = Wire.Str(o["thread_title"]) ?? "",
            Topic = Wire.Str(o["topic"]) ?? "",
            Excerpt = Wire.Str(o["excerpt"]) ?? "",
            Visibility = ThreadsKeys.Visibility(Wire.Str(o["visibility"])),
            State = ThreadsKeys.State(Wire.Str(o["state"])),
            Alias = Wire.Str(o["alias"]) ?? "",
            HelpfulCount = Wire.Int(o["helpful_count"]) ?? 0,
            ReplyCount = Wire.Int(o["reply_count"]) ?? 0,
            CreatedAt = Wire.Str(o["created_at"]) ?? "",
        };
    }
}

public sealed record ThreadMineList(
    IReadOnlyList<ThreadMineItem> Items,
    string? NextCursor)
{
    /// <summary>
    /// Items come from the items array through ThreadMineItem.Read, and the cursor is read the same
    /// way as in ThreadReplyList.
    /// </summary>
    public static ThreadMineList Read(JsonNode? json) => new(
        ThreadsKeys.List<ThreadMineItem>(json?["items"], ThreadMineItem.Read),
        ThreadsKeys.NonEmpty(Wire.Str(json?["next_cursor"])));
}
