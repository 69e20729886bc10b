/*
 * Holds the whole discussion-area state in one composite store that builds its collaborator
 * stores, caches per-thread and per-community ones on first request, and passes edits out to them.
 * Every collaborator goes through Watch, so a change in any of them calls Say here as well. Switch
 * stays Unknown until CheckSwitchAsync succeeds, and that call also copies the server limits into
 * Composer. Posted, Update and RemoveThread apply one change to every cached list.
 * ToggleHelpfulAsync shows the new helpful count at once and puts the old one back if the request
 * fails.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
namespace CalneTo.Core.Community.Threads;
public sealed class ThreadsHub : ThreadsStoreBase {
    private readonly KipTransport _send;
    private readonly Func<string?> _timeZone;
    public ThreadsLimits Limits { get; private set; } = ThreadsLimits.Server;
    /// <summary>
    /// Stops CheckSwitchAsync calls from overlapping; the finally block clears it, so a thrown
    /// error never leaves it set.
    /// </summary>
    private bool _checking;

    /// <summary>
    /// Starts at Power.Unknown, the default, so Shows is false until a check reports the area
    /// enabled.
    /// </summary>
    public Power Switch { get; private set; }
    public bool Shows => Switch == Power.On;
    public bool OnThreads { get; set; }
    public string? MemberId { get; private set; }
    public bool IsMember => MemberId != null;
    public IReadOnlyList<string> Languages { get; private set; }
    public ThreadSort Sort { get; private set; }
    public ThreadFeed Feed { get; set; }
    public CommunitiesStore Communities { get; private set; }
    public ThreadsFeedStore ForYouFeed { get; private set; }
    public ThreadsFeedStore JoinedFeed { get; private set; }
    public ThreadsFeedStore AllFeed { get; private set; }
    public ThreadsMineStore Mine { get; private set; }
    public ConsentStore Consent { get; }
    public ThreadComposer Composer { get; }

    /// <summary>
    /// One ThreadStore per thread id, built by Thread and kept until RemoveThread.
    /// </summary>
    private readonly Dictionary<string, ThreadStore> _threads = new();
    private readonly Dictionary<string, ThreadsFeedStore> _communityFeeds = new();
    private readonly Dictionary<string, ThreadsFeedStore> _topWeek = new();
    /// <summary>
    /// Last known copy of each thread, recorded by Opening, Posted or ToggleHelpfulAsync, used to
    /// seed a ThreadStore before it loads.
    /// </summary>
    private readonly Dictionary<string, CommunityThread> _previews = new();

    public ThreadsHub (KipTransport send, string? memberId,
        string appLanguage = "en", Func<string?>? timeZone = null) {
        _send = send;
        _timeZone = timeZone ?? (() => TimeZoneInfo.Local.Id);
        MemberId = memberId;
        // Must be set before MakeStores, because each feed store is given Languages when it is
        // built.
        Languages = ThreadsLanguageGroups.Defaults(appLanguage);
        Consent = Watch(new ConsentStore(send));
        // Consent is built first because Composer takes it.
        Composer = Watch(new ThreadComposer(send, Consent, _timeZone));
        MakeStores();
    }

    // Edits and inserts on any collaborator re-run the composite's readers.
    private T Watch<T>(T store) where T : ThreadsStoreBase {
        store.Changed += Say;
        return store;
    }
    /// <summary>
    /// ForYouFeed is always sorted Active and is the only feed given the time zone; Joined and All
    /// take the current Sort.
    /// </summary>
    private void MakeStores () {
        Communities = Watch(new CommunitiesStore(_send));
        ForYouFeed = Watch(new ThreadsFeedStore(_send, ThreadFeed.ForYou, null, ThreadSort.Active,
            Languages, _timeZone));
        JoinedFeed = Watch(new ThreadsFeedStore(_send, ThreadFeed.Joined, null, Sort, Languages, null));
        AllFeed = Watch(new ThreadsFeedStore(_send, ThreadFeed.All, null, Sort, Languages, null));
        Mine = Watch(new ThreadsMineStore(_send));
        // The cached per-community and top-week feeds are emptied so FeedOf and TopWeekOf rebuild
        // them on the next request.
        _communityFeeds.Clear();
        _topWeek.Clear();
    }

    // The switch check — one small request while off, real data once on.
    public async Task CheckSwitchAsync () {
        if (_checking) return;
        _checking = true;
        try {
            var r = await ThreadsCall.RunAsync(_send, ThreadsApi.Config(), ThreadsConfig.Read)
                .ConfigureAwait(true);
            // Enabled turns the area on and pushes the limits into Composer; disabled or an
            // Off refusal turns it off; any other failure leaves Switch as it was, so a
            // later check can retry.
            if (r.Ok) {
                if (r.Value.Enabled) {
                    Switch = Power.On;
                    Limits = ThreadsLimits.Of(r.Value.Limits);
                    Composer.Limits = Limits;
                    Say();
                } else TurnOff();
            } else if (r.Refusal.Kind == ThreadsRefusalKind.Off) TurnOff();
        } finally {
            _checking = false;
        }
    }

    public void TurnOff () {
        Switch = Power.Off;
        OnThreads = false;
        Say();
    }

    // The server has retired the switch — degrade quietly.
    public void NoteOff () {
        // Skips TurnOff when already off, which avoids an extra Say.
        if (Switch != Power.Off) TurnOff();
    }

    public void Read (string? memberId) {
        // The same member id changes nothing; a different one resets consent, all feeds and the
        // session's helpful marks.
        if (memberId == MemberId) return;
        MemberId = memberId;
        Consent.Invalidate();
        MakeStores();
        _helpfulMarks.Clear();
        // Cached thread stores are kept but told to reload for the new member, without awaiting.
        foreach (var store in _threads.Values) store.LoadAsync();
        Say();
    }

    public ThreadStore Thread (string id) {
        if (_threads.TryGetValue(id, out var found)) return found;
        // The store gets the Limits current at this moment, so one built before a successful check
        // holds ThreadsLimits.Server.
        var store = Watch(new ThreadStore(_send, id, _previews.GetValueOrDefault(id), Limits, "en",
            Consent, null));
        _threads[id] = store;
        return store;
    }

    public ThreadsFeedStore FeedOf (string slug) {
        if (_communityFeeds.TryGetValue(slug, out var found)) return found;
        return _communityFeeds[slug] = Watch(new ThreadsFeedStore(_send, ThreadFeed.All, slug, Sort,
            Languages, null));
    }

    public ThreadsFeedStore TopWeekOf (string slug) {
        if (_topWeek.TryGetValue(slug, out var found)) return found;
        return _topWeek[slug] = Watch(new ThreadsFeedStore(_send, ThreadFeed.All, slug, ThreadSort.TopWeek,
            Languages, null));
    }

    /// <summary>
    /// Any Feed value other than All or Joined shows ForYouFeed.
    /// </summary>
    public ThreadsFeedStore HomeFeed => Feed switch {
        ThreadFeed.All => AllFeed, ThreadFeed.Joined => JoinedFeed, _ => ForYouFeed
    };

    public void Opening (CommunityThread thread) {
        _previews[thread.Id] = thread;
    }

    public string? CommunityName (string slug) => Communities.Community(slug)?.Name;

    public void SetSort (ThreadSort next) {
        if (next == Sort) return;
        Sort = next;
        Say();
        // ForYou is skipped because it stays Active, and top-week feeds are not in Feeds, so they
        // keep TopWeek.
        foreach (var feed in Feeds.Where(f => f.Feed != ThreadFeed.ForYou)) feed.SetSortAsync(next);
    }

    public void SetLanguages (IReadOnlyList<string> next) {
        // Each entry is mapped to its group, empty groups are dropped and repeats collapse to
        // their first place; SequenceEqual is order-sensitive, so the same groups in a new order
        // still count as a change.
        var groups = next.Select(ThreadsLanguageGroups.Group).Where(t => t.Length > 0).Distinct().ToList();
        if (groups.SequenceEqual(Languages)) return;
        Languages = groups;
        Say();
        // Top-week feeds are re-filtered by language here, though SetSort never touches them.
        foreach (var feed in Feeds.Concat(_topWeek.Values)) feed.SetLanguagesAsync(groups);
    }

    /// <summary>
    /// Puts the current home feed first, then the other two home feeds, then the cached community
    /// feeds, so the home feed is the first one asked to re-sort or re-filter.
    /// </summary>
    private IEnumerable<ThreadsFeedStore> Feeds =>
        new[] { HomeFeed }
            .Concat(new[] { ForYouFeed, JoinedFeed, AllFeed }.Where(f => !ReferenceEquals(f, HomeFeed)))
            .Concat(_communityFeeds.Values);

    /// <summary>
    /// Every cached list, top-week included, for edits that must reach all of them; Mine is handled
    /// separately.
    /// </summary>
    private IEnumerable<ThreadsFeedStore> Lists =>
        new[] { ForYouFeed, JoinedFeed, AllFeed }.Concat(_communityFeeds.Values).Concat(_topWeek.Values);

    public void Posted (CommunityThread thread) {
        _previews[thread.Id] = thread;
        // Held or pending posts go into no list; Joined gets the post only if its community is
        // known to be joined, a community feed only if it is already cached, and top-week never.
        if (thread.State is not (ThreadPostState.Held or ThreadPostState.Pending)) {
            ForYouFeed.Insert(thread);
            AllFeed.Insert(thread);
            if (Communities.Community(thread.Topic)?.Joined == true) JoinedFeed.Insert(thread);
            if (_communityFeeds.TryGetValue(thread.Topic, out var feed)) feed.Insert(thread);
        }
        // Mine is always marked stale, whatever the state, so the member's own list will fetch the
        // post again.
        Mine.Stale();
    }

    public void Update (CommunityThread thread) {
        // A copy with a body but no excerpt gets one built from the body before it replaces list
        // rows.
        var shown = thread.Excerpt == null && thread.Body is { } body
            ? thread with { Excerpt = ThreadsRules.Excerpt(body) }
            : thread;
        foreach (var list in Lists) list.Update(shown);
    }

    public void RemoveThread (string id) {
        foreach (var list in Lists) list.Remove(id);
        Mine.RemoveThread(id);
        _threads.Remove(id);
        _helpfulMarks.Remove(id);
    }

    /// <summary>
    /// A mark set this session wins; otherwise only a store in the Ready phase counts, and anything
    /// else reads as not marked.
    /// </summary>
    public bool HelpfulMark (string id) {
        if (_helpfulMarks.TryGetValue(id, out var mark)) return mark;
        return _threads.TryGetValue(id, out var store) && store.Phase == ThreadPhase.Ready && store.HelpfulOn;
    }

    public void NoteHelpful (string id, bool on) {
        _helpfulMarks[id] = on;
    }

    // Helpful marks this hub has set this session — a store built later reads them.
    private readonly Dictionary<string, bool> _helpfulMarks = new();
    /// <summary>
    /// Ids with a toggle request in flight; the finally block in ToggleHelpfulAsync removes each
    /// one, success or failure.
    /// </summary>
    public HashSet<string> HelpfulSending { get; } = new();

    // Mark or clear Helpful — retained, so the first toggle reads the true mark.
    public async Task<ThreadsOutcome> ToggleHelpfulAsync (CommunityThread thread) {
        var id = thread.Id;
        if (HelpfulSending.Contains(id)) return ThreadsOutcome.AlreadyBusy;
        // TryAdd keeps any preview already recorded, so the caller's copy only seeds a store that
        // has none.
        _previews.TryAdd(id, thread);
        var store = Thread(id);
        if (store.HelpfulBusy.Contains(ThreadStore.HelpfulKey(ThreadTarget.Thread(id))))
            return ThreadsOutcome.AlreadyBusy;
        // A store that has not loaded is given the caller's copy, so the toggle has a thread to
        // act on.
        if (store.Phase != ThreadPhase.Ready) store.Thread = thread;
        var wasOn = HelpfulMark(id);
        // Syncing the store's flag first makes its toggle flip from the mark this hub believes,
        // not from a stale value.
        store.HelpfulOn = wasOn;
        HelpfulSending.Add(id);
        _helpfulMarks[id] = !wasOn;
        // The count moves before the request: marked (wasOn true) bumps by -1, unmarked by +1, and
        // every list shows it at once.
        Update(thread with { HelpfulCount = ThreadsRules.Bumped(thread.HelpfulCount, wasOn ? -1 : 1) });
        try {
            var r = await store.ToggleHelpfulAsync(ThreadTarget.Thread(id))
                .ConfigureAwait(true);
            if (r.IsDone) {
                // On success the store's own result becomes the mark, and its copy of the thread
                // replaces the estimated row.
                _helpfulMarks[id] = store.HelpfulOn;
                var t = store.Thread;
                if (t != null) Update(t);
            } else {
                // On failure the old mark and the caller's original copy are restored; a Gone
                // refusal then removes the thread everywhere.
                _helpfulMarks[id] = wasOn;
                Update(thread);
                if (r.Refusal?.Kind == ThreadsRefusalKind.Gone) RemoveThread(id);
            }
            return r;
        } finally {
            HelpfulSending.Remove(id);
            // Runs after either outcome, so readers see the id leave HelpfulSending.
            Say();
        }
    }

    public enum Power {
        /// <summary>
        /// The value before any successful check or TurnOff.
        /// </summary>
        Unknown = 0,
        On = 1,
        Off = 2,
    }
}
