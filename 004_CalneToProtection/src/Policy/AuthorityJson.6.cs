using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

[JsonSourceGenerationOptions(
    Converters = new[] { typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter) },
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(PolicyProposal))]
[JsonSerializable(typeof(PolicyDecision))]
[JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
[JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
[JsonSerializable(typeof(RemovalGateAnswer))]
public sealed partial class AuthorityJson : JsonSerializerContext;
