/*
 * Plain data classes with no logic of their own describe each part of the stored policy document.
 * The serializer context registers every class and leaves a property out of the JSON only when its
 * value is null. Non-null defaults such as empty strings, zero and false are still written. No
 * naming policy is set, so each C# property name becomes the JSON key, except on SignedUnlock.
 * Renaming a property therefore changes the text and anything signed over it. Nullable members are
 * the optional ones, and non-nullable members keep their initializer or zero when absent on read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// Lock tuning block. Additive: every field is optional on the wire so a SwF
/// build that predates it still deserializes (unknown/missing → null →
/// defaults). The foreground-lock machinery lives in PolicyStore.Enforce;
/// these types are the single source of truth for that contract.
/// intent.md §6 locks.
/// </summary>
public sealed class Locks
{
    /// <summary>
    /// User-adjustable foreground-lock cooldown (minutes). Acceptable range
    /// SleepConstants.CooldownMinLockMinutes..CooldownMaxLockMinutes (1-60).
    /// Null/absent = Breathe default. Declared as a non-interactive grace time
    /// between lock cycles; elevation/brick mechanics intend.md §6.
    /// </summary>
    public int? CooldownLockMinutes { get; set; }
}

/// <summary>
/// Enabled is always written, even when false, while Unlock is dropped from the output entirely
/// when null.
/// </summary>
public sealed class Sleep
{
    public bool Enabled { get; set; }
    public Cooldown? Unlock { get; set; }
}

public sealed class Cooldown
{
    public long Ms { get; set; }
    /// <summary>
    /// A document that omits Minutes reads back as 10, not 0, because deserialization keeps the
    /// initializer for keys that are absent.
    /// </summary>
    public int Minutes { get; set; } = 10;
    public string From { get; set; } = "";
}

/// <summary>
/// Neither bound is checked or ordered here, and an absent key reads as 0.
/// </summary>
public sealed class DailyWindow
{
    public int StartMin { get; set; }
    public int EndMin { get; set; }
}

/// <summary>
/// Policy-travelling MAC key (intent.md §7.1): KEY_DOWN at attach, plaintext
/// only (§11/§14 — the key never travels ciphered). Null fields are omitted
/// (WhenWritingNull) so supervised-unmanaged documents stay byte-identical.
/// </summary>
public sealed class MacKey
{
    /// <summary>Key material. 32 raw bytes base64-encoded (wire invariant).</summary>
    public string B64 { get; set; } = "";
    /// <summary>
    /// Version, Kid and Algorithm default to zero or empty and are still written, since only nulls
    /// are left out.
    /// </summary>
    public int Version { get; set; }
    public string Kid { get; set; } = "";
    public string Algorithm { get; set; } = "";
    /// <summary>PDK (policy) / SDK (supervised daily) / LOCK (lock copy) / SOS (timed).</summary>
    public string Role { get; set; } = "";
    /// <summary>Issue time, ms epoch. Current builds omit it; see PolicyEnvelope for historical tolerance.</summary>
    public long? Ts { get; set; }
}

/// <summary>
/// With both keys null, this serializes as an empty object.
/// </summary>
public sealed class LockCopy
{
    /// <summary>Operator personal unlock-token key (0-3 per lock instance).</summary>
    public string? TKey { get; set; }
    /// <summary>Lock copy MAC key, base64 raw 32. Same doctrine as policy key.</summary>
    public string? MacKey { get; set; }
}

/// <summary>
/// Payload and Sig are required, so reading JSON that lacks either one fails instead of producing
/// empty strings. The explicit property names keep these keys lowercase regardless of the C# names.
/// </summary>
public sealed class SignedUnlock
{
    /// <summary>Opaque, base64-encoded payload echoed verbatim; never reordered.</summary>
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }
    [JsonPropertyName("sig")]
    public required string Sig { get; init; }
    /// <summary>
    /// Left out of the output when null.
    /// </summary>
    [JsonPropertyName("kid")]
    public string? Kid { get; init; }
}

/// <summary>
/// Personal operator unlock token payload, verified with the operator T key.
/// The tray validates its signature and replay ID but does not lower the mode.
/// </summary>
public sealed class TimeToken
{
    /// <summary>
    /// Same members as UnlockToken except Nfp, and Iat and Exp disappear from the JSON when null.
    /// </summary>
    public string Typ { get; set; } = "";
    public int Ver { get; set; }
    public string Id { get; set; } = "";
    public string Stt { get; set; } = "";
    public int M { get; set; }
    /// <summary>Clock-bound issue epoch-ms; <see langword="null"/> = unanchored.</summary>
    public long? Iat { get; set; }
    /// <summary>Clock-bound expiry epoch-ms; <see langword="null"/> = unanchored.</summary>
    public long? Exp { get; set; }
}

/// <summary>General unlock token payload, verified with the lock copy key.</summary>
public sealed class UnlockToken
{
    /// <summary>
    /// Differs from TimeToken only by Nfp, which is always written.
    /// </summary>
    public string Typ { get; set; } = "";
    public int Ver { get; set; }
    public string Id { get; set; } = "";
    public string Nfp { get; set; } = "";
    public string Stt { get; set; } = "";
    public int M { get; set; }
    /// <summary>Clock-bound issue epoch-ms; <see langword="null"/> = unanchored.</summary>
    public long? Iat { get; set; }
    /// <summary>Clock-bound expiry epoch-ms; <see langword="null"/> = unanchored.</summary>
    public long? Exp { get; set; }
}

public sealed class SpentUnlocks
{
    /// <summary>
    /// Clock-bound envelope issue epoch-ms. Null/absent on legacy documents:
    /// envelopes without iat stay a long-term downgrade-freeze anchor
    /// and exempt from signed-clock expiry, so a rename cannot reset replay ids.
    /// </summary>
    public long? Iat { get; set; }
    /// <summary>
    /// Each list starts empty, so a document without these keys reads back as empty lists. An empty
    /// list is still written as [] rather than dropped.
    /// </summary>
    public List<string> Burned { get; set; } = [];
    public List<string> Hw { get; set; } = [];
    public List<string> General { get; set; } = [];
}

public sealed class TimeAnchor
{
    /// <summary>
    /// Every member is non-nullable, so all eleven keys are always written; missing numbers read as
    /// 0 and missing strings as empty.
    /// </summary>
    public string Id { get; set; } = "";
    public long Ms { get; set; }
    public int Length { get; set; }
    public string Source { get; set; } = "";
    public long Realtime { get; set; }
    public long Mono { get; set; }
    public long Uptime { get; set; }
    public long SystemBoot { get; set; }
    public long Session { get; set; }
    public string Boot { get; set; } = "";
    public string Sig { get; set; } = "";
}

public sealed class TimeProblem
{
    /// <summary>
    /// Kind is always written, and each nullable detail appears in the JSON only when it has been
    /// set.
    /// </summary>
    public string Kind { get; set; } = "";
    public string? Code { get; set; }
    public long? UntilMs { get; set; }
    public long? Elapsed { get; set; }
    public long? Delta { get; set; }
    public long? Threshold { get; set; }
    public long? Skew { get; set; }
    public long? Tolerance { get; set; }
    public string? Boot { get; set; }
    public string? Message { get; set; }
}
