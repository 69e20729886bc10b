/*
 * Policy enums and constants: key holders, lock lengths, rules, channels, plans, time and unlock
 * failures, a boot clock, policy fields and lock display states. Where a converter is attached, it
 * sets the JSON text.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// KeyHolderJsonConverter sets how Ember and Ally appear in JSON, so check it when adding a member.
/// </summary>
[JsonConverter(typeof(KeyHolderJsonConverter))]
public enum KeyHolder
{
    Ember,
    Ally,
}

public enum LockLength { Week, Month, ThreeMonths, SixMonths, Year }

/// <summary>
/// The JSON text for rule kinds comes from RuleKindJsonConverter, not from this enum.
/// </summary>
[JsonConverter(typeof(RuleKindJsonConverter))]
public enum RuleKind
{
    /// <summary>Unlimited — one category allowed forever.</summary>
    Always,
    Limit,
    AllowedAt,
    BlockedAt,
}

[JsonConverter(typeof(ChannelModeJsonConverter))]
public enum ChannelMode
{
    /// <summary>Nothing in this category is treated as unusual.</summary>
    Off,
    Allow,
    Block,
}

/// <summary>
/// No converter is attached, so unless serializer options add one, System.Text.Json writes these as
/// 0, 1 and 2.
/// </summary>
public enum VideoSwitch { YoutubeShorts, InstagramReels, Tiktok }

/// <summary>Five plans; the first four come from the account column plus its ends instant.</summary>
public enum WarriorPlanKind
{
    /// <summary>No column, no end — not known Lifetime either.</summary>
    Free,
    /// <summary>The second answer of two looks the same until it has arrived.</summary>
    Unknown,
    /// <summary>Forever, or an end whose fact never became instant.</summary>
    Lifetime,
    Until,
    PaymentProblem,
}

/// <summary>
/// The generic string converter writes the names below, such as signing_off for SigningOff, and
/// rejects unknown strings when reading.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TimeProblem>))]
public enum TimeProblem
{
    [JsonStringEnumMemberName("offline")]
    Offline,
    [JsonStringEnumMemberName("signing_off")]
    SigningOff,
    [JsonStringEnumMemberName("unreachable")]
    Unreachable,
    [JsonStringEnumMemberName("not_calneto")]
    NotCalneTo,
    [JsonStringEnumMemberName("refused")]
    Refused,
}

public enum TimeRefusal
{
    Malformed,
    BadSignature,
    UnknownSchema,
    WrongNonce,
    TooSlow,
    UnknownKey,
}

/// <summary>
/// The reason an unlock was granted. Wire strings are fixed; the server's enum has
/// no premium_expired. Premium's end is judged from the signed premium-until on the
/// device (and, in v3, from the entitlement), surfacing as LockEnd until that lands.
/// </summary>
public static class UnlockReason
{
    /// <summary>
    /// Each value must match the reason text exactly; editing one breaks matching with the other
    /// side.
    /// </summary>
    public const string EmergencyCode = "emergency_code";
    public const string Partner = "partner";
    public const string LockEnd = "lock_end";
    public const string PlanEnded = "plan_ended";
}

public enum UnlockRefusal
{
    Malformed,
    BadSignature,
    WrongDevice,
    NotYet,
    Expired,
    Spent,
    UnknownSchema,
    UnknownKey,
    WrongAccount,
    BeforeLock,
}

/// <summary>
/// A SecondsSinceBoot reading pairs with the BootSession it was taken in; readings from different
/// sessions count from different boots.
/// </summary>
public interface IBootClock
{
    double SecondsSinceBoot();
    string BootSession();
}

/// <summary>
/// There are twenty-five fields, from AdultBlocker at 0 to SiteRule at 24; inserting one shifts
/// every later value.
/// </summary>
public enum PolicyFieldKind
{
    AdultBlocker,
    Strict,
    SafeDns,
    SafeSearch,
    YouTubeStrict,
    Site,
    Keyword,
    Allow,
    App,
    PrivateWindows,
    NewBrowsers,
    VpnApps,
    VirtualMachines,
    NewApps,
    Mirroring,
    Sleep,
    Morning,
    AutoPanic,
    AIShield,
    UninstallLock,
    LockIn,
    RequireCalneTo,
    KnownApp,
    Video,
    SiteRule,
    RegJson,
    Relock,
    Agent,
    Nag,
}

public enum CountdownUnit { Days, Hours, Minutes }

public enum LockLimitKind { NeedsWarrior, Checking, PaymentProblem, NoLimit, Until }

public enum LockRule { Now, Wait, Held }

public enum OpenerForm { Key, Card }
