namespace CalneTo.Core.Extension;

using System.Text.Json.Serialization;

/// <summary>One browser's link to the guard, as the guard knows it.</summary>
public sealed record BrowserLinkStatus(
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("running")] bool Running,
    [property: JsonPropertyName("door")] string Door,
    [property: JsonPropertyName("ask")] string? Ask = null,
    [property: JsonPropertyName("lastBeat")] DateTimeOffset? LastBeat = null,
    [property: JsonPropertyName("talking")] bool Talking = false,
    [property: JsonPropertyName("profiles")] int Profiles = 0,
    [property: JsonPropertyName("version")] string? Version = null,
    [property: JsonPropertyName("state")] string? State = null,
    [property: JsonPropertyName("siteAccess")] bool? SiteAccess = null,
    [property: JsonPropertyName("incognitoAllowed")] bool? IncognitoAllowed = null,
    [property: JsonPropertyName("copies")] int? Copies = null,
    [property: JsonPropertyName("copiesOn")] int CopiesOn = 0,
    [property: JsonPropertyName("pausedForPermissions")] bool PausedForPermissions = false,
    [property: JsonPropertyName("tooOld")] bool TooOld = false,
    [property: JsonPropertyName("shadowed")] bool Shadowed = false,
    [property: JsonPropertyName("keptOut")] bool KeptOut = false,
    [property: JsonPropertyName("twoCopies")] bool TwoCopies = false);

/// <summary>Desired browser state.</summary>
public sealed record BrowsersStatus(
    [property: JsonPropertyName("requireCalneTo")] bool RequireCalneTo,
    [property: JsonPropertyName("lockIn")] bool LockIn,
    [property: JsonPropertyName("lockInHolds")] bool LockInHolds,
    [property: JsonPropertyName("doorsGuard")] bool DoorsGuard,
    [property: JsonPropertyName("browsers")] IReadOnlyList<BrowserLinkStatus> Browsers,
    [property: JsonPropertyName("hostRegistered")] bool HostRegistered = true,
    [property: JsonPropertyName("requests")] int Requests = 0);

/// <summary>Taken requests.</summary>
public sealed record TakenRequests(
    [property: JsonPropertyName("requests")] IReadOnlyList<HostRequest> Requests);

/// <summary>Which requests of a batch were applied.</summary>
public sealed record AppliedRequests(
    [property: JsonPropertyName("ids")] IReadOnlyList<string> Ids);
