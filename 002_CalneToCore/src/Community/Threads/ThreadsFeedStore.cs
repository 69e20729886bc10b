/*
 * Keeps two stores over a request transport: one pages a ranked thread list, the other tracks
 * which communities the user has joined. ThreadsFeedStore checks a config, reads a first page,
 * then adds pages by cursor. A generation counter drops any reply that arrives after a restart,
 * sort change or shutdown has moved on. CommunitiesStore puts each join, leave or bell change into
 * its list before the request goes out, and restores the prior row if the request is refused. Both
 * go to an Off phase and empty their lists when the service reports Off, and both call Say after
 * state changes.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Community.Threads;

public sealed class ThreadsFeedStore : ThreadsStoreBase
{
    private readonly Kip.KipTransport _send;
    private readonly Func<string?>? _timeZone;
    /// <summary>
    /// Advanced by every first-page read and by TurnOff. An awaited call compares the value it
    /// captured with this one and discards its reply if they differ, so a stale page never
    /// overwrites newer state.
    /// </summary>
    private int _generation;

    public ThreadsFeedStore(Kip.KipTransport send, ThreadFeed feed, string? topic = null,
        ThreadSort sort = ThreadSort.Active, IReadOnlyList<string>? languages = null,
        Func<string?>? timeZone = null)
    {
        _send = send;
        _timeZone = timeZone;
        Feed = feed;
        Topic = topic;
        Threads = Array.Empty<CommunityThread>();
        Sort = sort;
        // Defaults to a single "en" tag; Tidy turns ["en", "", "en"] into ["en"].
        Languages = Tidy(languages ?? ["en"]);
        LanguageCounts = new Dictionary<string, int>();
    }

    public ThreadFeed Feed { get; }
    public string? Topic { get; }
    public ThreadsPhase Phase { get; private set; }
    public ThreadsRefusal? Failure { get; private set; }
    public IReadOnlyList<CommunityThread> Threads { get; private set; }
    public ThreadSort Sort { get; private set; }
    public IReadOnlyList<string> Languages { get; private set; }
    public IReadOnlyDictionary<string, int> LanguageCounts { get; private set; }
    public bool FellBack { get; private set; }
    public ThreadsConfig? Config { get; private set; }
    public string? NextCursor { get; private set; }
    /// <summary>
    /// A null cursor ends paging. Each page that is read replaces it with the cursor from the
    /// reply.
    /// </summary>
    public bool HasMore => NextCursor != null;
    public bool LoadingMore { get; private set; }
    public bool Refreshing { get; private set; }
    public ThreadsRefusal? Trouble { get; private set; }

    /// <summary>
    /// Keeps first-seen order. SetLanguagesAsync compares in order, so ["fr","en"] against
    /// ["en","fr"] counts as a change and restarts the feed.
    /// </summary>
    static List<string> Tidy(IReadOnlyList<string> tags) =>
        [.. tags.Where(t => t.Length > 0).Distinct()];

    public async Task LoadAsync()
    {
        // The config is fetched again until one reports Enabled; after that, loads go straight to
        // the first page. A failed config read other than Off is ignored, and threads are still
        // read.
        if (Config?.Enabled != true)
        {
            var looked = await ThreadsCall.RunAsync(_send, ThreadsApi.Config(), ThreadsConfig.Read)
                .ConfigureAwait(true);
            if (looked.Ok)
            {
                Config = looked.Value!;
                if (!looked.Value!.Enabled) { TurnOff(); return; }
            }
            else if (looked.Refusal!.Kind == ThreadsRefusalKind.Off) { TurnOff(); return; }
        }
        // Loading is shown only when the list is empty, so a reload keeps the old rows visible
        // while it waits.
        if (Threads.Count == 0) { Phase = ThreadsPhase.Loading; Say(); }
        await ReadFirstPageAsync().ConfigureAwait(true);
    }

    public async Task RefreshAsync()
    {
        // An overlapping refresh is dropped, not queued. From Off, a refresh reruns the config
        // check so the feed can come back. The finally clears Refreshing even if the load throws.
        if (Refreshing) return;
        Refreshing = true; Say();
        try
        {
            if (Phase == ThreadsPhase.Off) { await LoadAsync().ConfigureAwait(true); return; }
            await ReadFirstPageAsync().ConfigureAwait(true);
        }
        finally { Refreshing = false; Say(); }
    }

    public async Task LoadMoreAsync()
    {
        // Only a Ready feed with a cursor pages further, one page at a time. The cursor is
        // captured before the await, since a restart can clear NextCursor meanwhile.
        if (Phase != ThreadsPhase.Ready || LoadingMore || NextCursor is not { } cursor) return;
        LoadingMore = true; Say();
        var asked = _generation;
        var result = await ThreadsCall.RunAsync(_send, Request(cursor), ThreadList.Read)
            .ConfigureAwait(true);
        if (asked != _generation) return;               // a sort change moved on while we waited
        // Cleared only after the generation check; a newer first-page read has already reset it.
        LoadingMore = false;
        if (result.Ok)
        {
            var have = Threads.Select(t => t.Id).ToHashSet();
            // Drops ids repeated within the page or already held. For example, held [a,b] plus
            // page [b,c,c] gives [a,b,c].
            List<CommunityThread> all = [.. Threads, .. Unique(result.Value!.Items).Where(t => !have.Contains(t.Id))];
            Threads = all;
            NextCursor = result.Value.NextCursor;
            Trouble = null;
        }
        else if (result.Refusal!.Kind == ThreadsRefusalKind.BadCursor)
        {
            // A rejected cursor restarts from the first page. That read replaces the list and
            // calls Say itself, so this returns early.
            await ReadFirstPageAsync().ConfigureAwait(true);
            return;
        }
        else if (result.Refusal.Kind == ThreadsRefusalKind.Off) TurnOff();
        else Trouble = result.Refusal;
        Say();
    }

    public async Task SetSortAsync(ThreadSort next)
    {
        if (next == Sort) return;
        // Sort is set before the restart so that Request uses it.
        Sort = next; await RestartAsync().ConfigureAwait(true);
    }

    public async Task SetLanguagesAsync(IReadOnlyList<string> next)
    {
        var tags = Tidy(next);
        if (tags.SequenceEqual(Languages)) return;
        Languages = tags; await RestartAsync().ConfigureAwait(true);
    }

    async Task RestartAsync()
    {
        // While Off, the new sort or languages are only stored; the next LoadAsync sends them.
        if (Phase == ThreadsPhase.Off) return;
        Threads = Array.Empty<CommunityThread>(); NextCursor = null; Trouble = null;
        Phase = ThreadsPhase.Loading; Say();
        await ReadFirstPageAsync().ConfigureAwait(true);
    }

    async Task ReadFirstPageAsync()
    {
        // Taking a new generation here voids any earlier first-page read or page-more still
        // waiting.
        var asked = ++_generation;
        LoadingMore = false; FellBack = false;
        var result = await ThreadsCall.RunAsync(_send, Request(null), ThreadList.Read)
            .ConfigureAwait(true);
        if (asked != _generation) return;
        // For the special feed, any failure other than Off, a bad cursor or offline is retried
        // once against the general feed. FellBack makes Request ask for ThreadFeed.All, including
        // for later pages. It is cleared at the start of each first-page read, so every reload
        // tries the special feed first.
        if (Feed == ThreadFeed.ForYou && result is { Ok: false } stalled
                && stalled.Refusal!.Kind is not (ThreadsRefusalKind.Off or ThreadsRefusalKind.BadCursor
                    or ThreadsRefusalKind.Offline))
        {
            FellBack = true;
            result = await ThreadsCall.RunAsync(_send, Request(null), ThreadList.Read)
                .ConfigureAwait(true);
            if (asked != _generation) return;
        }
        // On failure, a list that already has rows keeps them and only records Trouble; an empty
        // list moves to Failed with the refusal.
        if (result.Ok)
        {
            Threads = Unique(result.Value!.Items);
            NextCursor = result.Value.NextCursor;
            // Feed is the configured value, so after a fallback the counts come from the general
            // feed's reply.
            if (Feed == ThreadFeed.ForYou) LanguageCounts = result.Value.LanguageCounts;
            Trouble = null; Failure = null;
            Phase = Threads.Count == 0 ? ThreadsPhase.Empty : ThreadsPhase.Ready;
        }
        else if (result.Refusal!.Kind == ThreadsRefusalKind.Off) TurnOff();
        else if (Threads.Count == 0) { Phase = ThreadsPhase.Failed; Failure = result.Refusal; }
        else Trouble = result.Refusal;
        Say();
    }

    Kip.KipRequest Request(string? cursor)
    {
        // The time zone is sent only when the special feed is actually requested, and it is read
        // fresh on each request.
        var feed = Feed == ThreadFeed.ForYou && FellBack ? ThreadFeed.All : Feed;
        string? here = feed == ThreadFeed.ForYou ? _timeZone?.Invoke() : null;
        return ThreadsApi.Threads(Topic, Sort, Languages, feed, cursor, here);
    }

    void TurnOff()
    {
        // Advancing the generation makes any reply still in flight drop itself, so it cannot fill
        // the list after the feed is off.
        _generation++;
        Threads = Array.Empty<CommunityThread>(); NextCursor = null;
        LoadingMore = false; Trouble = null;
        Phase = ThreadsPhase.Off;
        Say();
    }

    static List<CommunityThread> Unique(IReadOnlyList<CommunityThread> items)
    {
        HashSet<string> seen = [];
        // HashSet.Add returns false for a repeat id, so the first occurrence wins and order is
        // kept.
        return [.. items.Where(t => seen.Add(t.Id))];
    }

    /// Replace the row in place. A thread gone from this list – aged off, topic left – is skipped.
    public void Update(CommunityThread thread)
    {
        var list = Threads.ToList();
        var index = list.FindIndex(t => t.Id == thread.Id);
        if (index < 0) return;
        // A bare summary leaves the excerpt alone.
        var seen = thread.Excerpt == null ? thread with { Excerpt = list[index].Excerpt } : thread;
        // KeepingRank gets both the incoming row and the row it replaces. The row stays at the
        // same index.
        list[index] = ThreadsRules.KeepingRank(seen, list[index]);
        Threads = list;
        Say();
    }

    /// New at the top; a thread already here stays.
    public void Insert(CommunityThread thread)
    {
        if (Phase == ThreadsPhase.Off || Threads.Any(t => t.Id == thread.Id)) return;
        // An Empty or Failed feed becomes Ready once it has a row.
        Threads = [thread, .. Threads]; Phase = ThreadsPhase.Ready; Say();
    }

    /// The program deleted it.
    public void Remove(string id)
    {
        if (Threads.All(t => t.Id != id)) return;
        List<CommunityThread> kept = [];
        kept.AddRange(Threads.Where(t => t.Id != id));
        Threads = kept;
        // Only a Ready list with no further pages becomes Empty; while a cursor remains, it stays
        // Ready.
        if (Threads.Count == 0 && Phase == ThreadsPhase.Ready && NextCursor == null)
            Phase = ThreadsPhase.Empty;
        Say();
    }
}

public sealed class CommunitiesStore : ThreadsStoreBase
{
    private readonly Kip.KipTransport _send;

    public CommunitiesStore(Kip.KipTransport send)
    {
        _send = send;
        Communities = Array.Empty<ThreadTopic>();
        // Changing holds slugs whose request is in flight. ChangeAsync uses it to allow one
        // request per slug, and LoadAsync uses it to keep the rows currently shown.
        Changing = [];
    }

    public ThreadsPhase Phase { get; private set; }
    public IReadOnlyList<ThreadTopic> Communities { get; private set; }
    public HashSet<string> Changing { get; }
    public bool Reading { get; private set; }
    public ThreadsRefusal? Trouble { get; private set; }

    public IReadOnlyList<ThreadTopic> Joined
    {
        // Builds a fresh list on each read; a null Joined counts as not joined.
        get { List<ThreadTopic> list = []; list.AddRange(Communities.Where(c => c.Joined == true)); return list; }
    }

    /// <summary>
    /// True only after a successful load, so a pending or failed load never looks like zero
    /// memberships.
    /// </summary>
    public bool JoinedNone => Phase == ThreadsPhase.Ready && Joined.Count == 0;

    public ThreadTopic? Community(string slug) => Communities.FirstOrDefault(c => c.Slug == slug);

    public async Task LoadAsync()
    {
        if (Reading) return;
        Reading = true;
        try
        {
            var result = await ThreadsCall.RunAsync(_send, ThreadsApi.Topics(),
                json => ThreadTopic.List(json)).ConfigureAwait(true);
            // On failure, a Ready list keeps its rows and records Trouble, while one never loaded
            // becomes Failed.
            if (result.Ok)
            {
                List<ThreadTopic> loaded = [];
                // A slug mid-change keeps the row currently shown, so a reload cannot undo a
                // pending change before its reply lands. If no row is held yet, the loaded one is
                // used.
                loaded.AddRange(result.Value!.Select(t => Changing.Contains(t.Slug) ? Community(t.Slug) ?? t : t));
                Communities = loaded; Trouble = null; Phase = ThreadsPhase.Ready;
            }
            else if (result.Refusal!.Kind == ThreadsRefusalKind.Off) TurnOff();
            else if (Phase == ThreadsPhase.Ready) Trouble = result.Refusal;
            else Phase = ThreadsPhase.Failed;
        }
        finally { Reading = false; Say(); }
    }

    public async Task<ThreadsOutcome> JoinAsync(string slug, bool? bell = null)
    {
        var before = Community(slug);
        if (before == null) return new ThreadsOutcome(ThreadsRefusal.NotFound, false);
        // Already joined with no bell change is a success with no request. Bell true on a joined
        // row with Notify false still goes through.
        if (before.Joined == true && (bell == null || bell == before.Notify))
            return ThreadsOutcome.Done;
        // Notify takes the requested bell; otherwise it keeps the current value if already joined,
        // or false. A known member count rises by one only on a fresh join.
        var after = before with
        {
            Joined = true,
            Notify = bell ?? (before.Joined == true ? before.Notify : false),
            MemberCount = before.Joined != true && before.MemberCount is { } n
                ? ThreadsRules.Bumped(n, 1) : before.MemberCount
        };
        return await ChangeAsync(before, after, ThreadsApi.Join(slug, bell)).ConfigureAwait(true);
    }

    public async Task<ThreadsOutcome> LeaveAsync(string slug)
    {
        var before = Community(slug);
        if (before == null) return new ThreadsOutcome(ThreadsRefusal.NotFound, false);
        if (before.Joined != true) return ThreadsOutcome.Done;
        // Leaving always clears Notify and lowers a known member count by one.
        var after = before with
        {
            Joined = false, Notify = false,
            MemberCount = before.MemberCount is { } n ? ThreadsRules.Bumped(n, -1) : before.MemberCount
        };
        return await ChangeAsync(before, after, ThreadsApi.Leave(slug)).ConfigureAwait(true);
    }

    /// <summary>
    /// A bell change is a join with that bell value, so on a row not yet joined it also joins.
    /// </summary>
    public Task<ThreadsOutcome> SetBellAsync(string slug, bool on) => JoinAsync(slug, on);

    async Task<ThreadsOutcome> ChangeAsync(ThreadTopic before, ThreadTopic shown, Kip.KipRequest request)
    {
        // A second tap while the first waits is refused, never sent twice.
        if (!Changing.Add(before.Slug)) return ThreadsOutcome.AlreadyBusy;
        // Shown before the request. Success replaces it with the server's row, and any refusal
        // restores the row captured before the change.
        Put(shown);
        try
        {
            var result = await ThreadsCall.RunAsync(_send, request,
                json => json is JsonObject obj ? ThreadTopic.Read(obj) : null).ConfigureAwait(true);
            if (result.Ok) { Put(result.Value!); return ThreadsOutcome.Done; }
            Put(before);
            if (result.Refusal!.Kind == ThreadsRefusalKind.Off) TurnOff();
            return new ThreadsOutcome(result.Refusal, false);
        }
        finally { Changing.Remove(before.Slug); Say(); }
    }

    void Put(ThreadTopic topic)
    {
        var list = Communities.ToList();
        var index = list.FindIndex(c => c.Slug == topic.Slug);
        // A slug no longer held, for example after a reload dropped it or TurnOff emptied the
        // list, is ignored.
        if (index < 0) return;
        list[index] = topic; Communities = list; Say();
    }

    /// <summary>
    /// Unlike the feed store's TurnOff, this one does not call Say; its callers do so in their
    /// finally blocks.
    /// </summary>
    void TurnOff() { Communities = Array.Empty<ThreadTopic>(); Trouble = null; Phase = ThreadsPhase.Off; }
}
