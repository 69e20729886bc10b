/*
 * Tracks the adult-blocker streak from protection readings and saves every change through the save
 * callback. An off reading whose version is not newer than the last on reading's version is held,
 * not applied. The hold is saved, a delayed re-read is scheduled, and once the grace period has
 * run out the streak ends at the time the hold began. Reset and undo go through StreakState, and
 * every state change flows through Commit. Commit saves the record and raises Changed only when
 * the state really differs. StreakKept is the saved shape and round-trips through JSON.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CalneTo.Core.Streak;

/// <summary>Keeps the streak of time adult-content blocking has been on: protection readings start and
/// end it, a turn-off reported while a streak runs is held off for up to <see cref="HeldOffLimit"/>,
/// and every change of the record is saved.</summary>
public sealed class StreakKeeper : IStreakHost
{
    /// <summary>Longest a turn-off is held off before it ends the running streak.</summary>
    public static readonly TimeSpan HeldOffLimit = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Receives each new StreakKept record to persist.
    /// </summary>
    private readonly Action<StreakKept> _save;
    /// <summary>
    /// The clock in Unix milliseconds; a test can pass its own.
    /// </summary>
    private readonly Func<long> _now;
    /// <summary>
    /// Runs the given work after the given delay; it is used only for the held-off re-read.
    /// </summary>
    private readonly Action<TimeSpan, Action> _later;
    /// <summary>
    /// The last record handed to _save; Keep compares against it to skip redundant writes.
    /// </summary>
    private StreakKept? _saved;

    // The version the last turn-on reading came with.
    private long? _onVersion;
    // When a turn-off was first held off while a streak runs.
    private long? _heldOffSince;
    // The version of the turn-off being held off, re-read once the grace elapses.
    private long? _lastOff;
    /// <summary>
    /// True while a re-read is scheduled, so repeated held-off readings do not stack timers.
    /// </summary>
    private bool _recheckDue;

    public StreakKeeper(StreakKept? saved, Action<StreakKept> save, Func<long>? now = null,
                        Action<TimeSpan, Action>? later = null)
    {
        _save = save;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The default captures the synchronization context current at construction time, not at
        // the time of each call.
        _later = later ?? DefaultLater(SynchronizationContext.Current);
        _saved = saved;
        // Held-off state is restored from the saved record, but _lastOff is not saved, so a held
        // turn-off pending before a restart gets no re-read until another off reading arrives.
        State = saved?.State ?? new StreakState();
        _onVersion = saved?.OnVersion;
        _heldOffSince = saved?.HeldOffSince;
    }

    public StreakState State { get; private set; }

    /// <summary>The record as it stands, in the shape it is saved in.</summary>
    public StreakKept Kept => new() { State = State, OnVersion = _onVersion,
                                      HeldOffSince = _heldOffSince };

    /// <summary>Fires once per change of the record.</summary>
    public event Action? Changed;

    /// <summary>Applies a protection reading: on starts a streak if none runs; off ends the running
    /// streak, unless its version is not newer than the last turn-on's, in which case it is held off
    /// until <see cref="HeldOffLimit"/> has passed.</summary>
    public void Protection(ProtectionReading reading, long? version = null)
    {
        var state = State;
        long? end = null;
        switch (reading)
        {
            // An Unknown reading changes nothing and saves nothing.
            case ProtectionReading.Unknown:
                return;
            case ProtectionReading.On:
                // A streak that is already running keeps its original start; only a missing start
                // is set to now.
                state = state with { AdultBlockerOn = true, StreakStartMs = state.StreakStartMs ?? _now() };
                if (version is { } turnedOn) _onVersion = turnedOn;
                // Clearing these cancels any pending hold; the scheduled re-read then sees
                // _lastOff as null and does nothing.
                _heldOffSince = null;
                _lastOff = null;
                break;
            case ProtectionReading.Off:
                // A hold needs a versioned off reading, a recorded on version that is at least as
                // new, and a running streak; any other off reading ends the streak at once.
                if (version is { } turnedOff && _onVersion is { } seenOn && turnedOff <= seenOn &&
                    state.StreakStartMs is { })
                {
                    // A repeated held off reading keeps the first hold time, so the grace period
                    // is not extended.
                    var heldAt = _heldOffSince ?? _now();
                    _heldOffSince = heldAt;
                    _lastOff = turnedOff;
                    // The remaining grace in seconds; for example, a hold at 1,000,000 ms read
                    // again at 1,600,000 ms leaves 1800 - 600 = 1200 s.
                    var wait = HeldOffLimit.TotalSeconds - (_now() - heldAt) / 1000d;
                    if (wait > 0)
                    {
                        // Only the held-off fields are saved here; the state is unchanged, so
                        // Changed is not raised.
                        Keep();
                        Recheck(wait);
                        return;
                    }
                    // Once the grace period has run out, the streak ends at the time the hold
                    // began, not at the time of the re-read.
                    end = heldAt;
                }

                state = state with { AdultBlockerOn = false };
                // Math.Max keeps the end from falling before the start if the clock has gone
                // backwards.
                if (state.StreakStartMs is { } day)
                {
                    state = state with
                    {
                        PastStreaks =
                            [.. state.PastStreaks, new PastStreak(day, Math.Max(end ?? _now(), day))],
                        StreakStartMs = null
                    };
                }

                // All held-off tracking is cleared so that a later off reading is judged afresh.
                _onVersion = null;
                _heldOffSince = null;
                _lastOff = null;
                break;
        }

        // The on branch and the immediate off branch both finish here; the hold branch returns
        // before this line.
        Commit(state);
    }

    /// <summary>Asks the host for one re-read of the held-off turn-off once the grace elapses; a
    /// re-read already pending is not asked for again.</summary>
    private void Recheck(double seconds)
    {
        // While a re-read is pending, a further hold is not given a timer of its own.
        if (_recheckDue)
            return;
        _recheckDue = true;
        // The delay is at least one second, so a tiny or negative remainder still waits briefly.
        _later(TimeSpan.FromSeconds(Math.Max(seconds, 1)), () =>
        {
            // The flag is cleared before the re-read, so a re-read that still finds grace left can
            // schedule another.
            _recheckDue = false;
            // The re-read runs only if no on reading has cleared the hold in the meantime.
            if (_lastOff is { } turnedOff && _heldOffSince is { })
                Protection(ProtectionReading.Off, turnedOff);
        });
    }

    /// <summary>The longest streak on record, the running one included, in whole days.</summary>
    public int BestDays
    {
        get
        {
            var now = _now();
            // The running streak counts up to now, so BestDays changes as time passes even with no
            // change to the state.
            var highest = State.StreakStartMs is { } start ? StreakMath.Days(now - start) : 0;
            foreach (var span in State.PastStreaks)
                highest = Math.Max(highest, StreakMath.Days(span.EndMs - span.StartMs));
            return highest;
        }
    }

    /// <summary>Ends the running streak now and starts a new one at the same moment; <c>null</c> with
    /// no streak running.</summary>
    public StreakReset? ResetStreak()
    {
        if (State.ResetStreak(_now()) is not { } result)
            return null;
        Commit(result.Next);
        return result.Reset;
    }

    /// <summary>Takes a reset back - <c>false</c> when the reset isn't the last thing the record did,
    /// leaving the record alone.</summary>
    public bool UndoReset(StreakReset reset)
    {
        if (State.Undo(reset) is not { } next)
            return false;
        Commit(next);
        return true;
    }

    /// <summary>The running streak's start and the past spans.</summary>
    public LocalStreak LocalStreak => new(State.StreakStartMs, State.PastStreaks);

    /// <summary>Adopts another streak's start and past spans while protection is on and a streak
    /// runs; <c>false</c> when nothing was adopted.</summary>
    public bool Adopt(LocalStreak next)
    {
        // Nothing is adopted while the blocker is off, while no streak runs, or when the other
        // streak has no start.
        if (State.AdultBlockerOn && State.StreakStartMs is not null && next.StartMs is { } start)
        {
            // The past spans are replaced as a whole, not merged.
            Commit(State with { StreakStartMs = start, PastStreaks = next.Past });
            return true;
        }
        return false;
    }

    private void Commit(StreakState next)
    {
        // Equality uses StreakState's value comparison, span by span, so an identical state skips
        // the write and the event and only checks the held-off fields.
        if (next == State)
        {
            Keep();
            return;
        }
        State = next;
        Write();
        Changed?.Invoke();
    }

    /// <summary>Writes only when the held-off fields differ from what was last saved.</summary>
    private void Keep()
    {
        // When nothing has been saved yet and both fields are null, the null-conditional
        // comparisons match and nothing is written.
        if (_saved?.OnVersion == _onVersion && _saved?.HeldOffSince == _heldOffSince)
            return;
        Write();
    }

    private void Write()
    {
        // _saved is set before _save runs so that later Keep calls compare against this record.
        _saved = Kept;
        _save(_saved);
    }

    /// <summary>Default delay: <see cref="Task.Delay(TimeSpan)"/>, then the work posted to the given
    /// synchronization context, or run directly when there is none.</summary>
    private static Action<TimeSpan, Action> DefaultLater(SynchronizationContext? context)
    {
        // The continuation runs on the thread pool; the work is then posted to the captured
        // context, if there is one.
        return (after, work) => Task.Delay(after).ContinueWith(_ =>
        {
            if (context is not null)
                context.Post(_ => work(), null);
            else
                work();
        }, TaskScheduler.Default);
    }
}

/// <summary>The saved record: the streak state, the version of the last turn-on reading and when a
/// turn-off was first held off.</summary>
public sealed record StreakKept
{
    private readonly StreakState _state = new();

    /// <summary>
    /// A null assigned to State, as from a JSON null, is replaced by a fresh state, so State is
    /// never null.
    /// </summary>
    public StreakState State { get => _state; init => _state = value ?? new StreakState(); }
    public long? OnVersion { get; init; }
    public long? HeldOffSince { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, StreakKeeperJson.Default.StreakKept);

    public static StreakKept? FromJson(string json)
    {
        try
        {
            // Deserializes through the source-generated StreakKeeperJson context.
            return JsonSerializer.Deserialize(json, StreakKeeperJson.Default.StreakKept);
        }
        catch (JsonException)
        {
            // Malformed JSON gives null instead of an exception; exceptions other than
            // JsonException still propagate.
            return null;
        }
    }
}
