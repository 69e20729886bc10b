/*
 * Drives the reset moment as a small state machine over three caller-supplied delegates. Confirm
 * stores the reset and either starts the ceremony or opens a ten-second undo window, and
 * CeremonyDone opens that window later. Every state change raises Changed. Nothing here compares
 * the clock with UndoUntil, so the caller must call Settle once the window passes. KeptDays
 * separately works out how long the just-ended run lasted.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Streak;

namespace CalneTo.Core.Today;

/// <summary>
/// The reset moment, and what drives it: confirm, an optional ceremony,
/// then a short undo chance that is lost when the moment settles.
/// </summary>
public sealed class TodayReset
{
    private readonly Func<bool> streakRuns;
    private readonly Func<StreakReset?> resetStreak;
    private readonly Func<StreakReset, bool> undoStreak;

    public TodayReset(Func<bool> streakRuns, Func<StreakReset?> reset, Func<StreakReset, bool> undo)
    {
        this.streakRuns = streakRuns;
        resetStreak = reset;
        undoStreak = undo;
    }

    public ResetMoment? Moment { get; private set; }
    /// <summary>The ceremony is showing; the undo chance starts when it is done.</summary>
    public bool Playing { get; private set; }
    public DateTimeOffset? UndoUntil { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Queries streakRuns on every read, so it follows the caller's current state, and it stays
    /// false while a moment is pending.
    /// </summary>
    public bool CanAsk => streakRuns() && Moment == null;

    public bool Confirm(bool play, DateTimeOffset now)
    {
        // A second confirm before Settle returns false without calling the reset delegate again.
        if (Moment != null) return false;
        var reset = resetStreak();
        // On a null result nothing is stored and no event fires.
        if (reset is not { } value) return false;
        Moment = new ResetMoment(value);
        Playing = play;
        UndoUntil = play ? null : now.AddSeconds(10);
        Changed?.Invoke();
        return true;
    }

    public void CeremonyDone(DateTimeOffset now)
    {
        if (!Playing) return;
        Playing = false;
        UndoUntil = now.AddSeconds(10);
        Changed?.Invoke();
    }

    public void Undo()
    {
        if (Moment is not { } m) return;
        // Settle runs in the finally, so the moment is cleared even if the undo delegate throws.
        try { undoStreak(m.Reset); }
        finally { Settle(); }
    }

    public void Settle()
    {
        // When the state is already idle, this returns without raising Changed.
        if ((Moment == null) && !Playing && (UndoUntil == null)) return;
        Moment = null;
        Playing = false;
        UndoUntil = null;
        Changed?.Invoke();
    }

    /// <summary>Days a reset ended the run after: the confirmed number.</summary>
    public static int? KeptDays(
        long? startMs, IReadOnlyList<PastStreak> past, long nowMs)
    {
        // Only answers right after a reset: the current run must read 0 days by StreakMath.Days,
        // and a start in the future counts as zero elapsed.
        if (startMs is not { } start || StreakMath.Days(Math.Max(nowMs - start, 0L)) != 0)
            return null;
        if (past.Count == 0) return null;
        var last = past.MaxBy(p => p.EndMs)!;
        // Adjacent to the run it just ended, within 5 min.
        if (Math.Abs(last.EndMs - start) > 5 * 60_000L) return null;
        var days = StreakMath.Days(last.EndMs - last.StartMs);
        return days >= 1 ? days : null;
    }
}

/// <summary>
/// The reset moment's copy.
/// </summary>
public static class ResetWords
{
    public static string Title => Lang.T("Reset your streak?");
    public static string Line => Lang.T(
        @"It happens. Thanks for being honest with me.");
    public static string Day0 => Lang.T("Day 0");
    public static string GuardTitle => Lang.T("Ember stays on guard");
    public static string GuardLine => Lang.T(
        "Nothing is switched off, so Strict and Uninstall lock don’t ask for a wait.");
    public static string SparkTitle => Lang.T("A new spark starts");
    public static string EarnedTitle => Lang.T("Nothing you earned is lost");
    public static string Confirm => Lang.T("Reset streak");
    public static string Keep => Lang.T("Keep my streak");
    public static string UndoText => Lang.T("Streak reset. Ember is still on guard.");
    public static string Undo => Lang.T("Undo");
    public static string Reset => Lang.T("Reset");
    public static string Slipped => Lang.T("Slipped? Reset your streak instead");
    public static string Resetting => Lang.T("Resetting…");
    public static string FailedTitle => Lang.T("Your streak wasn’t reset");
    public static string FailedLine => Lang.T("Nothing changed. Try again in a moment.");
    public static string Days(int n) => n == 1 ? Lang.T("1 day") : Lang.F("{0} days", n);
    public static string KeptTitle(int day) => TodayWords.Kept(day);
}
