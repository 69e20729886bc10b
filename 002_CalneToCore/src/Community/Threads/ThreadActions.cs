// Write-side results, the helpful signal and pure display rules for
// community threads.
namespace CalneTo.Core.Community.Threads;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>
/// Decodes write responses and helpful-vote payloads, and holds stateless display rules for threads
/// and replies. ThreadWriteResult.Read takes the nested thread and reply objects, the post state
/// and the crisis flag from one JSON object. ThreadsRules works only on its arguments.
/// </summary>
public sealed record ThreadWriteResult(
    CommunityThread Thread,
    ThreadReply Reply,
    ThreadPostState? State,
    bool Crisis)
{
    /// <summary>
    /// A thread or reply that is missing or not a JSON object stays null and is not read; a missing
    /// crisis flag reads as false.
    /// </summary>
    public static ThreadWriteResult Read(JsonNode? json)
    {
        var thread = json?["thread"] as JsonObject;
        var reply = json?["reply"] as JsonObject;
        return new ThreadWriteResult(
            thread is null ? null : CommunityThread.Read(thread),
            reply is null ? null : ThreadReply.Read(reply),
            ThreadsKeys.State(Wire.Str(json?["state"])),
            Wire.Bool(json?["crisis"], false));
    }
}

public sealed record ThreadHelpful(int HelpfulCount, bool MyHelpful)
{
    /// <summary>
    /// A missing count reads as 0, and a missing my_helpful reads as false.
    /// </summary>
    public static ThreadHelpful Read(JsonNode? json) => new(
        Wire.Int(json?["helpful_count"]) ?? 0,
        Wire.Bool(json?["my_helpful"], false));
}

public static class ThreadsRules
{
    public const int ExcerptMax = 200;

    /// My own post that is still pending or awaiting review.
    public static bool ShowsHeld(ThreadReply reply) =>
        reply.Mine && reply.State is ThreadPostState.Pending or ThreadPostState.Held;
    public static bool ShowsHeld(CommunityThread thread) =>
        thread.Mine && thread.State is ThreadPostState.Pending or ThreadPostState.Held;

    /// <summary>
    /// Applies a vote delta and clamps the result at zero, so Bumped(0, -1) is 0.
    /// </summary>
    public static int Bumped(int count, int by) => Math.Max(0, count + by);

    /// One-liner for ≤200 chars, else at most 199 chars + "…" (no word
    /// split when avoidable).
    public static string Excerpt(string body)
    {
        // Splitting on whitespace with empty entries removed folds every whitespace run into one
        // space and drops leading and trailing whitespace.
        var collapsed = string.Join(" ", body.Split(
            (char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Counting runes keeps surrogate pairs whole.
        var runes = collapsed.EnumerateRunes().ToList();
        if (runes.Count <= ExcerptMax) { return collapsed; }
        var sb = new System.Text.StringBuilder();
        foreach (var r in runes.Take(ExcerptMax - 1)) { sb.Append(r.ToString()); }
        var cut = sb.ToString();
        var space = cut.LastIndexOf(' ');
        // Breaks at the last space only when the text before it is over 100 UTF-8 bytes. With
        // ASCII text, a last space at 150 ends the excerpt there, but a last space at 40 keeps all
        // 199 runes.
        if (space >= 0
            && System.Text.Encoding.UTF8.GetByteCount(cut[..space]) > ExcerptMax / 2)
        {
            cut = cut[..space];
        }
        return cut.Trim(' ') + "…";
    }

    /// Keep a listed thread's rank when the fetched thread has none.
    public static CommunityThread KeepingRank(CommunityThread thread, CommunityThread listed) =>
        thread.Rank is null && listed.Rank is not null
            ? thread with { Rank = listed.Rank }
            : thread;
}
