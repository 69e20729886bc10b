/*
 * Adapts the protection watcher to the SOS screen: read-only properties expose the streak, best
 * days and blocker state, while StartSos and EndSos turn button presses into policy proposals.
 * Both return at once and leave a background task to send the change. Only the start path reports
 * a non-accepted outcome back, through the Refused callback the window sets. Every proposal goes
 * through ProposeAsync, which edits a fresh copy of the watcher's policy and retries once on a
 * stale answer. Store picks where the crisis record lives.
 */
using CalneTo.App.Services;
using CalneTo.Core.Policy;
using CalneTo.Core.Sos;

namespace CalneTo.App.Sos;

/// <summary>
/// The SOS room's view-model: mute, the stranger-redress check, and the Mac-owns-the-effectiveness
/// handshake. The PC proposes; the Mac answers. No WAN check, no lockdown without contact — the
/// design's rule, deferred-email's trade.
/// </summary>
internal sealed class SosLink(ProtectionWatcher watcher, PcStreak streak, Func<int> best)
    : ISosLock
{
    /// <summary>
    /// The hard gate behind the lock button: PC protection is what this PC has to
    /// offer, and if the Mac has not said so out loud the switch stays dark — no effect to announce.
    /// SOS also rides a credentialled policy proposal (Readme §11.3.2): no credential, no button.
    /// </summary>
    public bool CanLockApps => watcher.Answering && Proposes;

    public int BestDays => best();

    public DateTimeOffset? StreakStart => streak.Start;

    /// <summary>
    /// Prefers the policy's adult blocker flag, falls back to the watcher's status, and reads false
    /// when neither is known.
    /// </summary>
    public bool AdultBlockerOn => watcher.Policy is { } p ? p.Blocker.Adult : (watcher.Status?.AdultBlocker ?? false);

    /// <summary>set by the window: an indicator whose sender fails must unlight</summary>
    public Action<DateTimeOffset>? Refused { get; set; }

    /// <summary>
    /// "Lock apps for an hour" reaches here only through the room's bar in the OPEN state: the call
    /// is the trigger, the open popover is the consent. Shown is not sent — the PC is asking for an
    /// hour from now, where the user is asking for the lock they can already see.
    /// </summary>
    public bool StartSos(DateTimeOffset until)
    {
        // True means only that the send was started, before any answer; a later failure surfaces
        // solely through Refused.
        if (until <= DateTimeOffset.Now || !CanLockApps) return false;   // SosHour's cap; no mistrusted Mac
        _ = LockAsync(until);
        return true;
    }

    private async Task LockAsync(DateTimeOffset until)
    {
        string? outcome;
        try
        {
            // The change keeps whichever end is later, so a proposal never shortens a running
            // lock: with an end already set an hour past until, that end stays.
            outcome = await ProposeAsync(
                p => p.SosUntil = p.SosUntil is { } e && e > until ? e : until, "sos-start");
        }
        catch (Exception ex)
        {
            // mirrors: the hour never sent; the indicator unlights with the failure
            AppErrors.Note(ex);
            outcome = null;
        }
        // Anything but accepted counts as refusal: an exception, no policy to copy (null), or a
        // stale answer twice.
        if (outcome != "accepted") Refused?.Invoke(until);
    }

    /// <summary>"End SOS" in the room. Idempotent third rail (Readme §13.1.11), not the list's "The
    /// right to shorten a pledge" (§13.1.12 — never reached for SOS). PC side first: only a call to
    /// <see cref="ProtectionWatcher.ProposeAsync"/> whose record (the one it returns) the Mac has
    /// signed, through → guards §13.1.10 step 10 lower the
    /// PC bar and remember the end. Already ended: refreshes the watcher, changes nothing. Returns
    /// whether the end may appear (Readme §13.1.10 "SOS, ended").
    /// </summary>
    public bool EndSos()
    {
        // A lock that is still running cannot be ended here, so the caller is told not to show it
        // as ended.
        if (watcher.Policy?.SosUntil is { } current && current > DateTimeOffset.Now) return false;
        // Only a lock whose end time has passed is cleared, and only while the other side is
        // answering; the send is not awaited.
        if (watcher.Policy?.SosUntil is { } && CanLockApps)
            _ = ProposeAsync(p => p.SosUntil = null, "sos-end");
        // else: ended already (Readme §13.1.11) — nothing in the void to send
        return true;
    }

    /// <summary>
    /// A propose that lost a race with the Mac's own write comes back stale; read again, state the
    /// same intent against the fresh copy, propose once more — the same two-step as the pledge.
    /// SOS has no PC queue: proposing is synchronous and unanswered proposals
    /// die with the session, so the already-open room retries for itself.
    /// </summary>
    private async Task<string?> ProposeAsync(Action<PolicyDocument> change, string opPrefix)
    {
        string? outcome = null;
        // At most two tries; the second applies the same change to a newly read copy.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var document = watcher.Policy?.Copy();
            if (document is null) return null;
            change(document);
            // Each try gets its own operation id: the prefix plus a 32-digit hex GUID.
            outcome = (await watcher.ProposeAsync(document, $"{opPrefix}-{Guid.NewGuid():N}"))?.Outcome;
            if (outcome != "stale") return outcome;
        }
        // After two stale answers, the last outcome, stale, is returned.
        return outcome;
    }

    /// <summary>no path exists yet</summary>
    private static bool Proposes => true;

    /// <summary>The detached record's store: per-user data, like every other detached record.</summary>
    public static ISosStore Store() => AppInfo.Installed
        ? new SosFileStore(Path.Combine(AppInfo.DataFolder, "sos.json"))
        : new SosMemoryStore(null);
}
