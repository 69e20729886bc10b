/*
 * Holds the join-code field's text and the status of its server check, and runs the join itself.
 * Typing or pasting a full code starts a lookup through the store, and its result lands in State
 * only if no newer edit or lookup has come since; the ticket counter decides this. Every change of
 * Code, State or Phase raises Changed so a platform can redraw. JoinAsync moves Phase from Idle or
 * Failed through Joining to Joined or Failed, and once Joined, Typed, Paste and Retry all return
 * without doing anything.
 */
using System;
using System.Threading.Tasks;

namespace CalneTo.Core.Challenges;

/// <summary>Where the check of a code stands: still typing, asking the server,
/// or the <see cref="Lookup"/> it came back with, under a
/// <see cref="JoinCodeState.Result"/>.</summary>
public abstract record JoinCodeState
{
    public sealed record Typing : JoinCodeState;                                   // not a full code yet
    public sealed record Checking : JoinCodeState;                                 // asking
    public sealed record Result(Lookup Lookup) : JoinCodeState;                    // it knows it — a group, or it doesn't
}

/// <summary>The join-a-challenge field, as a plain object — so every platform
/// shows the same behaviour and every test talks to it without a device.
///
/// It holds the code the person has typed and what its check came back as:
/// still typing, "Checking", or the lookup's result. Whenever that changes,
/// <see cref="Changed"/> fires and the platform redraws. Joining is
/// <see cref="JoinAsync"/>: it sends the join, and only when the server has
/// taken it does it reload the board.</summary>
public sealed class JoinCodeModel
{
    private readonly ChallengesStore store;
    private readonly Func<ChallengeStreaks> streaks;

    private string? _key;                                                          // the code last checked
    /// <summary>
    /// Raised by each lookup and by each edit that leaves the code short; a lookup keeps the value
    /// it started with and drops its result when the two no longer match.
    /// </summary>
    private int _ticket;                                                           // so stale checks land nowhere

    public JoinCodeModel(ChallengesStore store, Func<ChallengeStreaks> streaks)
    {
        this.store = store;
        this.streaks = streaks;
        Code = "";
        State = new JoinCodeState.Typing();
        Pending = Task.CompletedTask;
    }

    public string Code { get; private set; }
    public JoinCodeState State { get; private set; }
    public JoinPhase Phase { get; private set; }

    /// <summary>The check that is running, when one is.</summary>
    public Task Pending { get; private set; }

    /// <summary>Fires whenever the code, its state or the tap does.</summary>
    public event Action? Changed;

    /// <summary>True while the join itself is in flight or just answered — the
    /// platform keeps its buttons off until the round trip is over, so a second
    /// tap cannot go out.</summary>
    public bool Busy => Phase is JoinPhase.Joining or JoinPhase.Joined;

    /// <summary>Called from the field's change. Keeps what is typed, and the
    /// moment there are 6 in it, asks the server who the code belongs to.</summary>
    public void Typed(string text)
    {
        if (Busy) return;
        var key = ChallengeCodes.Clean(text);
        Code = key;
        if (key.Length == ChallengeCodes.Length) { Look(key); return; }            // a full code — ask
        _ticket++;                                                                 // not one — drop anything in flight
        State = new JoinCodeState.Typing();
        // Any edit clears a Failed join back to Idle.
        Phase = JoinPhase.Idle;
        Changed?.Invoke();
    }

    /// <summary>Takes a pasted link or code. If it's one, asks the server; if
    /// not, it is treated as typed.</summary>
    public void Paste(string text)
    {
        if (Busy) return;
        var key = ChallengeCodes.Parse(text);
        if (key is null) { Typed(text); return; }
        // Code is only set to a parsed key of exactly 6 characters; a key of another length is
        // still looked up, but the field is left empty.
        Code = key.Length == ChallengeCodes.Length ? key : "";
        Look(key);
    }

    /// <summary>Ask again — what was last checked, or else what is in the field.</summary>
    public void Retry()
    {
        if (Busy) return;
        // Typing a short code does not clear the last checked key, so Retry re-checks that key
        // rather than what the field shows.
        var key = _key;
        if (key is not null) { Look(key); return; }
        if (ChallengeCodes.Parse(Code) is { } again) Look(again);
    }

    /// <summary>
    /// LookAsync runs synchronously up to its first await, so State is already Checking and Changed
    /// has fired when Look returns; Pending keeps the task so a test can await the check.
    /// </summary>
    private void Look(string key) => Pending = LookAsync(key);

    private async Task LookAsync(string key)
    {
        _key = key;
        var ticket = ++_ticket;
        State = new JoinCodeState.Checking();
        Phase = JoinPhase.Idle;
        Changed?.Invoke();
        // ConfigureAwait(true) resumes on the caller's synchronisation context when there is one,
        // so the code after the await, and Changed, run there.
        var lookup = await store.LookupAsync(key, streaks()).ConfigureAwait(true);
        if (ticket != _ticket) return;                                             // typed over in the meantime
        State = new JoinCodeState.Result(lookup);
        Changed?.Invoke();
    }

    // --- joining --------------------------------------------------------------

    /// <summary>Sends the join — only from Idle or Failed. The joining state is
    /// shown for at least a moment. When the server has taken it, the board is
    /// reloaded and, after a short wait, <paramref name="onJoined"/> is called;
    /// if it has not, the phase is Failed.</summary>
    public async Task JoinAsync(string id, Action<string> onJoined)
    {
        // A call while Joining or Joined returns at once, so a second tap sends no second join.
        if (Phase is not (JoinPhase.Idle or JoinPhase.Failed)) return;
        Phase = JoinPhase.Joining;
        Changed?.Invoke();
        var started = store.Now;
        var ok = await store.SendJoinAsync(id).ConfigureAwait(true);
        // The pad is awaited before the outcome is read, so a failure is held back by it too.
        await store.Pad(started, 700).ConfigureAwait(true);
        if (!ok) { Phase = JoinPhase.Failed; Changed?.Invoke(); return; }
        Phase = JoinPhase.Joined;
        Changed?.Invoke();
        // Nothing here moves Phase out of Joined, so after the reload and the fixed 1150 ms wait,
        // Busy stays true.
        store.Reload();
        await store.Delay(TimeSpan.FromMilliseconds(1150)).ConfigureAwait(true);
        onJoined(id);
    }
}
