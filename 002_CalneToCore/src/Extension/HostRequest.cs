using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>Deltas applied to every profile of this browser; "" = Default, a name/path for that extra profile only.</summary>
public sealed record HostRequest(
    [property: JsonPropertyName("kind")] HostRequestKind Kind,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("sites")] IReadOnlyList<string> Sites,
    [property: JsonPropertyName("keywords")] IReadOnlyList<string> Keywords,
    [property: JsonPropertyName("page")] string? Page,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("id")] string? Id = null);
