/*
 * One copy of the extension found in a browser profile, as BrowserCopies reads it from the
 * browser's own files and as the copies report carries it to the extension.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// One copy of CalneTo in one profile: where it came from (the store or an unpacked folder), its
/// version when the store's folder names it, whether it is switched on, and whether the browser
/// paused it until a new permission is accepted.
/// </summary>
public sealed record CalneToCopy(
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("pausedForPermissions")] bool PausedForPermissions)
{
    /// <summary>A copy whose version is known and older than the first that can connect to this PC.</summary>
    [JsonIgnore]
    public bool TooOldToConnect => System.Version.TryParse(Version, out var version)
        && version < System.Version.Parse(CalneToExtension.FirstConnectingVersion);
}
