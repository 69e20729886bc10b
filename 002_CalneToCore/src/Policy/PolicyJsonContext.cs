using System;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace CalneTo.Core.Policy;

// Generated-metadata JSON context. Options: omit null values
// (DefaultIgnoreCondition = WhenWritingNull) and convert values with
// EpochMillisecondsJsonConverter + BoolOrNullJsonConverter. On-disk key casing is driven by
// each type's explicit [JsonPropertyName] attributes.
/// <summary>Source-generated JSON metadata for the policy types.</summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new Type[] { typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter) })]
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
public sealed partial class PolicyJsonContext : JsonSerializerContext
{
}
