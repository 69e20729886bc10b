/*
 * Records for a browsing-status payload read through System.Text.Json: a carried flag plus an
 * optional browsers list that stays null when the field is absent.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Protect;

// The browsing status as it comes over the wire, with each browser's state as a string.
#region Day 0
public sealed record BrowsingStatus(
    [property: JsonPropertyName("carried")] bool Carried,
    [property: JsonPropertyName("browsers")] IReadOnlyList<BrowsingStatus.Browser>? Browsers = null)
{
    /// <summary>
    /// Each entry keeps its state as a raw string, whereas BrowserLink pairs a browser with a typed
    /// BrowserLinkState.
    /// </summary>
    public sealed record Browser(
        [property: JsonPropertyName("browser")] string Name,
        [property: JsonPropertyName("state")] string State);
}
#endregion

// One browser and the state of its link.
#region Day 1
public sealed record BrowserLink(string Browser, BrowserLinkState State);
#endregion
