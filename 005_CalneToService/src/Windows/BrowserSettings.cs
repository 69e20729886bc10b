/*
 * Holds what the lock-in writes into the browsers' machine policy and does the JSON work on the
 * ExtensionSettings values. LockIn turns off user-level native messaging hosts in the Chromium
 * browsers, so no user's own host can stand in front of CalneTo's. Merge adds CalneTo's
 * extension as force-installed to an ExtensionSettings value, keeping every other entry; Unmerge
 * takes away only what Merge added; Holds tells whether the entry is still in force.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Extension;

namespace CalneTo.Service.Windows;

/// <summary>
/// The browser policy held while the lock-in is on.
/// </summary>
internal static class BrowserSettings
{
    private const string Policies = @"SOFTWARE\Policies\";

    /// <summary>Values written only while locked in.</summary>
    public static readonly PolicyValue[] LockIn =
    [
        new(Policies + @"Google\Chrome", "NativeMessagingUserLevelHosts", 0),
        new(Policies + @"Microsoft\Edge", "NativeMessagingUserLevelHosts", 0),
        new(Policies + @"BraveSoftware\Brave", "NativeMessagingUserLevelHosts", 0),
        new(Policies + @"Chromium", "NativeMessagingUserLevelHosts", 0),
    ];

    /// <summary>The policy keys whose ExtensionSettings value carries CalneTo's entry.</summary>
    public static readonly string[] ExtensionSettingsKeys =
    [
        Policies + @"Google\Chrome",
        Policies + @"Microsoft\Edge",
        Policies + @"BraveSoftware\Brave",
        Policies + @"Mozilla\Firefox",
    ];

    /// <summary>CalneTo's entries for one kind of browser: its id and how it is installed.</summary>
    private static Dictionary<string, JsonObject> Ours(bool firefox) => firefox
        ? new()
        {
            [CalneToExtension.FirefoxId] = new JsonObject
            {
                ["installation_mode"] = "force_installed",
                ["install_url"] = "https://addons.mozilla.org/firefox/downloads/latest/calneto/latest.xpi",
            },
        }
        : new()
        {
            [CalneToExtension.ChromeId] = new JsonObject
            {
                ["installation_mode"] = "force_installed",
                ["update_url"] = "https://clients2.google.com/service/update2/crx",
            },
        };

    /// <summary>Whether the value still force-installs CalneTo's extension.</summary>
    public static bool Holds(string? value, bool firefox)
    {
        if (Read(value) is not { } all) return false;
        return Ours(firefox).Keys.All(id => all[id] is JsonObject entry
            && entry["installation_mode"]?.GetValueKind() == JsonValueKind.String
            && entry["installation_mode"]!.GetValue<string>() == "force_installed");
    }

    /// <summary>
    /// The value with CalneTo's entries put in, and the ids that were added or replaced; null when
    /// they all hold already. A value that isn't a JSON object is replaced whole.
    /// </summary>
    public static (string Value, string[] Added)? Merge(string? before, bool firefox)
    {
        if (Holds(before, firefox)) return null;
        JsonObject all = Read(before) ?? new JsonObject();
        var added = new List<string>();
        foreach (var (id, entry) in Ours(firefox))
        {
            all[id] = entry;
            added.Add(id);
        }
        return (all.ToJsonString(), [.. added]);
    }

    /// <summary>
    /// The value without the entries CalneTo added; null when nothing is left of a value that
    /// wasn't there before.
    /// </summary>
    public static string? Unmerge(string? now, string[] added, bool had)
    {
        JsonObject? all = Read(now);
        if (all is null) return had ? now : null;
        foreach (var id in added) all.Remove(id);
        return all.Count == 0 && !had ? null : all.ToJsonString();
    }

    private static JsonObject? Read(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return JsonNode.Parse(value) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
