/*
 * Keeps the state of one thread screen and changes it only through replies fetched by
 * ThreadsCall.RunAsync over the KipTransport, calling Say after each change. LoadAsync must bring
 * the screen to Ready before paging, branch loads or replying do anything, since those all return
 * early in any other phase. Each read records the load generation it started under and drops its
 * answer if LoadAsync ran in the meantime. Helpful toggles are applied at once and put back from a
 * snapshot if the server refuses. Failed writes go through AbsorbWrite and their refusal is
 * returned to the caller.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// Drives one thread screen: the thread, its replies and their branches,
/// helpful marks, replying, deleting and reporting.
///
/// Every answer is checked against the load it was asked for; an answer
/// that arrives after a newer load is dropped. A write that fails puts
/// back what was there before it.
/// </summary>
public sealed class ThreadStore : ThreadsStoreBase
{
    private readonly KipTransport _send;
    private readonly ThreadsLimits _limits;
    private readonly string _language;
    private readonly ConsentStore? _consent;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Only LoadAsync increments this; paging and branch loads copy it before awaiting and discard
    /// their answer if it moved.
    /// </summary>
    private int _generation;

    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(20);

    public ThreadStore(
        KipTransport send,
        string id,
        CommunityThread? preview = null,
        ThreadsLimits? limits = null,
        string language = "en",
        ConsentStore? consent = null,
        Func<DateTimeOffset>? clock = null)
    {
        _send = send;
        Id = id;
        Thread = preview;
        _limits = limits ?? ThreadsLimits.Server;
        _language = language;
        _consent = consent;
        // Both Stale and the ReadAt stamp in Apply read this clock, so a supplied clock controls
        // staleness.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public string Id { get; }

    public ThreadPhase Phase { get; private set; } = ThreadPhase.Loading;
    public ThreadsRefusal? Failure { get; private set; }

    public CommunityThread? Thread { get; set; }
    public IReadOnlyList<ThreadReply> Replies { get; private set; } = [];
    public IReadOnlyList<ThreadReply> Highlights { get; private set; } = [];
    /// <summary>
    /// Holds the parent ids whose branch request is in flight, so the same branch is never asked
    /// for twice at once.
    /// </summary>
    public HashSet<string> LoadingBranches { get; private set; } = [];
    public bool HelpfulOn { get; set; }
    public bool Mine { get; private set; }
    public bool ServerCanReply { get; private set; }
    public ThreadSubscription Subscription { get; private set; } = new(false, false);
    public string? NextCursor { get; private set; }

    /// <summary>True while there are more top-level replies to ask for.</summary>
    public bool HasMore => NextCursor != null;
    public bool LoadingMore { get; private set; }
    /// <summary>
    /// Keyed by parent reply id. A missing key means the branch was never loaded, a null value
    /// means its last page has arrived, and a string is the cursor for its next page.
    /// </summary>
    public Dictionary<string, string?> BranchCursors { get; private set; } = [];
    /// <summary>
    /// Holds HelpfulKey values for toggles still waiting on the server, so each target has at most
    /// one toggle in flight.
    /// </summary>
    public HashSet<string> HelpfulBusy { get; } = [];
    public ThreadsRefusal? Trouble { get; private set; }
    public DateTimeOffset? ReadAt { get; private set; }

    /// <summary>The reply this screen is answering into, or null for the
    /// thread itself.</summary>
    public string? ReplyParent { get; private set; }

    public string ReplyText { get; set; } = "";
    public bool Posting { get; private set; }
    public string? LastPosted { get; private set; }
    /// <summary>
    /// Sent with every reply. It is kept when a send fails, so a retry of the same draft reuses it,
    /// and it is renewed only after a successful post or a change of parent.
    /// </summary>
    public Guid ReplyOpId { get; private set; } = Guid.NewGuid();

    public bool Saving { get; private set; }
    public ThreadsWait? Wait { get; private set; }

    /// <summary>
    /// After this long the screen checks again quietly when it comes back.
    /// </summary>
    public bool Stale()
    {
        // Only a Ready screen can be stale. With no ReadAt it is stale at once; if read at t and
        // checked at t+20s, 20s ≥ StaleAfter makes it stale.
        if (Phase != ThreadPhase.Ready) return false;
        var read = ReadAt;
        return read is not { } at || _clock() - at >= StaleAfter;
    }

    /// <summary>
    /// Whether the thread on the screen will take a reply, and the wait
    /// that holds it back if there is one.
    /// </summary>
    public (ReplyStateKind, ThreadsWait?) ReplyState(DateTimeOffset now)
    {
        // The order decides which state wins: a locked thread reports Locked even when the server
        // also refuses replies, and a wait is only reported when the thread would otherwise be
        // open.
        if (Phase != ThreadPhase.Ready || Thread is not { } thread)
            return (ReplyStateKind.Closed, null);
        if (thread.Locked) return (ReplyStateKind.Locked, null);
        if (!ServerCanReply) return (ReplyStateKind.Closed, null);
        if (Wait is { } wait && wait.Holds(now)) return (ReplyStateKind.Waiting, wait);
        return (ReplyStateKind.Open, null);
    }

    public async Task LoadAsync()
    {
        var generation = ++_generation;
        var asked = generation;
        // These are reset because requests from the previous generation return early without
        // clearing their own flags.
        LoadingMore = false;
        LoadingBranches = [];

        var reply = await ThreadsCall.RunAsync(
            _send, ThreadsApi.Thread(Id), ThreadPage.Read).ConfigureAwait(true);
        if (asked != _generation) return; // superseded; leave it be

        // Gone and Unavailable replace the screen in any phase. Other refusals keep a Ready screen
        // and only set Trouble; before the first success they end in Failed.
        if (reply.Ok)
        {
            Apply(reply.Value);
        }
        else if (reply.Refusal.Kind == ThreadsRefusalKind.Gone)
        {
            Phase = ThreadPhase.Gone;
        }
        else if (reply.Refusal.Kind == ThreadsRefusalKind.Unavailable)
        {
            Phase = ThreadPhase.Off;
        }
        else if (Phase == ThreadPhase.Ready)
        {
            // A quiet check failed: tell them so, but keep what is on the
            // screen rather than going blank.
            Trouble = reply.Refusal;
        }
        else
        {
            Phase = ThreadPhase.Failed;
            Failure = reply.Refusal;
        }
        Say();
    }

    private void Apply(ThreadPage page)
    {
        // ReadAt changes only on a successful load, so after a failed quiet check Stale stays true
        // and the next return checks again.
        ReadAt = _clock();
        Thread = page.Thread;
        Replies = ThreadReplyTree.Unique(page.Replies);
        Highlights = page.Highlights;
        HelpfulOn = page.MyHelpful;
        Mine = page.Mine;
        ServerCanReply = page.CanReply;
        Subscription = page.Subscription;
        NextCursor = page.NextCursor;
        // Cursors are cleared so that HasMoreInBranch falls back to comparing shown children with
        // ChildCount from the fresh page.
        BranchCursors = [];
        LoadingBranches = [];
        Trouble = null;
        Failure = null;
        Phase = ThreadPhase.Ready;
    }

    /// <summary>
    /// Appends the next page of top-level replies.
    /// </summary>
    public async Task LoadMoreAsync()
    {
        // Allows only one page request at a time, and none once NextCursor is null.
        if (Phase != ThreadPhase.Ready || LoadingMore || NextCursor is not { } cursor) return;

        LoadingMore = true;
        Say();
        var asked = _generation;

        var reply = await ThreadsCall.RunAsync(
            _send, ThreadsApi.Replies(Id, null, cursor), ThreadReplyList.Read).ConfigureAwait(true);
        if (asked != _generation) return;
        // This is reached only when no newer load started, because LoadAsync already cleared
        // LoadingMore for a superseded request.
        LoadingMore = false;

        if (reply.Ok)
        {
            Replies = ThreadReplyTree.AppendingPage(reply.Value.Replies, Replies);
            NextCursor = reply.Value.NextCursor;
            Trouble = null;
        }
        else if (reply.Refusal.Kind == ThreadsRefusalKind.BadCursor)
        {
            // The thread changed underneath the saved place; start again.
            await LoadAsync().ConfigureAwait(true);
            // LoadAsync calls Say itself, so this path returns without the Say below.
            return;
        }
        else
        {
            Absorb(reply.Refusal);
        }
        Say();
    }

    /// <summary>Loads the replies inside one branch, or its next page.</summary>
    public async Task LoadBranchAsync(string parentId)
    {
        // A branch already loading is ignored, and so is one whose stored cursor is null, meaning
        // its last page has already arrived.
        if (Phase != ThreadPhase.Ready || LoadingBranches.Contains(parentId)) return;
        if (BranchCursors.TryGetValue(parentId, out var existing) && existing == null) return;
        var cursor = existing;

        LoadingBranches.Add(parentId);
        Say();
        var asked = _generation;

        var reply = await ThreadsCall.RunAsync(
            _send, ThreadsApi.Replies(Id, parentId, cursor), ThreadReplyList.Read).ConfigureAwait(true);
        if (asked != _generation) return;
        LoadingBranches.Remove(parentId);

        if (reply.Ok)
        {
            // With no cursor this is the branch's first page and it replaces the children shown so
            // far; with a cursor the page is appended to them.
            Replies = cursor == null
                ? ThreadReplyTree.ReplacingBranch(parentId, reply.Value.Replies, Replies)
                : ThreadReplyTree.AppendingToBranch(parentId, reply.Value.Replies, Replies);
            BranchCursors[parentId] = reply.Value.NextCursor;
            Trouble = null;
        }
        else if (reply.Refusal.Kind == ThreadsRefusalKind.BadCursor)
        {
            // Dropping the cursor lets the next tap start the branch again from its first page,
            // and HasMoreInBranch counts shown children until then.
            BranchCursors.Remove(parentId);
        }
        else
        {
            Absorb(reply.Refusal);
        }
        Say();
    }

    /// <summary>
    /// A stored cursor decides once the branch has been loaded. Otherwise counting decides: a reply
    /// with ChildCount 5 and 2 children shown has more, while one with 5 shown does not.
    /// </summary>
    public bool HasMoreInBranch(ThreadReply reply) =>
        BranchCursors.TryGetValue(reply.Id, out var cursor)
            ? cursor != null
            : ThreadReplyTree.ShownChildren(reply.Id, Replies) < reply.ChildCount;

    /// <summary>The replies in tree order, with the controls for asking for
    /// more attached where they belong.</summary>
    public IReadOnlyList<ThreadTreeItem> Tree => ThreadTreeItem.Items(Replies, HasMoreInBranch);

    private void Absorb(ThreadsRefusal refusal)
    {
        if (refusal.Kind == ThreadsRefusalKind.Gone) { Phase = ThreadPhase.Gone; return; }
        if (refusal.Kind == ThreadsRefusalKind.Unavailable) { Phase = ThreadPhase.Off; return; }
        Trouble = refusal;
    }

    /// <summary>
    /// Unlike Absorb, this never sets Trouble for ordinary refusals, because the write methods
    /// return those refusals to their caller.
    /// </summary>
    private void AbsorbWrite(ThreadsRefusal refusal)
    {
        if (refusal.Kind == ThreadsRefusalKind.Gone) { Phase = ThreadPhase.Gone; return; }
        if (refusal.Kind == ThreadsRefusalKind.Unavailable) { Phase = ThreadPhase.Off; }
    }

    /// <summary>
    /// Replies is searched first, so a reply present in both lists is taken from Replies.
    /// </summary>
    public ThreadReply? Reply(string id) =>
        Replies.FirstOrDefault(r => r.Id == id) ?? Highlights.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Keeps the reply everywhere it is shown.
    /// </summary>
    private void Put(ThreadReply reply)
    {
        Replies = ThreadReplyTree.Replacing(reply, Replies);
        Highlights = ThreadReplyTree.Replacing(reply, Highlights);
    }

    /// <summary>
    /// The prefix keeps a reply and a thread that share an id from blocking each other's toggle.
    /// </summary>
    public static string HelpfulKey(ThreadTarget target) =>
        target.IsReply ? "reply:" + target.Id : "thread:" + target.Id;

    public async Task<ThreadsOutcome> ToggleHelpfulAsync(ThreadTarget target)
    {
        var key = HelpfulKey(target);
        if (HelpfulBusy.Contains(key)) return ThreadsOutcome.AlreadyBusy;

        if (!target.IsReply)
        {
            // A different thread's id is not this one; marking it here
            // would mark the wrong thread.
            if (target.Id != Id || Thread is not { } previous)
                return new ThreadsOutcome(ThreadsRefusal.NotFound);

            // wasOn is the snapshot used both for the request and for the rollback, and it does
            // not change while the request is in flight.
            var wasOn = HelpfulOn;
            HelpfulBusy.Add(key);
            HelpfulOn = !wasOn;
            Thread = previous with { HelpfulCount = ThreadsRules.Bumped(previous.HelpfulCount, wasOn ? -1 : 1) };
            Say();

            try
            {
                var result = await ThreadsCall.RunAsync(
                    _send, ThreadsApi.Helpful(target, !wasOn), ThreadHelpful.Read).ConfigureAwait(true);
                if (result.Ok)
                {
                    // On success the server's flag and count replace the guessed ones.
                    HelpfulOn = result.Value.MyHelpful;
                    if (Thread is { } mine) Thread = mine with { HelpfulCount = result.Value.HelpfulCount };
                    return ThreadsOutcome.Done;
                }

                HelpfulOn = wasOn;
                // Puts back the count from before the flip, applied to whatever Thread is current
                // now.
                if (Thread is { } back) Thread = back with { HelpfulCount = previous!.HelpfulCount };
                AbsorbWrite(result.Refusal);
                return new ThreadsOutcome(result.Refusal);
            }
            finally
            {
                HelpfulBusy.Remove(key);
                Say();
            }
        }

        // A reply that is gone or deleted cannot be marked.
        var current = Reply(target.Id);
        // The reply path uses the reply's own MyHelpful rather than HelpfulOn, which belongs only
        // to the thread.
        if (current == null || current.Removed)
            return new ThreadsOutcome(ThreadsRefusal.NotFound);

        HelpfulBusy.Add(key);
        var nowOn = !current.MyHelpful;
        Put(current with
        {
            HelpfulCount = ThreadsRules.Bumped(current.HelpfulCount, nowOn ? 1 : -1),
            MyHelpful = nowOn,
        });
        Say();

        try
        {
            var result = await ThreadsCall.RunAsync(
                _send, ThreadsApi.Helpful(target, nowOn), ThreadHelpful.Read).ConfigureAwait(true);
            if (result.Ok)
            {
                // The reply is looked up again after the await because a load may have replaced
                // the lists; if it is no longer there, nothing is put.
                if (Reply(target.Id) is { } keep)
                    Put(keep with { HelpfulCount = result.Value.HelpfulCount, MyHelpful = result.Value.MyHelpful });
                return ThreadsOutcome.Done;
            }

            // Rollback uses the count and flag captured before the flip, not the values currently
            // shown.
            if (Reply(target.Id) is { } back)
                Put(back with { HelpfulCount = current.HelpfulCount, MyHelpful = current.MyHelpful });
            AbsorbWrite(result.Refusal);
            return new ThreadsOutcome(result.Refusal);
        }
        finally
        {
            HelpfulBusy.Remove(key);
            Say();
        }
    }
    /// <summary>
    /// Choosing the same parent again keeps the op id; any other parent, including null for the
    /// thread, starts a new one.
    /// </summary>
    public void ReplyTo(string? parentId)
    {
        if (parentId == ReplyParent) return;
        ReplyParent = parentId;
        ReplyOpId = Guid.NewGuid();
        Say();
    }

    public async Task<ReplyOutcome> SendReplyAsync(DateTimeOffset now)
    {
        // A second send while one is in flight is turned away rather than queued.
        if (Posting) return new ReplyOutcome(ReplyOutcomeKind.Busy);

        var state = ReplyState(now);
        if (state.Item1 == ReplyStateKind.Waiting) return new ReplyOutcome(ReplyOutcomeKind.Wait, false, null, state.Item2);
        if (state.Item1 != ReplyStateKind.Open) return new ReplyOutcome(ReplyOutcomeKind.Closed);

        // CheckReply gives either a Problem or a Body; Body is used below only when no Problem
        // came back.
        var checkedReply = ThreadsText.CheckReply(ReplyText, _limits);
        if (checkedReply.Problem is { } problem)
        {
            return new ReplyOutcome(ReplyOutcomeKind.Invalid, false, problem);
        }

        Posting = true;
        Say();
        try
        {
            // A reply on a public thread needs the profile; load it if it
            // is not there yet and stop if something is still needed.
            if (Thread?.Visibility == ThreadVisibility.Public && _consent is { } consent)
            {
                // When a Need is still present after loading, the send stops before any request
                // goes out, and the finally block still clears Posting.
                if (consent.Profile == null) await consent.LoadAsync().ConfigureAwait(true);
                if (consent.Need != null) return new ReplyOutcome(ReplyOutcomeKind.NeedsConsent);
            }

            var request = ThreadsApi.Reply(Id, checkedReply.Body!, ReplyOpId, ReplyParent, _language);
            var result = await ThreadsCall.RunAsync(_send, request, ThreadWriteResult.Read).ConfigureAwait(true);

            if (result.Ok)
            {
                var write = result.Value;
                // The draft is cleared only on success, so a failed send keeps the text, parent
                // and op id for a retry.
                Wait = null;
                ReplyText = "";
                ReplyParent = null;
                ReplyOpId = Guid.NewGuid();

                // A post counts as held if either the write result or the returned reply says so.
                bool held = write.State == ThreadPostState.Held || write.Reply?.State == ThreadPostState.Held;
                if (write.Reply is { } posted)
                {
                    // Put in place either way; the counters only count a
                    // reply that is not held.
                    Replies = ThreadReplyTree.Inserting(posted, Replies);
                    LastPosted = posted.Id;
                    if (!held)
                    {
                        if (Thread is { } bumped) Thread = bumped with { ReplyCount = bumped.ReplyCount + 1 };
                        // The parent's ChildCount is raised so the counting in HasMoreInBranch
                        // stays true: a parent with 3 of 3 shown now shows 4, and counting 4 keeps
                        // it from showing a false control for more.
                        if (posted.ParentId is { } parent && Reply(parent) is { } reply)
                            Put(reply with { ChildCount = reply.ChildCount + 1 });
                    }
                }
                else
                {
                    // No reply came back to put in place; read the thread again.
                    await LoadAsync().ConfigureAwait(true);
                }
                return new ReplyOutcome(held ? ReplyOutcomeKind.Held : ReplyOutcomeKind.Published, write.Crisis);
            }

            var refusal = result.Refusal;
            // A refusal that carries a wait is stored, so ReplyState reports Waiting until that
            // wait no longer holds.
            var wait = ThreadsWait.Of(refusal, now);
            if (wait is not null)
            {
                Wait = wait;
                return new ReplyOutcome(ReplyOutcomeKind.Wait, false, null, wait);
            }
            if (refusal.Kind == ThreadsRefusalKind.Locked)
            {
                // Marking the thread locked here makes ReplyState answer Locked without another
                // load.
                if (Thread is { } locked) Thread = locked with { Locked = true };
                ServerCanReply = false;
                return new ReplyOutcome(ReplyOutcomeKind.Closed);
            }
            if (refusal.Kind is ThreadsRefusalKind.ConsentRequired or ThreadsRefusalKind.AdultRequired)
            {
                _consent?.Invalidate();
                return new ReplyOutcome(ReplyOutcomeKind.NeedsConsent);
            }

            AbsorbWrite(refusal);
            return new ReplyOutcome(ReplyOutcomeKind.Refused, false, null, null, refusal);
        }
        finally
        {
            Posting = false;
            Say();
        }
    }

    public async Task<ThreadsOutcome> DeleteThreadAsync()
    {
        // Saving is shared with DeleteReplyAsync, so only one delete runs at a time.
        if (Saving) return ThreadsOutcome.AlreadyBusy;
        Saving = true;
        try
        {
            var result = await ThreadsCall.RunAsync(
                _send, ThreadsApi.DeleteThread(Id), json => json ?? new JsonObject()).ConfigureAwait(true);
            // Gone is treated as success, since either way the thread no longer exists.
            if (result.Ok || result.Refusal.Kind == ThreadsRefusalKind.Gone)
            {
                Phase = ThreadPhase.Gone;
                return ThreadsOutcome.Done;
            }
            AbsorbWrite(result.Refusal);
            return new ThreadsOutcome(result.Refusal);
        }
        finally
        {
            Saving = false;
            Say();
        }
    }

    public async Task<ThreadsOutcome> DeleteReplyAsync(string replyId)
    {
        // The reply must be on the screen before the busy check; the snapshot supplies the
        // placeholder and the counts changed below.
        var current = Reply(replyId);
        if (current == null) return new ThreadsOutcome(ThreadsRefusal.NotFound);
        if (Saving) return ThreadsOutcome.AlreadyBusy;

        Saving = true;
        try
        {
            var result = await ThreadsCall.RunAsync(
                _send, ThreadsApi.DeleteReply(replyId), json => json ?? new JsonObject()).ConfigureAwait(true);
            if (result.Ok || result.Refusal.Kind == ThreadsRefusalKind.Gone)
            {
                // The placeholder takes the reply's place in the tree, so its branch stays where
                // it was, while the highlights drop it entirely.
                Put(current.Placeholder);
                Highlights = [.. Highlights.Where(r => r.Id != replyId)];
                // A draft aimed at the deleted reply moves back to the thread and gets a new op
                // id.
                if (ReplyParent == replyId) ReplyTo(null);

                // A reply that was not shown carried no count of its own.
                var wasShown = !current.Removed && current.State is (null or ThreadPostState.Published);
                if (wasShown)
                {
                    if (Thread is { } thread) Thread = thread with { ReplyCount = ThreadsRules.Bumped(thread.ReplyCount, -1) };
                    if (current.ParentId is { } parent && Reply(parent) is { } above)
                        Put(above with { ChildCount = ThreadsRules.Bumped(above.ChildCount, -1) });
                }
                return ThreadsOutcome.Done;
            }
            AbsorbWrite(result.Refusal);
            return new ThreadsOutcome(result.Refusal);
        }
        finally
        {
            Saving = false;
            Say();
        }
    }

    public async Task<ReportOutcome> ReportAsync(ThreadTarget target, ThreadReportReason reason, string? note = null)
    {
        // A note that cleans to nothing is sent as no note; the length limit is measured in
        // graphemes against NoteMax.
        var cleaned = note == null ? null : (ThreadsText.Clean(note, true) is { Length: > 0 } t ? t : null);
        if (cleaned != null && ThreadsText.Graphemes(cleaned) > _limits.NoteMax)
            return new ReportOutcome(false, false, null, ThreadTextProblem.NoteTooLong);

        var result = await ThreadsCall.RunAsync(
            _send, ThreadsApi.Report(target, reason, cleaned), json => json ?? new JsonObject()).ConfigureAwait(true);
        // Report takes no busy flag, so several reports can run at once.
        if (result.Ok) return new ReportOutcome(true, false);

        // Reporting again is not trouble.
        if (result.Refusal.Kind == ThreadsRefusalKind.AlreadyReported) return new ReportOutcome(true, true);

        AbsorbWrite(result.Refusal);
        // Say is needed here because AbsorbWrite may have changed Phase.
        Say();
        return new ReportOutcome(false, false, result.Refusal);
    }
}
