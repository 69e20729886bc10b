/*
 * Holds the draft length limits and the results of checking a thread or reply draft against them.
 * Of builds limits from the server's ThreadLimits, falling back to the built-in defaults when none
 * are given, and each check record carries the counted lengths and any problems found.
 */
using System.Collections.Generic;
using CalneTo.Core.Community.Threads;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// The length limits the threads screens check a draft against before it is sent.
/// </summary>
public sealed record ThreadsLimits(
    int TitleMin = 15,
    int TitleMax = 150,
    int BodyMax = 10_000,
    int ReplyMax = 5_000,
    int NoteMax = 500)
{
    /// <summary>The block's own ceilings, shown before the server has ever been asked.</summary>
    public static readonly ThreadsLimits Server = new();

    /// <summary>
    /// Only four fields are copied, so limits built here keep NoteMax at its default of 500.
    /// </summary>
    public static ThreadsLimits Of(ThreadLimits? limits) => limits is null
        ? Server
        : new ThreadsLimits(limits.TitleMin, limits.TitleMax, limits.BodyMax, limits.ReplyMax);
}

/// <summary>
/// Why a thread draft can't be posted yet, against the shown limits, with the counts a cap
/// is measured in.
/// </summary>
public sealed record ThreadDraftCheck(
    string Title,
    string Body,
    int TitleCount,
    int BodyCount,
    IReadOnlyList<ThreadTextProblem> Problems)
{
    /// <summary>
    /// A draft is postable only when no problem was recorded.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}

/// <summary>Why a reply can't be posted yet — the same body rule as a thread's.</summary>
public sealed record ThreadReplyCheck(string Body, int Count, ThreadTextProblem? Problem)
{
    public bool Ok => Problem is null;
}
