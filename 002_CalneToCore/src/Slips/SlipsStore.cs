using CalneTo.Core.Kip;

namespace CalneTo.Core.Slips;

/// One load’s life ledger: answer first (cache per account, wipe on switch),
/// list pulled, the backlog ridden along on writes. The server wins where both
/// hold an entry, and a copy that cannot be checked is shown as itself.
/// Results: truth; network error: try later; answered and refused: out of the
/// queue. A tell is marked so a replay is sent once.
public sealed class SlipsStore
{
    public enum Phase { Guest, Loading, Ready, Failed }

    private readonly KipTransport _send;
    private readonly Func<string?> _account;
    private readonly SlipsFiles _files;
    private readonly Func<DateTimeOffset> _now;
    private List<PendingSlip> _outbox;
    private string? _owner;
    private bool _flushing;

    /// What is on the list right now, newest first.
    public IReadOnlyList<Slip> Slips { get; private set; } = [];
    /// This run only — never stored: a restart is a fresh ask.
    public Phase State { get; private set; } = Phase.Loading;
    /// The card wording is cached and the server did not answer (again): the
    /// shown copy is from the cache, not a checked listing.
    public bool HadCopy { get; private set; }

    /// The shown dates changed: some await saves and the surface redraws.
    public event Action? Changed;

    public SlipsStore(KipTransport send, Func<string?> account, SlipsFiles? files = null,
        Func<DateTimeOffset>? now = null)
    {
        _send = send;
        _account = account;
        _files = files ?? SlipsFiles.Memory();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _outbox = [.. _files.Outbox()];
        if (_files.List() is var (owner, cached))
        {
            _owner = owner;
            Slips = Sorted(cached);
        }
    }

    private long NowMs => _now().ToUnixTimeMilliseconds();

    /// Newest first, by the moment the feeling takes — the list's one order.
    private static List<Slip> Sorted(IEnumerable<Slip> slips) =>
        [.. slips.OrderByDescending(s => s.AtMs)];

    private void Tell() => Changed?.Invoke();

    /// A cut line (cancel, signal drop, rest) comes back null — kept as one
    /// path. Other exceptions are not caught: they are not the connection.
    private async Task<KipAnswer?> TryAsync(KipRequest request)
    {
        try { return await _send(request).ConfigureAwait(true); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    /// Cache first, then the backlog, then the server.
    public async Task LoadAsync()
    {
        if (Member() is not { } account) return;
        State = Slips.Count > 0 ? Phase.Ready : Phase.Loading;
        Tell();
        await FlushAsync(account).ConfigureAwait(true);
        KipAnswer? answer = await TryAsync(SlipsApi.List()).ConfigureAwait(true);
        if (answer is not { Ok: true } || SlipsApi.Rows(answer.Json) is not { } server)
        {
            State = Phase.Failed;
            HadCopy = Slips.Count > 0;
            Tell();
            return;
        }

        if (_owner != account) return; // they switched account while waiting
        // what the server does not know yet rides along; its `at` wins the rest
        IEnumerable<Slip> mine = _outbox
            .Where(p => p.Owner == account && !p.Sent).Select(p => p.Slip)
            .Where(s => !server.Any(r => r.Id == s.Id));
        Slips = Sorted(server.Concat(mine));
        _files.SaveList(account, server);
        HadCopy = false;
        State = Phase.Ready;
        Tell();
    }

    /// A feeling at its own moment. Stays in the backlog until the server
    /// knows it.
    public async Task<Slip?> LogAsync(DateTimeOffset at, string? trigger, string? notes)
    {
        if (Member() is not { } account) return null;
        // a feeling at its own time must not land in the future — clamp to now
        Slip slip = new(Guid.NewGuid().ToString("D"),
            Math.Min(at.ToUnixTimeMilliseconds(), NowMs),
            SlipTrackerLogic.Clean(trigger), SlipTrackerLogic.Clean(notes));
        Mark(account);
        Enqueue(new PendingSlip(account, slip, false));
        Slips = Sorted(Slips.Prepend(slip));
        Tell();
        await FlushAsync(account).ConfigureAwait(true);
        return slip;
    }

    /// Edit: the local card moves now; an entry still in the backlog is edited
    /// there, a sent one goes to the server, and into the backlog while it can't.
    public async Task EditAsync(Slip slip, DateTimeOffset at, string? trigger, string? notes)
    {
        if (Member() is not { } account) return;
        Slip next = slip with
        {
            AtMs = Math.Min(at.ToUnixTimeMilliseconds(), NowMs),
            Trigger = SlipTrackerLogic.Clean(trigger),
            Notes = SlipTrackerLogic.Clean(notes),
        };
        Slips = Sorted(Slips.Select(s => s.Id == slip.Id ? next : s));
        Tell();
        int index = _outbox.FindIndex(p => p.Slip.Id == slip.Id);
        if (index >= 0)
        {
            _outbox[index] = _outbox[index] with { Slip = next };
            _files.SaveOutbox(_outbox);
            await FlushAsync(account).ConfigureAwait(true);
        }
        else if (await TryAsync(SlipsApi.Update(slip.Id, next.AtMs, next.Trigger, next.Notes))
            .ConfigureAwait(true) is not { } answer || Retry(answer.Status))
            Enqueue(new PendingSlip(account, next, false, Sent: true));
    }

    public async Task DeleteAsync(Slip slip)
    {
        Slips = [.. Slips.Where(s => s.Id != slip.Id)];
        Tell();
        if (_outbox.RemoveAll(p => p.Slip.Id == slip.Id && !p.Sent) > 0)
            _files.SaveOutbox(_outbox);
        else
        {
            // A sent entry: an edit of it still waiting goes, and the delete waits in the backlog
            // while it can't be sent.
            _outbox.RemoveAll(p => p.Slip.Id == slip.Id);
            if (await TryAsync(SlipsApi.Delete(slip.Id)).ConfigureAwait(true) is not { } answer
                || Retry(answer.Status))
                Enqueue(new PendingSlip(_owner!, slip, false, Sent: true, Gone: true));
            else _files.SaveOutbox(_outbox);
        }
    }

    /// The drop line: guest is its own state (backlog freezes, the ride goes),
    /// an account change wipes the list before the new one arrives.
    private string? Member()
    {
        string? current = _account();
        if (current is not { Length: > 0 })
        {
            bool dropped = State != Phase.Guest || Slips.Count > 0;
            State = Phase.Guest;
            Slips = [];
            if (dropped) Tell();
            return null;
        }

        if (_owner != current)
        {
            if (_owner is not null) _files.RemoveList();
            _owner = current;
            Slips = [];
        }
        return current;
    }

    private void Mark(string owner, long? at = null)
    {
        Dictionary<string, long> marks = _files.Marks();
        marks[owner] = at ?? NowMs;
        _files.SaveMarks(marks);
    }

    /// Cap drops the oldest backlog entries (50).
    private void Enqueue(PendingSlip pending)
    {
        _outbox.Add(pending);
        if (_outbox.Count > 50) _outbox.RemoveRange(0, _outbox.Count - 50);
        _files.SaveOutbox(_outbox);
    }

    /// Retryable statuses stay queued (401/408/429, below 200, 5xx); everything
    /// else is answered — the head leaves.
    internal static bool Retry(int status) =>
        status is 401 or 408 or 429 or < 200 or >= 500;

    /// One writer: sequential, FIFO per account; stops at the first retryable
    /// answer or network error (the entry stays queued), continues past
    /// answered refusals.
    private async Task FlushAsync(string account)
    {
        if (_flushing) return;
        _flushing = true;
        try
        {
            while (_outbox.FirstOrDefault(p => p.Owner == account) is { } pending)
            {
                KipAnswer? answer = await TryAsync(pending.Gone ? SlipsApi.Delete(pending.Slip.Id)
                    : pending.Sent ? SlipsApi.Update(pending.Slip.Id, pending.Slip.AtMs,
                        pending.Slip.Trigger, pending.Slip.Notes)
                    : SlipsApi.Create(pending.Slip.Id,
                    pending.Slip.AtMs, pending.Slip.Trigger, pending.Slip.Notes,
                    pending.Auto)).ConfigureAwait(true);
                if (answer is null || Retry(answer.Status)) return;
                _outbox.RemoveAll(q => q.Slip.Id == pending.Slip.Id);
                _files.SaveOutbox(_outbox);
            }
        }
        finally
        {
            _flushing = false;
        }
    }

    /// At most one tell within 10 minutes of the account's marker, so a replay
    /// does not log twice.
    public async Task ToldAsync(long atMs)
    {
        if (Member() is not { } account) return;
        if (_files.Marks().TryGetValue(account, out long mark) && Math.Abs(atMs - mark) < SlipTrackerLogic.SameSlipMs)
            return;
        Mark(account, atMs);
        Enqueue(new PendingSlip(account, new Slip(Guid.NewGuid().ToString("D"),
            Math.Min(atMs, NowMs), null, null), true));
        await FlushAsync(account).ConfigureAwait(true);
    }
}
