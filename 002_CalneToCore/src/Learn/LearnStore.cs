/*
 * Keeps one in-memory view of the v2 catalog, the lesson cache, the bundled fallback and the
 * progress rows behind a single lock, loading each piece lazily on first use. Reads such as Open,
 * Lesson and Progress never touch the network. RefreshAsync and FetchLessonAsync take the lock
 * only to capture the cached copy and its validator, release it for the remote call, then retake
 * it to apply the answer. Progress edits go through Change, which saves rows to disk and then
 * starts a detached sync. Only one drain worker runs at a time: it checks the account owner, sends
 * dirty rows, optionally pulls server rows, and schedules bounded retries when a pass fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalneTo.Core.Learn;

/// <summary>
/// The shared learn store: the cached copies, the v1 fallback, the locale language and the
/// outbox, behind one gate. This is what the Learn window and the client stamp both read, and
/// the contract both hold: start order of the catalog and one lesson, the ladder, the
/// fingerprint early-out and the Active-switch rule.
/// </summary>
/// <remarks>
/// The seed and the clock are injected so the bundled catalog and the host clock are not
/// ambient load-bearings -- the same reason <see cref="LearnCadence"/> stays pure.
/// <para>
/// What is pinned is the <i>order</i> of the read and not the read itself. <see cref="Open"/>
/// has to <b>return on a miss</b> off the cache alone, so the fetch after it cannot be a
/// <c>Task.WhenAll</c> of fields that are joined together at the end: those race for the gate
/// and the <i>cache write runs first</i>, which walks the ladder against a fingerprint that has not
/// been fetched and opens a gap it then deletes. The fetch that has to be there is a
/// <em>dependency</em>, not a parallel: the catalog is fetched first and the lesson only when the
/// ladder admits the v2 source, so <c>GET /learn/{slug}</c> never has to 404 a slug the server
/// has already said is not one it serves this learner.
/// </para>
/// <para>
/// <b>Serialisation is the mechanism and the real thing stays the server's.</b> The store is
/// the client's single writer, so the outbox and the cache files have one writer and the merge
/// arithmetic never silently widens across writers. The server's row transaction is the
/// backstop and is what actually keeps the record: received decisions out of synthesised rows,
/// one statement per answer, a step overwritten only by one whose clock is later and an integer
/// only ratcheted, `completed` and `last_quiz` written atomically with the flag. With two
/// writers the merge would be <c>∀ i &lt; n</c> and the larger number on both, and
/// <c>completed_steps</c> is the row its reset branch rewrites, where <c>MAX</c> alone would
/// strand a bitset above the count. A second writer is therefore a real possibility; it is
/// simply not the one this object exists to make.
/// </para>
/// </remarks>
#pragma warning disable ASYNC0003
public sealed class LearnStore(
    ILearnRemote remote,
    LearnV2Files files,
    LearnProgressStore progress,
    Func<LearnContent?>? seed = null,
    Func<string>? language = null,
    Func<long>? clock = null,
    Func<TimeSpan, Task>? retryWait = null) {

    private readonly ILearnRemote _remote = remote;
    private readonly LearnCatalogCache _catalogs = new(files);
    private readonly LearnLessonCache _lessons = new(files);
    private readonly LearnOwnerFile _owner = new(files);
    private readonly LearnProgressStore _progressFile = progress;
    /// <summary>
    /// Fallback calls this at most once; without an injected seed the bundled catalog comes from
    /// LearnSeed.Load.
    /// </summary>
    private readonly Func<LearnContent?> _seed = seed ?? LearnSeed.Load;
    /// <summary>
    /// The language is re-read on every CachedV2 call, so a locale change takes effect on the next
    /// access without any notification.
    /// </summary>
    private readonly Func<string> _language = language ?? (() => "en");
    /// <summary>
    /// The default clock is Unix milliseconds in UTC; it is always read under the gate.
    /// </summary>
    private readonly Func<long> _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    /// <summary>
    /// Every delay before a retry goes through this function, so an injected one replaces the real
    /// timer.
    /// </summary>
    private readonly Func<TimeSpan, Task> _retryWait = retryWait ?? (static wait => Task.Delay(wait));

    /// <summary>
    /// Every mutable field below is touched only under this lock. Lock.Scope is a ref struct, so
    /// the compiler never lets a held scope span an await, and each await below sits between two
    /// separate scopes.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>
    /// Null until LoadRows first reads the progress file; from then on it is the copy that Save
    /// writes back whole.
    /// </summary>
    private Dictionary<string, LearnProgressRow>? _rows;

    private LearnCatalog? _v2;
    /// <summary>
    /// The language _v2 was loaded for. A mismatch makes CachedV2 reload; _v2 null with _v2Lang set
    /// means that language was checked and has no catalog.
    /// </summary>
    private string? _v2Lang;

    private LearnV1Fallback.Mapped? _mapped;
    /// <summary>
    /// A separate flag because a null seed result must be remembered too, so the seed is never read
    /// twice.
    /// </summary>
    private bool _seedRead;

    /// <summary>
    /// The drain worker in flight; SyncAsync callers join it instead of starting a second one.
    /// </summary>
    private Task? _running;
    private Task? _retry;
    /// <summary>
    /// Index into LearnV2Rules.RetryWaits, reset to zero by a drain that ends without failure.
    /// </summary>
    private int _retries;
    /// <summary>
    /// Set when SyncAsync arrives during a drain, asking the worker for one more pass; _pullAgain
    /// ORs together the pull requests of those callers.
    /// </summary>
    private bool _again;
    private bool _pullAgain;

    /// <summary>
    /// The cached copies and the local progress, with <b>no network</b>.
    /// </summary>
    public LearnLibrary Open() {
        // LoadRows makes the first call read the file, and CachedV2 loads the catalog for the
        // current language, so Library can choose between the V2 and Seed sources from memory and
        // disk alone.
        using (_gate.EnterScope()) {
            LoadRows();
            CachedV2();
            return Library();
        }
    }

    /// <summary>
    /// Fetch the catalog. Called from the visible-fetch path -- never per repaint (item I) --
    /// and it must return on a miss, which is why this and <see cref="FetchLessonAsync"/> stay
    /// two calls and not one <c>WhenAll</c>.
    /// </summary>
    public async Task<(LearnLibrary Library, LearnOutcome Outcome)> RefreshAsync(
            bool warrior, bool force = false) {

        string lang;
        LearnCatalog? cached;
        string? validator;
        using (_gate.EnterScope()) {
            LoadRows();
            lang = _language();
            cached = CachedV2();
            // The validator comes from the same cached copy that the fingerprint comparison below
            // uses, so both refer to one answer.
            validator = LearnV2Rules.CatalogIfNoneMatch(cached, warrior, force);
        }

        // Item H: never with the gate held, so the renderer never waits on the network.
        var fetched = await _remote.CatalogAsync(lang, validator).ConfigureAwait(false);

        // The language captured before the fetch is used here, not re-read. If the locale changed
        // meanwhile, _v2Lang no longer matches and the next CachedV2 reloads for the new language
        // rather than showing this body.
        using (_gate.EnterScope()) {
            LearnOutcome outcome;
            switch (fetched.Kind) {
                case LearnFetched.Kinds.NotModified:
                    // Nothing is written; the cached catalog stays as it is.
                    outcome = LearnOutcome.Unchanged;
                    break;

                case LearnFetched.Kinds.Gone:
                    // 410 on a v2 catalog presents as a failure: the editoo does not fall back
                    // to the v1 file on a 410 (compat.md).
                    outcome = LearnOutcome.Failure(offline: false);
                    break;

                case LearnFetched.Kinds.Failed:
                    // On failure the cache is untouched and the library returned below still comes
                    // from it.
                    outcome = LearnOutcome.Failure(fetched.Offline);
                    break;

                default:
                    // A missing body is parsed as zero bytes, and the parser decides whether that
                    // is a shape it accepts.
                    var data = fetched.Data ?? [];
                    var parsed = LearnV2Parse.Catalog(data);
                    if (parsed is null) {
                        // An unsupported shape: ignore, keep the cache (contract, errors (a)).
                        outcome = LearnOutcome.Failure(offline: false);
                    } else if (parsed.IsEmpty) {
                        // Entitled but nothing assigned: delete the cached file and show a
                        // normal empty state, not an outage. A server that rescinds the
                        // entitlement also hands over a body with no lessons, so there is
                        // nothing married to the old answer to keep on the way out.
                        bool had = _catalogs.Delete(lang);
                        // _v2Lang is kept at lang with a null catalog, so CachedV2 does not reload
                        // the file that was just deleted.
                        _v2 = null;
                        _v2Lang = lang;
                        // Updated only when a file existed. For example, a second empty response
                        // in a row finds nothing to delete and reports Unchanged.
                        outcome = had ? LearnOutcome.Updated : LearnOutcome.Unchanged;
                    } else if (!force
                            && cached is not null
                            && parsed.Fingerprint.Length > 0
                            && parsed.Fingerprint == cached.Fingerprint
                            // Item 27's other half: the same lessons under a changed
                            // one-time unlock are not the same answer.
                            && parsed.Entitled == cached.Entitled) {
                        // The early-out walked here: same fingerprint, same viewer. A v1 body
                        // has no fingerprint and is never one.
                        outcome = LearnOutcome.Unchanged;
                    } else {
                        // The raw bytes are saved, not a re-serialised copy, and memory switches
                        // to the parsed catalog in the same locked step.
                        _catalogs.Save(data, lang);
                        _v2 = parsed;
                        _v2Lang = lang;
                        outcome = LearnOutcome.Updated;
                    }
                    break;
            }
            // The library is built inside the same lock as the update, so it never mixes the old
            // catalog with the new one.
            return (Library(), outcome);
        }
    }

    /// <summary>
    /// A lesson off the cache, married to the catalog it belongs to -- <see langword="null"/> when
    /// the language has changed under it, which is <see cref="LearnV2Rules.Stale"/>'s first reason.
    /// </summary>
    public LearnLesson? Lesson(string slug, bool warrior) {
        using (_gate.EnterScope()) {
            // The source is decided per call: a cached v2 catalog for the current language sends
            // the read to the lesson cache, otherwise to the bundled fallback.
            return Source is LearnSource.V2
                ? _lessons.Get(slug, _language(), warrior, _clock(), touch: true)
                : Fallback()?.Lessons.GetValueOrDefault(slug);
        }
    }

    /// <summary>
    /// The v1 fallback's copy of a slug, keyed by the slug the editoo <b>opens</b>.
    /// </summary>
    /// <remarks>
    /// Separate from <see cref="Lesson"/> because that married read is for the v2 catalog, and what a
    /// client <i>passes</i> as the step number differs between the two sources: a v2 step is its
    /// 1-based position and a v1 step is the <b>value</b>, which most lessons number from zero.
    /// Reading a v1 lesson back under that shift marks the <i>last</i> step complete whenever step one
    /// exists, and a client that then stamps <c>{name}.completed</c> again is promising a badge v1 has
    /// no record of -- the same item-8 false promise, built one level up. This is always the v1 key,
    /// whatever the catalog says, because it is read only for a slug the v1 map produced.
    /// </remarks>
    public LearnLesson? SeedLesson(string slug) {
        using (_gate.EnterScope()) {
            // This always reads the fallback, even when Source is V2.
            return Fallback()?.Lessons.GetValueOrDefault(slug);
        }
    }

    /// <summary>
    /// Fetch a lesson, replacing the cached copy only on success and never on failure.
    /// </summary>
    public async Task<(LearnOutcome Outcome, LearnLesson? Lesson)> FetchLessonAsync(
            string slug, bool warrior, bool force = false) {

        bool seeded;
        using (_gate.EnterScope()) {
            // Only the source is captured; the lock is released before RefreshAsync, which takes
            // it again itself.
            seeded = Source is LearnSource.Seed;
        }
        if (seeded) {
            // On the v1 source the catalog is asked first; only when it still does not serve
            // v2 is the lesson taken from the fallback.
            var (_, outcome) = await RefreshAsync(warrior, force: false).ConfigureAwait(false);
            using (_gate.EnterScope()) {
                if (Source is not LearnSource.V2) {
                    // No lesson request is made. The refresh's own failure is passed on;
                    // otherwise, for example after an Unchanged refresh, the result becomes a
                    // non-offline failure, returned together with the fallback's copy.
                    return (outcome.Failed ? outcome : LearnOutcome.Failure(false),
                            Fallback()?.Lessons.GetValueOrDefault(slug));
                }
            }
        }

        string lang;
        long now;
        (LearnLesson Lesson, string ETag)? recalled;
        LearnLesson? lesson;
        string? validator;
        using (_gate.EnterScope()) {
            lang = _language();
            now = _clock();
            // Item 78: the married copy is reused. Two validators at once are fatal to a
            // correct editoo. The memory layer gets there even with no file at all, which is
            // what lets a bounded cache evict and the validator survive.
            recalled = _lessons.Own(slug, lang, warrior);
            // This copy is what the failure and not-modified branches hand back. The one found by
            // Own is preferred, and the plain cache read is used only without it.
            lesson = recalled?.Lesson ?? _lessons.Get(slug, lang, warrior, now, touch: false);
            // A forced fetch sends no validator, so the server cannot answer not-modified.
            validator = force ? null : recalled?.ETag;
        }

        var fetched = await _remote.LessonAsync(slug, lang, validator).ConfigureAwait(false);

        using (_gate.EnterScope()) {
            switch (fetched.Kind) {
                case LearnFetched.Kinds.NotModified:
                    // The lesson captured before the fetch is returned, and it is null when
                    // nothing was cached.
                    return (LearnOutcome.Unchanged, lesson);

                case LearnFetched.Kinds.Gone:
                    // A revoked ability: the lesson is gone. The rest of the index keeps
                    // rendering around the hole, which the lesson row already does.
                    _lessons.Delete(slug);
                    // Both the file and the memory copy go through Delete, and no lesson is
                    // returned.
                    return (LearnOutcome.Gone, null);

                case LearnFetched.Kinds.Failed:
                    // Keep the cached copy; flag the fetch as stale rather than blank.
                    return (LearnOutcome.Failure(fetched.Offline), lesson);

                default:
                    var data = fetched.Data ?? [];
                    var parsed = LearnV2Parse.Lesson(data);
                    if (parsed is null) {
                        // An unparseable body leaves the cache alone and returns the held copy
                        // with a non-offline failure.
                        return (LearnOutcome.Failure(false), lesson);
                    }

                    // The comparison uses only the copy found by Own, the one that carried the
                    // validator, never the plain cache read.
                    var held = recalled?.Lesson;
                    // Revision and lock state must both match; a forced fetch always rewrites the
                    // cache.
                    if (held is not null
                            && held.Rev == parsed.Rev
                            && held.Locked == parsed.Locked
                            && !force) {
                        // Same revision: keep the cached body, refresh the stored time so it
                        // is not requested again before its own TTL. The validator the server
                        // minted with it rides along, so a rogue 200 cannot strand it.
                        _lessons.KeepETag(fetched.ETag, slug, lang, warrior);
                        return (LearnOutcome.Unchanged, held);
                    }

                    // The new ETag and the time captured before the fetch are stored with the
                    // body.
                    _lessons.Save(data, slug, lang, warrior, fetched.ETag, now);
                    return (LearnOutcome.Updated, parsed);
            }
        }
    }

    /// <summary>
    /// Whether a lesson's answer is <i>wrong</i> rather than merely old.
    /// </summary>
    public bool IsStale(LearnLesson lesson, bool warrior) {
        using (_gate.EnterScope()) {
            // A public entry that takes the lock; internal callers already inside it use
            // StaleLocked.
            return StaleLocked(lesson, warrior);
        }
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    private bool StaleLocked(LearnLesson lesson, bool warrior) {
        if (Source is not LearnSource.V2) {
            // Without a v2 catalog there is no catalog revision to compare against, so
            // LearnV2Rules.Owed decides.
            return LearnV2Rules.Owed(lesson, warrior);
        }
        // When the slug is absent from the catalog, a null revision is passed on.
        var current = _v2?.Lesson(lesson.Slug);
        // A rev change the catalog saw means the body is wrong whatever the TTL says;
        // otherwise the lesson's own clocks decide.
        return LearnV2Rules.Stale(lesson, current?.Rev, warrior);
    }

    /// <summary>
    /// Prefetch the first unfetched steps of assigned lessons, off the visible-fetch path.
    /// </summary>
    public async Task PrefetchAsync(IEnumerable<string> slugs, bool warrior) {
        using (_gate.EnterScope()) {
            // On the Seed source there is nothing to prefetch, and the method returns without any
            // request.
            if (Source is not LearnSource.V2) {
                return;
            }
        }
        // Duplicates are skipped, and at most three lessons are fetched, one after another. For
        // example, with slugs a, a, b (fresh), c, d, e: a, c and d are fetched and the loop stops
        // at e.
        int fetched = 0;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var slug in slugs) {
            if (!seen.Add(slug)) {
                continue;
            }
            if (fetched >= 3) {
                break;
            }
            bool missing;
            using (_gate.EnterScope()) {
                // The check runs under the lock, and the fetch after it runs without it;
                // FetchLessonAsync checks the source again itself.
                var cached = _lessons.Get(slug, _language(), warrior, _clock(), false);
                missing = cached is null || StaleLocked(cached, warrior);
            }
            if (missing) {
                await FetchLessonAsync(slug, warrior).ConfigureAwait(false);
                fetched++;
            }
        }
    }

    /// <summary>
    /// The local rows, slug-keyed.
    /// </summary>
    public IReadOnlyDictionary<string, LearnProgressRow> Progress() {
        using (_gate.EnterScope()) {
            LoadRows();
            // A copy is returned, so callers never hold the live dictionary.
            return Snapshot();
        }
    }

    /// <summary>
    /// Record one viewed step locally, mark the row dirty, then sync without blocking the
    /// caller; local state is correct regardless.
    /// </summary>
    public IReadOnlyDictionary<string, LearnProgressRow> Record(string slug, int step, int steps) {
        // The merge rule gets the existing row, or null when none exists, together with the clock
        // read under the gate.
        return Change(slug, (row, now) =>
            LearnProgressMerge.Record(row, slug, step, steps, now));
    }

    /// <summary>
    /// The finish record, from the same step-completion path the webview's button uses
    /// (item 12). The quiz choices belong on the first attempt, not the first viewing.
    /// </summary>
    /// <remarks>
    /// No <c>select(path)</c>: completing does not move the Active switch. A
    /// client that made a different lesson active when a learner finished one would take
    /// the switch from them without being asked (item 25).
    /// </remarks>
    public IReadOnlyDictionary<string, LearnProgressRow> Complete(
            string slug, int steps, int quizCorrect, int quizTotal) {

        // The quiz score rides on the same Change path as a viewed step.
        return Change(slug, (row, now) =>
            LearnProgressMerge.Complete(row, slug, steps, quizCorrect, quizTotal, now));
    }

    /// <summary>
    /// Slugs with a started lesson, most recently touched first.
    /// </summary>
    public IReadOnlyList<string> InProgress() {
        var rows = Progress();
        // Most recent UpdatedAt comes first, and ties go by ordinal slug. For example, rows "b"
        // and "a" with equal times come out as a, b.
        return [.. rows.Values
            .Where(r => r.InProgress)
            .OrderByDescending(r => r.UpdatedAt)
            .ThenBy(r => r.Slug, StringComparer.Ordinal)
            .Select(r => r.Slug)];
    }

    private IReadOnlyDictionary<string, LearnProgressRow> Change(
            string slug,
            Func<LearnProgressRow, long, LearnProgressRow> next) {

        using (_gate.EnterScope()) {
            var rows = LoadRows();
            var row = rows.GetValueOrDefault(slug);
            var updated = next(row, _clock());
            // When the merge gives back an equal row, nothing is saved and no sync starts.
            if (updated == row) {
                return Snapshot();
            }
            rows[slug] = updated;
            // The file is written before the lock is released, so the change is on disk before any
            // sync can read it.
            Save();
        }

        // Sync runs detached and never throws, so the state above is already right
        // whatever the worker does.
        _ = Task.Run(() => SyncAsync(pull: false));

        // The snapshot is taken after the sync starts, so it may already include rows the server
        // merged back.
        using (_gate.EnterScope()) {
            return Snapshot();
        }
    }

    /// <summary>
    /// Start it now. Only the first caller starts the worker; a call that finds it already
    /// running is told to go round once more, so a row marked after the worker last looked
    /// cannot be stranded waiting behind the one already in flight.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, LearnProgressRow>> SyncAsync(bool pull) {
        Task worker;
        using (_gate.EnterScope()) {
            LoadRows();
            // When a worker is running, the caller joins it and flags one more pass, so a row
            // dirtied after that worker built its outbox is still sent.
            if (_running is { } already) {
                _again = true;
                _pullAgain |= pull;
                worker = already;
            } else {
                // _running is set under the lock. DrainAsync's first step takes the same lock, so
                // it cannot run ahead of this assignment.
                worker = _running = Task.Run(() => DrainAsync(pull));
            }
        }
        // A joining caller waits for the whole drain, including any extra passes it asked for.
        await worker.ConfigureAwait(false);

        using (_gate.EnterScope()) {
            return Snapshot();
        }
    }

    /// <summary>
    /// Drain the worker until it passes with nothing left tagged <c>Dirty</c> -- the
    /// quiescence discipline, applied here before the client grows a third sync site.
    /// </summary>
    private async Task DrainAsync(bool pull) {
        int passes = 0;
        bool wantPull = pull;
        using (_gate.EnterScope()) {
            // Requests made before this point are covered by the pass about to start.
            _again = false;
        }
        while (true) {
            bool failed = await SyncOnceAsync(wantPull).ConfigureAwait(false);
            using (_gate.EnterScope()) {
                // Each later pass pulls only if some joining caller asked for it.
                wantPull = _pullAgain;
                _pullAgain = false;
                passes++;

                // At most three passes per worker. Rows still dirty after the third wait for the
                // next SyncAsync or a retry.
                if (_again && passes < 3) {
                    _again = false;
                    continue;
                }

                // _running is cleared under the same lock as the _again check, so a later
                // SyncAsync starts a new worker instead of joining a finished one.
                _running = null;
                if (failed) {
                    // Only the last pass's result decides whether to retry, and a clean pass
                    // resets the retry count.
                    RetryLater();
                } else {
                    _retries = 0;
                }
                return;
            }
        }
    }

    /// <summary>
    /// Try again later, once for each wait in <see cref="LearnV2Rules.RetryWaits"/>, with at
    /// most one retry pending.
    /// </summary>
    private void RetryLater() {
        // At most one retry is pending, and retries stop after RetryWaits.Count until a clean
        // drain resets _retries. DrainAsync calls this with the gate held.
        if (_retry is not null || _retries >= LearnV2Rules.RetryWaits.Count) {
            return;
        }
        // For example, with _retries at 0 the first wait is used, and the counter becomes 1 before
        // the task starts.
        var wait = LearnV2Rules.RetryWaits[_retries];
        _retries++;
        _retry = Task.Run(async () => {
            // Wait far away of the gate: the code below retakes it only after the delay,
            // and to clear the slot it names -- nothing to its caller, which long since returned.
            await _retryWait(wait).ConfigureAwait(false);
            using (_gate.EnterScope()) {
                // The slot is cleared before syncing, so a failure in that sync can schedule the
                // next wait.
                _retry = null;
            }
            await SyncAsync(pull: false).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// One trip round the outbox, and whether it ended with rows left to publish.
    /// </summary>
    private async Task<bool> SyncOnceAsync(bool pull) {
        IReadOnlyList<LearnProgressRow>? server = null;
        // The account is asked for without the lock; a null result ends the pass as not failed, so
        // no retry is scheduled.
        var account = await _remote.AccountAsync().ConfigureAwait(false);
        if (account is null) {
            return false;                           // signed out: no row may leak
        }

        List<LearnProgressRow> outbox;
        using (_gate.EnterScope()) {
            // The owner file is compared with the current account, and only the three listed
            // changes act. Any other result leaves rows and caches as they are.
            switch (LearnOwner.Between(_owner.Read(), account)) {
                case LearnOwnerChange.Adopt:
                    // The learner who had answers on disk while anonymous before this build:
                    // adopt them and publish, rather than silently deleting nine months (item 57).
                    MarkEveryRowDirty();
                    _owner.Write(account);
                    break;
                case LearnOwnerChange.Carry:
                    // A different account signed in. The caches are the previous owner's and
                    // must not be shown, sent or married (item 5); the rows stay, now dirty,
                    // so the same learner signing back in finds them intact.
                    MarkEveryRowDirty();
                    ForgetCaches();
                    _owner.Write(account);
                    break;
                case LearnOwnerChange.Clear:
                    // Signed out: wipe, so the next anonymous identity starts empty.
                    _rows = new Dictionary<string, LearnProgressRow>(StringComparer.Ordinal);
                    Save();
                    ForgetCaches();
                    // Recording the account makes the next pass compare against it and not repeat
                    // this branch.
                    _owner.Write(account);
                    break;
            }

            // A copied, slug-ordered list, so the sends below run without the lock while the rows
            // may still change.
            outbox = [.. (_rows ?? []).Values
                .Where(r => r.Dirty)
                .OrderBy(r => r.Slug, StringComparer.Ordinal)];
        }

        bool failed = false;
        foreach (var row in outbox) {
            // Each row is sent without the lock. NowLocked takes it briefly to read the clock.
            var sent = await _remote.SendAsync(row, NowLocked()).ConfigureAwait(false);
            switch (sent.Kind) {
                case LearnSent.Kinds.Merged:
                    // A merge reply with no row counts as a failure, so the row stays dirty and a
                    // retry follows.
                    if (sent.Row is { } accepted) {
                        using (_gate.EnterScope()) {
                            Merge([accepted]);
                        }
                    } else {
                        failed = true;
                    }
                    break;
                case LearnSent.Kinds.Failed:
                    failed = true;
                    break;
                case LearnSent.Kinds.NoAccount:
                    // The remaining rows and the pull are skipped, and no retry is scheduled.
                    return false;       // signed out mid-drain; the transition runs next pass
                case LearnSent.Kinds.Refused:
                    // 401 is item 55's fatal half -- the session has ended, and the client ends there too;
                    // a 400 is only force-stale, which a row that has drifted cannot survive.
                    using (_gate.EnterScope()) {
                        // The row stops being dirty with its values unchanged, so it leaves the
                        // outbox.
                        Abandon(row.Slug);
                    }
                    break;
            }
        }

        // The pull comes only after the sends and only when asked for. A null reply merges nothing
        // and does not count as a failure.
        if (pull && (server = await _remote.ProgressAsync(NowLocked()).ConfigureAwait(false)) is not null) {
            using (_gate.EnterScope()) {
                Merge(server);
            }
        }
        // Only failed sends are reported, never a skipped pull.
        return failed;
    }

    private long NowLocked() {
        // Called from outside the gate; Lock allows re-entry, so calling it with the gate held
        // also works.
        using (_gate.EnterScope()) {
            return _clock();
        }
    }

    /// <summary>
    /// Overlay the server rows with the step rules, clearing Dirty only on the slugs they
    /// name -- an edit made while the fetch was in flight stays dirty, so it is published.
    /// </summary>
    private void Merge(IReadOnlyList<LearnProgressRow> server) {
        // An empty list writes nothing to disk.
        if (server.Count == 0) {
            return;
        }
        // LoadRows guarantees _rows is non-null for the loop below.
        LoadRows();
        foreach (var theirs in server) {
            // LearnProgressMerge.WithServer gets the local row, or null for a slug known only to
            // the server.
            _rows![theirs.Slug] = LearnProgressMerge.WithServer(
                _rows.GetValueOrDefault(theirs.Slug), theirs);
        }
        Save();
    }

    /// <summary>
    /// A 401-or-400 row response: retrying changes nothing, so the row is decided.
    /// </summary>
    private void Abandon(string slug) {
        var row = _rows?.GetValueOrDefault(slug);
        // Only a dirty row changes; a clean or missing one leaves the file untouched.
        if (row is not { Dirty: true }) return;
        _rows![slug] = row with { Dirty = false };
        Save();
    }

    private void MarkEveryRowDirty() {
        var rows = _rows;
        // When there are no rows, or all are dirty already, nothing is rewritten.
        if (rows is null || !rows.Values.Any(r => !r.Dirty)) {
            return;
        }
        // Every row is copied with Dirty set, into a new ordinal dictionary, and saved once.
        _rows = rows.ToDictionary(
            p => p.Key, p => p.Value with { Dirty = true }, StringComparer.Ordinal);
        Save();
    }

    private void ForgetCaches() {
        _catalogs.Clear();
        _lessons.Clear();
        _v2 = null;
        // A null language forces CachedV2 to reload, and it finds the cleared cache empty.
        _v2Lang = null;
    }

    /// <summary>
    /// The source is decided by whether a v2 catalog is cached for the current language; reading it
    /// can load the file.
    /// </summary>
    private LearnSource Source => CachedV2() is null ? LearnSource.Seed : LearnSource.V2;

    private LearnLibrary Library() {
        var v2 = CachedV2();
        return v2 is null
            ? new LearnLibrary(LearnSource.Seed, Fallback()?.Catalog, Snapshot())
            : new LearnLibrary(LearnSource.V2, v2, Snapshot());
    }

    /// <summary>
    /// The v2 catalog the cache holds for the <i>current</i> language, loaded on first
    /// use. Keyed on the language beside the catalog it was read for because a cached
    /// catalog is the right language's, and nothing else guards that.
    /// </summary>
    private LearnCatalog? CachedV2() {
        var lang = _language();
        // A null Load result is also kept with its language, so a missing file is not read again
        // until the language changes.
        if (_v2Lang != lang) {
            _v2 = _catalogs.Load(lang);
            _v2Lang = lang;
        }
        return _v2;
    }

    /// <summary>
    /// The bundled catalog, read once; <see langword="null"/> only when the resource is
    /// absent.
    /// </summary>
    private LearnV1Fallback.Mapped? Fallback() {
        if (!_seedRead) {
            // A seed that returns null still sets _seedRead, so an absent bundle is looked for
            // only once.
            _mapped = _seed() is { } content ? LearnV1Fallback.Map(content) : null;
            _seedRead = true;
        }
        return _mapped;
    }

    private Dictionary<string, LearnProgressRow> LoadRows() {
        // The first call reads the file into an ordinal dictionary, and later calls return the
        // same instance.
        return _rows ??= new Dictionary<string, LearnProgressRow>(
            _progressFile.Read(), StringComparer.Ordinal);
    }

    /// <summary>
    /// The copy is empty before the first LoadRows.
    /// </summary>
    private Dictionary<string, LearnProgressRow> Snapshot() =>
        new(_rows ?? [], StringComparer.Ordinal);

    /// <summary>
    /// The whole row set is written each time; before any load, an empty set is written.
    /// </summary>
    private void Save() => _progressFile.Write(_rows ?? []);
}
#pragma warning restore ASYNC0003
