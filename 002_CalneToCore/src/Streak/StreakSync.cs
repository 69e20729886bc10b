/*
 * Reconciles the device's local streak with the account's server record through one ledger that
 * holds queued start, reset and end operations, the last known server state and heartbeat times.
 * Every entry point first absorbs the host's local counter into the ledger, then either syncs at
 * once or schedules a wake-up. All syncing runs through SyncAsync, which coalesces overlapping
 * turns. A turn flushes queued operations first, looks up the running streak only when none
 * remain, reconciles and adopts the result, then heartbeats. WireTime converts between Unix
 * milliseconds and the RFC 3339 text the servers send.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CalneTo.Core.Streak;

/// <summary>
/// Keeps this device's streak counter and the account's record on the server in step: it sends the
/// queued operations, looks up what is running and adopts it, and heartbeats the running streak.
/// </summary>
public sealed class StreakSync : IDisposable
{
    /// <summary>How often the running streak is heartbeat against the server (30 min).</summary>
    public const long BeatEveryMs = 30 * 60 * 1000;

    /// <summary>How often the server is asked for the trusted answer while you are around.</summary>
    public static readonly TimeSpan LookEvery = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The host owns the live local counter; the ledger only mirrors it, and adopted results go
    /// back to the host through Adopt.
    /// </summary>
    readonly IStreakHost _host;
    readonly ISyncTransport _transport;
    /// <summary>
    /// Called with the ledger after every change that should survive a restart; how it is stored is
    /// up to the caller.
    /// </summary>
    readonly Action<StreakLedger> _save;
    /// <summary>
    /// Clock and delay are injectable so tests can drive time; every age, due and hold check reads
    /// _now, never the system clock directly.
    /// </summary>
    readonly Func<long> _now;
    readonly Func<string> _makeId;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Captured on the constructing thread so that delayed wake-ups can run their sync back on it.
    /// </summary>
    readonly SynchronizationContext? _context;
    /// <summary>
    /// Cancelled only by Dispose; this ends the periodic loop and every pending wake-up, whose
    /// tokens are linked to it.
    /// </summary>
    readonly CancellationTokenSource _life = new();
    readonly CancellationToken _lifeToken;
    /// <summary>
    /// The single pending delayed sync; each Schedule cancels and replaces it, so only the latest
    /// request fires.
    /// </summary>
    CancellationTokenSource? _wake;
    /// <summary>
    /// _running and _again implement turn coalescing in SyncAsync; _started makes Start run only
    /// once.
    /// </summary>
    bool _running, _again, _started;

    public StreakSync(
        IStreakHost host,
        ISyncTransport transport,
        StreakLedger saved,
        Action<StreakLedger> save,
        Func<long>? now = null,
        Func<string>? makeId = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _host = host;
        _transport = transport;
        _save = save;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _makeId = makeId ?? (() => Guid.NewGuid().ToString().ToUpperInvariant());
        _delay = delay ?? Task.Delay;
        _context = SynchronizationContext.Current;
        // A missing saved ledger starts empty instead of failing.
        Ledger = saved ?? new StreakLedger();
        _lifeToken = _life.Token;
    }

    // ─── Public surface ──────────────────────────────────────────────

    public StreakLedger Ledger { get; }

    /// <summary>A pending news value, if there is one. Never the old one.</summary>
    public StreakNews? News
    {
        get
        {
            var news = Ledger.News;
            // A stale news entry is hidden here but stays in the ledger until NewsSeen clears it.
            return news is not null && news.Fresh(_now()) ? news : null;
        }
    }

    /// <summary>When the counter was last checked against the server.</summary>
    public DateTimeOffset? LastLook { get; private set; }

    /// <summary>
    /// Fires after a reset has been delivered, with the moment that was stamped at the tap. Left
    /// unset, nobody is told.
    /// </summary>
    public Action<long>? OnResetSent { get; set; }

    public void Start()
    {
        // Idempotent: a second loop reading, writing and confirming the same ledger must not run,
        // so it gets the same guard as SyncAsync.
        if (_started)
            return;
        _started = true;
        // Not awaited: Start returns as soon as the first turn first awaits, and the loop keeps
        // running until Dispose.
        LoopAsync(_lifeToken);
    }

    async Task LoopAsync(CancellationToken ct)
    {
        // One look first (so the app syncs on open), then one every LookEvery. Both go through
        // SyncAsync, so a turn that arrives while another is reconciling is coalesced instead of
        // racing it.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await SyncAsync(ct);
                // Cancellation during this wait throws, which is the loop's normal way out.
                await _delay(LookEvery, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void LocalChanged()
    {
        Absorb();
        // Every call replaces the pending wake-up, so a burst of changes 800 ms apart or closer
        // produces one sync, 800 ms after the last change.
        Schedule(TimeSpan.FromMilliseconds(800));
    }

    public void Release()
    {
        Absorb();
        // With nothing held back there is nothing to release or save.
        if (Ledger.NotBefore.Count == 0)
            return;
        Ledger.Release();
        Save();
        Schedule(TimeSpan.Zero);
    }

    /// <summary>
    /// Going to the background releases what is held back and syncs now.
    /// </summary>
    public Task WentToBackgroundAsync(CancellationToken cancellationToken = default)
    {
        Absorb();
        // Unlike Release, this releases and saves unconditionally and awaits a turn directly. If a
        // turn is already running, the returned task completes at once and the work happens in
        // that turn's extra round.
        Ledger.Release();
        Save();
        return SyncAsync(cancellationToken);
    }

    public void NewsSeen()
    {
        // Only write when there was something to forget.
        if (Ledger.News is null)
            return;
        Ledger.News = null;
        Save();
    }

    /// <summary>Tell the ledger about a pending news message.</summary>
    public void Tell(StreakNews news)
    {
        Ledger.Tell(news);
        Save();
    }

    // ─── Syncing ─────────────────────────────────────────────────────

    /// <summary>
    /// One sync turn: reconcile this device with the account. Concurrent turns are coalesced rather
    /// than run alongside, because two of them would decide against the same ledger and confirm or
    /// forget the same operation twice.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        // A call that arrives mid-turn only requests one more round and returns completed. Any
        // number of such calls collapse into a single extra round, which runs with the first
        // caller's token.
        if (_running)
        {
            _again = true;
            return;
        }
        _running = true;
        try
        {
            do
            {
                _again = false;
                await RoundAsync(cancellationToken);
            }
            while (_again);
        }
        finally
        {
            // Reset even when a round throws, so later calls are not coalesced forever.
            _running = false;
        }
    }

    async Task RoundAsync(CancellationToken ct)
    {
        // What happened locally is noted before we look for an identity: a counter that went on with
        // nobody signed in is still real.
        Absorb();

        var account = await _transport.AccountAsync();
        // With no account there is nothing to sync against; the turn ends without Finish, so no
        // held-back wake-up is scheduled.
        if (account is null)
            return;

        if (Ledger.Owner != account.UserId)
        {
            // A different account switches the ledger before anything is sent under the new
            // identity.
            Ledger.SwitchOwner(account.UserId);
            Save();
        }

        // The running streak is only looked up once the queue is empty, because a look compared
        // against unsent operations would read them as the server disagreeing. A failed send or an
        // operation still pending ends the turn here.
        if (!await FlushAsync(account, ct) || Ledger.Pending)
        {
            Finish();
            return;
        }

        var looked = await LookAsync(ct);
        if (looked is null)
        {
            Finish();
            return;
        }

        // Reconcile may queue new operations and may return a local streak for the host to adopt.
        var local = Ledger.Reconcile(looked, _host.LocalStreak, account.DeviceId, _now());
        if (local is not null)
            Apply(local);

        // Stamped only after a successful look.
        LastLook = DateTimeOffset.FromUnixTimeMilliseconds(_now());
        Save();

        // Operations queued by Reconcile are sent in the same turn; the heartbeat runs only if
        // they all got through.
        if (Ledger.Pending && (!await FlushAsync(account, ct) || Ledger.Pending))
        {
            Finish();
            return;
        }

        await BeatIfDueAsync(account, ct);
        Finish();
    }

    void Finish()
    {
        // Saves first. Then, while an answer is held, it wakes 200 ms after the hold ends: a hold
        // 5 000 ms ahead schedules 5 200 ms, and a hold already past schedules 200 ms.
        Save();
        // While an answer is held back, wake up again right after it is released instead of waiting
        // for the next look.
        if (Ledger.HeldUntil is { } held)
            Schedule(TimeSpan.FromMilliseconds(Math.Max(held - _now(), 0) + 200));
    }

    async Task<bool> FlushAsync(SyncAccount account, CancellationToken ct)
    {
        while (true)
        {
            // Ledger.Next decides which operation is due at this moment; null means nothing is
            // left or due, and only then does the flush report success.
            var op = Ledger.Next(_now());
            if (op is null)
                return true;
            SyncVerdict verdict;
            try
            {
                verdict = await SendAsync(op, account, ct);
            }
            catch (SyncTransportException)
            {
                // The server could not be reached, so the operation stays queued for a later turn.
                return false;
            }
            switch (verdict)
            {
                case SyncVerdict.Done:
                    // Confirmed inside SendAsync, by the branch that knows what was answered.
                    continue;
                case SyncVerdict.Retry:
                    // Retry stops the flush and leaves the operation queued; later operations wait
                    // for the next turn.
                    return false;
                case SyncVerdict.Drop:
                    // The server refused it for good, so it is removed and the flush moves on to
                    // the next one.
                    Ledger.Done(op);
                    Save();
                    break;
            }
        }
    }

    async Task<SyncVerdict> SendAsync(StreakAcross.Op op, SyncAccount account, CancellationToken ct)
    {
        switch (op.Kind)
        {
            case "start":
            {
                // A SyncTransportException from this or any later send in this method reaches
                // FlushAsync, which ends the flush with the operation still queued.
                var raw = await _transport.SendAsync(
                    StreakApi.Resume(null, startedAtMs: op.At), ct);
                if (!raw.Ok)
                    return SyncVerdicts.Of(raw.Status);
                // The server's own word on whether it resumed, falling back to the status when it
                // says nothing.
                var resumed = Resumed(raw.Json);
                // Example: a 200 with no boolean resumed field counts as resumed, while a 201
                // without it counts as newly started; an explicit false wins even on a 200.
                var resume = resumed ?? raw.Status == 200;
                // Registered is given the operation itself, and that is how the operation is
                // confirmed before Done is returned.
                var next = Ledger.Registered(
                    op,
                    StreakApi.StreakIn(raw),
                    resume,
                    _host.LocalStreak,
                    _now());
                if (next is not null)
                    Apply(next);
                Save();
                return SyncVerdict.Done;
            }

            case "reset":
            {
                var raw = await _transport.SendAsync(
                    StreakApi.Reset(op.StreakId, atMs: op.At, opId: op.OpId), ct);
                if (raw.Ok)
                {
                    Ledger.ResetTaken(op, StreakApi.StreakIn(raw));
                    Save();
                    // Told the moment stamped at the tap, not the moment of delivery.
                    OnResetSent?.Invoke(op.At);
                    return SyncVerdict.Done;
                }
                if (raw.Status == 409)
                {
                    // Already reset: the ledger decides against what the server says came before.
                    var already = (await LookAsync(ct))?.Origin?.Previous?.ToAcross();
                    // The prior run comes from a fresh look; if that look fails it is null and
                    // AlreadyReset decides without it.
                    var next = Ledger.AlreadyReset(
                        op,
                        StreakApi.StreakIn(raw),
                        already,
                        account.DeviceId,
                        _host.LocalStreak,
                        _now());
                    if (next is not null)
                        Apply(next);
                    Save();
                    OnResetSent?.Invoke(op.At);
                    return SyncVerdict.Done;
                }
                if (raw.Status == 404)
                {
                    // The run we named is gone: switch the protection off over there, then make a
                    // new run.
                    await _transport.SendAsync(StreakApi.End(null, "protection_off"), ct);

                    // The answer to the unnamed end is ignored, so only the creation decides. A
                    // failed creation keeps the operation queued unless its status maps to Drop.
                    var created = await _transport.SendAsync(StreakApi.Create(), ct);
                    if (!created.Ok)
                        return SyncVerdicts.Of(created.Status) == SyncVerdict.Drop
                            ? SyncVerdict.Drop
                            : SyncVerdict.Retry;

                    // Resume is false because the run was just created, not resumed.
                    var started = Ledger.Registered(
                        op, StreakApi.StreakIn(created), false, _host.LocalStreak, _now());
                    if (started is not null)
                        Apply(started);
                    Save();
                    return SyncVerdict.Done;
                }
                return SyncVerdicts.Of(raw.Status);
            }

            case "end":
            {
                // An operation that names its streak is ended directly; otherwise the target is
                // worked out from a fresh look.
                var target = op.StreakId is { } id
                    ? StreakAcross.EndTarget.Named(id)
                    : null;
                if (target is null)
                {
                    var looked = await LookAsync(ct);
                    // Without a look the target is unknown, so the end stays queued.
                    if (looked is null)
                        // Unknown yet, so keep it.
                        return SyncVerdict.Retry;
                    // EndTargetOf weighs the ledger's held id, a live running run, the device that
                    // started the origin and this device. When it yields neither a named nor an
                    // unnamed target, there is nothing on the server to end.
                    target = StreakAcross.EndTargetOf(
                        Ledger.HeldId,
                        looked.Running?.Live == true ? looked.Running.Id : null,
                        looked.Origin?.StartedBy?.Id,
                        account.DeviceId,
                        looked.Origin is not null);
                }
                RawAnswer answer;
                switch (target.Kind)
                {
                    case StreakAcross.EndTargetKind.Named:
                        // A named end carries the operation's own reason, which defaults to
                        // protection_off.
                        answer = await _transport.SendAsync(
                            StreakApi.End(target.Id, op.Reason ?? "protection_off"), ct);
                        break;
                    case StreakAcross.EndTargetKind.Unnamed:
                        answer = await _transport.SendAsync(
                            StreakApi.End(null, "protection_off"), ct);
                        break;
                    default:
                        // No server run to end.
                        Ledger.Done(op);
                        Save();
                        return SyncVerdict.Done;
                }
                // 404 and 409 mean the run is already gone or already ended, so the operation
                // counts as finished.
                var verdict = answer.Status == 404 || answer.Status == 409
                    ? SyncVerdict.Done
                    : SyncVerdicts.Of(answer.Status);
                // Only Retry keeps the operation; Drop is removed here as well.
                if (verdict != SyncVerdict.Retry)
                {
                    Ledger.Done(op);
                    Save();
                }
                // Drop is reported as Done because the operation was already removed above;
                // returning Drop would make FlushAsync call Done on it a second time.
                return verdict == SyncVerdict.Drop ? SyncVerdict.Done : verdict;
            }

            default:
                // An unknown kind is dropped, so FlushAsync removes it instead of retrying it
                // forever.
                return SyncVerdict.Drop;
        }
    }

    async Task<ActiveStreak?> LookAsync(CancellationToken ct)
    {
        try
        {
            // Transport failures become null, and every caller treats that as "unknown, try
            // later", not as "nothing running".
            return StreakApi.ActiveIn(await _transport.SendAsync(StreakApi.Active(), ct));
        }
        catch (SyncTransportException)
        {
            return null;
        }
    }

    async Task BeatIfDueAsync(SyncAccount account, CancellationToken ct)
    {
        var id = Ledger.HeldId;
        // Beats only a server-assigned id, only while the host counter has a start, and only when
        // the queue is empty.
        if (id is null || !StreakAcross.IsServerId(id) || _host.LocalStreak.StartMs is null || Ledger.Pending)
            return;
        var last = Ledger.LastBeatMs;
        // Skips while the last beat is under 30 minutes old. Example: with the last beat at 10:00,
        // a check at 10:20 skips and one at 10:31 beats. A clock set back before the last beat
        // beats at once instead of waiting.
        if (last is { } beat && _now() - beat < BeatEveryMs && _now() >= beat)
            return;

        RawAnswer answer;
        try
        {
            answer = await _transport.SendAsync(StreakApi.Beat(id), ct);
        }
        catch (SyncTransportException)
        {
            // Nothing is recorded, so the next turn tries again.
            return;
        }
        if (answer.Ok)
        {
            // Stamped with the clock after the answer, so the next beat falls due 30 minutes from
            // then.
            Ledger.LastBeatMs = _now();
        }
        else if (answer.Status is 404 or 409)
        {
            // The run this loop holds is gone, so the account is asked what is running now and that
            // is reconciled like any other look.
            var looked = await LookAsync(ct);
            if (looked is not null)
            {
                var next = Ledger.Reconcile(looked, _host.LocalStreak, account.DeviceId, _now());
                if (next is not null)
                    Apply(next);
                Save();
                // The result of this flush is ignored; anything still pending waits for the next
                // turn.
                if (Ledger.Pending)
                    await FlushAsync(account, ct);
            }
        }
        // Also reached on other refusals, which leave LastBeatMs unchanged so the beat is tried
        // again next turn.
        Save();
    }

    // ─── Plumbing ────────────────────────────────────────────────────

    void Absorb()
    {
        // Only saved when absorbing the local counter changed the ledger.
        var before = Ledger.Copy();
        // Compared against a copy taken before, so absorbing an unchanged counter writes nothing;
        // this relies on the ledger's value equality.
        Ledger.Absorb(_host.LocalStreak, _now(), _makeId);
        if (!Ledger.Equals(before))
            Save();
    }

    void Apply(LocalStreak next)
    {
        // Known is read back from the host after adopting, so it holds what the host actually
        // keeps.
        _host.Adopt(next);
        // Mirror what is on the record so the next look measures against it: this device's own
        // writes must not come back as someone else's change.
        Ledger.Known = _host.LocalStreak;
    }

    void Save() => _save(Ledger);

    /// <summary>
    /// The explicit "did the server resume this" bit, if the answer carried one: true or false when
    /// said, <c>null</c> otherwise, in which case the caller falls back to the status.
    /// </summary>
    static bool? Resumed(JsonNode? json)
    {
        if (json is not JsonObject obj)
            return null;
        // Only a JSON true or false counts; a string "true", a number or a missing field gives
        // null.
        return obj["resumed"] is JsonValue { } raw && raw.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? raw.GetValue<bool>()
            : null;
    }

    void Schedule(TimeSpan after)
    {
        // The previous wake-up is cancelled so it never fires; its WakeAsync sees the cancellation
        // and returns.
        _wake?.Cancel();
        _wake?.Dispose();
        // Linked to the life token, so Dispose also cancels pending wake-ups.
        var wake = CancellationTokenSource.CreateLinkedTokenSource(_lifeToken);
        _wake = wake;
        _ = WakeAsync(after, wake.Token);
    }

    async Task WakeAsync(TimeSpan after, CancellationToken ct)
    {
        try
        {
            await _delay(after, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Checked again because a delay may finish without observing a cancellation that arrived
        // at the same moment.
        if (ct.IsCancellationRequested)
            return;
        // Runs the sync on the captured context when the delay resumed elsewhere, which keeps the
        // coalescing flags on that context. The sync gets the life token, not the wake token, so a
        // later Schedule does not cancel a turn already under way.
        if (_context is not null && SynchronizationContext.Current != _context)
            _context.Post(_ => _ = SyncAsync(_lifeToken), null);
        else
            await SyncAsync(_lifeToken);
    }

    /// <summary>
    /// Ends the loop and pending wake-ups; a turn already running goes on until its next
    /// cancellable await.
    /// </summary>
    public void Dispose() => _life.Cancel();
}

/// <summary>
/// Milliseconds at UTC ↔ RFC 3339 text as the servers send it.
/// </summary>
public static partial class WireTime
{
    /// <summary>RFC 3339 date-time, ending in <c>Z</c> or a numeric offset.</summary>
    [GeneratedRegex(
        @"^(?<y>[0-9]{4})-(?<mo>[0-9]{2})-(?<d>[0-9]{2})[Tt]" +
        @"(?<h>[0-9]{2}):(?<mi>[0-9]{2}):(?<s>[0-9]{2})" +
        @"(?:\.(?<f>[0-9]+))?" +
        @"(?:[Zz]|(?<sign>[+-])(?<oh>[0-9]{2}):(?<om>[0-9]{2}))$",
        RegexOptions.CultureInvariant)]
    private static partial Regex Rfc3339();

    /// <summary>Parses the text the servers send. A value that will not parse is null, not now.</summary>
    public static long? Ms(string? text)
    {
        // Null or empty text has no value.
        if (string.IsNullOrEmpty(text))
            return null;
        var m = Rfc3339().Match(text);
        // A local function; it is called only after the match succeeded, when every group it reads
        // holds digits.
        int Part(string name) => int.Parse(m.Groups[name].Value, CultureInfo.InvariantCulture);
        if (!m.Success)
            return null;
        try
        {
            // "Z" and "+00:00" are the same instant.
            var offset = TimeSpan.Zero;
            // The offset groups match only for a numeric offset, and Z leaves the offset at zero.
            // Example: "-05:30" becomes minus 5 h 30 min, so 12:00-05:30 is 17:30 UTC.
            if (m.Groups["oh"].Success)
            {
                offset = new TimeSpan(Part("oh"), Part("om"), 0);
                if (m.Groups["sign"].Value == "-")
                    offset = -offset;
            }
            // Out-of-range fields such as hour 24, second 60 or an offset beyond 14 hours also
            // throw here and come back as null.
            var at = new DateTimeOffset(Part("y"), Part("mo"), Part("d"), Part("h"), Part("mi"), Part("s"), offset);
            var ms = at.ToUnixTimeMilliseconds();
            // Only the first three digits of the fraction count; shorter ones are padded.
            var fraction = m.Groups["f"].Value;
            // Example: ".5" adds 500 ms and ".123456" adds 123 ms; extra digits are cut, not
            // rounded.
            if (fraction.Length > 0)
                ms += int.Parse(
                    fraction.PadRight(3, '0')[..3],
                    CultureInfo.InvariantCulture);
            return ms;
        }
        // A date that does not exist (day 31 in February, and the like) is not a value.
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>UTC to the second, `Z` on the end.</summary>
    public static string Text(long ms) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
