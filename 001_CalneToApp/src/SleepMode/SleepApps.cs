/*
 * Gathers the apps a user can pick: Store packages with launch entries and desktop programs found
 * through Start menu shortcuts, and separately the ids of apps with an open main window. Store ids
 * are built locally from the package family, while desktop and running ids come from the
 * background service, which is asked about executable paths in chunks. The installed list is built
 * once on a worker thread, merged by id with Store entries winning, naturally sorted and passed to
 * AppIcons. Every source skips entries that fail instead of failing the whole load.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using CalneTo.App.Shell;
using CalneTo.Core.Guard;
using CalneTo.Core.Ipc;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.SleepMode;

/// <summary>One pickable app.</summary>
public sealed record PickableApp(string Id, string Name, bool WindowsOwn = false,
    bool NeverRested = false, string? IconFrom = null);

/// <summary>Installed store and desktop apps, and the ids of running ones.</summary>
internal static class SleepApps
{
    /// <summary>
    /// Holds the first load's task so every caller awaits the same work.
    /// </summary>
    private static Task<IReadOnlyList<PickableApp>>? s_loading;

    /// <summary>Loads the list once; later calls share the same task.</summary>
    public static Task<IReadOnlyList<PickableApp>> LoadAsync() =>
        s_loading ??= Task.Run<IReadOnlyList<PickableApp>>(Load);

    private static async Task<IReadOnlyList<PickableApp>> Load()
    {
        var found = new Dictionary<string, PickableApp>(StringComparer.Ordinal);
        // Store entries go in first, so TryAdd keeps them if a desktop program resolves to an id
        // already present.
        foreach (var app in StoreApps()) found.TryAdd(app.Id, app);
        foreach (var app in await DesktopAppsAsync()) found.TryAdd(app.Id, app);
        var list = found.Values.ToList();
        list.Sort((a, b) => SleepDraft.NaturalCompare(a.Name, b.Name));
        Shell.AppIcons.Know(list);
        return list;
    }

    /// <summary>Store packages with a launch entry; a package that fails is skipped.</summary>
    private static List<PickableApp> StoreApps()
    {
        var list = new List<PickableApp>();
        try
        {
            foreach (var package in new Windows.Management.Deployment.PackageManager().FindPackagesForUser(""))
            {
                try
                {
                    // Frameworks, resources and bundles are not apps.
                    if (package.IsFramework || package.IsResourcePackage || package.IsBundle) continue;
                    // A package with no launch entry has nothing a user can start.
                    if (package.GetAppListEntries().Count == 0) continue;
                    // Unresolved resource names are skipped.
                    var name = package.DisplayName;
                    if (string.IsNullOrWhiteSpace(name) || name.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)) continue;
                    // The family name leaves out version and architecture, so the id stays the
                    // same across updates, while the icon source uses the full name of this exact
                    // package.
                    var family = package.Id.FamilyName;
                    list.Add(new("pkg:" + family, name.Trim(), false,
                        family.StartsWith("windows.immersivecontrolpanel_", StringComparison.OrdinalIgnoreCase),
                        IconFrom: "pkg:" + package.Id.FullName));
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or
                                                 UnauthorizedAccessException or ArgumentException) { }
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or
                                         UnauthorizedAccessException) { }
        // If the package enumeration itself fails, the packages added before the failure are still
        // returned.
        return list;
    }

    /// <summary>Desktop apps from the Start menu shortcuts of all users and this user.</summary>
    private static async Task<List<PickableApp>> DesktopAppsAsync()
    {
        var byPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var linkOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The all-users folder comes first, so when both folders point at the same program its
        // name and shortcut win.
        foreach (var start in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                     Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                 })
        {
            // A missing or unresolved folder is skipped rather than treated as an error.
            if (string.IsNullOrEmpty(start) || !Directory.Exists(start)) continue;
            List<string> links;
            try
            {
                links = Directory.EnumerateFiles(start, "*.lnk",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var link in links)
            {
                var name = Path.GetFileNameWithoutExtension(link);
                if (name.Contains("uninstall", StringComparison.OrdinalIgnoreCase)) continue;
                var target = ShellLinks.Target(link);
                // Only shortcuts that lead to an existing .exe count; document, web and broken
                // shortcuts are dropped.
                if (target is null || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target)) continue;
                if (Path.GetFileName(target).StartsWith("unins", StringComparison.OrdinalIgnoreCase)) continue;
                // linkOf is set only when the path is new, so both dictionaries stay paired with
                // the first shortcut seen for each program.
                if (byPath.TryAdd(target, name)) linkOf[target] = link;
            }
        }
        var paths = byPath.Keys.ToList();
        // ids lines up with paths by index; a null marks a path the service did not identify.
        var ids = await IdentifyAsync(paths);
        var onWindows = new List<PickableApp>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        for (var i = 0; i < paths.Count; i++)
        {
            if (ids[i] is not { } id) continue;
            // The third argument needs only the Windows folder; the fourth needs the file name to
            // be in WindowsParts and the folder check too. The shortcut path is kept as the icon
            // source.
            onWindows.Add(new(id, byPath[paths[i]], WindowsApps.IsInWindowsOwnFolder(paths[i], windows),
                WindowsApps.WindowsParts.Contains(Path.GetFileName(paths[i])) && WindowsApps.IsInWindowsOwnFolder(paths[i], windows),
                linkOf[paths[i]]));
        }
        return onWindows;
    }

    /// <summary>Ids of the apps that have a main window open.</summary>
    public static Task<IReadOnlyList<string>> RunningIdsAsync() => Task.Run<IReadOnlyList<string>>(async () =>
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Only processes with a main window count, so background processes are left out.
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    var file = process.MainModule?.FileName;
                    // The set merges processes started from one executable, ignoring case.
                    if (file is not null) paths.Add(file);
                }
            }
            // A process that exited or is out of reach is skipped.
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or
                                             InvalidOperationException or NotSupportedException) { }
            finally { process.Dispose(); }
        }
        var ids = await IdentifyAsync(paths.ToList());
        var running = new List<string>();
        running.AddRange(ids.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase));   // two copies of one app share an id
        return running;
    });

    /// <summary>Asks the service for ids in chunks of 300 paths.</summary>
    private static async Task<string?[]> IdentifyAsync(IReadOnlyList<string> paths)
    {
        var ids = new string?[paths.Count];
        // For example, 650 paths go out as three asks of 300, 300 and 50, each with its own 10
        // second limit.
        for (var start = 0; start < paths.Count; start += 300)
        {
            var chunk = paths.Skip(start).Take(300).ToList();
            var body = JsonSerializer.Serialize(new IdentifyAsk(chunk), AgentJson.Default.IdentifyAsk);
            var (answer, _, _) = await ServiceClient.AskAsync("identify", body, TimeSpan.FromSeconds(10));
            // A failed or empty answer leaves that chunk's slots null and the loop moves on to the
            // next chunk.
            if (answer is not { Ok: true }) continue;
            if (answer.Body is not { } reply) continue;
            try
            {
                var result = JsonSerializer.Deserialize<IdentifyAnswer>(reply, AgentJson.Default.IdentifyAnswer);
                if (result is not null)
                    for (var i = 0; i < chunk.Count && i < result.Ids.Count; i++)
                        ids[start + i] = result.Ids[i];
            }
            catch (JsonException) { }
        }
        return ids;
    }
}
