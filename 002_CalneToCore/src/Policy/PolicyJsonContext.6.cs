using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

// Source-generated metadata for the policy-document DTO graph + the device-state
// store (anti-replay). Timestamps and tri-state booleans go through the
// EpochMilliseconds/BoolOrNull converters.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new[] { typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter) })]
[JsonSerializable(typeof(PolicyDocument))]
[JsonSerializable(typeof(Locks))]
[JsonSerializable(typeof(Sleep))]
[JsonSerializable(typeof(Cooldown))]
[JsonSerializable(typeof(DailyWindow))]
[JsonSerializable(typeof(MacKey))]
[JsonSerializable(typeof(LockCopy))]
[JsonSerializable(typeof(SignedUnlock))]
[JsonSerializable(typeof(TimeToken))]
[JsonSerializable(typeof(UnlockToken))]
[JsonSerializable(typeof(SpentUnlocks))]
[JsonSerializable(typeof(TimeAnchor))]
[JsonSerializable(typeof(TimeProblem))]
public sealed partial class PolicyJsonContext : JsonSerializerContext;
