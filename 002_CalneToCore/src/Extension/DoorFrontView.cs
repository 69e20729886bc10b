using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// The front door's view of itself: which browser, what it would be asking for, and, when
/// known, when a pass may be had again.
/// </summary>
public sealed record DoorFrontView(
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("ask")] string Ask,
    [property: JsonPropertyName("passAgain")] DateTimeOffset? PassAgain = null);
