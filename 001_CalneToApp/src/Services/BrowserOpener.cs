/*
 * Starts the locked browser either at a link, or fresh after closing its running copies. Open asks
 * BrowserLaunch.Choose for a program path from candidates that are produced lazily, and starts the
 * program by name through the shell when no path is chosen. ReopenAsync asks each copy to close
 * through AgentNative, polls until they are gone or the wait runs out, then starts the browser
 * from a running copy's path or by name. Every process lookup is limited to the current session,
 * so other users' browsers are neither closed nor used.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using CalneTo.App.Agent;
using CalneTo.Core.Extension;

namespace CalneTo.App.Services;

/// <summary>Starts the locked browser at a link, or starts it again.</summary>
internal static class BrowserOpener
{
    /// <summary>Starts the chosen browser at a link; a start that fails lands in failure.</summary>
    public static bool Open(LockedBrowser browser, string link, uint covered, out Exception? failure, out bool byPath)
    {
        failure = null;
        byPath = false;
        try
        {
            var path = BrowserLaunch.Choose(browser, Candidates(browser, covered));
            // byPath tells the caller whether a concrete program path was started rather than a
            // program name.
            byPath = path is not null;
            var startInfo = path is null
                // No path found: let the shell find the program by name.
                ? new ProcessStartInfo(LockedBrowsers.Program(browser), link) { UseShellExecute = true }
                : new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) ?? "" };
            // With a path, the link goes through ArgumentList, so it is passed as one argument;
            // the by-name start passes it as the raw argument string.
            if (path is not null) startInfo.ArgumentList.Add(link);
            // The started process is not tracked, so its handle is released at once; a shell start
            // can return null.
            Process.Start(startInfo)?.Dispose();
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { failure = e; return false; }
    }

    /// <summary>Asks the browser's copies in this session to close, waits for them, then starts it again.</summary>
    public static async Task<bool> ReopenAsync(LockedBrowser browser, TimeSpan wait)
    {
        var name = Path.GetFileNameWithoutExtension(LockedBrowsers.Program(browser));
        string? remembered = null; // a running copy's path, taken only from this session
        int session;
        using (var mine = Process.GetCurrentProcess()) session = mine.SessionId;
        var previous = new HashSet<uint>(); // the copies running in this session
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    // Copies in other sessions are neither closed nor remembered.
                    if (process.SessionId != session) continue;
                    previous.Add((uint)process.Id);
                    // The first copy whose program path resolves is the one remembered.
                    remembered ??= AgentNative.ProgramOf((uint)process.Id);
                }
                catch (InvalidOperationException) { } // exited under us
            }
        }
        // With no running copy there is nothing to close, so the browser is started straight away.
        if (previous.Count > 0)
        {
            foreach (var pid in previous) AgentNative.AskToClose(pid);
            var deadline = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < deadline && Running(name, session)) await Task.Delay(400);
            // A final check after the deadline decides; if any copy remains, nothing new is
            // started.
            if (Running(name, session)) return false; // still open
        }
        // Start it again from the running copy's path, or by name through the shell.
        try
        {
            var startInfo = remembered is not null
                ? new ProcessStartInfo(remembered) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(remembered) ?? "" }
                : new ProcessStartInfo(LockedBrowsers.Program(browser)) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        // A failed start still returns true, because the result only reports whether the old
        // copies closed.
        return true;
    }

    /// <summary>
    /// True when any copy with the name in this session has not exited. A copy whose state can't be
    /// read counts as not running.
    /// </summary>
    private static bool Running(string name, int session)
    {
        var any = false;
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
                try { any |= process.SessionId == session && !process.HasExited; }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        }
        return any;
    }

    /// <summary>The covering window's program, then the running copies in this session, then the registered browsers' open commands.</summary>
    private static IEnumerable<string> Candidates(LockedBrowser browser, uint covered)
    {
        // Zero means there is no covering window. The sources below are read lazily, only as far
        // as Choose enumerates them.
        if (covered != 0) yield return AgentNative.ProgramOf(covered);
        int session;
        using (var mine = Process.GetCurrentProcess()) session = mine.SessionId;
        foreach (var process in Process.GetProcessesByName(
                     Path.GetFileNameWithoutExtension(LockedBrowsers.Program(browser))))
        {
            string? program = null;
            // The path is yielded after the try, because yield return can't sit inside a try that
            // has a catch; finally still disposes every process.
            try { if (process.SessionId == session) program = AgentNative.ProgramOf((uint)process.Id); }
            catch (InvalidOperationException) { } // exited under us
            finally { process.Dispose(); }
            if (program is not null) yield return program;
        }
        // The registered browsers, this user's first.
        foreach (var (hive, root) in new[]
        {
            (Registry.CurrentUser, @"SOFTWARE\Clients\StartMenuInternet"),
            (Registry.LocalMachine, @"SOFTWARE\Clients\StartMenuInternet"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet"),
        })
        {
            // The values are gathered first and yielded outside the try for the same reason. A
            // hive that can't be read adds nothing.
            var values = new List<string?>();
            try
            {
                using var clients = hive.OpenSubKey(root);
                foreach (var name in clients?.GetSubKeyNames() ?? [])
                {
                    using var key = clients?.OpenSubKey(name + @"\shell\open\command");
                    // The key's default value is the registered open command line; a missing key
                    // adds null.
                    values.Add(key?.GetValue(null) as string);
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
            foreach (var value in values) yield return value;
        }
    }
}
