/*
 * The System.Text.Json source-generated context that StreakLedger's ToJson and FromJson save and
 * reload the ledger through.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Streak;

/// <summary>Serializes the streak ledger with generated code, in the same shape as the streak keeper's file.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(StreakLedger))]
public sealed partial class StreakJson : JsonSerializerContext;
