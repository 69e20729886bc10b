/*
 * Holds one status report from the browser extension, read from JSON by the names in its
 * attributes. Absent fields keep their defaults, so a report without "browser" reads as "other"
 * and one without "state" counts as protecting. NativeMessage.IsSilent compares At against the
 * current time.
 */
using System;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

public sealed record Beat
{
    [JsonPropertyName("browser")] public string Browser { get; init; } = "other";
    [JsonPropertyName("extensionVersion")] public string ExtensionVersion { get; init; } = "";
    [JsonPropertyName("incognitoAllowed")] public bool? IncognitoAllowed { get; init; }
    [JsonPropertyName("siteAccess")] public bool? SiteAccess { get; init; }
    [JsonPropertyName("rulesVersion")] public string RulesVersion { get; init; } = "";
    [JsonPropertyName("at")] public DateTimeOffset At { get; init; }
    [JsonPropertyName("blockedSinceLaunch")] public int BlockedSinceLaunch { get; init; }

    [JsonPropertyName("profile")] public string Profile { get; init; } = "";
    [JsonPropertyName("state")] public string State { get; init; } = "on";
    [JsonPropertyName("lastBlocked")] public string LastBlocked { get; init; } = "";
    [JsonPropertyName("lastBlockedAt")] public DateTimeOffset? LastBlockedAt { get; init; }
    [JsonPropertyName("closedAt")] public DateTimeOffset? ClosedAt { get; init; }

    /// <summary>
    /// True only for "on" or null, and a JSON null overrides the default. Any other text, including
    /// "On", means not protecting.
    /// </summary>
    [JsonIgnore] public bool Protecting => State is null or "on";
}
