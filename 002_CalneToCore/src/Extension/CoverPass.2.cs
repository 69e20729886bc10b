/*
 * Records here are fixed JSON shapes with explicit property names. The source-generated
 * CoverPassJson context serializes them as compact, unindented JSON, reaching PassGrant through
 * CoverPassFile's list, and leaves out any property whose value is null.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// PassAgain is written only when set.
/// </summary>
public sealed record DoorFrontView(
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("ask")] string Ask,
    [property: JsonPropertyName("passAgain")] DateTimeOffset? PassAgain = null);

/// <summary>
/// Closes and Again default to null and are then omitted, so a closed answer with no times
/// serializes as {"open":false}.
/// </summary>
public sealed record PassAnswer(
    [property: JsonPropertyName("open")] bool Open,
    [property: JsonPropertyName("closes")] DateTimeOffset? Closes = null,
    [property: JsonPropertyName("again")] DateTimeOffset? Again = null);

public sealed record PassAsk(
    [property: JsonPropertyName("browser")] string Browser);

/// <summary>
/// Trusted is written only when non-null.
/// </summary>
public sealed record PassGrant(
    [property: JsonPropertyName("person")] string Person,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("boot")] string Boot,
    [property: JsonPropertyName("bootSeconds")] double BootSeconds,
    [property: JsonPropertyName("wall")] DateTimeOffset Wall,
    [property: JsonPropertyName("trusted")] DateTimeOffset? Trusted = null);

/// <summary>
/// An empty list serializes as {"grants":[]}. A null list is left out entirely by the ignore-null
/// setting.
/// </summary>
public sealed record CoverPassFile(
    [property: JsonPropertyName("grants")] IReadOnlyList<PassGrant> Grants);

[JsonSerializable(typeof(CoverPassFile))]
[JsonSerializable(typeof(PassAsk))]
[JsonSerializable(typeof(PassAnswer))]
[JsonSerializable(typeof(DoorFrontView))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
public sealed partial class CoverPassJson : JsonSerializerContext;
