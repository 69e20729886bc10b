/*
 * Gathers the fixed identifiers and stateless helpers that an uninstall uses: a delayed cmd
 * clean-up line, a test for whether another product is taking over, and a merge of settings
 * between two policy documents.
 */
using System;
using System.Collections.Generic;

namespace CalneTo.Core.Policy;

/// <summary>
/// Rules for the Windows Installer removal: the service component, the
/// purge copy's name and its clean-up command line, telling an upgrade
/// from a removal, and carrying the earlier settings over.
/// </summary>
public static class MsiRemoval
{
    public const string ServiceComponent = "{4E1F7C2A-9B3D-4C58-A6E0-5D2F8B1C7A93}";

    public const string PurgeCopyName = "CalneTo.Purge.exe";

    /// <summary>
    /// cmd arguments that wait a few seconds, delete the purge copy and
    /// then remove its folder.
    /// </summary>
    public static string PurgeCleanupArguments(string purgeCopy, string folder) =>
        $"/d /c ping -n 4 127.0.0.1 >nul & del /f /q \"{purgeCopy}\" & rmdir \"{folder}\"";

    /// <summary>
    /// Whether any client in the remove's own enumeration names a different
    /// product than the one running. Only parsed GUIDs count; garbage
    /// entries are ignored.
    /// </summary>
    public static bool IsUpgrade(IEnumerable<string> clients, string ownProduct)
    {
        // An ownProduct that does not parse leaves own null, so any client that parses then counts
        // as an upgrade.
        var own = Guid.TryParse(ownProduct, out var guid)
            ? guid
            : (Guid?)null;
        // Example: with own A, the clients [A, "junk", B] return true on reaching B, while [A,
        // "junk"] or an empty list return false.
        foreach (var client in clients)
            if (Guid.TryParse(client, out var other) &&
                (own is null || other != own))
                return true;
        return false;
    }

    /// <summary>
    /// A copy of the current document with the user's settings taken back
    /// from the earlier one.
    /// </summary>
    public static PolicyDocument KeepBack(
        PolicyDocument now, PolicyDocument before)
    {
        // Members not reassigned below, such as Locks, keep the current document's values, so lock
        // state comes from now and not from before.
        var keep = now.Copy();
        var back = before.Copy();
        keep.Blocker = back.Blocker;
        // Only Sites and Keywords are taken back from Lists; any other Lists members stay as they
        // are in the current document.
        keep.Lists.Sites = back.Lists.Sites;
        keep.Lists.Keywords = back.Lists.Keywords;
        keep.Apps = back.Apps;
        keep.Workarounds = back.Workarounds;
        keep.Sleep = back.Sleep;
        keep.Morning = back.Morning;
        keep.AutoPanic = back.AutoPanic;
        keep.Browsers = back.Browsers;
        keep.AIShield = back.AIShield;
        keep.Video = back.Video;
        keep.Sites = back.Sites;
        return keep;
    }
}
