/*
 * Holds the lesson catalog, each lesson's progress row and the opened lesson bodies behind one
 * Lock, and raises Changed after every update so the UI re-reads them. AppearAsync runs the
 * first-appearance path once: it publishes the cached library, refreshes through the store, syncs
 * progress and prefetches. Later visits go through ResumeAsync or RetryAsync instead. Progress
 * intents such as Record, Complete and Apply change memory first. Hand then chains the store
 * writes so each waits for the one before it, and _changes counts writes not yet answered so that
 * store results never roll back a newer local edit. Lesson bodies come from the cache, then the
 * wire, then a seed.
 */
using CalneTo.Core.Ipc;

namespace CalneTo.Core.Learn;

// The one live catalog for The Reader's life, guarded by a Lock. Only it publishes
// progress rows to the UI; reading a lesson never writes one.
public sealed class LearnModel
{
    /// <summary>
    /// Guards _opened, _progress, _changes, _pending, _lessons and the published catalog state;
    /// every touch of these shared fields takes it.
    /// </summary>
    readonly Lock _state = new();
    readonly LearnStore _store;
    /// <summary>
    /// Called afresh on each appearance, resume and retry to set DeviceWarrior; defaults to false.
    /// </summary>
    readonly Func<bool> _readWarrior;
    /// <summary>
    /// Awaited by FetchOwedAsync before its first attempt when confirm is true; defaults to a
    /// completed no-op.
    /// </summary>
    readonly Func<Task> _confirmWarrior;
    /// <summary>
    /// How long FallbackAsync waits for the first refresh before showing the cached non-V2 library.
    /// </summary>
    readonly TimeSpan _firstWait;
    /// <summary>
    /// One entry per attempt in FetchOwedAsync; a zero or negative entry fetches without waiting.
    /// </summary>
    readonly IReadOnlyList<TimeSpan> _owedWaits;
    /// <summary>
    /// Milliseconds since the Unix epoch, stamped into rows as StartedAt, CompletedAt and
    /// UpdatedAt; replaceable through the constructor.
    /// </summary>
    readonly Func<long> _clock;
    /// <summary>
    /// Set only by the first AppearAsync; until then ResumeAsync does nothing and OpenAsync runs
    /// AppearAsync first.
    /// </summary>
    bool _opened;
    /// <summary>
    /// Keyed by slug with ordinal comparison; Record and Complete edit it in place, while store
    /// results replace it whole.
    /// </summary>
    Dictionary<string, LearnProgressRow> _progress = new(StringComparer.Ordinal);
    /// <summary>
    /// Handed changes whose store write has not returned yet; while it is above zero,
    /// ShowRowsLocked ignores incoming rows.
    /// </summary>
    int _changes;
    /// <summary>
    /// Tail of the save chain, the task of the most recent Hand, which the next change awaits
    /// before writing.
    /// </summary>
    Task? _pending;
    /// <summary>
    /// Filled only through SetLesson; Lesson returns null for any slug missing here.
    /// </summary>
    readonly Dictionary<string, LearnLesson> _lessons = new(StringComparer.Ordinal);

    /// <summary>
    /// Every omitted argument gets a default: no device flag, a no-op confirm, waits from
    /// LearnV2Rules and the system UTC clock.
    /// </summary>
    public LearnModel(LearnStore store, Func<bool>? warrior = null, Func<Task>? confirmWarrior = null,
        TimeSpan? firstWait = null, IReadOnlyList<TimeSpan>? owedWaits = null, Func<long>? clock = null)
    {
        _store = store;
        _readWarrior = warrior ?? (() => false);
        _confirmWarrior = confirmWarrior ?? (() => Task.CompletedTask);
        _firstWait = firstWait ?? LearnV2Rules.FirstCatalogWait;
        _owedWaits = owedWaits ?? LearnV2Rules.OwedWaits;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    // Where this source's progress lives; the App pairs it with the minute-owed log.
    public LearnStore Store => _store;
    /// <summary>
    /// Raised after each state change, outside the lock; handlers re-read whatever they show.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Starts as Seed and follows the source of every library Publish receives.
    /// </summary>
    public LearnSource Source { get; private set; } = LearnSource.Seed;

    public enum Phases
    {
        Loading,
        Ready,
        Empty
    }

    /// <summary>
    /// Loading until the first Publish, then Ready for a catalog with lessons, or Empty for an
    /// empty or null one; Library returns null unless Ready.
    /// </summary>
    public Phases Phase { get; private set; } = Phases.Loading;
    public LearnCatalog? Catalog { get; private set; }
    public bool DeviceWarrior { get; private set; }
    public bool KnowsReader { get; private set; }
    public bool Offline { get; private set; }
    public bool Refreshing { get; private set; }

    // Every read happens under the lock and every caller gets a copy: a Dictionary
    // shared across threads corrupts while another thread is still writing it.
    public IReadOnlyDictionary<string, LearnProgressRow> Progress
    {
        get { using (_state.EnterScope()) return new Dictionary<string, LearnProgressRow>(_progress, StringComparer.Ordinal); }
    }
    // On a device the reader already carries — the Device could not have handed it over
    // otherwise — and in local review mode; otherwise the catalog's entitlement does.
    public bool Warrior => DeviceWarrior || (Catalog?.Entitled ?? false);
    public bool CatalogIsV2 => Source == LearnSource.V2;

    // The Learn tab's first look.
    public async Task AppearAsync()
    {
        DeviceWarrior = _readWarrior();
        KnowsReader = true;
        // Test-and-set under the lock, so only one caller takes the first-appearance path even
        // when two start together.
        bool first;
        using (_state.EnterScope())
        {
            first = !_opened;
            _opened = true;
        }
        if (!first)
        {
            await ResumeAsync();
            return;
        }
        // The opened library carries both the cached catalog and the cached progress rows.
        var library = await Task.Run(_store.Open);
        if (library.Source == LearnSource.V2)
        {
            // A cached V2 catalog is shown at once and refreshed behind it.
            Publish(library);
            await RefreshAsync();
        }
        else
        {
            // Colour takes precedence over app freshness:
            // merge the cached progress before anything else, then let the
            // refresh overwrite the catalog fields — and only those.
            using (_state.EnterScope()) _progress = new Dictionary<string, LearnProgressRow>(library.Rows, StringComparer.Ordinal);
            // The fallback races the refresh: with a two-second wait and a five-second refresh,
            // the cached library shows at two seconds and the refreshed one at five. If the
            // refresh publishes first, Phase is no longer Loading and the fallback shows nothing.
            using var appeared = new CancellationTokenSource();
            var fallback = FallbackAsync(library, appeared.Token);
            await RefreshAsync();
            appeared.Cancel();
            await fallback;
        }
        // The progress load any workstation does on open: ahead only over the wire,
        // and always the ahead half of an unsynced device's merge.
        var synced = await Task.Run(() => _store.SyncAsync(pull: true));
        // The synced rows replace memory only if no local change is still waiting in the chain.
        ShowRows(synced);
        // Runs last, when Source is settled, because prefetching happens only for a V2 source.
        await PrefetchAsync();
    }

    // The V1 catalog outlives a bad network, but it must not make a first-time reader
    // pay for a request the V2 catalog would have answered a moment later.
    async Task FallbackAsync(LearnLibrary first, CancellationToken cancel)
    {
        try
        {
            await Task.Delay(_firstWait, cancel);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the refresh has already answered, so the cached library is not
            // shown.
            return;
        }
        bool stillLoading;
        // Both checks are needed: cancel can arrive just after the delay ends, and Phase shows
        // whether a refresh has already published.
        using (_state.EnterScope()) stillLoading = !cancel.IsCancellationRequested && Phase == Phases.Loading;
        if (stillLoading) Publish(first);
    }

    // Another return to the Learn tab. Unlike any other tab, the catalog may already
    // be on screen, and a failed refresh must leave it there and let the next
    // attempt succeed; nothing is cleared and nothing is lost.
    public async Task ResumeAsync()
    {
        DeviceWarrior = _readWarrior();
        using (_state.EnterScope())
            if (!_opened || Refreshing) return;
        await RefreshAsync();
        // An ordinary return does an unforced sync, unlike the forced one on first appearance and
        // retry.
        ShowRows(await Task.Run(() => _store.SyncAsync(pull: false)));
    }

    // The unavailable state's retry: it refreshes the catalog and forces a progress
    // sync too. A request already in the air is not repeated.
    public async Task RetryAsync()
    {
        if (Refreshing) return;
        DeviceWarrior = _readWarrior();
        await RefreshAsync();
        ShowRows(await Task.Run(() => _store.SyncAsync(pull: true)));
        await PrefetchAsync();
    }

    async Task RefreshAsync()
    {
        // Announced before the request so the screen can show a refresh in progress; Warrior is
        // read once here and passed into the pool thread.
        Refreshing = true;
        Notify();
        var warrior = Warrior;
        var (library, outcome) = await Task.Run(() => _store.RefreshAsync(warrior));
        Refreshing = false;
        // A 304 is an answer too: arriving empty-handed, it clears the flag and shows what we had.
        Offline = outcome == LearnOutcome.Failure(offline: true);
        // Published even after a failure, so the catalog the store hands back stays on screen.
        Publish(library);
    }

    void Publish(LearnLibrary library)
    {
        using (_state.EnterScope())
        {
            Source = library.Source;
            Catalog = library.Catalog;
            ShowRowsLocked(library.Rows);
            // A null catalog falls through to Empty as well.
            Phase = library.Catalog is { IsEmpty: false } ? Phases.Ready : Phases.Empty;
        }
        Notify();
    }

    void ShowRows(IReadOnlyDictionary<string, LearnProgressRow> rows)
    {
        using (_state.EnterScope()) ShowRowsLocked(rows);
        Notify();
    }

    // After a save is answered the server's view is the truth — unless local changes
    // are waiting behind it, and then those win when the chain writes them.
    void ShowRowsLocked(IReadOnlyDictionary<string, LearnProgressRow> rows)
    {
        // Example: two changes are handed and _changes is 2. The first write's answer arrives
        // while the count is 1 and is dropped. Only the second write's rows are shown, once the
        // count is back to 0.
        if (_changes == 0) _progress = new Dictionary<string, LearnProgressRow>(rows, StringComparer.Ordinal);
    }

    // Today's read, the entry after it and every lesson in progress, read in advance so
    // opening them later is instant. Warm-start only: nothing is ever borrowed from another source.
    async Task PrefetchAsync()
    {
        // Null until the catalog is Ready, so nothing is prefetched earlier; only a V2 source is
        // prefetched.
        var facts = Library(null);
        if (facts is null || Source != LearnSource.V2) return;
        var today = LessonLogic.TodaysRead(facts.Lessons, facts.Progress, facts.Day, facts.Warrior);
        // The lesson the catalog places after today's read; both stay null when there is no read
        // today.
        var next = today is null ? null : Catalog?.Next(today.Slug)?.Slug;
        var warrior = Warrior;
        await Task.Run(async () =>
        {
            var inProgress = _store.InProgress();
            // OfType drops a missing today or next slug; lessons in progress are added after them.
            await _store.PrefetchAsync(new[] { today?.Slug, next }.OfType<string>().Concat(inProgress), warrior).ConfigureAwait(false);
        });
    }

    void Notify() => Changed?.Invoke();

    // The catalog as the tab reads it, or null until one is ready.
    public LibraryFacts? Library(int? day)
    {
        using (_state.EnterScope())
        {
            // KnowsReader is set only by AppearAsync, so every view is null before the tab has
            // first appeared.
            if (!KnowsReader || Phase != Phases.Ready || Catalog is not { } catalog) return null;
            // Built under the lock from the live dictionary, then stamped with the current Offline
            // flag.
            return LessonLooks.Library(catalog, _progress, Warrior, day, Source == LearnSource.V2) with { Offline = Offline };
        }
    }

    public CourseFacts? Course(string key)
    {
        LibraryFacts? facts = Library(null);
        return facts == null ? null : LessonLooks.Course(facts, key);
    }

    public LessonFacts? Lesson(string slug, Func<string, bool> canOpen)
    {
        using (_state.EnterScope())
            return KnowsReader && _lessons.TryGetValue(slug, out var lesson) ? LessonLooks.Lesson(lesson, Catalog, Warrior, canOpen) : null;
    }

    public LessonProgress? ProgressOf(string slug)
    {
        // Null for a lesson with no progress row yet.
        using (_state.EnterScope()) return _progress.TryGetValue(slug, out LearnProgressRow? row) ? LessonLooks.LessonProgressOf(row) : null;
    }

    // Every lesson opened: cached body first, cache-checked wire body behind it. The
    // cache check is the semantic gate turned per-lesson; a stale body whose
    // re-fetch fails is still served, never swapped for a seed.
    public async Task<bool> OpenAsync(string slug)
    {
        bool first;
        // The name is inverted: this holds whether the tab has opened, and a false value runs the
        // first appearance before the lesson loads.
        using (_state.EnterScope()) first = _opened;
        if (!first) await AppearAsync();
        var warrior = Warrior;
        var (cached, stale) = await Task.Run(() =>
        {
            var body = _store.Lesson(slug, warrior);
            // A missing cached body counts as stale, so the lesson always falls through to the
            // wire.
            return body is null ? ((LearnLesson?)null, true) : (body, _store.IsStale(body, warrior));
        });
        if (cached != null)
        {
            SetLesson(slug, cached);
            // A fresh cached body returns without any network request.
            if (!stale) return true;
        }
        var (outcome, fetched) = await Task.Run(() => _store.FetchLessonAsync(slug, warrior));
        if (outcome == LearnOutcome.Gone)
        {
            // A missing body is not an error: the shell shows its catch-all screen.
            SetLesson(slug, null);
            return false;
        }
        if (fetched != null)
        {
            SetLesson(slug, fetched);
            return true;
        }
        // A failed fetch keeps the stale cached body set above; the seed is tried only when no
        // body is held.
        using (_state.EnterScope()) if (_lessons.ContainsKey(slug)) return true;
        var seed = await Task.Run(() => _store.SeedLesson(slug));
        if (seed != null)
        {
            SetLesson(slug, seed);
            return true;
        }
        return false;
    }

    void SetLesson(string slug, LearnLesson? lesson)
    {
        using (_state.EnterScope())
        {
            // A null body removes the slug rather than storing null.
            if (lesson == null) _lessons.Remove(slug);
            else _lessons[slug] = lesson;
        }
        Notify();
    }

    // The owed refetch of a locked lesson, retried across spaced waits: a lesson still
    // locked waits again, a failed fetch stops at once, reported as offline or refused.
    // `confirm` first runs device association so the request carries it.
    public async Task<LearnUnlock> FetchOwedAsync(string slug, bool confirm = false, CancellationToken cancel = default)
    {
        if (confirm) await _confirmWarrior();
        // Example: waits of 0, 5 and 30 seconds try at once, then 5 seconds later, then 30 seconds
        // after that; still locked after the last try gives NotYet.
        foreach (var wait in _owedWaits)
        {
            if (wait > TimeSpan.Zero)
            {
                try
                {
                    await Task.Delay(wait, cancel);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling during a wait, or before a fetch, ends with NotYet rather than an
                    // error.
                    return LearnUnlock.NotYet;
                }
            }
            if (cancel.IsCancellationRequested) return LearnUnlock.NotYet;
            var warrior = Warrior;
            var (outcome, body) = await Task.Run(() => _store.FetchLessonAsync(slug, warrior, force: true));
            // A body that comes back is stored even when the outcome reports a failure.
            if (body != null) SetLesson(slug, body);
            if (outcome.Failed) return outcome.Offline ? LearnUnlock.Offline : LearnUnlock.Refused;
            // Success is judged from the held body: once it is unlocked, the result is Fetching.
            using (_state.EnterScope()) if (_lessons.TryGetValue(slug, out var onLoad) && !onLoad.Locked) return LearnUnlock.Fetching;
        }
        return LearnUnlock.NotYet;
    }

    // The screens' progress intents. Memory and tab first; then one chain behind them
    // — per-lesson latest-row, never merge-at-flush. A record that moves nothing
    // sends nothing.
    public void Record(string slug, int step, int steps)
    {
        using (_state.EnterScope())
        {
            var existing = _progress.GetValueOrDefault(slug);
            var row = LearnProgressMerge.Record(existing, slug, step, steps, _clock());
            // The merge returns the same instance when nothing moved, so record equality skips
            // both Notify and the store write.
            if (row == existing) return;
            _progress[slug] = row;
        }
        Notify();
        // The store gets the raw intent and applies its own merge to its own rows.
        Hand(store => store.Record(slug, step, steps));
    }

    public void Complete(string slug, int steps, int quizCorrect, int quizTotal)
    {
        using (_state.EnterScope())
        {
            var existing = _progress.GetValueOrDefault(slug);
            var row = LearnProgressMerge.Complete(existing, slug, steps, quizCorrect, quizTotal, _clock());
            if (row != existing) _progress[slug] = row;
        }
        // Unlike Record, this notifies and hands a save even when the row did not change.
        Notify();
        Hand(store => store.Complete(slug, steps, quizCorrect, quizTotal));
    }

    // A lesson run's turn: a finished run completes the lesson and returns whether it
    // counts as a read; any other turn only records the step and counts as none.
    public bool Apply(string slug, LessonLogic.Turn turn)
    {
        if (turn.Complete)
        {
            Complete(slug, turn.Steps, turn.QuizCorrect, turn.QuizTotal);
            return turn.CountsAsRead;
        }
        Record(slug, turn.Step, turn.Steps);
        return false;
    }

    // One save at a time carries every local change through the store: a later
    // change waits for the one before it, so changes reach the store in order.
    // The chain is its own task — it must outlive the first appearance's fallback and its cancel.
    void Hand(Func<LearnStore, IReadOnlyDictionary<string, LearnProgressRow>> change)
    {
        // Running continuations asynchronously keeps the next save from running inline inside
        // SetResult.
        var own = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task? previous;
        // Counting and chaining under one lock keeps the chain's order the same as the order of
        // calls.
        using (_state.EnterScope())
        {
            _changes++;
            previous = _pending;
            _pending = own.Task;
        }
        // Not awaited here; callers who need the write finished wait through SettleAsync.
        _ = RunChangeAsync(previous, change, own);
    }

    async Task RunChangeAsync(Task? previous, Func<LearnStore, IReadOnlyDictionary<string, LearnProgressRow>> change, TaskCompletionSource done)
    {
        try
        {
            // The predecessor is a completion source that the finally block always resolves, so
            // awaiting it does not throw.
            if (previous != null) await previous;
            IReadOnlyDictionary<string, LearnProgressRow> rows;
            try
            {
                rows = await Task.Run(() => change(_store));
            }
            catch
            {
                // A failed write still counts as answered, so later results are shown again.
                using (_state.EnterScope()) _changes--;
                throw;
            }
            using (_state.EnterScope())
            {
                // Decrementing and showing under one lock keeps a concurrent sync from seeing a
                // zero count before these rows land.
                _changes--;
                ShowRowsLocked(rows);
            }
            Notify();
        }
        finally
        {
            // Always, or SettleAsync parks forever on a cancelled or failed predecessor.
            done.SetResult();
        }
    }

    // A normal run's flush: done once the store has answered for every change made
    // so far.
    public Task SettleAsync()
    {
        // Each save waits for the one before it, so the latest task's completion covers every
        // earlier change; changes handed after this call are not included.
        using (_state.EnterScope()) return _pending ?? Task.CompletedTask;
    }
}
