/*
 * Keeps one account's challenge overview, the pages opened for it, join progress and the create
 * flow in memory, and raises Changed after each state change so a renderer can redraw. Every
 * server call goes through TryAsync, which turns a thrown transport failure into a null answer.
 * LoadAsync, JoinAsync and CreateAsync all fetch the overview, so the fence counter and the again
 * flag decide which answer lands. Follow runs before reads of the overview and on each load,
 * clearing cached data whenever the account function returns someone else. Waits go through the
 * injected delay, so pacing can be driven without real time.
 */
using CalneTo.Core.Kip;

namespace CalneTo.Core.Challenges;

// No clock here. The renderer asks on a timer; pacing waits use the injected
// delay, which a fake clock can release on each platform.

public sealed class ChallengesStore
{
    /// <summary>
    /// Per-challenge join phase. An id is removed after a join settles, or a few seconds after it
    /// fails, so an absent id means no join is being shown.
    /// </summary>
    readonly Dictionary<string, JoinPhase> joins = new();
    // Pages opened for the current account; dropped when the account changes.
    readonly Dictionary<string, ChallengePageStore> pages = new();

    /// <summary>
    /// Only the transport and account source are required. Notes default to an in-memory store, the
    /// clock to Unix milliseconds in UTC, and the delay to Task.Delay.
    /// </summary>
    public ChallengesStore(
        KipTransport send,
        Func<string?> account,
        ChallengeNotes? notes = null,
        Func<long>? now = null,
        Func<TimeSpan, Task>? delay = null)
    {
        Send = send;
        _account = account;
        _notes = notes ?? ChallengeNotes.Memory();
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Delay = delay ?? Task.Delay;
    }

    internal readonly KipTransport Send;
    readonly Func<string?> _account;
    readonly ChallengeNotes _notes;
    readonly Func<long> _now;
    internal readonly Func<TimeSpan, Task> Delay;
    // Watching stops at the account's edge: an overview fetched for one account
    // must not be shown to the next. Kept sure by comparing account on entry.
    string? _owner;
    // A load asked while one is under way: the one under way runs once more
    // when it ends, so the last ask is the one that lands.
    bool _again;
    /// <summary>
    /// Bumped by each successful join. A load keeps the value from before its request and drops its
    /// answer if the value changed meanwhile.
    /// </summary>
    int _fence;

    public long Now => _now();
    public string? Account => _account();
    public ChallengesOverview? Overview { get; private set; }
    public bool Loading { get; private set; }
    public bool Failed { get; private set; }
    public IReadOnlyDictionary<string, JoinPhase> Joins => joins;

    public event Action? Changed;
    internal void Tell() => Changed?.Invoke();

    // A thrown transport failure is a "no" like any other — reported as null.
    internal async Task<KipAnswer?> TryAsync(KipRequest request)
    {
        // Only these two exception types become null; anything else the transport throws reaches
        // the caller. ConfigureAwait(true) resumes on the captured context, where the store's
        // fields and Changed are touched.
        try { return await Send(request).ConfigureAwait(true); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    // The cache belongs to one account: when the account changes, drop it
    // rather than paint the last account's challenges onto the next one.
    void Follow()
    {
        var a = _account();
        // Both values may be null, so a signed-out account is an owner too, and signing out also
        // clears the cache.
        if (a == _owner) return;
        _owner = a;
        Overview = null;
        Failed = false;
        // The joins table and the seen notes are not cleared here.
        pages.Clear();
    }

    // ─── The overview ─────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        Follow();
        // Two loads at once does not add accuracy, it adds a race: the one that
        // answers last keeps its paint. So one goes at a time and the last ask
        // is the one that lands.
        if (Loading) { _again = true; return; }
        // A caller that arrives while a load runs gets back at once; its request is served by the
        // extra pass of the running loop.
        Loading = true; Tell();
        try
        {
            do
            {
                // Cleared before the request, so an ask that comes while this pass waits sets it
                // again and forces one more pass.
                _again = false;
                Follow();
                var ticket = _fence;
                var owner = _owner;
                var a = await TryAsync(ChallengesApi.Overview()).ConfigureAwait(true);
                // An answer fetched for an account that is no longer current is dropped, and
                // one more pass fetches for the account that is.
                if (owner != _account()) { _again = true; continue; }
                // A join that landed while this was out has already laid out the
                // overview it wanted; this answer is older than that.
                if (ticket != _fence) continue;
                // A failed or unreadable answer keeps the previous overview; Failed turns true
                // only when there is nothing to show at all.
                if (a is { Ok: true } && ChallengesWire.Overview(a.Json) is { } o)
                {
                    Overview = o; Failed = false;
                }
                else Failed = Overview is null;
            } while (_again);
        }
        finally { Loading = false; Tell(); }
    }

    // The picture the challenge screens are derived from.
    public ChallengesFacts? Facts(ChallengeStreaks streaks)
    {
        // Returns null until an overview has loaded for the current account.
        Follow();
        if (Overview is not { } o) return null;
        var now = Now;
        var account = _account();
        var all = o.All()
            .Select(row => ChallengeMapping.Challenge(row) is { } c ? WithLive(c, row) : null)
            .OfType<Challenge>()
            .ToList();
        // Seen notes are gathered only for challenges the account has a role in and that were not
        // cancelled.
        var yours = all.Where(c => c.Role != ChallengeRole.Outside).ToList();
        var seen = new Dictionary<string, SeenNote>();
        foreach (var c in yours.Where(c => c.CancelledAt is null))
        {
            var s = _notes.Seen(account, c.Id);
            if (s is not null) seen[c.Id] = s;
        }
        return new ChallengesFacts(
            now, o.Authenticated ?? account is not null, all, streaks.Spans,
            streaks.ProtectionOn, seen, null);
    }

    // The live columns off the page a player has visited, for rows whose
    // overview carries no standing. Unvisited rows keep the overview's own fields.
    Challenge WithLive(Challenge c, PublicChallenge row)
    {
        // Applies only when the overview row has no standing and a page for this id already holds
        // a detail; otherwise the mapped challenge is returned unchanged.
        if (row.Standing is null && pages.TryGetValue(c.Id, out var p) && p.Detail is { } d)
        {
            var (shared, least) = ChallengeMapping.Tie(d);
            return c with
            {
                Standing = d.LiveStats?.Surviving,
                Rank = d.YourRank,
                SharedWith = shared,
                SharedAtLeast = least,
            };
        }
        return c;
    }

    public ChallengesModel? Model(ChallengeStreaks streaks, TimeZoneInfo zone)
        => Facts(streaks) is { } f ? ChallengesLogic.Model(f, zone) : null;

    public ResultsModel? Results(ChallengeStreaks streaks, TimeZoneInfo zone)
        => Facts(streaks) is { } f ? ChallengesLogic.Results(f, zone) : null;

    // One summary, for the direct routes and the peeks that start from an id.
    public PublicChallenge? Summary(string id)
        => Overview is { } o ? o.All().FirstOrDefault(r => r.Id == id) : null;

    // The next official challenge to start, other than this one.
    public NextUp? Next(string id)
    {
        if (Overview is not { } o) return null;
        var now = Now;
        // Picks the official challenge with the earliest start strictly after now. The flag in
        // NextUp is true when the account has any role in it.
        if (ChallengeMapping.Challenges(o)
            .Where(c => c.Official && c.Id != id && c.CancelledAt is null && c.Start > now)
            .OrderBy(c => c.Start).FirstOrDefault() is not { } c) return null;
        return new NextUp(c, c.Role != ChallengeRole.Outside);
    }

    // ─── One challenge ────────────────────────────────────────────────────

    public ChallengePageStore Page(string id)
    {
        Follow();
        // Repeat calls within one account return the same page instance, which keeps anything it
        // already took.
        if (pages.TryGetValue(id, out var p)) return p;
        p = new ChallengePageStore(id, this);
        pages[id] = p;
        return p;
    }

    // ─── Seen ─────────────────────────────────────────────────────────────

    public void Saw(string id, SeenNote note)
    {
        // The note is filed under the current account, so each account keeps separate notes.
        _notes.Saw(_account(), id, note);
        Tell();
    }

    internal SeenNote? SeenOf(string id) => _notes.Seen(_account(), id);

    // ─── Join ─────────────────────────────────────────────────────────────

    // Idempotent while a join is in flight or has landed. One that fails is
    // shown as failed for a few seconds, not forever.
    public async Task JoinAsync(string id)
    {
        // A Failed phase does not block a retry; only Joining and Joined return early.
        if (joins.TryGetValue(id, out var v) && v is JoinPhase.Joining or JoinPhase.Joined) return;
        joins[id] = JoinPhase.Joining; Tell();
        // Pad the whole leg to at least 700 ms.
        var started = Now;
        var ok = await SendJoinAsync(id).ConfigureAwait(true);
        // Example: started at 1000 and answered at 1300 leaves 400 ms to wait; an answer that took
        // 900 ms waits nothing.
        await Pad(started, 700).ConfigureAwait(true);
        if (!ok)
        {
            joins[id] = JoinPhase.Failed; Tell();
            // Not awaited, so the caller returns while the failed phase is still showing.
            _ = ClearFailedAsync(id);
            return;
        }
        // Joined: the overview holds the account at once. The refetch replaces
        // it only when it already holds the account too, and any load that was
        // out before this is fenced off.
        _fence++;
        joins[id] = JoinPhase.Joined;
        if (Overview is { } o)
            Overview = WithYou(o, id);
        Tell();
        var owner = _account();
        var fresh = await TryAsync(ChallengesApi.Overview()).ConfigureAwait(true);
        await Delay(TimeSpan.FromMilliseconds(1150)).ConfigureAwait(true);
        // The refetch is applied only after the delay, only for the account it was fetched for and
        // only if it already lists the account as in; otherwise the locally patched overview stays.
        if (fresh is { Ok: true } && owner == _account() && ChallengesWire.Overview(fresh.Json) is { } fetched
            && IsIn(fetched, id))
            Overview = fetched;
        // Removing the phase ends idempotency, so a later call for this id sends a new join.
        joins.Remove(id);
        Tell();
    }

    async Task ClearFailedAsync(string id)
    {
        await Delay(TimeSpan.FromSeconds(4)).ConfigureAwait(true);
        // Only a phase still at Failed is removed, so a retry started during the wait keeps its
        // Joining phase.
        if (joins.TryGetValue(id, out var v) && v == JoinPhase.Failed)
        {
            joins.Remove(id);
            Tell();
        }
    }

    internal async Task Pad(long started, int ms)
    {
        // Example: ms 700, started 1000, Now 1300 gives rest 400.
        var rest = ms - (Now - started);
        if (rest > 0) await Delay(TimeSpan.FromMilliseconds(rest)).ConfigureAwait(true);
    }

    // A successful join counts even without a readable reply. Without any
    // reply, the challenge's detail tells whether the account is in.
    internal async Task<bool> SendJoinAsync(string id)
    {
        var answer = await TryAsync(ChallengesApi.Join(id)).ConfigureAwait(true);
        // Ok counts as joined even when the reply holds no readable detail.
        if (answer is { Ok: true })
        {
            // The reply is the truth, so the page takes it.
            if (ChallengesWire.Detail(answer.Json) is { } d)
                Page(id).Took(d);
            return true;
        }
        // Runs for a null answer and for a non-Ok one alike; an unreadable or failed check counts
        // as not joined.
        var check = await TryAsync(ChallengesApi.Detail(id)).ConfigureAwait(true);
        return check is { Ok: true } && ChallengesWire.Detail(check.Json) is { UserStatus: "active" or "creator" };
    }

    public static bool IsIn(ChallengesOverview o, string id)
        => o.Yours.Any(r => r.Id == id
            && r.UserStatus is "active" or "creator");

    // The overview as it reads with the account joined to this challenge.
    public static ChallengesOverview WithYou(ChallengesOverview o, string id)
    {
        if (o.All().FirstOrDefault(r => r.Id == id) is not { } row) return o;
        // Any status other than active adds one to the joined count. Example: a row at 12 that was
        // not active becomes 13, while an active row stays at 12.
        var mine = row with { UserStatus = "active", Joined = row.UserStatus == "active" ? row.Joined : row.Joined + 1 };
        List<PublicChallenge> Swap(IEnumerable<PublicChallenge> l) => l.Select(r => r.Id == id ? mine : r).ToList();
        // The joined row goes first in Yours, replacing any older copy; in the other lists it is
        // swapped in place.
        return new ChallengesOverview(Swap(o.Active), Swap(o.Upcoming), Swap(o.Recent),
            new[] { mine }.Concat(o.Yours.Where(r => r.Id != id)).ToList(), o.Authenticated);
    }

    // After a successful create; lets an open overview re-derive.
    internal void Reload() => _ = LoadAsync();

    // ─── Create ───────────────────────────────────────────────────────────

    public bool Creating { get; private set; }

    // Send the challenge. If no answer came back, or an answer without a
    // readable challenge, or a server error or timeout, the create may have
    // reached the server anyway: look among what the account made for one with
    // the same title and start. Any other definite "no" fails.
    public async Task<Created?> CreateAsync(NewChallenge n)
    {
        // A second tap while one create runs returns null without sending anything.
        if (Creating) return null;
        Creating = true; Tell();
        try
        {
            // Who is there before this tap — the only certain proof of ours.
            var before = Overview is { } o
                ? o.Yours.Select(r => r.Id).ToHashSet()
                : new HashSet<string>();
            // The start time bounds how old a recovered challenge may be.
            var started = Now;
            var a = await TryAsync(ChallengesApi.Create(n)).ConfigureAwait(true);
            var made = a is { Ok: true } ? ChallengesWire.Detail(a.Json) : null;
            // Searches when there is no answer, an Ok answer without a readable challenge, a 5xx
            // status or 408; any other status fails. Example: 503 searches, 400 returns null.
            if (made is null && (a is null || a.Ok || a.Status >= 500 || a.Status == 408))
                made = await FindMadeAsync(n, before, started).ConfigureAwait(true);
            if (made is null) return null;
            // What the client just made lives in the page's book now, so the
            // next open paints it instead of a spinner.
            Page(made.Id).Took(made);
            Reload();
            // The invite code is kept only if it is six characters after cleaning; an empty
            // returned title falls back to the requested one.
            var inv = made.InviteCode is { } ic ? ChallengeCodes.Clean(ic) : null;
            return new Created(made.Id, made.Title.Length == 0 ? n.Title : made.Title,
                inv is { Length: ChallengeCodes.Length } ? inv : null, n.Start, n.End, n.Cap, false);
        }
        finally { Creating = false; Tell(); }
    }

    // The account's own challenge from this tap: made by the account, not there
    // before, same title and start, and created no more than ten minutes before
    // the tap. The first such one is the answer.
    async Task<ChallengeDetail?> FindMadeAsync(NewChallenge n, HashSet<string> before, long started)
    {
        var a = await TryAsync(ChallengesApi.Overview()).ConfigureAwait(true);
        // No second attempt is made: a failed overview fetch here ends the recovery with null.
        if (a is not { Ok: true } || ChallengesWire.Overview(a.Json) is not { } o) return null;
        foreach (var row in o.Yours)
        {
            if (row.UserStatus != "creator") continue;
            if (before.Contains(row.Id)) continue;
            // The row's title is trimmed but the requested title is compared as given.
            if (row.Title.Trim() != n.Title) continue;
            if (ChallengeMapping.Millis(row.StartTime) != n.Start) continue;
            var detail = await TryAsync(ChallengesApi.Detail(row.Id)).ConfigureAwait(true);
            if (detail is not { Ok: true } || ChallengesWire.Detail(detail.Json) is not { } det) continue;
            // Example: started 1,000,000 gives a cutoff of 400,000, so a CreatedAt of 300,000 is
            // skipped. A missing CreatedAt is not skipped.
            if (ChallengeMapping.Millis(det.CreatedAt) is { } at && at < started - 600_000) continue;
            return det;
        }
        return null;
    }

    // ─── Code ─────────────────────────────────────────────────────────────

    // A full id goes to the by-id route, a six-letter code to the other.
    public async Task<Lookup> LookupAsync(string key, ChallengeStreaks streaks)
    {
        // Any other length returns NotFound without sending a request.
        var req = key.Length == 36 ? ChallengesApi.Detail(key)
            : key.Length == ChallengeCodes.Length ? ChallengesApi.Invite(key)
            : null;
        if (req is null) return new Lookup.NotFound();
        var a = await TryAsync(req).ConfigureAwait(true);
        // No answer at all is the connection, not the code — say so instead of
        // calling a friend's working code wrong.
        if (a is null) return new Lookup.Offline();
        // A non-Ok answer and an unreadable body are both reported as NotFound.
        if (!a.Ok || ChallengesWire.Detail(a.Json) is not { } d)
            return new Lookup.NotFound();
        var now = Now;
        // The overview's summary for this id is passed in, or null when no overview has loaded or
        // the id is absent.
        var facts = ChallengeMapping.Page(d, _account(), now,
            streaks.Spans, streaks.ProtectionOn, false, null, null, Summary(d.Id));
        return ChallengeMapping.Lookup(d, facts, now);
    }

}
