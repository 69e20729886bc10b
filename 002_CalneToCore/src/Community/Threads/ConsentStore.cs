/*
 * Holds the member's public-profile state as last read from the server and works out which
 * requirement, adult status, consent or both, is still unmet. LoadAsync reads the profile;
 * AgreeAsync loads it first when absent, sends agreement at its CurrentVersion, and after a
 * consent-required refusal rereads and sends once more only if the version changed. Saving keeps
 * AgreeAsync calls from overlapping, and Invalidate clears Profile so the next AgreeAsync rereads
 * it first.
 */
using CalneTo.Core.Community.Threads;
using System;
using System.Threading.Tasks;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// Drives the agreement screen — the one place a member can say yes. Possible from every thread
/// route (Threads, Mine, Compose) because a thread's own version can pass the member's before any
/// of those ever loaded it.
///
/// Agreeance is recorded only against the server's current version; if an agreement reply shows
/// the server's version has moved on, the screen refreshes and asks once more at the new one.
/// </summary>
public sealed class ConsentStore : ThreadsStoreBase
{
    readonly KipTransport _send;

    public ConsentStore(KipTransport send) => _send = send;

    /// <summary>What the server last told us; null before the first contact.</summary>
    public ThreadPublicProfile? Profile { get; private set; }
    /// <summary>
    /// True for the span of one AgreeAsync call and reset in its finally.
    /// </summary>
    public bool Saving { get; private set; }

    /// <summary>The member chose public visibility off, so we stop offering it until they agree.</summary>
    public bool MembersOnlyChosen { get; private set; }

    /// <summary>
    /// The requirement still unmet — null once nothing is missing (adult always, consent only
    /// when this version is one the member has agreed to).
    /// </summary>
    public ConsentNeed? Need => Profile is { } profile ? NeedOf(profile) : null;

    public static ConsentNeed? NeedOf(ThreadPublicProfile profile)
    {
        // Consent counts only at a version at or above the current one; consented at 3 with
        // current 4 yields Consent, or Both when Adult is false.
        var consented = profile.Consented && profile.ConsentVersion >= profile.CurrentVersion;
        return (consented, profile.Adult) switch
        {
            (true, true) => null,
            (false, true) => ConsentNeed.Consent,
            (true, false) => ConsentNeed.Adult,
            (false, false) => ConsentNeed.Both,
        };
    }

    /// <summary>Read where the member stands now, without a SetPublicProfile ride.</summary>
    public async Task<ThreadsRefusal?> LoadAsync()
    {
        var result = await ThreadsCall.RunAsync(_send, ThreadsApi.PublicProfile(), ThreadPublicProfile.Read).ConfigureAwait(true);
        // A refusal leaves the previous Profile in place; the returned refusal is null on success.
        if (result.Ok) Profile = result.Value;
        Say();
        return result.Refusal;
    }

    /// <summary>
    /// Record agreeance at the server's current version. The server feeds back its version in
    /// the same reply, so an agreement against a stale version becomes one re-send at the newer
    /// one — and if it has moved yet again between the two asks, the member is shown the
    /// refusal rather than looped.
    /// </summary>
    public async Task<ThreadsOutcome> AgreeAsync()
    {
        // Checked and set before the first await, so a repeat call during a save returns
        // AlreadyBusy without sending.
        if (Saving) return ThreadsOutcome.AlreadyBusy;

        Saving = true;
        try
        {
            if (Profile is null)
            {
                var read = await LoadAsync().ConfigureAwait(true);
                if (read is not null) return new ThreadsOutcome(read, false);
            }
            // A missing profile, or a CurrentVersion of zero or less, leaves no version to agree
            // to and is reported as Failed.
            if (Profile is not { CurrentVersion: > 0 } asked) return new ThreadsOutcome(ThreadsRefusal.Failed, false);

            var sent = await SendAsync(asked.CurrentVersion).ConfigureAwait(true);
            if (sent is null) return ThreadsOutcome.Done;                         // recorded
            // Only ConsentRequired hints that the version moved; any other refusal goes back
            // unchanged.
            if (sent.Kind != ThreadsRefusalKind.ConsentRequired) return new ThreadsOutcome(sent, false);

            await LoadAsync().ConfigureAwait(true);                               // now hold the newer words
            if (Profile is not { } newer || newer.CurrentVersion == asked.CurrentVersion)
                return new ThreadsOutcome(sent, false);                           // no version change — don't loop
            // This send's refusal, if any, is returned as is; there is no third try.
            var second = await SendAsync(newer.CurrentVersion).ConfigureAwait(true);
            return second is null ? ThreadsOutcome.Done : new ThreadsOutcome(second, false);
        }
        finally
        {
            Saving = false;
            Say();
        }
    }

    async Task<ThreadsRefusal?> SendAsync(int version)
    {
        var result = await ThreadsCall.RunAsync(_send, ThreadsApi.SetPublicProfile(version, true), ThreadPublicProfile.Read).ConfigureAwait(true);
        // A success replaces Profile with the reply and clears MembersOnlyChosen, so public
        // visibility is offered again.
        if (result.Ok)
        {
            Profile = result.Value;
            MembersOnlyChosen = false;
        }
        return result.Refusal;
    }

    /// <summary>
    /// "Not yet" — close the screen and stop offering public visibility for the rest of this
    /// screen's life (back to members-only), without banning it outright.
    /// </summary>
    public void ChooseMembersOnly() => MembersOnlyChosen = true;

    /// <summary>
    /// Forget what the server last said, so the next contact worth thinking about rereads it — set
    /// when a thread or a reply came back as consent needed, because that reply carries the
    /// version that just outran the lock, and without a read every later need check trusts the
    /// stale one and offers Rewrite a wall it can't pass.
    /// </summary>
    public void Invalidate() => Profile = null;
}
