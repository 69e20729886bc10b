using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

/// <summary>
/// The SOURCE-GENERATED serializer for the authority's own on-disk
/// records. Properties that are null are not written, timestamps go
/// through <see cref="EpochMillisecondsJsonConverter" /> and optional
/// flags through <see cref="BoolOrNullJsonConverter" />.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = [typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter)])]
[JsonSerializable(typeof(PolicyProposal))]
[JsonSerializable(typeof(PolicyDecision))]
[JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
[JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
[JsonSerializable(typeof(RemovalGateAnswer))]
public sealed partial class AuthorityJson : JsonSerializerContext;
