/*
 * Answers the agent's questions about programs by asking Windows: which executables are running,
 * which are registered as browsers, and what a file on disk says about its signature, size and
 * timestamp. Running keeps an image-path cache by pid and start time across calls, so only processes
 * that appeared since the last snapshot cost an image-path lookup, and ones that vanished are pruned
 * each time.
 * Registered, Stamp and Read share no state. Each swallows the file-system, registry and security
 * failures it expects and reports nothing rather than throwing. Read combines the signature
 * inspection with a scan of the file's folder for an engine module.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;
using CalneTo.Core.Guard;
using CalneTo.Protection.Browsers;
using CalneTo.Service.Ipc;
using X509 = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace CalneTo.Service.Windows;

/// <summary>
/// Which programs are browsers, and which are running: the facts about programs that need the operating
/// system to answer.
/// </summary>
/// <remarks>
/// This class is purely a source of facts; access decisions against these paths belong to the agent's
/// classifier.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class BrowserWatch : IProgramReader
{
    /// <summary>The cache behind <see cref="Running"/>: the image path of each live process, by pid and start time.</summary>
    private readonly Dictionary<(int Pid, DateTimeOffset? Started), string> _paths = new();

    /// <summary>The images of running programs, from one process snapshot.</summary>
    public List<string> Running()
    {
        // Every process seen in this snapshot, used afterwards to drop cache entries for processes
        // that have exited.
        var alive = new HashSet<(int Pid, DateTimeOffset? Started)>();
        var processes = Process.GetProcesses();

        try
        {
            foreach (var process in processes)
            {
                var pid = process.Id;
                // These two pids are skipped outright, so they never reach the cache or the
                // result.
                if (pid is 0 or 4)
                {
                    continue;
                }

                // A pid is unique only for the life of the process behind it, and Windows can hand it
                // to a new process between two snapshots, so the start time is part of the key. A
                // start time that can't be read leaves the pid alone as the key.
                var key = (pid, ProcessTree.Started((uint)pid));
                alive.Add(key);

                if (!_paths.ContainsKey(key))
                {
                    // Whatever ImagePath returns is kept as is, so a pid whose path couldn't be
                    // read is not retried while it lives; any null entry is dropped at the OfType
                    // step below.
                    _paths[key] = CallerCheck.ImagePath((uint)pid);
                }
            }
        }
        finally
        {
            // Dispose every Process too: each holds a handle.
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }

        // ToList copies the stale keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var gone in _paths.Keys.Where(key => !alive.Contains(key)).ToList())
        {
            _paths.Remove(gone);
        }

        var running = new List<string>();

        // OfType drops null paths and Distinct collapses processes sharing an image, ignoring
        // case, so three instances of the same browser yield one entry.
        foreach (var path in _paths.Values.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            running.Add(path);
        }

        return running;
    }

    /// <summary>Everything StartMenuInternet registers as a browser, machine-wide and for every loaded user.</summary>
    public static List<string> Registered()
    {
        // Case-insensitive so the same executable found under both registry views or several users
        // is reported once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // HKCU of this process is the service's own hive, so each loaded user is read through their own hive.
        void Read(RegistryKey root, string under)
        {
            // Failures are swallowed per root, so one unreadable hive leaves the others to be
            // read.
            try
            {
                using RegistryKey? browsers = root.OpenSubKey(under + "SOFTWARE\\Clients\\StartMenuInternet");
                if (browsers == null)
                {
                    return;
                }

                foreach (var each in browsers.GetSubKeyNames())
                {
                    using RegistryKey? command = browsers.OpenSubKey(each + "\\shell\\open\\command");
                    // A browser whose command key is missing passes null here; only a resolved
                    // executable is added.
                    var exeOf = BrowserIdentity.ExeInCommand(command?.GetValue(null) as string);
                    if (exeOf != null)
                    {
                        found.Add(exeOf);
                    }
                }
            }
            catch (Exception fault) when (fault is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
            }
        }

        // The machine-wide registration is read under both registry views.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            // An empty prefix reads the StartMenuInternet key straight off the machine root.
            Read(local, string.Empty);
        }

        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        string[] hives;
        // If HKEY_USERS can't be listed, only the machine-wide registrations are returned.
        try
        {
            hives = users.GetSubKeyNames();
        }
        catch (Exception fault) when (fault is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            hives = [];
        }

        // Only hive names with these prefixes are read, and their _Classes companions are skipped.
        foreach (var hive in hives.Where(s => (s.StartsWith("S-1-5-21-", StringComparison.Ordinal) || s.StartsWith("S-1-12-1-", StringComparison.Ordinal)) && !s.EndsWith("_Classes", StringComparison.Ordinal)))
        {
            Read(users, hive + "\\");
        }

        return [.. found];
    }

    /// <summary>The last write time and size of what <paramref name="path"/> names, or none if it isn't there.</summary>
    public FileStamp? Stamp(string path)
    {
        try
        {
            // A missing file and one that can't be examined both yield null, so a caller can't
            // tell them apart.
            var info = new FileInfo(path);
            return info.Exists ? new FileStamp(info.LastWriteTimeUtc, info.Length) : null;
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>What <paramref name="path"/> says about itself: who signed it, what product it names.</summary>
    public ProgramFacts? Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            var identity = AppIdentity.SignatureOf(path);
            // The last flag is true only when the inspection found no signer yet CryptoAPI still
            // finds a certificate, so CarriesSignature runs only for files without a named signer.
            return new ProgramFacts(
                path, identity.Signer, identity.Product, identity.OriginalFile,
                HasEngine(info.DirectoryName), info.LastWriteTimeUtc, info.Length,

                // Signed, but the inspection names no signer.
                identity.Signer is null && CarriesSignature(path));
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether CryptoAPI finds a certificate in the file. False both for no signature at all and for one it
    /// refuses.
    /// </summary>
    private static bool CarriesSignature(string path)
    {
        try
        {
            // CreateFromSignedFile throws CryptographicException both for an unsigned file and for
            // a signature it rejects, which is why either case gives false.
            using var certificate = X509.CreateFromSignedFile(path);
            return true;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="folder"/> holds an engine code module at its top level, or under one version
    /// folder deep.
    /// </summary>
    private static bool HasEngine(string? folder)
    {
        // A path with no directory part reports no engine.
        if (folder == null)
        {
            return false;
        }

        try
        {
            // The top-level listing is taken whole, while below it only eight version folders and
            // at most 400 modules in each are examined, capping the work on large install folders.
            if (BrowserIdentity.HasEngine(new List<string>(Directory.EnumerateFiles(folder, "*.dll"))))
            {
                return true;
            }

            foreach (var child in Directory.EnumerateDirectories(folder).Where(BrowserIdentity.IsVersionFolder).Take(8))
            {
                if (BrowserIdentity.HasEngine(Directory.EnumerateFiles(child, "*.dll").Take(400)))
                {
                    return true;
                }
            }
        }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        // An access failure anywhere in the scan counts as no engine found.
        return false;
    }
}
