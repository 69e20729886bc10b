using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new[] { typeof(CalneTo.Core.Policy.EpochMillisecondsJsonConverter), typeof(CalneTo.Core.Policy.BoolOrNullJsonConverter) })]
[JsonSerializable(typeof(PolicyProposal))]
[JsonSerializable(typeof(PolicyDecision))]
[JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
[JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
[JsonSerializable(typeof(RemovalGateAnswer))]
public sealed partial class AuthorityJson : JsonSerializerContext;
