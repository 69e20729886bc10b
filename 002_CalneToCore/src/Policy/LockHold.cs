/*
 * Decides how a press on a policy field resolves while a lock may be on, and when any hold on it
 * ends. Rule and HeldUntil read the same lock flag, current document and trusted clock. IsHeld is
 * the shared test that splits held fields from those that only wait. WaitsAfterOpening trims
 * pending cooldowns once the lock is opened, and LockOpener is the stored proof a press is tested
 * against.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// Which locked fields keep their own hold, and how a press on a field resolves while its lock is on.
/// </summary>
public static class LockHold
{
    /// <summary>
    /// Whether a field is held while locked instead of only waiting out a cooldown.
    /// </summary>
    public static bool IsHeld(PolicyField field) =>
        field.Kind is PolicyFieldKind.Site or PolicyFieldKind.Keyword or PolicyFieldKind.Allow
        || field.Kind == PolicyFieldKind.Sleep
        || field.Kind is PolicyFieldKind.RegJson or PolicyFieldKind.Relock
            or PolicyFieldKind.Agent or PolicyFieldKind.Nag;

    /// <summary>
    /// How a press on one field resolves in the current document. Locked: held fields are held, every other
    /// field waits. Unlocked: a locked curfew with no end waits, one whose hold has run out changes now, and
    /// one still within its hold is held. Everything else changes now.
    /// </summary>
    public static LockRule Rule(PolicyField field, bool locked, PolicyDocument current, TrustedNow now)
    {
        // The lock flag wins outright, so a locked curfew field never reaches the curfew checks
        // below.
        if (locked) return IsHeld(field) ? LockRule.Held : LockRule.Wait;
        if (field == PolicyField.Sleep && current.Sleep.Locked)
        {
            // A locked curfew with no end cannot run out, so it waits rather than being held to a
            // moment.
            if (current.Sleep.LockedUntil is null) return LockRule.Wait;
            return current.Sleep.HeldUntil(now) is null ? LockRule.Now : LockRule.Held;
        }
        return LockRule.Now;
    }

    /// <summary>
    /// The moment the hold ends: the later of the uninstall hold on a locked, held field and the curfew's
    /// own hold.
    /// </summary>
    public static DateTimeOffset? HeldUntil(PolicyField field, bool locked, PolicyDocument current, TrustedNow now)
    {
        DateTimeOffset? holds = null;
        // The uninstall hold counts only for a held field while the lock is on.
        if (locked && IsHeld(field) && current.Locks.UninstallUntil is { } until) holds = until;
        // The curfew's own hold applies even when unlocked, and the later moment wins: an
        // uninstall hold ending in two hours and a bedtime ending in one give the two-hour one.
        if (field == PolicyField.Sleep && current.Sleep.HeldUntil(now) is { } bedtime)
            holds = holds is { } longer && longer > bedtime ? longer : bedtime;
        return holds;
    }

    /// <summary>
    /// The cooldowns left once the lock is opened: only the curfew's, and only while the curfew is still locked.
    /// </summary>
    public static Dictionary<string, Cooldown> WaitsAfterOpening(
        Dictionary<string, Cooldown> cooldowns, PolicyDocument current) =>
        cooldowns
            .Where(pair => pair.Key == PolicyField.Sleep.Key && current.Sleep.Locked)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
}

/// <summary>
/// A secret a press can be tested against, written once at Lock time. Salt and Digest stay with the service;
/// clients get them blanked.
/// </summary>
[JsonConverter(typeof(LockOpenerJsonConverter))]
public sealed record LockOpener(
    OpenerForm Form,
    string? Salt,
    string? Digest,
    int Rounds,
    string? Tag,
    DateTimeOffset? MadeAt)
{
    /// <summary>
    /// Whether the opener holds a salt and a digest of the right sizes and a round count to test a press against.
    /// </summary>
    public bool CanCheck =>
        Salt is [_, ..] && Digest is [_, ..]
        && Rounds >= 1
        && StrictBase64.Decode(Salt)?.Length == LockSecret.SaltBytes
        && StrictBase64.Decode(Digest)?.Length == 32;

    /// <summary>The opener without its proof, which never reaches a client.</summary>
    public LockOpener ForClients() => this with { Salt = "", Digest = "" };
}
