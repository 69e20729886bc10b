/*
 * Declares the JSON shapes passed between host and extension, with explicit property names so that
 * serialization never depends on C# naming. ExtensionView computes a change key from three of its
 * fields. WatchAsk carries such a key back from the extension along with the browser's name.
 * CopiesReport groups each browser's copies with the instant they were taken, and it travels apart
 * from that key.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// One <c>ext:config</c> reply — the whole extension display. Field names
/// match the wire exactly: camelCase supplied where the wire disagrees with
/// C# property naming.
///
/// <see cref="Key"/> combines <see cref="PolicyVersion"/>, <see cref="Door"/>
/// and <c>Today.Key</c>, so a door change that bumps neither of the others
/// still yields a new key. The browser-copies state is not part of it.
/// </summary>
public sealed record ExtensionView(
    [property: JsonPropertyName("policyVersion")] long PolicyVersion,
    [property: JsonPropertyName("policy")] string? Policy = null,
    [property: JsonPropertyName("door")] bool? Door = null,
    [property: JsonPropertyName("today")] SitesToday? Today = null,
    [property: JsonPropertyName("group")] string? Group = null,
    [property: JsonPropertyName("verified")] string? Verified = null)
{
    /// <summary>
    /// Interpolation writes a null Door or Today as an empty segment, so version 7 with Door true
    /// and no Today gives "7|True|", while Door false gives "7|False|". Policy, Group and Verified
    /// are not in the key, so a change to them alone leaves it unchanged.
    /// </summary>
    public string Key => $"{PolicyVersion}|{Door}|{Today?.Key}";
}

/// <summary>
/// The extension's request to watch the door instead of polling it.
/// <c>Key</c> is the extension's current door version; <c>Browser</c>
/// names the watching browser.
/// </summary>
public sealed record WatchAsk(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("browser")] string Browser);

/// <summary>
/// One browser and its enabled copies.
/// </summary>
public sealed record BrowserCopiesEntry(
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("copies")] IReadOnlyList<CalneToCopy> Copies);

/// <summary>
/// The current browser + copy state pushed to the extension.
/// <see cref="At"/> is the instant of the answer. Not part of
/// <c>ExtensionView.Key</c>.
/// </summary>
public sealed record CopiesReport(
    [property: JsonPropertyName("browsers")] IReadOnlyList<BrowserCopiesEntry> Browsers,
    [property: JsonPropertyName("at")] DateTimeOffset At);
