/*
 * Keeps the panic session and its saved choices, and writes every change through one path. Each
 * action reads the injected clock, asks the lock engine where needed, and builds a new SosKept
 * with `with`. It then hands that value to Commit, which replaces Kept, writes it to the store and
 * raises Changed. Place, ShowMore and Starting live only in memory and are never written. A
 * finished session must go through Settle before it is extended or cleared, because counting is
 * keyed to its StartedAt and happens once.
 */
namespace CalneTo.Core.Sos;

using CalneTo.Core.Journey;
using CalneTo.Core.Streak;

/// <summary>
/// One read of the room, folded by <see cref="SosLogic"/> with <c>now</c> supplied by the caller.
/// Carries <see cref="SosSession.TotalMs"/>, which grows when the session is extended. <c>BestDays</c>
/// is null, not zero, for a user who has no best to speak of, and <c>Day</c> is null when the adult
/// blocker is off or no streak has begun.
/// </summary>
public sealed record SosRoomFacts(
    long RemainingMs,
    long TotalMs,
    DateTimeOffset LockEndsAt,
    bool Released,
    bool Locked,
    long ElapsedMs,
    int Extensions,
    EmberStage Stage,
    System.Collections.Generic.IReadOnlyList<SosReason> Reasons,
    int? BestDays,
    int? Day,
    int? Beaten,
    bool Auto);

/// <summary>
/// The urge button. It holds the two things that must survive the window closing: the in-memory
/// session, and the store.
/// </summary>
public sealed class SosRoom
{
    private readonly ISosStore _store;
    private readonly Func<DateTimeOffset> _clock;

    public SosRoom(ISosLock engine, ISosStore store, Func<DateTimeOffset>? clock = null)
    {
        Engine = engine;
        _store = store;
        // Start, AdoptAuto, More, Exit and Stage all take the time from this clock, so a test can
        // pass a fixed time, while Facts and Released take now from the caller.
        _clock = clock ?? (() => DateTimeOffset.Now);
        // The store is read only here; after this Kept changes only through Commit, so the store
        // is never re-read.
        Kept = store.Read();
    }

    public ISosLock Engine { get; }

    /// <summary>
    /// What is kept on the PC. Assigned only by <see cref="Commit"/>, so there is no other way to write.
    /// </summary>
    public SosKept? Kept { get; private set; }

    public SosSession? Session => Kept?.Session;

    /// <summary>Where the dialog is.</summary>
    public SosPlace Place { get; set; }

    /// <summary>Whether the ask for more time is showing.</summary>
    public bool ShowMore { get; set; }

    /// <summary>True while the start page is up.</summary>
    public bool Starting { get; private set; }

    /// <summary>When unlocking became possible. Set and cleared by the host.</summary>
    public DateTimeOffset? FreedAt { get; set; }

    /// <summary>
    /// A session kept from an earlier run makes the room open with no start page, so a window
    /// reopened mid-session lands back in it.
    /// </summary>
    public bool IsOpen => Starting || Session != null;

    /// <summary>Raised whenever the room changes, so the view can repaint.</summary>
    public event Action? Changed;

    public void Open()
    {
        // With a session already running, opening only repaints and never shows the start page
        // over it.
        if (Session == null) Starting = true;
        Changed?.Invoke();
    }

    /// <summary>Close the start page without starting.</summary>
    public void CloseStart()
    {
        Starting = false;
        Changed?.Invoke();
    }

    /// <summary>The minutes the start page shows, from what was last chosen.</summary>
    public int StartMinutes => SosLogic.StartMinutes(Kept?.Minutes);

    /// <summary>Whether the lock is able to lock the apps, which the panel words around.</summary>
    public bool CanLock => Engine.CanLockApps;

    /// <summary>
    /// Begin the timed session and write it. Whether the apps lock or Ember only watches comes straight
    /// from the lock's answer.
    /// </summary>
    public void Start(int minutes)
    {
        var now = _clock();
        var until = now.AddMinutes(minutes);
        // The lock's answer becomes the session's Locked flag, so when the engine refuses, the
        // session still runs and only the claim of locked apps is dropped.
        var locked = Engine.StartSos(until);
        // Reasons and counts already kept carry over, and Minutes is remembered so the next start
        // page offers the same length. The long literal keeps the product out of int range, so 5
        // minutes gives 300,000 ms with no overflow for large minute counts.
        var kept = (Kept ?? new SosKept()) with
        {
            Minutes = minutes,
            Session = new SosSession(now, until, minutes * 60_000L, 0, locked, false),
        };

        Place = SosPlace.Calm;
        ShowMore = false;
        Starting = false;
        Commit(kept);
    }

    /// <summary>
    /// Adopt an urgent-mode pass. A pass already ended is ignored. With a session still running, a
    /// pass that reaches further extends it to the new end; otherwise a finished session is counted and
    /// a new locked, automatic session runs from <c>firedAt</c> to <c>until</c>.
    /// </summary>
    public void AdoptAuto(DateTimeOffset firedAt, DateTimeOffset until)
    {
        var now = _clock();
        if (until <= now) return;

        var kept = Kept ?? new SosKept();
        if (kept.Session is { } running && !running.Released(now))
        {
            // An answering pass: only the time it adds past the current end is taken on.
            if (running.LockEndsAt >= until) return;
            // For a window ending at 10:20 and a pass until 10:30, TotalMs grows by 600,000 ms and
            // the end moves to 10:30. Locked is set without asking the engine, and LockRefused can
            // withdraw it.
            kept = kept with
            {
                Session = running with
                {
                    TotalMs = running.TotalMs + (long)(until - running.LockEndsAt).TotalMilliseconds,
                    LockEndsAt = until,
                    Locked = true,
                },
            };
        }
        else
        {
            var previous = kept.Session;
            // A finished session about to be replaced is counted first, because replacing it drops
            // the only record of its StartedAt.
            if (previous != null && previous.Released(now)) kept = kept.Count(previous.StartedAt);
            // The new session starts at firedAt, not now. For example, with a pass fired at 10:00
            // until 10:15 and adopted at 10:02, TotalMs is 900,000 ms and two minutes already
            // count as elapsed.
            kept = kept with { Session = new SosSession(firedAt, until, (long)(until - firedAt).TotalMilliseconds, 0, true, true) };
        }

        Place = SosPlace.Calm;
        ShowMore = false;
        Starting = false;
        Commit(kept);
    }

    /// <summary>
    /// The lock refused for the locked session ending at <paramref name="until"/>: the session is kept
    /// as it was, only the claim that the apps are locked is given up.
    /// </summary>
    public void LockRefused(DateTimeOffset until)
    {
        var kept = Kept;
        // The end time must match, so a refusal for an earlier window that has since been extended
        // leaves the newer locked claim alone.
        if (kept?.Session is not { Locked: true } session || session.LockEndsAt != until) return;
        Commit(kept with { Session = session with { Locked = false } });
    }

    /// <summary>
    /// With no session this is false rather than null.
    /// </summary>
    public bool Released(DateTimeOffset now) => Session?.Released(now) == true;

    /// <summary>Count a finished session, once.</summary>
    public void Settle(DateTimeOffset now)
    {
        if (Kept is not { Session: { } session } kept || !session.Released(now)) return;
        // CountedSession holds the StartedAt of the last counted session, so repeated Settle calls
        // for the same session change nothing.
        if (kept.CountedSession == session.StartedAt) return;
        Commit(kept.Count(session.StartedAt));
    }

    /// <summary>
    /// Ask for more time after the session finished. This restarts the lock window, adds the minutes
    /// to the total and counts one more extension.
    /// </summary>
    public void More(int minutes)
    {
        var now = _clock();
        if (Kept is not { Session: { } session } || !session.Released(now)) return;

        // Settle runs before the window restarts. The extended session keeps its StartedAt, so
        // when the new window ends Settle sees it as already counted and does not count it twice.
        Settle(now);
        var until = now.AddMinutes(minutes);
        var locked = Engine.StartSos(until);
        // Kept is read again here, not the value matched above, so the count Settle just committed
        // is kept.
        var kept = Kept! with
        {
            Session = session with
            {
                Locked = locked,
                LockEndsAt = until,
                TotalMs = session.TotalMs + minutes * 60_000L,
                Extensions = session.Extensions + 1,
            },
        };

        ShowMore = false;
        Place = SosPlace.Calm;
        Commit(kept);
    }

    public void Exit()
    {
        var now = _clock();
        // Exit works only once the session has finished, so a running lock cannot be left from
        // here.
        if (Session is not { } session || !session.Released(now)) return;

        Settle(now);
        Engine.EndSos();
        ShowMore = false;
        Place = SosPlace.Calm;
        // Only the session is cleared; reasons, the last minutes and the counts stay kept.
        Commit((Kept ?? new SosKept()) with { Session = null });
    }

    /// <summary>Keep the user's own top 3 reasons, taking the first three as handed.</summary>
    public void SaveReasons(IReadOnlyList<SosReason> reasons)
    {
        // Anything past the first three reasons is dropped, and an empty list clears the saved
        // ones.
        var kept = (Kept ?? new SosKept()) with { Reasons = [.. reasons.Take(3)] };
        Commit(kept);
    }

    /// <summary>Move to another place in the dialog.</summary>
    public void Go(SosPlace place)
    {
        // Dialog position only repaints and is not written to the store, so it resets when the
        // room is rebuilt.
        Place = place;
        Changed?.Invoke();
    }

    /// <summary>Show or hide the ask for more time.</summary>
    public void AskMore(bool show)
    {
        ShowMore = show;
        Changed?.Invoke();
    }

    /// <summary>One read of the room, with <paramref name="now"/> supplied.</summary>
    public SosRoomFacts? Facts(DateTimeOffset now)
    {
        if (Session is not { } session) return null;

        // The day needs both the adult blocker on and a streak start; a start in the future is
        // clamped to zero elapsed time.
        var day = Engine.AdultBlockerOn && Engine.StreakStart is { } start
            ? StreakMath.Days((long)Math.Max((now - start).TotalMilliseconds, 0))
            : (int?)null;
        var best = Engine.BestDays;
        return new SosRoomFacts(
            session.RemainingMs(now),
            session.TotalMs,
            session.LockEndsAt,
            session.Released(now),
            session.Locked,
            session.ElapsedMs(now),
            session.Extensions,
            EmberStages.ForDay(day ?? 0),
            Kept?.Reasons ?? [],
            best < 1 ? null : best,
            day,
            Kept?.Beaten,
            session.Auto);
    }

    /// <summary>The Ember stage for the current streak day, or day zero when no streak has begun.</summary>
    public EmberStage Stage =>
        EmberStages.ForDay(Engine.StreakStart is { } start
            ? StreakMath.Days((long)Math.Max((_clock() - start).TotalMilliseconds, 0))
            : 0);

    /// <summary>
    /// The in-memory value is replaced before the store write and Changed fires last, so listeners
    /// repaint from state that has already been written.
    /// </summary>
    private void Commit(SosKept next)
    {
        Kept = next;
        _store.Write(next);
        Changed?.Invoke();
    }
}
