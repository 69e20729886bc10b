using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Ipc;

/// <summary>
/// Frage nach Besuchsdauern – die Rückfrage an den Wächter.
/// </summary>
/// <param name="Ids">Die zu prüfenden Ids.</param>
public sealed record UsageAsk([property: JsonPropertyName("ids")] IReadOnlyList<string> Ids);

/// <summary>
/// Sekunden je Id, dazu <c>trusted</c>: ob die Zahlen vertrauenswürdig sind.
/// </summary>
public sealed record UsageAnswer(
    [property: JsonPropertyName("seconds")] IReadOnlyList<double> Seconds,
    [property: JsonPropertyName("trusted")] bool Trusted);
