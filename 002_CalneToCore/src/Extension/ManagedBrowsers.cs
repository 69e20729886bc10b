/*
 * Decides, from values a caller reads out of a browser's policy store, whether policy blocks the
 * extension or its native helper. PolicyKey gives the key to read under, and KeepsOut reads only
 * through the two lookups it is handed, so it never touches the store itself. Firefox is judged
 * from one JSON setting, and the other browsers from block and allow lists.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Extension;

/// <summary>
/// Reads the group policy an administrator has put on a browser, to tell whether it keeps
/// the extension out.
/// </summary>
public static class ManagedBrowsers
{
    /// <summary>The policy key a locked browser reports its extension settings under.</summary>
    public static string PolicyKey(LockedBrowser browser) => browser switch
    {
        LockedBrowser.Chrome => @"SOFTWARE\Policies\Google\Chrome",
        LockedBrowser.Edge => @"SOFTWARE\Policies\Microsoft\Edge",
        LockedBrowser.Brave => @"SOFTWARE\Policies\BraveSoftware\Brave",
        _ => @"SOFTWARE\Policies\Mozilla\Firefox",
    };

    /// <summary>
    /// Whether the browser's policy keeps the extension, or the program it talks to, out of
    /// it. <paramref name="list"/> returns what it reports under a policy value;
    /// <paramref name="value"/> what it reports for a setting.
    /// </summary>
    public static bool KeepsOut(
        LockedBrowser browser,
        Func<string, IReadOnlyList<string>> list,
        Func<string, string?> value)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(value);
        if (browser == LockedBrowser.Firefox)
        {
            // Firefox keeps the whole list under one policy, keyed by the add-on's id.
            string? raw = value("ExtensionSettings");
            // A missing or whitespace-only setting means no policy, so nothing is kept out.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }
            try
            {
                // Valid JSON that is not an object, such as an array, counts as no policy;
                // malformed JSON throws and is caught below.
                if (JsonNode.Parse(raw) is not JsonObject all)
                {
                    return false;
                }
                // The add-on's own entry wins over the wildcard; with neither, the indexer yields
                // null and Blocked returns false.
                JsonNode? entry = all.ContainsKey("calneto@calneto.app") ? all["calneto@calneto.app"] : all["*"];
                return Blocked(entry);
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
        }
        // Edge has its own id; Chrome and Brave share the other.
        string id = browser == LockedBrowser.Edge ? "olgkfaojefofngmceomgkccnegaligkl" : "gnhpojlfpbcmdeakbncoafkhfkokcjah";
        IReadOnlyList<string> block = list("ExtensionInstallBlocklist");
        IReadOnlyList<string> allow = list("ExtensionInstallAllowlist");
        // A wildcard block holds unless the id is allowlisted, but an explicit block of the id
        // holds even when it is allowlisted.
        if (block.Contains(id) || (block.Contains("*") && !allow.Contains(id)))
        {
            return true;
        }
        // Even with the extension allowed, the native host can still be barred by the same
        // block-and-allow rule.
        IReadOnlyList<string> nativeBlock = list("NativeMessagingBlocklist");
        IReadOnlyList<string> nativeAllow = list("NativeMessagingAllowlist");
        return nativeBlock.Contains("in.brideza.calneto")
            || (nativeBlock.Contains("*") && !nativeAllow.Contains("in.brideza.calneto"));
    }

    /// <summary>A Firefox policy entry says how the add-on is kept.</summary>
    private static bool Blocked(JsonNode? entry) =>
        entry is JsonObject obj
        && obj["installation_mode"] is { } mode
        && mode.GetValueKind() == System.Text.Json.JsonValueKind.String
        && mode.GetValue<string>() == "blocked";
}
