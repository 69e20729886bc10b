using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

/// <summary>
/// JSON source-generation context for every policy value the authority stores or proposes.
/// </summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new[]
    {
        typeof(EpochMillisecondsJsonConverter),
        typeof(BoolOrNullJsonConverter),
    })]
[JsonSerializable(typeof(PolicyProposal))]
[JsonSerializable(typeof(PolicyDecision))]
[JsonSerializable(typeof(PolicyAuthority.StoredDevice))]
[JsonSerializable(typeof(PolicyAuthority.LockUnknownMarker))]
[JsonSerializable(typeof(RemovalGateAnswer))]
public sealed partial class AuthorityJson : JsonSerializerContext;
