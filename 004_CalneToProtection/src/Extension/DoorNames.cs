/*
 * Names the hosts a shut Door still lets a browser reach: CalneTo's own connect page and the store
 * each locked browser installs CalneTo from, taken from the addresses BrowserLinks gives.
 */
using CalneTo.Core.Extension;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Extension;

/// <summary>The names a shut Door keeps reachable, so the way back in stays open.</summary>
public static class DoorNames
{
    /// <summary>The hosts of CalneTo's connect page and of every locked browser's store listing.</summary>
    public static IReadOnlyList<string> Reachable { get; } =
        [.. new[] { BrowserLinks.Connect }
            .Concat(LockedBrowsers.All.Select(BrowserLinks.Listing))
            .Select(url => new Uri(url).Host.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)];

    /// <summary>Whether a name is one of them or sits under one.</summary>
    public static bool Covers(string name) =>
        HostName.Normalised(name) is { } host
        && Reachable.Any(r => host == r || host.EndsWith("." + r, StringComparison.Ordinal));
}
