/*
 * ThreadTarget names either a thread or a reply by its public id, and its Path is the one place
 * the route root for either is chosen; Helpful and Report in ThreadsApi append their own suffix to
 * it.
 */
using CalneTo.Core.Community.People;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>A reply to a thread, or a thread itself — the two objects one reaction or
/// report can point at.</summary>
/// <remarks>
/// An explicit flag rather than a two-method interface, so the client needs no
/// overload-selection logic and the request path is built in exactly one place.
/// </remarks>
/// <param name="IsReply">True for a reply, false for a thread.</param>
/// <param name="Id">Its public id.</param>
/// <example>
/// <code>
/// await welretec.ReportAsync(ThreadTarget.Reply(replyId), ThreadReportReason.Spam);
/// await welretec.HelpfulAsync(ThreadTarget.Thread(threadId));
/// </code>
/// </example>
public readonly record struct ThreadTarget(bool IsReply, string Id)
{
    /// <summary>A thread.</summary>
    public static ThreadTarget Thread(string id) => new(false, id);
    /// <summary>A reply.</summary>
    public static ThreadTarget Reply(string id) => new(true, id);

    /// <summary>
    /// Gives community/replies/{id} or community/threads/{id}, with the id encoded as a single path
    /// segment; for example, Reply("r1") yields community/replies/r1.
    /// </summary>
    internal string Path => IsReply
        ? "community/replies/" + PeopleApi.Segment(Id)
        : "community/threads/" + PeopleApi.Segment(Id);
}
