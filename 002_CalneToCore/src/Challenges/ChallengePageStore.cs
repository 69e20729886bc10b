/*
 * Holds one challenge's detail for its page, loads it through the owning ChallengesStore, and
 * turns it into the facts and model the page draws. LoadAsync fills Detail, and Took is the single
 * place a fresh copy is applied. JoinAsync, LeaveAsync and ActAsync change the challenge on the
 * server, then reload. Every state change is followed by _owner.Tell(), and a change that took is
 * followed by _owner.Reload(). During a join, _arriving diverts incoming copies into _held, so
 * they are applied only once the join has finished.
 */
using CalneTo.Core.Kip;

namespace CalneTo.Core.Challenges;

/// <summary>
/// Keeps one challenge's detail and what the page makes of it. The load settles into
/// `Unavailable` only when there is nothing to show at all; a failed REFRESH keeps what the
/// page already had, marked offline.
/// </summary>
public sealed class ChallengePageStore
{
    private readonly ChallengesStore _owner;
    /// <summary>
    /// While true, Took parks each copy in _held instead of applying it. Only the tail of JoinAsync
    /// sets it.
    /// </summary>
    private bool _arriving;
    private ChallengeDetail? _held;

    public string Id { get; }
    public ChallengeDetail? Detail { get; private set; }
    public long? FetchedAt { get; private set; }
    public bool Offline { get; private set; }
    /// <summary>
    /// Null until a load with no copy in hand fails. It is true when the server answered with a
    /// gone status, and false when the answer was another failure or never came. Took clears it
    /// back to null.
    /// </summary>
    public bool? Unavailable { get; private set; }
    public bool Loading { get; private set; }
    public JoinPhase JoinPhase { get; private set; }
    public bool Busy { get; private set; }

    internal ChallengePageStore(string id, ChallengesStore owner) { Id = id; _owner = owner; }

    /// <summary>Everyone still in it. Someone who has left keeps a row in the detail, but is
    /// left out here.</summary>
    public IReadOnlyList<Member> Roster => Detail == null
        ? []
        : [.. Detail.Participants.Where(p => p.LeftAt == null && p.GameStatus != "left")
            .Select(p => ChallengeMapping.Member(p, _owner.Account))];

    /// <summary>Fetch what the page shows. Held for a while so coming back to it shows at once.</summary>
    public async Task LoadAsync(bool force = false)
    {
        // Skips the fetch when a copy that is not offline is younger than 45 000 in _owner.Now's
        // units. For example, fetched at 100 000 and now 130 000 gives 30 000, so it returns.
        // Passing force, or holding an offline copy, always fetches again.
        if (!force && FetchedAt is { } when && Detail != null && !Offline && _owner.Now - when < 45_000) return;
        // A load already running is not doubled. This call returns at once and does not wait for
        // it.
        if (Loading) return;
        Loading = true;
        _owner.Tell();
        try
        {
            var a = await _owner.TryAsync(ChallengesApi.Detail(Id));
            if (a is { Ok: true } && ChallengesWire.Detail(a.Json) is { } d) { Took(d); return; }
            // A failed refresh with a copy in hand keeps the copy and only marks it offline, so
            // Unavailable is left as it was.
            if (Detail != null) { Offline = true; return; }
            // Reached only when there is nothing to show. No answer at all counts as not gone, so
            // it reads as a failure worth retrying.
            Unavailable = a != null && Gone(a.Status);
        }
        finally { Loading = false; _owner.Tell(); }
    }

    /// <summary>True when the challenge is not available BECAUSE it is not there any more — ended
    /// and removed, or one the member has since left. That is content to say plainly, where cause
    /// unknown is a failure worth retrying.</summary>
    public static bool Gone(int status) => status is 400 or 403 or 404 or 410;

    /// <summary>Take a fresh copy. One that came back without participants does not wipe a copy
    /// that had some.</summary>
    internal void Took(ChallengeDetail d)
    {
        // While a join settles, the copy is only parked. The last one parked wins, and JoinAsync
        // applies it at the end.
        if (_arriving) { _held = d; return; }
        var before = Detail;
        // An empty participant list replaces a non-empty one only when the member's status has
        // changed. With the same status, the old rows are kept.
        Detail = d.Participants.Count == 0 && before != null && before.Participants is { Count: > 0 } && d.UserStatus == before.UserStatus
            ? d with { Participants = before.Participants }
            : d;
        FetchedAt = _owner.Now;
        Offline = false;
        Unavailable = null;
        // Once the server's copy shows the end, the local stamp is dropped and the server's
        // CancelledAt takes over in Facts.
        if (d.IsCancelled || d.CancelledAt != null) EndedNow = null;
    }

    /// <summary>When an end made here happened, so "done" wording turns on at once; gone once a
    /// copy carrying the real stamp comes back (<see cref="Took"/>).</summary>
    public long? EndedNow { get; private set; }

    /// <summary>What the page's overlay is read from.</summary>
    public PageFacts? Facts(ChallengeStreaks streaks)
    {
        if (Detail is null) return null;
        var facts = ChallengeMapping.Page(
            Detail, _owner.Account, _owner.Now, streaks.Spans, streaks.ProtectionOn,
            Offline, FetchedAt, _owner.Next(Id), _owner.Summary(Id));
        // An end made here shows until the copy carrying the server's own stamp arrives.
        if (EndedNow is { } ended && facts.Challenge.CancelledAt is null)
            return facts with { Challenge = facts.Challenge with { CancelledAt = ended } };
        return facts;
    }

    /// <summary>The overlay the page shows, or null while there is nothing to show.</summary>
    public ChallengePageModel? Model(ChallengeStreaks streaks, TimeZoneInfo zone)
    {
        var facts = Facts(streaks);
        return facts is null ? null : ChallengePageLogic.Model(facts, zone);
    }

    /// <summary>Say what the page had to show, once a run has properly ended. Called by the
    /// surface that holds the page open once it has painted what it will paint — not from
    /// <see cref="Model"/>, which recomputes on every load and every move of the clock and so
    /// would write the note down, run to run, for nothing.</summary>
    public void Shown(ChallengePageModel m)
    {
        // Only a finished run seen by a participant is recorded. Outsiders and unfinished stages
        // write nothing.
        if (m.Outside || m.Stage is not Stage.Finished || m.Challenge.Role == ChallengeRole.Outside) return;
        // Seen once, shown once: a note already marked finished is not written again.
        var saw = _owner.SeenOf(Id);
        if (saw != null && saw.Finished) return;
        // Records the days, the rank and whether any slip occurred, marked finished so that later
        // calls stop at the check above.
        _owner.Saw(Id, new(m.Days, m.Challenge.Rank, m.Run.Slips.Count > 0, Finished: true));
    }

    /// <summary>Take the place. The copy that arrives is held until the join has settled, so it lands
    /// as a refresh rather than a pop in from nothing. Gated on that phase rather than on <see cref="Busy"/>,
    /// so a second tap while it is moving through cannot join twice.</summary>
    public async Task JoinAsync()
    {
        // Failed lets a retry through, while Joining and Joined ignore further taps.
        if (JoinPhase is not (JoinPhase.Idle or JoinPhase.Failed)) return;
        JoinPhase = JoinPhase.Joining; _owner.Tell();

        var started = _owner.Now;
        ChallengeDetail? answer = null;
        var ok = false;

        var j = await _owner.TryAsync(ChallengesApi.Join(Id));
        if (j is { Ok: true }) { ok = true; answer = ChallengesWire.Detail(j.Json); }
        else
        {
            // A refused or failed join is checked against a fresh read. If the member now shows as
            // active or creator, the join counts as done.
            var d = await _owner.TryAsync(ChallengesApi.Detail(Id));
            if (d is { Ok: true } && ChallengesWire.Detail(d.Json) is { } now
                && now.UserStatus is "active" or "creator")
            { ok = true; answer = now; }
        }

        await _owner.Pad(started, 700);

        if (!ok) { JoinPhase = JoinPhase.Failed; _owner.Tell(); return; }

        // From here on, any copy reaching Took, including one from a concurrent LoadAsync, is
        // parked in _held. The join answer seeds it, and may be null when that answer did not
        // parse.
        _arriving = true;
        _held = answer;
        JoinPhase = JoinPhase.Joined; _owner.Tell();

        var celebrated = _owner.Now;
        var detail = await _owner.TryAsync(ChallengesApi.Detail(Id));
        // A fresh read during the Joined phase replaces the join answer when it parses. Otherwise
        // the earlier copy stays held.
        if (detail is { Ok: true } && ChallengesWire.Detail(detail.Json) is { } fresh) _held = fresh;
        await _owner.Pad(celebrated, 1150);

        _arriving = false;
        // The parked copy is applied only after _arriving is cleared, because otherwise Took would
        // park it again.
        if (_held is { } h) Took(h);
        _held = null;
        JoinPhase = JoinPhase.Idle; _owner.Tell();

        _owner.Reload();
    }

    /// <summary>Leave and drop the copy, so nothing will read as still being in it.</summary>
    public async Task<bool> LeaveAsync()
    {
        // Shares the Busy gate with ActAsync, so a leave and an edit never run together. A second
        // call returns false instead of waiting.
        if (Busy) return false;
        Busy = true; _owner.Tell();
        try
        {
            var a = await _owner.TryAsync(ChallengesApi.Leave(Id));
            if (a is not { Ok: true }) return false;
            // Dropping the copy makes Roster empty and Facts null. A failed leave keeps the copy.
            Detail = null;
            FetchedAt = null;
            _owner.Reload();
            return true;
        }
        finally { Busy = false; _owner.Tell(); }
    }

    /// <summary>Rename it. Read back to make sure it really took — a change that did not land says so,
    /// rather than looking done.</summary>
    public Task<bool> RenameAsync(string title) =>
        ActAsync(ChallengesApi.Rename(Id, title), d => d.Title.Trim() == title.Trim(), null);

    /// <summary>Move its end to another wall-clock time, read back the same way.</summary>
    public Task<bool> ChangeEndAsync(long end) =>
        ActAsync(ChallengesApi.ChangeEnd(Id, end), d => ChallengeMapping.Millis(d.EndTime) == end, null);

    /// <summary>End it now, read back to make sure.</summary>
    public Task<bool> EndAsync() =>
        ActAsync(ChallengesApi.Cancel(Id), d => d.IsCancelled || d.CancelledAt != null,
            () => EndedNow = _owner.Now);

    /// <summary>
    /// Runs one change. On success the answer's copy is applied. On a refusal, one fresh read
    /// decides through landed whether the change took. A change that took runs after, forces a
    /// reload and returns true.
    /// </summary>
    private async Task<bool> ActAsync(KipRequest request, Func<ChallengeDetail, bool> landed, Action? after)
    {
        if (Busy) return false;
        Busy = true; _owner.Tell();
        try
        {
            // The answer carries the copy just written. A refusal is checked once against a fresh
            // fetch, because the change may have landed before its answer did.
            var a = await _owner.TryAsync(request);
            var ok = a is { Ok: true };
            // An Ok answer whose body does not parse still counts as success, and the forced
            // reload below fills the copy.
            if (ok && ChallengesWire.Detail(a!.Json) is { } c) Took(c);
            if (!ok)
            {
                var r = await _owner.TryAsync(ChallengesApi.Detail(Id));
                if (r is { Ok: true } && ChallengesWire.Detail(r.Json) is { } now)
                { Took(now); ok = landed(now); }
            }
            if (!ok) return false;

            // For EndAsync this sets EndedNow before the reload, so Facts shows the end even if
            // the reloaded copy lacks the server's stamp.
            after?.Invoke();
            // What the page reads has changed, so it is fetched again.
            await LoadAsync(force: true);
            _owner.Reload();
            return true;
        }
        finally { Busy = false; _owner.Tell(); }
    }
}
