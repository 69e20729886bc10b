using System.Text.Json.Serialization;

namespace CalneTo.Protection.Rules;

/// <summary>The metadata half of a signed rules artifact.</summary>
public sealed record RulesManifest(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("version")] ulong Version,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("url")] string Url);
