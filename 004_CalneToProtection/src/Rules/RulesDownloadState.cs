/*
 * Records one channel's ETag with its version, adoption flag, failure count and next check time
 * under camelCase JSON names. All members are init-only, so updates make a new record.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Protection.Rules;

/// <summary>Per-channel download progress.</summary>
public sealed record RulesDownloadState
{
    [JsonPropertyName("etag")] public string? ETag { get; init; }
    /// <summary>The version the ETag was issued for.</summary>
    [JsonPropertyName("etagVersion")] public ulong? ETagVersion { get; init; }
    [JsonPropertyName("adopted")] public bool Adopted { get; init; }
    [JsonPropertyName("failures")] public int Failures { get; init; }
    [JsonPropertyName("nextCheck")] public DateTimeOffset? NextCheck { get; init; }
}
