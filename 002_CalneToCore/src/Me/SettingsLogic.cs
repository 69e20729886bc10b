/*
 * Turns account and policy state into the settings screen's decisions: which plan line shows,
 * whether the renew wording applies, and whether the Uninstall gate is open, locked or unreadable.
 * Every method is pure and takes the current instant as a parameter, so the same inputs always
 * give the same answer. GateOf builds a gate from the raw policy read. Exit later reads a built
 * gate against a newer clock through LockAt, so a date lock lapses without the gate being rebuilt.
 * The email helpers decide what the account row shows.
 */
using CalneTo.Core.Protect;

namespace CalneTo.Core.Me;

/// <summary>
/// Plain logic behind Settings lines and the exit gate, lifted out of the page so it decides
/// without a UI thread and is testable. No dispatcher, no I/O; the server check is a caller
/// parameter and the rendering is the page's job.
/// </summary>
public static class SettingsLogic
{
    /// <summary>
    /// The right-hand line of the plan row on the settings screen. Ended wins over the "see
    /// plans" fallback: an expired, non-renewing plan is neither active nor lifetime, so
    /// without this check it read as though there had never been one.
    /// </summary>
    public static WarriorLine WarriorLine(MeWarrior w, DateTimeOffset now)
    {
        // This runs before the Active test so that an inactive plan past its date reads Ended
        // rather than See plans. An active plan whose date has passed also reads Ended when it
        // does not renew, while an active renewing one falls through.
        if (w.Until is { } until && until <= now && (!w.Active || !w.Renews) && w.Plan != MePlan.Lifetime)
            return new WarriorLine.Ended(until);
        if (!w.Active) return new WarriorLine.SeePlans();
        if (w.Plan is not { } plan) return new WarriorLine.Active();
        if (plan == MePlan.Lifetime) return new WarriorLine.Lifetime();
        // No date, or a passed date on an active renewing plan, gives the plan name alone, since
        // there is no future day to show.
        if (w.Until is not { } u || u <= now) return new WarriorLine.Plan(plan);
        if (!w.Renews) return new WarriorLine.Ends(plan, u);
        return new WarriorLine.Renews(plan, u);
    }

    /// <summary>Whether the row reads "Auto-renews on" or "Ends on".</summary>
    public static bool Renews(MeWarrior w) => w.Active && w.Renews && w.Plan != MePlan.Lifetime;

    /// <summary>A lock read against the clock: past dates and nulls mean nothing, and a card-or-key lock never decays.</summary>
    public static ExitLock? LockAt(ExitLock? lockNow, DateTimeOffset now)
        => lockNow is ExitLock.Until u && u.At <= now ? null : lockNow;

    /// <summary>The gate read against the clock: a Locked gate whose date lock has passed opens; every other gate stays as it is.</summary>
    public static ExitGate Exit(ExitGate gate, DateTimeOffset now)
        => gate is not ExitGate.Locked l ? gate
            : LockAt(l.Lock, now) is { } next ? new ExitGate.Locked(next) : new ExitGate.Open();

    /// <summary>
    /// The exit-lock gate the Uninstall button and its gate card follow. A policy that could
    /// not be read is Unreadable where protection was set up, Open otherwise. A date still
    /// ahead locks; where "noDate" says the lock names no instant, the lock is the card or key.
    /// </summary>
    public static ExitGate GateOf(DateTimeOffset? uninstallUntil, bool policyRead,
        bool protectionSetUp, DateTimeOffset now, Func<DateTimeOffset, bool> noDate)
    {
        // An unread policy opens the gate only where protection was never set up; otherwise the
        // page cannot tell a lock from no lock.
        if (!policyRead) return protectionSetUp ? new ExitGate.Unreadable() : new ExitGate.Open();
        if (uninstallUntil is not { } u || u <= now) return new ExitGate.Open();
        // The caller's noDate decides whether the stored instant names a real day; when it does
        // not, the lock reads as card-or-key rather than a date.
        ExitLock l = noDate(u) ? new ExitLock.ByKeyOrCard() : new ExitLock.Until(u);
        return new ExitGate.Locked(l);
    }

    /// <summary>Whether Settings shows Add a card, Uninstall, and the payments section: signed in and not a guest.</summary>
    public static bool HasExits(bool signedIn, bool guest) => signedIn && !guest;

    /// <summary>Whether an id is the account's own email: the on-device sentinels are placeholders, not email addresses.</summary>
    public static bool IsRealEmail(string email) =>
        !string.IsNullOrEmpty(email)
        && !email.EndsWith("@guest.local", StringComparison.Ordinal)
        && !email.EndsWith("@apple.local", StringComparison.Ordinal)
        && !email.EndsWith("@privaterelay.appleid.com", StringComparison.Ordinal);

    /// <summary>What the settings row reads as the account's email: a provider relay address reads "Signed in with Apple", and any placeholder falls back to "Signed in".</summary>
    public static string ShownEmail(string email)
    {
        // This is tested before IsRealEmail, which rejects the relay suffix too; a null email
        // fails both tests and reads Signed in.
        if (email?.EndsWith("@privaterelay.appleid.com", StringComparison.Ordinal) == true)
            return Languages.Lang.T("Signed in with Apple");
        return IsRealEmail(email) ? email : Languages.Lang.T("Signed in");
    }
}
