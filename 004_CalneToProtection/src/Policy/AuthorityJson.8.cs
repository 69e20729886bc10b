using System.Text.Json.Serialization;

namespace CalneTo.Protection.Policy;

[JsonSerializable(typeof(PolicyProposal))]
[JsonSerializable(typeof(PolicyDecision))]
[JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
[JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
[JsonSerializable(typeof(RemovalGateAnswer))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new[] {
        typeof(Core.Policy.EpochMillisecondsJsonConverter),
        typeof(Core.Policy.BoolOrNullJsonConverter)
    })]
public sealed partial class AuthorityJson : JsonSerializerContext { }
