// A page of thread replies with its continuation cursor.
namespace CalneTo.Core.Community.Threads;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>
/// Decodes one page of replies from the replies array and pairs it with next_cursor, passed through
/// ThreadsKeys.NonEmpty.
/// </summary>
public sealed record ThreadReplyList(
    IReadOnlyList<ThreadReply> Replies,
    string? NextCursor)
{
    public static ThreadReplyList Read(JsonNode? json) => new(
        ThreadsKeys.List<ThreadReply>(json?["replies"], ThreadReply.Read),
        ThreadsKeys.NonEmpty(Wire.Str(json?["next_cursor"])));
}
