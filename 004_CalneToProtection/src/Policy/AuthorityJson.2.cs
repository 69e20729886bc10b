using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

[JsonSerializable(typeof(PolicyProposal))]
[JsonSerializable(typeof(PolicyDecision))]
[JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
[JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
[JsonSerializable(typeof(RemovalGateAnswer))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters =
    [
        typeof(EpochMillisecondsJsonConverter),
        typeof(BoolOrNullJsonConverter),
    ])]
public sealed partial class AuthorityJson : JsonSerializerContext;
