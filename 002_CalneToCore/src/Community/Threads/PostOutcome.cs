/*
 * Names where a publish attempt ended and carries only the payload that ending needs. Posted and
 * Held carry the thread and the crisis flag, Invalid carries the problems, Wait carries the pacing
 * and Refused carries the refusal. Every other field keeps its default.
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>
/// Where a publish attempt ended.
/// </summary>
public enum PostOutcomeKind
{
    /// <summary>Posted at once. See <see cref="PostOutcome.Thread"/>.</summary>
    Posted,
    /// <summary>Made, but held by the server. See <see cref="PostOutcome.Thread"/>'s State.</summary>
    Held,
    /// <summary>
    /// Found locally before anything is sent; Problems says what to fix.
    /// </summary>
    Invalid,
    NeedsConsent,
    Duplicate,
    LinksLocked,
    ContactDetails,
    Wait,
    Refused,
    /// <summary>
    /// A posting was already in the air, or the consent store was busy agreeing.
    /// </summary>
    Busy,
}

/// <summary>What a publish attempt came to, for the form to show as words.</summary>
/// <param name="Kind">Where it ended.</param>
/// <param name="Thread">The thread it made; on <see cref="PostOutcomeKind.Posted"/> or Held.</param>
/// <param name="Crisis">Whether the server pinned crisis words nearby; on Posted or Held.</param>
/// <param name="Problems">What to fix; on Invalid.</param>
/// <param name="Wait">The server's pacing; on Wait.</param>
/// <param name="Refusal">The named refusal; on Refused.</param>
public sealed record PostOutcome(
    PostOutcomeKind Kind,
    CommunityThread Thread = null,
    bool Crisis = false,
    IReadOnlyList<ThreadTextProblem> Problems = null,
    ThreadsWait Wait = null,
    ThreadsRefusal Refusal = null);
