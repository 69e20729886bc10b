/*
 * Defines the JSON shape of link status: one record per browser, and a wrapper that carries
 * overall flags and the list of per-browser records. Each property has a fixed JSON name set by
 * JsonPropertyName, so renaming a C# parameter leaves the wire format unchanged, while editing a
 * name string breaks whatever reads these messages. Only the first three browser values are
 * required; the rest take defaults, so callers can pass just what they know.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// Статус работы по одному браузеру.
public sealed record BrowserLinkStatus(
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("running")] bool Running,
    [property: JsonPropertyName("door")] string Door,
    [property: JsonPropertyName("ask")] string? Ask                                   = null,
    [property: JsonPropertyName("lastBeat")] DateTimeOffset? LastBeat                 = null,
    [property: JsonPropertyName("talking")] bool Talking                              = false,
    [property: JsonPropertyName("profiles")] int Profiles                             = 0,
    [property: JsonPropertyName("version")] string? Version                           = null,
    [property: JsonPropertyName("state")] string? State                               = null,
    [property: JsonPropertyName("siteAccess")] bool? SiteAccess                       = null,
    [property: JsonPropertyName("incognitoAllowed")] bool? IncognitoAllowed           = null,
    [property: JsonPropertyName("copies")] int? Copies                                = null,
    [property: JsonPropertyName("copiesOn")] int CopiesOn                             = 0,
    [property: JsonPropertyName("pausedForPermissions")] bool PausedForPermissions    = false,
    [property: JsonPropertyName("tooOld")] bool TooOld                                = false,
    [property: JsonPropertyName("shadowed")] bool Shadowed                            = false,
    [property: JsonPropertyName("keptOut")] bool KeptOut                              = false,
    [property: JsonPropertyName("twoCopies")] bool TwoCopies                          = false);

/// <summary>
/// Positional record whose constructor parameters become properties; HostRegistered is true and
/// Requests is zero when the caller omits them. Browsers holds one BrowserLinkStatus per browser,
/// and no check here rejects an empty list.
/// </summary>
public sealed record BrowsersStatus(
    [property: JsonPropertyName("requireCalneTo")] bool RequireCalneTo,
    [property: JsonPropertyName("lockIn")] bool LockIn,
    [property: JsonPropertyName("lockInHolds")] bool LockInHolds,
    [property: JsonPropertyName("doorsGuard")] bool DoorsGuard,
    [property: JsonPropertyName("browsers")] IReadOnlyList<BrowserLinkStatus> Browsers,
    [property: JsonPropertyName("hostRegistered")] bool HostRegistered = true,
    [property: JsonPropertyName("requests")] int Requests              = 0);
