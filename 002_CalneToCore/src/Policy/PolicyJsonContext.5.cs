using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// Source-generated serialization context for policy documents and every
/// type reachable from <see cref="PolicyDocument"/>. Null values are omitted
/// on the wire, and the epoch-milliseconds and bool-or-null converters apply
/// to every type in the context.
/// </summary>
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
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = [typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter)]
)]
public sealed partial class PolicyJsonContext : JsonSerializerContext
{
}
