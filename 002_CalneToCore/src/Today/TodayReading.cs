/*
 * Turns one snapshot of inputs into everything the Today page shows. Read first picks a status
 * from whether the agent was asked, whether it answered, and whether the adult blocker is on and
 * routed. From that status and the policy it then derives whether the streak shows, a single
 * banner, the guard and warrior counts, and the setting rows. BrowsersOf borrows the Protect
 * page's every-browser row, so both pages word it the same way. The reset records and
 * ResetCeremonyTimes hold the streak-reset moment and its timeline.
 */
using CalneTo.Core.Agent;
using CalneTo.Core.Extension;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.Setup;
using CalneTo.Core.Streak;

namespace CalneTo.Core.Today;

/// <summary>The Today page's whole reading — built once, then read by the view and the mood it's on.</summary>
public sealed record TodayReading(
    TodayStatus Status,
    LostLayer? Lost,
    SetupLayer? Step,
    TodayMode Mode,
    bool CanSwitch,
    bool ShowsStreak,
    TodayBanner? Banner,
    int GuardOn,
    int WarriorLocked,
    PolicyDocument? Policy,
    bool LockHolds,
    DateTimeOffset? LockedUntil,
    bool CantAsk,
    IReadOnlyList<TodayRow> Rows)
{
    /// <summary>Guarding — the only status a streak's won on.</summary>
    public bool Guarding => Status is TodayStatus.OnGuard or TodayStatus.Strict;

    /// <summary>
    /// Adult-blocker-core rules, in order:
    /// 1. not asked yet → Checking
    /// 2. asked + status == null → NotSetUp when nothing was ever answered, kept or guarded; otherwise Unreachable
    /// 3. status.AdultBlocker false + !OnGuardReached + !Routed → NotSetUp(Routing); otherwise Off
    /// 4. status.AdultBlocker true + Routed → OnGuard, or Strict while the lock holds
    /// 5. status.AdultBlocker true + !Routed + !OnGuardReached → NotSetUp(Routing)
    /// 6. status.AdultBlocker true + !Routed + OnGuardReached → Paused (routing lost).
    /// </summary>
    public static TodayReading Read(TodayInputs i)
    {
        ArgumentNullException.ThrowIfNull(i);
        ProtectionStatus? status = i.Status;
        bool reaching = status is not null;
        // Until the agent has been asked, the policy is treated as absent, so the banner, counts
        // and rows below all see null.
        PolicyDocument? policy = i.Asked ? i.Policy : null;
        bool routed = status is not null && WindowsSetup.Routed(status);
        // Kept falls back from the live status, to the policy's adult flag, to the streak's own
        // memory. With no answer and no policy, a kept streak still reads as kept and gives
        // On mode.
        bool kept = status?.AdultBlocker ?? policy?.Blocker.Adult ?? i.StreakKept;
        // The lock falls back from the agent's report, to the policy's lock checked at Now, to
        // unlocked. The lock's end time only ever comes from the policy.
        bool locked = status?.LockHolds ?? policy?.Locks.IsLocked(i.Now) ?? false;
        DateTimeOffset? lockedUntil = locked ? policy?.Locks.UninstallUntil : null;
        // Kept and locked gives Strict, kept and unlocked gives On, and not kept gives
        // Off, whatever the status turns out to be.
        TodayMode mode = kept ? locked ? TodayMode.Strict : TodayMode.On : TodayMode.Off;

        LostLayer? lost = null;
        SetupLayer? step = null;
        TodayStatus chrome;
        if (!i.Asked) chrome = TodayStatus.Checking;
        else if (status is null)
        {
            // Here policy is i.Policy because Asked holds. Any sign of earlier use turns a missing
            // answer into Unreachable rather than NotSetUp: a past answer, a policy, a kept streak
            // or a reached guard.
            chrome = !i.AnsweredBefore && policy is null && !i.StreakKept && !i.OnGuardReached
                ? TodayStatus.NotSetUp
                : TodayStatus.Unreachable;
        }
        else if (!status.AdultBlocker)
        {
            // Once on-guard has been reached, or routing is in place, a blocker that is off reads
            // as Off rather than an unfinished setup.
            if (!i.OnGuardReached && !routed) { chrome = TodayStatus.NotSetUp; step = SetupLayer.Routing; }
            else chrome = TodayStatus.Off;
        }
        else if (routed) chrome = locked ? TodayStatus.Strict : TodayStatus.OnGuard;
        else if (!i.OnGuardReached) { chrome = TodayStatus.NotSetUp; step = SetupLayer.Routing; }
        else { chrome = TodayStatus.Paused; lost = LostLayer.Routing; }
        bool guarding = chrome is TodayStatus.OnGuard or TodayStatus.Strict;
        // In Checking and Unreachable the status is null, so kept there comes from the policy or
        // the streak itself.
        bool showsStreak = i.StreakKept && (chrome switch
        {
            TodayStatus.OnGuard or TodayStatus.Strict or TodayStatus.Paused => true,
            TodayStatus.Checking or TodayStatus.Unreachable => kept,
            _ => false,
        });
        // The arms are tried in order and only the first match shows. While guarding, a lost agent
        // beats lost browser protection, which beats the sleep window, which beats browser asks.
        TodayBanner? banner = chrome switch
        {
            TodayStatus.Paused => TodayBanner.LostPower(lost!.Value),
            TodayStatus.NotSetUp => TodayBanner.NotSetUp(step),
            TodayStatus.Unreachable => TodayBanner.Unreachable,
            TodayStatus.OnGuard or TodayStatus.Strict when AgentLost.Shows(guarding, policy, status?.Agent, i.Now)
                => TodayBanner.LostPower(LostLayer.Agent),
            TodayStatus.OnGuard or TodayStatus.Strict when ExtensionBoard.ProtectionLost(status?.Browsers)
                => TodayBanner.BrowserProtectionLost,
            TodayStatus.OnGuard or TodayStatus.Strict when policy is { Sleep.On: true } s
                && s.Sleep.Window.Minutes.Contains(Minute(i.Now, i.Zone)) => TodayBanner.Sleeping(s.Sleep.Window.To),
            TodayStatus.OnGuard or TodayStatus.Strict when ExtensionBoard.Asks(status?.Browsers, i.Now, i.DismissedBrowsers) is { Count: > 0 } asks
                => TodayBanner.BrowserAsk(asks),
            _ => null,
        };

        int guard = 0;
        // Guard counts up to five active layers, and only while guarding with a policy. For
        // example, kept, SafeSearch on, routed, sleep off and unlocked gives 3.
        if (policy is not null && guarding)
        {
            guard += kept ? 1 : 0;
            guard += policy.Blocker.SafeSearch || policy.Blocker.SafeDns ? 1 : 0;
            guard += routed ? 1 : 0;
            guard += policy.Sleep.On ? 1 : 0;
            guard += locked ? 1 : 0;
        }
        bool rested = chrome is TodayStatus.Paused or TodayStatus.NotSetUp or TodayStatus.Off or TodayStatus.Unreachable;
        // Warrior counts the two steps not yet taken, sleep and lock. For example, sleep on and
        // unlocked gives 1.
        int warrior = (policy?.Sleep.On == true ? 0 : 1) + (locked ? 0 : 1);
        // CanSwitch needs both a live status and a policy. Warrior is zeroed while resting or when
        // i.Warrior is set. CantAsk means the agent was asked, gave no answer, and is not
        // installed.
        return new(chrome, lost, step, mode, reaching && policy is not null, showsStreak, banner,
            guard, rested || i.Warrior ? 0 : warrior, policy, locked, lockedUntil, i.Asked && !reaching && !i.Installed, RowsOf(policy, locked, lockedUntil, BrowsersOf(i)));
    }

    /// <summary>"Every browser" as the Protect page words it now — asking the page, whose sections already say what each row means.</summary>
    public static ProtectRow BrowsersOf(TodayInputs i)
    {
        ArgumentNullException.ThrowIfNull(i);
        ProtectInputs at = new(i.Status, i.Asked, i.Installed, i.Policy, i.Warrior, i.OnGuardReached, i.Now);
        // First throws when no row matches, so the Protect sections must always contain an
        // EveryBrowser row.
        return ProtectRows.Sections(at, null).SelectMany(static s => s.Rows).First(r => r.Id == ProtectRowId.EveryBrowser);
    }

    public static IReadOnlyList<TodayRow> RowsOf(PolicyDocument? p, bool lockHolds, DateTimeOffset? lockedUntil, ProtectRow? browsers = null)
    {
        // Without a policy the sleep row still shows the default window's times, while the counts
        // and the sleep flag stay null.
        DailyWindow window = p?.Sleep.Window ?? CalneTo.Core.Policy.Sleep.DefaultWindow;
        return
        [
            new UninstallLockRow(lockHolds, lockedUntil),
            new BlockAppsRow(p?.Apps.Count),
            new SitesRow(p?.Lists.Sites.Count, p?.Lists.Keywords.Count),
            new SleepRow(p?.Sleep.On, window.From, window.To),
            new BrowsersRow(browsers),
            new LearnRow(),
        ];
    }

    private static int Minute(DateTimeOffset now, TimeZoneInfo? zone)
    {
        // A null zone means the machine's local zone. The result is minutes since local midnight,
        // so 22:30 gives 1350.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(now, zone ?? TimeZoneInfo.Local);
        return local.Hour * 60 + local.Minute;
    }
}

// ─────────────────────────────────────────────────────────────
// The streak reset's after-moment — what /today's toast, its ember and its Undo are built on.
// ─────────────────────────────────────────────────────────────

/// <summary>What a streak reset ended — what the ceremony fells, and what Undo puts back.</summary>
public sealed record ResetMoment(StreakReset Reset)
{
    /// <summary>The streak this reset ended — <see cref="StreakReset.AtMs"/>, which is when it did, and is how the toast is told apart from any other.</summary>
    public long Id => Reset.AtMs;
    /// <summary>How long the streak that ended was — <see cref="StreakReset.EndedDays"/>, the *Was N days* line.</summary>
    public int EndedDays => Reset.EndedDays;
    /// <summary>The streak that the reset replaced — <see cref="StreakReset.EndedStartMs"/> onward — which Undo puts back if untouched.</summary>
    public (long From, long To) Before => (Reset.EndedStartMs, Reset.AtMs);
}

/// <summary>Seconds from the reset's own click — 0.5s dim, 1.7s ember, 2.5s rekindle, toast in at 3.7s, still 4.1s.</summary>
public static class ResetCeremonyTimes
{
    /// <summary>
    /// Times are in seconds from the click. Undo, at 10, is not among the Steps, and the Toast step
    /// arrives at no phase.
    /// </summary>
    public const double Dim = 0.5, Ember = 1.7, Rekindle = 2.5, Toast = 3.7, Length = 4.1, Undo = 10;

    /// <summary>Rekindled <i>is</i> the landing at 2.5s.</summary>
    public static readonly IReadOnlyList<(double At, CeremonyPhase? Arrive)> Steps =
    [
        (Dim, CeremonyPhase.Dimming),
        (Ember, CeremonyPhase.Ember),
        (Rekindle, CeremonyPhase.Rekindled),
        (Toast, null),
        (Length, CeremonyPhase.Done),
    ];
}
