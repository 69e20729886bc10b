/*
 * Decides, from a policy document and a clock reading, three things the Sleep screens show: what a
 * Save would do, where a field's countdown stands, and what a lock's turn-off button displays.
 * SaveVerdict and TurnOff wrap the given time in TrustedNow and ask Ratchet for the field's lock
 * rule. TurnOff falls through to WaitPhase only when that rule is neither Now nor Held. WaitPhase
 * reads only the cooldown stored under the field's key, against the raw time. Nothing here changes
 * the documents it reads.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.SleepMode;

/// <summary>
/// What pressing Save on Sleep would mean, decided before anything is sent.
/// </summary>
public readonly record struct SaveVerdict(SaveVerdictKind Kind, DateTimeOffset? Until = null)
{
    /// <summary>
    /// Read against what is stored already, never against what is on screen:
    /// unchanged → ignore it; anything that does not loosen this field → apply;
    /// a loosening → whatever the field's lock rule allows, with the date a
    /// held lock runs to.
    /// </summary>
    public static SaveVerdict Of(PolicyField field, PolicyDocument current, PolicyDocument next, DateTimeOffset now)
    {
        TrustedNow trusted = TrustedNow.Trusted(now);
        // Equality is checked first, so an unchanged document is ignored even when its field is
        // held.
        if (current.Equals(next)) return new(SaveVerdictKind.Unchanged);
        // A change that loosens only other fields, or tightens this one, is applied without
        // consulting this field's lock rule.
        if (!Ratchet.Loosenings(current, next, trusted).Contains(field)) return new(SaveVerdictKind.SavesNow);
        // Any rule besides Now and Wait refuses, and the date falls back to now when HeldUntil
        // gives none.
        return Ratchet.Rule(field, current, trusted) switch
        {
            LockRule.Now => new(SaveVerdictKind.SavesNow),
            LockRule.Wait => new(SaveVerdictKind.Waits),
            _ => new(SaveVerdictKind.Held, Ratchet.HeldUntil(field, current, trusted) ?? now),
        };
    }
}

/// <summary>
/// Where a countdown's lock stands now.
/// </summary>
public readonly record struct WaitPhase(WaitPhaseKind Kind, DateTimeOffset? EndsAt = null, DateTimeOffset? LapsesAt = null)
{
    public static WaitPhase Of(string key, PolicyDocument policy, DateTimeOffset now)
    {
        if (!policy.Locks.Cooldowns.TryGetValue(key, out Cooldown wait))
            return new(WaitPhaseKind.None);
        // The end is exclusive, so at exactly EndsAt the wait already counts as Ready.
        if (now < wait.EndsAt)
            return new(WaitPhaseKind.Running, EndsAt: wait.EndsAt);
        DateTimeOffset lapsesAt = wait.EndsAt + Ratchet.FinishedWaitLasts;
        // The end is inclusive here: with EndsAt at 10:00 and a one-hour FinishedWaitLasts, 11:00
        // is still Ready and 11:00:01 is Lapsed.
        return now <= lapsesAt
            ? new(WaitPhaseKind.Ready, EndsAt: wait.EndsAt, LapsesAt: lapsesAt)
            : new(WaitPhaseKind.Lapsed);
    }

    public static WaitPhase Of(PolicyField field, PolicyDocument policy, DateTimeOffset now) => Of(field.Key, policy, now);

    /// <summary>
    /// Running or ready: a wait that still stands.
    /// </summary>
    public bool IsLive => Kind is WaitPhaseKind.Running or WaitPhaseKind.Ready;
}

/// <summary>
/// What a lock's turn-off button should show, decided here, where the rules are.
/// </summary>
public readonly record struct TurnOff(TurnOffKind Kind, DateTimeOffset? Until = null)
{
    /// <summary>
    /// Reads the lock rule against the trusted "now", then falls back to the
    /// field's countdown.
    /// </summary>
    public static TurnOff Of(PolicyField field, PolicyDocument policy, DateTimeOffset now)
    {
        TrustedNow trusted = TrustedNow.Trusted(now);
        // There is no default case, so every rule other than Now and Held falls through to the
        // countdown below.
        switch (Ratchet.Rule(field, policy, trusted))
        {
            case LockRule.Now:
                return new(TurnOffKind.AtOnce);
            case LockRule.Held:
                return new(TurnOffKind.Held, Ratchet.HeldUntil(field, policy, trusted) ?? now);
        }

        // This reads the raw now rather than the TrustedNow value, and both None and Lapsed end up
        // as StartsWait.
        WaitPhase wait = WaitPhase.Of(field, policy, now);
        return wait.Kind switch
        {
            WaitPhaseKind.Running => new(TurnOffKind.Waiting, wait.EndsAt),
            WaitPhaseKind.Ready => new(TurnOffKind.Ready, wait.LapsesAt),
            _ => new(TurnOffKind.StartsWait),
        };
    }
}
