/*
 * Keeps the allowed apps in a tab-separated text file in the data folder, one line per app holding
 * its time, id and name. Note reads the kept list, lets AllowedApps.Noted add the new app, then
 * rewrites the whole file. Read drops any line that doesn't parse instead of failing.
 */
using System.Globalization;
using CalneTo.Core.Protect;

namespace CalneTo.App.Services;

public static class AllowedAppsMemory
{
    private static string File => Path.Combine(AppInfo.DataFolder, "allowed-apps.txt");

    /// <summary>The allowed apps kept across runs; a missing or unreadable file reads as none.</summary>
    public static IReadOnlyList<AllowedApp> Read()
    {
        try
        {
            if (!System.IO.File.Exists(File)) return [];
            var apps = new List<AllowedApp>();
            foreach (var line in System.IO.File.ReadAllLines(File))
            {
                // A line needs exactly three fields and a non-empty id, so a stray tab or a bad
                // time drops only that line.
                var parts = line.Split('\t');
                if (parts.Length == 3
                    && parts[1].Length > 0
                    && DateTimeOffset.TryParse(parts[0], CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var at))
                    apps.Add(new AllowedApp(parts[1], parts[2], at));
            }
            return apps;
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>Note an app in the kept list and save the whole list.</summary>
    public static IReadOnlyList<AllowedApp> Note(string id, string name)
    {
        var queued = AllowedApps.Noted(Read(), id, name, DateTimeOffset.Now);
        try
        {
            Directory.CreateDirectory(AppInfo.DataFolder);
            // The round-trip "o" format matches the RoundtripKind parse in Read, so the offset
            // comes back unchanged.
            System.IO.File.WriteAllLines(File, queued.Select(a => string.Join('\t',
                a.At.ToString("o", CultureInfo.InvariantCulture), Clean(a.Id), Clean(a.Name))));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // The noted list is returned even when saving failed, so this run still sees it even
        // though the next Read may not.
        return queued;
    }

    /// <summary>
    /// Tabs and line breaks would split fields or lines on reading, so they become spaces.
    /// </summary>
    private static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
}
