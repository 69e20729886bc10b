/*
 * Builds the list of browsers on this PC from the StartMenuInternet registrations in three
 * registry views, plus a Tor Browser found on the desktop. All paths go to the agent in one
 * request, and any path it leaves unanswered is identified here from its signature and version
 * details. Each path also gets an engine check from the libraries near it. The candidates are then
 * passed to OtherBrowsers.Found with the CalneTo install folder and the Windows folder, and the
 * result is paired with the executable that opens http links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Win32;
using CalneTo.Core.Guard;
using CalneTo.Core.Ipc;
using CalneTo.Core.Protect;

namespace CalneTo.App.Protect;

// The browsers on this PC for the "Other browsers" list, and the executable the default web page opens in
internal sealed record BrowsersOnThisPc(IReadOnlyList<FoundBrowser> Found, string DefaultPath);

// Reads the browsers registered with the system, plus the Tor Browser on the desktop, and identifies
// each through the installed agent or, where it has no answer, by the program's own signature
internal static class OtherBrowsersScan
{
    /// <summary>
    /// Read in the 64-bit and 32-bit machine views and in the user's hive
    /// </summary>
    const string Clients = @"SOFTWARE\Clients\StartMenuInternet";

    /// <summary>
    /// Runs the whole scan on the thread pool so registry, file and agent work stays off the
    /// caller's thread
    /// </summary>
    public static Task<BrowsersOnThisPc> ReadAsync() => Task.Run(ReadNow);

    static async Task<BrowsersOnThisPc> ReadNow()
    {
        var registered = Registered();

        // The agent identifies what it can; what it cannot answer is read here
        var paths = registered.Keys.ToList();
        var tor = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
                               "Tor Browser", "Browser", "firefox.exe");
        // A Tor Browser that is already registered keeps its registered name and is not listed
        // twice
        if (File.Exists(tor) && !registered.ContainsKey(tor)) paths.Add(tor);
        // The ids array has one slot per path in the same order, so index i below refers to the
        // same browser in both
        var ids = await IdentifyAsync(paths);

        // Registered first, Tor after
        var found = new List<BrowserCandidate>();
        for (var i = 0; i < paths.Count; i++)
        {
            // Only the appended desktop path can be missing from the registrations, so it is the
            // one named Tor Browser
            var name = registered.TryGetValue(paths[i], out var n) ? n : "Tor Browser";
            var engine = HasEngine(paths[i]);
            // An agent id wins; without one, the signature is read locally
            ProgramFacts facts = ids[i] is { } id
                ? BrowserIdentity.FactsFromId(paths[i], id, engine)
                : OwnReading(paths[i], engine);
            found.Add(new BrowserCandidate(facts, registered.ContainsKey(paths[i]), name));
        }

        var windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        var own = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "CalneTo");
        return new BrowsersOnThisPc(OtherBrowsers.Found(found, own, windows), DefaultBrowser());
    }

    /// Each registered browser's display name, keyed by the executable its registration names
    static Dictionary<string, string> Registered()
    {
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first hit, so for the same executable (case-insensitive) the 64-bit
        // machine entry beats the 32-bit one, which beats the user's
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64),
                                             (RegistryHive.LocalMachine, RegistryView.Registry32),
                                             (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            // A view that cannot be read is skipped and the remaining views are still scanned
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var clients = root.OpenSubKey(Clients);
                if (clients is null) continue;
                foreach (var sub in clients.GetSubKeyNames())
                {
                    using var entry = clients.OpenSubKey(sub);
                    using var command = entry?.OpenSubKey(@"shell\open\command");
                    if (BrowserIdentity.ExeInCommand(command?.GetValue(null) as string) is not { } path) continue;
                    // The display name is the entry's default value, or the subkey name when it
                    // has none
                    found.TryAdd(path, entry?.GetValue(null) as string ?? sub);
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return found;
    }

    /// The executable the default web page (http) opens in: the user's choice names its program id,
    /// whose open command names the executable
    static string? DefaultBrowser()
    {
        try
        {
            using var choice = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
            // No user choice or an empty program id means there is no default to report
            if (choice?.GetValue("ProgId") is not string id || id.Length == 0) return null;
            using var command = Registry.ClassesRoot.OpenSubKey(id + @"\shell\open\command");
            return BrowserIdentity.ExeInCommand(command?.GetValue(null) as string);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    /// The program's own signature and version reading, for a browser the agent did not identify
    static ProgramFacts OwnReading(string path, bool engine)
    {
        try
        {
            // A missing file still yields facts, with no publisher or version names but with the
            // engine flag
            if (!File.Exists(path)) return new ProgramFacts(path, null, null, null, engine, default, 0, false);
            // An unsigned file makes this throw a CryptographicException, which ends in the same
            // empty facts as a missing file
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var publisher = cert.GetNameInfo(X509NameType.SimpleName, false);
            var info = FileVersionInfo.GetVersionInfo(path);
            return new ProgramFacts(path, publisher, info.ProductName,
                                    info.OriginalFilename, engine, default, 0, false);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
            or IOException or UnauthorizedAccessException)
        {
            return new ProgramFacts(path, null, null, null, engine, default, 0, false);
        }
    }

    /// A browser's engine shows in its libraries, beside the executable or in one of its version folders
    static bool HasEngine(string path)
    {
        try
        {
            var root = Path.GetDirectoryName(path);
            if (root is null || !Directory.Exists(root)) return false;
            if (BrowserIdentity.HasEngine(Directory.EnumerateFiles(root, "*.dll"))) return true;
            // Only the first 8 version folders are searched, and only 400 libraries in each, to
            // bound the work on large installs
            foreach (var folder in Directory.EnumerateDirectories(root).Where(BrowserIdentity.IsVersionFolder).Take(8))
                if (BrowserIdentity.HasEngine(Directory.EnumerateFiles(folder, "*.dll").Take(400))) return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return false;
    }

    /// Asks the agent to identify the paths in one request; a path without an answer stays null
    static async Task<string?[]> IdentifyAsync(IReadOnlyList<string> paths)
    {
        // Every slot starts null, so any failure below leaves those paths to the local reading
        var ids = new string?[paths.Count];
        if (paths.Count == 0) return ids;

        // Only the first 300 paths are sent; any beyond that keep a null id
        var chunk = paths.Take(300).ToList();
        var body = System.Text.Json.JsonSerializer.Serialize(new IdentifyAsk(chunk), AgentJson.Default.IdentifyAsk);
        var (answer, _, _) = await ServiceClient.AskAsync("identify", body, TimeSpan.FromSeconds(10));
        // No answer, a refusal or an empty body returns all nulls
        if (answer is not { Ok: true, Body: { } text }) return ids;

        try
        {
            // Answers are matched by position; extra ids are ignored and missing ones leave null,
            // and malformed JSON is caught below with the same result
            if (System.Text.Json.JsonSerializer.Deserialize(text, AgentJson.Default.IdentifyAnswer) is { } answered)
                for (var i = 0; i < chunk.Count && i < answered.Ids.Count; i++) ids[i] = answered.Ids[i];
        }
        catch (System.Text.Json.JsonException) { }

        return ids;
    }
}
