using System;
using System.Text.Json.Serialization;
using CalneTo.Core.Extension;

namespace CalneTo.Core.Ipc;

/// <summary>
/// Die Antwort einer Wächter-Entscheidung. Kommt als JSON über den Draht, deshalb hat jedes
/// Feld einen eigenen Namen — <c>camelCase</c>.
/// </summary>
/// <param name="Kind">Die Art der Antwort.</param>
/// <param name="Until">Bis wann die Antwort gilt; kann <c>null</c> sein.</param>
/// <param name="StepsAside">Wegtreten erlaubt.</param>
/// <param name="Warn">Ob gewarnt wird.</param>
/// <param name="Door">Die Tür grafisch; kann <c>null</c> sein.</param>
public sealed record RestAnswer(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("until")] DateTimeOffset? Until,
    [property: JsonPropertyName("stepsAside")] bool StepsAside = false,
    [property: JsonPropertyName("warn")] bool Warn = false,
    [property: JsonPropertyName("door")] DoorFrontView? Door = null);
