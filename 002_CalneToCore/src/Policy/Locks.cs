/*
 * Holds the protection lock state and answers questions about it: whether a lock is still in
 * effect at a given moment, whether the uninstall date is the far-future "no date" value, and what
 * date to show. UninstallUntil feeds IsLocked, IsNoDate, OpensWithProof and ShownUntil, and none
 * of these change state. Copy builds an independent Locks with its own cooldown dictionary. Equals
 * compares every stored field, including each cooldown entry by key and value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// The protection locks: the uninstall lock date, when the uninstall countdown
/// started, the device owner, the named cooldowns and an optional lock opener.
/// </summary>
public sealed class Locks : IEquatable<Locks>
{
    /// <summary>
    /// Protection is locked until this moment. A value in the past means unlocked.
    /// Values at or past <see cref="NoDateFloor"/> are treated as "no date".
    /// </summary>
    [JsonPropertyName("uninstallUntil")]
    public DateTimeOffset? UninstallUntil { get; set; }

    /// <summary>When a standing uninstall countdown was started.</summary>
    [JsonPropertyName("uninstallStartedAt")]
    public DateTimeOffset? UninstallStartedAt { get; set; }

    /// <summary>The device owner's account, or null when none is on file.</summary>
    [JsonPropertyName("owner")]
    public string? Owner { get; set; }

    /// <summary>
    /// The cooldowns, keyed by action name. Setting null stores an empty dictionary.
    /// </summary>
    [JsonPropertyName("cooldowns")]
    public Dictionary<string, Cooldown> Cooldowns
    {
        // The backing field starts as an empty dictionary and the setter replaces null with a new
        // empty one, so Cooldowns is never null and Equals, Copy and GetHashCode can read its
        // Count without a check.
        get => field;
        // AllowNull lets code or a deserializer assign null without a nullable warning, while the
        // getter still promises a non-null dictionary.
        [param: AllowNull] set => field = value ?? [];
    } = [];

    /// <summary>What, if anything, opens this device's locks.</summary>
    [JsonPropertyName("opener")]
    public LockOpener? Opener { get; set; }

    /// <summary>
    /// Whether a lock is in effect relative to <paramref name="now"/>: true when
    /// <see cref="UninstallUntil"/> is set and lies after it.
    /// </summary>
    public bool IsLocked(DateTimeOffset now) => UninstallUntil is { } until && until > now;

    /// <summary>
    /// Whether <paramref name="date"/> falls at or past <see cref="NoDateFloor"/>, and so
    /// is read as the "no date" value rather than a real lock date. There is no upper bound.
    /// </summary>
    public static bool IsNoDate(DateTimeOffset date) => date >= NoDateFloor;

    /// <summary>
    /// Whether an <see cref="Opener"/> is set and <see cref="UninstallUntil"/> holds a
    /// "no date" value.
    /// </summary>
    [JsonIgnore]
    public bool OpensWithProof =>
        Opener is not null && UninstallUntil is { } until && IsNoDate(until);

    /// <summary>
    /// The lock date to show: null when <see cref="OpensWithProof"/> holds, when
    /// <see cref="UninstallUntil"/> is null, or when it is a "no date" value;
    /// otherwise <see cref="UninstallUntil"/>.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? ShownUntil => OpensWithProof || UninstallUntil is not { } u || IsNoDate(u)
        ? null
        : u;

    /// <summary>
    /// The dictionary is new, so adding or removing cooldowns on the copy leaves this instance
    /// untouched. The Cooldown values are the same instances, and their properties are init-only,
    /// so they cannot be reassigned through either Locks. Opener is assigned as the same reference.
    /// </summary>
    public Locks Copy() => new()
    {
        UninstallUntil = UninstallUntil,
        UninstallStartedAt = UninstallStartedAt,
        Owner = Owner,
        Cooldowns = new(Cooldowns),
        Opener = Opener,
    };

    /// <inheritdoc/>
    public bool Equals(Locks? other)
    {
        // The property pattern fails on null, so Equals(null) returns false. Each field of other
        // is captured once and then compared below with its type's equality operator.
        return other
            is {
                // Opener is compared with ==, using whatever equality LockOpener defines. Cooldown
                // values use the record's value equality, so two separately built cooldowns with
                // the same start, end and Provisional flag match.
                UninstallUntil: var untilOther,
                UninstallStartedAt: var startedOther,
                Owner: var ownerOther,
                Opener: var openerOther,
                Cooldowns: { Count: var cooldownsCountOther } cooldownsOther
            }
            && UninstallUntil == untilOther
            && UninstallStartedAt == startedOther
            && Owner == ownerOther
            && Opener == openerOther
            && Cooldowns.Count == cooldownsCountOther
            // With equal counts, every key of this dictionary found with an equal value
            // in the other means both hold the same entries.
            && Cooldowns.All(
                pair =>
                    cooldownsOther!.TryGetValue(pair.Key, out var other) && other == pair.Value
            );
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as Locks);

    /// <inheritdoc/>
    public override int GetHashCode() =>
        HashCode.Combine(UninstallUntil, UninstallStartedAt, Owner, Cooldowns.Count);

    /// <summary>Far-future moment (3000-01-01 UTC) used as the "no date" value for <see cref="UninstallUntil"/>.</summary>
    public static readonly DateTimeOffset NoDate = DateTimeOffset.FromUnixTimeSeconds(
        32503680000
    );

    /// <summary>
    /// Start of the <c>UninstallUntil</c> range read as "no date": anything at or above
    /// this instant, which lies below <see cref="NoDate"/>, counts as that value.
    /// </summary>
    private static readonly DateTimeOffset NoDateFloor = DateTimeOffset.FromUnixTimeSeconds(
        29348006400
    );
}
