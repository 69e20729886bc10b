using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>A cover pass asked for a browser.</summary>
public sealed record PassAsk([property: JsonPropertyName("browser")] string Browser);

/// <summary>What the door answered for a cover pass.</summary>
public sealed record PassAnswer(
    [property: JsonPropertyName("open")] bool Open,
    [property: JsonPropertyName("closes")] DateTimeOffset? Closes = null,
    [property: JsonPropertyName("again")] DateTimeOffset? Again = null);
