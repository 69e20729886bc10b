/*
 * Builds the version-check request body and reads its response. Body sends platform, version and
 * build, and adds the user id only when it has text. Read turns the response into an
 * AppVersionAnswer plus the optional ask_again_hours.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Updates;

/// <summary>
/// The CalneTo update endpoint, as the apps call it.
/// </summary>
public static class VersionCheck
{
    public const string Path = "app-version/check", Platform = "windows_direct";

    /// <summary>The posted JSON for this build.</summary>
    public static string Body(string version, int build, string userId)
    {
        var body = new JsonObject
        {
            ["platform"] = Platform,
            ["version"] = version,
            ["version_code"] = build
        };
        // A blank or whitespace-only id leaves user_id out entirely.
        if (!string.IsNullOrWhiteSpace(userId))
            body["user_id"] = userId;
        return body.ToJsonString();
    }

    /// <summary>The answer read from the response object, with its
    /// <c>ask_again_hours</c>, or <c>null</c> when it isn’t there to be
    /// read.</summary>
    /// <param name="json">The response object.</param>
    public static (AppVersionAnswer Answer, int? AskAgainHours)? Read(JsonNode? json)
    {
        if (json is not JsonObject root)
            return null;
        var type = Text(root["update_type"]);
        var latest = Text(root["latest_version"]);
        // Both fields are needed. A non-string update_type, or a missing, non-string or blank
        // latest_version, yields null.
        if (type is null || string.IsNullOrWhiteSpace(latest))
            return null;
        // An absent value, a non-number, or a number that doesn't read as an int gives null hours
        // instead of failing the read.
        int? hours = root["ask_again_hours"] is JsonValue n
            && n.GetValueKind() == JsonValueKind.Number && n.TryGetValue<int>(out int h) ? h : null;
        return (new AppVersionAnswer(type, latest), hours);
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>() : null;
}
