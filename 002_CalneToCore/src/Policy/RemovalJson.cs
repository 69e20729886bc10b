using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = new[] { typeof(EpochMillisecondsJsonConverter), typeof(BoolOrNullJsonConverter) })]
[JsonSerializable(typeof(RemovalMarker))]
internal sealed partial class RemovalJson : JsonSerializerContext {
}
