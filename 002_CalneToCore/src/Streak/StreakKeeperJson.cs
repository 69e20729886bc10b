using System.Text.Json.Serialization;

namespace CalneTo.Core.Streak;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(StreakKept))]
public sealed partial class StreakKeeperJson : JsonSerializerContext;
