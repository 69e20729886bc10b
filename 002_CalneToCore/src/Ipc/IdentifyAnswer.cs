using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Ipc;

/// <summary>
/// Frage nach der Erkennung einer Reihe von Pfaden.
/// </summary>
/// <param name="Paths">Die zu erkennenden Pfade.</param>
public sealed record IdentifyAsk([property: JsonPropertyName("paths")] IReadOnlyList<string> Paths);

/// <summary>
/// Die erkannten Ids zur Frage.
/// </summary>
public sealed record IdentifyAnswer([property: JsonPropertyName("ids")] IReadOnlyList<string> Ids);
