/*
 * Turns the watcher's status into a BrowsingReach; a missing status or browsing part passes null
 * to BrowsingReach.From.
 */
using CalneTo.Core.Protect;

namespace CalneTo.App.Services;

/// <summary>Reads how far browsing protection reaches from the watcher's status.</summary>
internal static class BrowsingLink
{
    public static BrowsingReach Read(ProtectionWatcher watcher)
    {
        ArgumentNullException.ThrowIfNull(watcher);
        return BrowsingReach.From(watcher.Status?.Browsing);
    }
}
