/*
 * Decides what the post composer shows above its fields, and whether Post is enabled, from the
 * server's last refusal and the local draft check. A PostOutcome first becomes a ComposerRefusal
 * holding the title and body it was about. Notice then re-reads that refusal against the current
 * boxes through Said, and falls back to local length and community checks when it no longer
 * applies. ThreadsWait turns a retry-after count into a deadline that later calls measure against
 * a fresh "now". Text flattening and view routes sit alongside.
 */

namespace CalneTo.Core.Community.Threads;

/// <summary>A client-side opinion that another attempt is worth making, with as
/// much of a promise as the wire offered.</summary>
public sealed record ThreadsWait(bool SlowMode, DateTimeOffset? Until)
{
    /// <summary>
    /// Only slow-mode and rate-limit refusals yield a wait; every other kind gives null. RetryAfter
    /// is added to now as seconds, so now 12:00:00 with RetryAfter 90 gives Until 12:01:30. Without
    /// RetryAfter the wait exists but Until is null.
    /// </summary>
    public static ThreadsWait? Of(ThreadsRefusal refusal, DateTimeOffset now) =>
        refusal.Kind switch
        {
            ThreadsRefusalKind.SlowMode => new ThreadsWait(true,
                refusal.RetryAfter is { } s ? now.AddSeconds(s) : null),
            ThreadsRefusalKind.RateLimited => new ThreadsWait(false,
                refusal.RetryAfter is { } s ? now.AddSeconds(s) : null),
            _ => null,
        };

    /// <summary>
    /// Rounds up and never goes below zero: 1.2 seconds left reads 2, and a passed deadline reads
    /// 0. A null Until gives null, not 0.
    /// </summary>
    public int? Seconds(DateTimeOffset now) =>
        Until is { } t ? Math.Max(0, (int)Math.Ceiling((t - now).TotalSeconds)) : null;

    /// <summary>
    /// Strictly after now, and false when Until is null, so a Wait refusal without a deadline never
    /// produces a notice in Said.
    /// </summary>
    public bool Holds(DateTimeOffset now) => Until is { } t && t > now;
}

public enum ComposerRefusalKind
{
    Contact, LinksLocked, LinkNotAllowed, Duplicate, Wait, Offline, Restricted, Wording, Failed,
}

/// <summary>What the writer last saw the server say, kept with the text it said
/// about. A refusal about words that have since changed is already wrong, and
/// saying so is worse than not answering.</summary>
public sealed record ComposerRefusal(
    ComposerRefusalKind Kind, string Title, string Body, ThreadsWait? Wait = null);

/// <summary>One line above the boxes, and whether it stops the post rather than
/// merely describing what is already wrong.</summary>
public sealed record ComposerNotice(string Text, bool BlocksPost, string? Link = null);

/// <summary>The Compose window's reading of what the user has written: which
/// line, if any, sits above the boxes, and whether it stops the post.
///
/// Shortness waits until the writer has moved on, so text the writer is still
/// building is not told how wrong it is.</summary>
public static class ThreadsComposerChecks
{
    /// <summary>
    /// Checks run in a fixed priority, and the first match wins: a refusal that still applies, then
    /// title too long, body too long, title too short, then no community.
    /// </summary>
    public static ComposerNotice? Notice(
        ComposerRefusal? refusal, string title, string body, string? community,
        ThreadDraftCheck check, bool titleFocused, ThreadsLimits limits,
        DateTimeOffset now)
    {
        // When Said returns null because the words changed, the local checks below still run.
        if (refusal is not null && Said(refusal, title, body, now) is { } said)
            return said;

        if (check.Problems.Contains(ThreadTextProblem.TitleTooLong))
            return new(ThreadsWords.RefuseLong(limits.TitleMax), BlocksPost: true);
        if (check.Problems.Contains(ThreadTextProblem.BodyTooLong))
            return new(ThreadsWords.RefuseBody(limits.BodyMax), BlocksPost: true);
        // A blank title is not called short, and a short title is only named once focus leaves it.
        // "Hi" while typing shows nothing; after moving away it shows RefuseShort.
        if (check.Problems.Contains(ThreadTextProblem.TitleTooShort)
            && title.Trim().Length > 0 && !titleFocused)
            return new(ThreadsWords.RefuseShort(limits.TitleMin), BlocksPost: true);
        // The community prompt appears only when the text has no problems at all, so it never
        // hides a text problem.
        if (check.Problems.Count == 0 && community is null)
            return new(ThreadsWords.RefuseNoCommunity, BlocksPost: true);
        return null;
    }

    /// <summary>Whether the server's refusal is about the words in the boxes
    /// now. A different title is not covered by a word about this one.</summary>
    static ComposerNotice? Said(
        ComposerRefusal refusal, string title, string body, DateTimeOffset now) =>
        refusal.Kind switch
        {
            ComposerRefusalKind.Contact =>
                refusal.Title == title && refusal.Body == body
                    ? new(ThreadsWords.RefuseContact, BlocksPost: true) : null,
            ComposerRefusalKind.LinksLocked =>
                refusal.Title == title && refusal.Body == body
                    ? new(ThreadsWords.RefuseLinks, BlocksPost: true) : null,
            ComposerRefusalKind.LinkNotAllowed =>
                refusal.Title == title && refusal.Body == body
                    ? new(ThreadsWords.RefuseLink, BlocksPost: true) : null,
            ComposerRefusalKind.Duplicate =>
                refusal.Title == title
                    ? new(ThreadsWords.RefuseDuplicate, BlocksPost: true, Link: ThreadsWords.SeeIt) : null,
            ComposerRefusalKind.Wording =>
                refusal.Title == title && refusal.Body == body
                    ? new(ThreadsWords.RefuseWording, BlocksPost: true) : null,
            ComposerRefusalKind.Wait =>
                refusal.Wait is { } wait && wait.Holds(now)
                    ? new(ThreadsWords.RefusePace(
                        wait.Seconds(now) is { } s ? ThreadsFormat.Clock(s) : null),
                        BlocksPost: true)
                    : null,

            ComposerRefusalKind.Offline =>
                refusal.Title == title && refusal.Body == body
                    ? new(ThreadsWords.RefuseOffline, BlocksPost: false) : null,
            ComposerRefusalKind.Restricted =>
                new(ThreadsWords.RefuseRestricted, BlocksPost: false),
            _ =>
                refusal.Title == title && refusal.Body == body
                    ? new(ThreadsWords.RefuseFailed, BlocksPost: false) : null,
        };

    /// <summary>The reason a control greyed quietly, and nothing else. The same
    /// words above an enabled Post would be right beside it, so this is never
    /// shown there.</summary>
    public static string? Dimmed(
        ComposerNotice? notice, IReadOnlyList<ThreadTextProblem> problems,
        ThreadsLimits limits) =>
        notice is { BlocksPost: true } ? notice.Text
        : problems.Count == 0 ? null
        : ThreadComposer.Words(problems.FirstOrDefault(p => p != ThreadTextProblem.NoCommunity,
            problems[0]), limits);

    /// <summary>
    /// Any text problem blocks posting even when no notice shows it, as with a short title that
    /// still has focus. A notice with BlocksPost false, such as Offline or Restricted, leaves Post
    /// enabled.
    /// </summary>
    public static bool CanPost(
        ComposerNotice? notice, IReadOnlyList<ThreadTextProblem> problems) =>
        problems.Count == 0 && notice?.BlocksPost != true;

    /// <summary>The server's words about a refused write, in the voice of the
    /// Compose window.</summary>
    public static ComposerRefusal? Refusal(PostOutcome outcome, string title, string body) =>
        (outcome.Kind switch
        {
            PostOutcomeKind.ContactDetails => ComposerRefusalKind.Contact,
            PostOutcomeKind.LinksLocked => ComposerRefusalKind.LinksLocked,
            PostOutcomeKind.Duplicate => ComposerRefusalKind.Duplicate,
            PostOutcomeKind.Wait => ComposerRefusalKind.Wait,
            PostOutcomeKind.Refused => outcome.Refusal?.Kind switch
            {
                ThreadsRefusalKind.Unavailable or ThreadsRefusalKind.NoteLength
                    or ThreadsRefusalKind.BadVisibility or ThreadsRefusalKind.BadCursor
                    or ThreadsRefusalKind.NotFound or ThreadsRefusalKind.Gone => ComposerRefusalKind.Failed,
                ThreadsRefusalKind.LinkNotAllowed => ComposerRefusalKind.LinkNotAllowed,
                ThreadsRefusalKind.ContentRefused or ThreadsRefusalKind.TitleLength
                    or ThreadsRefusalKind.BodyLength => ComposerRefusalKind.Wording,
                ThreadsRefusalKind.Offline => ComposerRefusalKind.Offline,
                ThreadsRefusalKind.Restricted => ComposerRefusalKind.Restricted,
                ThreadsRefusalKind.Off or ThreadsRefusalKind.AccountRequired
                    or ThreadsRefusalKind.ConsentRequired or ThreadsRefusalKind.AdultRequired
                    or ThreadsRefusalKind.SignedOut => (ComposerRefusalKind?)null,
                _ => ComposerRefusalKind.Failed,
            },
            _ => (ComposerRefusalKind?)null,
        }) is { } kind
        ? new(kind, title, body, kind == ComposerRefusalKind.Wait ? outcome.Wait : null)
        : null;

    /// <summary>
    /// Turns every line break into a space without collapsing runs, so "a\n\nb" becomes "a  b".
    /// </summary>
    public static string OneParagraph(string text)
    {
        // CRLF is replaced first so that the pair becomes one space instead of two. "a\r\nb" gives
        // "a b".
        var parts = text.Replace("\r\n", " ", StringComparison.Ordinal).ToCharArray();
        // Works on the char array in place, so the length stays the same after the CRLF step.
        for (var i = 0; i < parts.Length; i++)
            if (IsBreak(parts[i]))
                parts[i] = ' ';
        return new string(parts);
    }

    /// <summary>
    /// Covers LF, VT, FF and CR as a range, plus NEL, line separator and paragraph separator.
    /// </summary>
    static bool IsBreak(char c) => c is (>= '\n' and <= '\r') or '\u0085' or '\u2028' or '\u2029';
}

/// <summary>Which page of the threads view is showing.</summary>
public enum ThreadsRouteKind
{
    Countries, Communities, Community, Thread, New, Mine, Blocked, ReportFilter,
}
/// <summary>
/// Id is empty for pages with no subject, such as the community list or the user's own threads.
/// </summary>
public sealed record ThreadsRoute(ThreadsRouteKind Kind, string Id = "")
{
    public static readonly ThreadsRoute AllCommunities = new(ThreadsRouteKind.Communities);
    public static readonly ThreadsRoute MyThreads = new(ThreadsRouteKind.Mine);
    /// <summary>
    /// Id holds the community slug here and the thread id in OneThread, so the meaning of Id
    /// depends on Kind.
    /// </summary>
    public static ThreadsRoute OneCommunity(string slug) => new(ThreadsRouteKind.Community, slug);
    public static ThreadsRoute OneThread(string id) => new(ThreadsRouteKind.Thread, id);
}
