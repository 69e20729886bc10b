/*
 * Writes browser policy values under HKLM and records, in a state key, what each value was before
 * the first change so it can be put back. Ensure always writes the Base values. It then either
 * writes the lock-in values and merges extension entries, or puts both back from the records.
 * LockInHolds checks that the lock-in values and extension settings are still as written. Remove
 * puts everything back and deletes the state key last, because every restore reads its record from
 * it.
 */
using System.Globalization;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CalneTo.Core.Extension;

namespace CalneTo.Service.Windows;

/// <summary>Browser policy values: ones always written, ones held only while locked in, and extension settings merged with what was there.</summary>
[SupportedOSPlatform("windows")]
internal sealed class BrowserPolicy(ILogger logger)
{
    private const string StateKey = @"SOFTWARE\CalneTo\State\BrowserPolicies";
    private const string Policies = @"SOFTWARE\Policies\";
    /// <summary>
    /// Records that no value existed before; a recorded value always starts with its kind and a
    /// colon, so it can never equal this mark.
    /// </summary>
    private const string MissingMark = "<none>";

    private readonly ILogger _logger = logger;

    /// <summary>Ensures every value, lets go of the held-down ones (<paramref name="lockIn"/> false) or writes the held-down ones too, and says how many values changed.</summary>
    public int Ensure(bool lockIn = false)
    {
        var changed = 0;
        // Holds one record per changed value, named "policy key|value name", plus the lists of
        // extension entries that were added.
        using var state = Registry.LocalMachine.CreateSubKey(StateKey, true)!;
        foreach (var setting in Base)
        {
            changed += Write(state, setting);
        }
        if (lockIn)
        {
            foreach (var setting in BrowserSettings.LockIn)
            {
                changed += Write(state, setting);
            }
            foreach (var path in BrowserSettings.ExtensionSettingsKeys)
            {
                changed += Merge(state, path);
            }
        }
        else
        {
            foreach (var setting in BrowserSettings.LockIn)
            {
                changed += Restore(state, setting);
            }
            foreach (var path in BrowserSettings.ExtensionSettingsKeys)
            {
                changed += Unmerge(state, path);
            }
        }
        // A repeat call with everything in place changes nothing and returns 0, since Write skips
        // equal values and Restore skips unrecorded ones.
        if (changed > 0)
        {
            _logger.LogInformation("Browser policy (re)written: {Count} values.", changed);
        }
        return changed;
    }

    /// <summary>Whether every value is still the one we write, so a user's or another tool's change to one of them is noticed.</summary>
    public static bool LockInHolds()
    {
        foreach (var setting in BrowserSettings.LockIn)
        {
            using var key = Registry.LocalMachine.OpenSubKey(setting.Key);
            // A missing key or value reads as null, which never equals the expected text, so it
            // counts as not holding.
            if (object.Equals(key?.GetValue(setting.Name)?.ToString(), setting.Text) == false)
            {
                return false;
            }
        }
        foreach (var path in BrowserSettings.ExtensionSettingsKeys)
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            if (!BrowserSettings.Holds(key?.GetValue("ExtensionSettings") as string, path == Policies + "Mozilla\\Firefox"))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A value of our own has its parent created with it; one we changed had its own key's value recorded first, so it can be set back to what it was (or removed, if there was none).</summary>
    private static int Write(RegistryKey state, PolicyValue setting)
    {
        using var key = Registry.LocalMachine.CreateSubKey(setting.Key, true)!;
        var recorded = key.GetValue(setting.Name);
        // Values are compared by their text form, so a number read back is matched as its decimal
        // text.
        if (object.Equals(recorded?.ToString(), setting.Text))
        {
            return 0;
        }
        var mark = setting.Key + "|" + setting.Name;
        // Only the first change is recorded, so a later rewrite, after something else altered the
        // value, keeps the original; a prior string "automatic" is stored as "String:automatic".
        if (state.GetValue(mark) == null)
        {
            state.SetValue(mark, recorded == null ? MissingMark : $"{key.GetValueKind(setting.Name)}:{recorded}");
        }
        key.SetValue(setting.Name, setting.Value, setting.IsNumber ? RegistryValueKind.DWord : RegistryValueKind.String);
        return 1;
    }

    /// <summary>Writes back what was recorded (or removes our value if there was nothing), forgets the record, and returns 1 if there was one to act on.</summary>
    private static int Restore(RegistryKey? state, PolicyValue setting, bool unrecordedToo = false)
    {
        var mark = setting.Key + "|" + setting.Name;
        var was = state?.GetValue(mark) as string;
        if (was == null && !unrecordedToo)
        {
            return 0;
        }
        was ??= MissingMark;
        using (var key = Registry.LocalMachine.OpenSubKey(setting.Key, true))
        {
            if (key != null)
            {
                if (was == MissingMark)
                {
                    // Remove what is still ours, leave a value something else has put there alone.
                    if (object.Equals(key.GetValue(setting.Name)?.ToString(), setting.Text))
                    {
                        key.DeleteValue(setting.Name, false);
                    }
                }
                else
                {
                    // The split is at the first colon, after the kind, so a value with colons of
                    // its own survives: "String:a:b" gives String and "a:b".
                    var separator = was.IndexOf(':', StringComparison.Ordinal);
                    var kind = Enum.Parse<RegistryValueKind>(was[..separator]);
                    var value = was[(separator + 1)..];
                    // A DWord record is parsed back to int with the invariant culture; any other
                    // kind is written back as its text.
                    key.SetValue(setting.Name, kind == RegistryValueKind.DWord ? int.Parse(value, CultureInfo.InvariantCulture) : value, kind);
                }
            }
        }
        // The record goes even when the policy key no longer exists, and 1 is still returned.
        state?.DeleteValue(mark, false);
        return 1;
    }

    /// <summary>Puts our entries in the list, without losing a line anyone already put there; 1 if anything changed.</summary>
    private static int Merge(RegistryKey state, string path)
    {
        var firefox = path == Policies + "Mozilla\\Firefox";
        using var key = Registry.LocalMachine.CreateSubKey(path, true)!;
        var before = key.GetValue("ExtensionSettings") as string;
        // A null result means nothing needs adding, so nothing is written.
        if (BrowserSettings.Merge(before, firefox) is not var (value, added))
        {
            return 0;
        }
        var mark = path + "|ExtensionSettings";
        if (state.GetValue(mark) == null)
        {
            // Only whether a value existed is recorded here, not its text; Unmerge passes that on
            // as had.
            state.SetValue(mark, before == null ? MissingMark : "String:");
        }
        // What we added, kept across runs, so ours and only ours are taken away later.
        var ours = (state.GetValue(mark + "#added") as string[] ?? []).Union(added).ToArray();
        // The record is written before the policy value, so the added entries are on record even
        // if that write fails.
        state.SetValue(mark + "#added", ours, RegistryValueKind.MultiString);
        key.SetValue("ExtensionSettings", value, RegistryValueKind.String);
        return 1;
    }

    /// <summary>Takes away what we added, keeping whatever else is there; 1 if there was anything of ours.</summary>
    private static int Unmerge(RegistryKey? state, string path)
    {
        var mark = path + "|ExtensionSettings";
        // No record of added entries means nothing of ours is there, and 0 is returned.
        if (state?.GetValue(mark + "#added") is not string[] added)
        {
            return 0;
        }
        var before = state.GetValue(mark) as string;
        // A null result from BrowserSettings.Unmerge deletes the value entirely instead of leaving
        // an empty one.
        var had = before is not null and not MissingMark;
        using (var key = Registry.LocalMachine.OpenSubKey(path, true))
        {
            if (key != null)
            {
                var now = BrowserSettings.Unmerge(key.GetValue("ExtensionSettings") as string, added, had);
                if (now == null)
                {
                    key.DeleteValue("ExtensionSettings", false);
                }
                else
                {
                    key.SetValue("ExtensionSettings", now, RegistryValueKind.String);
                }
            }
        }
        state.DeleteValue(mark + "#added", false);
        state.DeleteValue(mark, false);
        return 1;
    }

    /// <summary>Takes back what we will not hold (at unprotect), not touching what somebody else changed, and says so.</summary>
    public void Remove()
    {
        // The key is opened without creating it, so state is null when nothing was ever recorded,
        // and only the unrecordedToo restores still act.
        using var state = Registry.LocalMachine.OpenSubKey(StateKey, true);
        foreach (var setting in BrowserSettings.LockIn)
        {
            _ = Restore(state, setting);
        }
        foreach (var path in BrowserSettings.ExtensionSettingsKeys)
        {
            _ = Unmerge(state, path);
        }
        foreach (var setting in Base)
        {
            // At this point our value goes, whether or not the state says it is ours.
            _ = Restore(state, setting, unrecordedToo: true);
        }
        // This runs only after every restore has read its record; false means a missing key raises
        // no error.
        Registry.LocalMachine.DeleteSubKeyTree(StateKey, false);
        _logger.LogInformation("Browser policy taken back.");
    }

    /// <summary>Always written: the browsers' own encrypted DNS off, and Brave's Tor off.</summary>
    private static readonly PolicyValue[] Base =
    [
        new(Policies + @"Google\Chrome", "DnsOverHttpsMode", "off"),
        new(Policies + @"Microsoft\Edge", "DnsOverHttpsMode", "off"),
        new(Policies + @"BraveSoftware\Brave", "DnsOverHttpsMode", "off"),
        new(Policies + @"Chromium", "DnsOverHttpsMode", "off"),
        new(Policies + @"Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0),
        new(Policies + @"Mozilla\Firefox\DNSOverHTTPS", "Locked", 1),
        new(Policies + @"BraveSoftware\Brave", "TorDisabled", 1)
    ];
}
