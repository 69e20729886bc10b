/*
 * Answers which verified browser launched a given process, and lists verified browsers running in
 * user sessions. Snapshot reads the whole process table once, and the other methods walk it:
 * BrowserAbove climbs from a host to its parent, stepping over at most one system cmd.exe. Parent
 * checks start times so a reused pid is never taken for the real parent. Verified and
 * VerifiedProgram turn a pid or path into a browser only when the signature check returns a vendor
 * verdict.
 */
#nullable enable

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.System.Diagnostics.ToolHelp;
using global::Windows.Win32.System.Threading;
using Microsoft.Win32.SafeHandles;
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;
using CalneTo.Service.Ipc;
using static global::Windows.Win32.PInvoke;

namespace CalneTo.Service.Windows;

/// <summary>Processes and who started them — the question the service has to answer about a browser.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class ProcessTree
{
    /// <summary>Every running process with its parent's pid and its program name.</summary>
    public static unsafe Dictionary<uint, Entry> Snapshot()
    {
        var table = new Dictionary<uint, Entry>();
        using var snapshot = CreateToolhelp32Snapshot_SafeHandle(CREATE_TOOLHELP_SNAPSHOT_FLAGS.TH32CS_SNAPPROCESS, 0);
        // A snapshot that can't be taken gives an empty table, so BrowserAbove then finds no host
        // and answers nothing, and Browsers finds none.
        if (snapshot.IsInvalid) return table;

        // The API needs dwSize set before the first call, or Process32FirstW fails and the table
        // stays empty.
        var entry = new PROCESSENTRY32W { dwSize = (uint)sizeof(PROCESSENTRY32W) };
        if (!Process32FirstW(snapshot, ref entry)) return table;
        do
        {
            // Indexing rather than Add means a pid seen twice keeps its last entry instead of
            // throwing.
            table[entry.th32ProcessID] = new Entry(entry.th32ProcessID, entry.th32ParentProcessID, entry.szExeFile.ToString());
        }
        while (Process32NextW(snapshot, ref entry));
        return table;
    }

    /// <summary>When this process started — the value that tells a child apart from a reused pid.</summary>
    public static unsafe DateTimeOffset? Started(uint pid)
    {
        var handle = OpenProcess(PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle.IsNull) return null;

        try
        {
            if (!GetProcessTimes(handle, out var created, out _, out _, out _)) return null;
            // Each half goes through uint so a half with its top bit set is not sign-extended into
            // the other 32 bits of the 64-bit file time.
            return DateTimeOffset.FromFileTime((long)(uint)created.dwHighDateTime << 32 | (uint)created.dwLowDateTime);
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>
    /// The verified browser that started a host process, and its pid, or nothing.
    /// </summary>
    /// <remarks>
    /// The browser is the host's parent, or its grandparent when the parent is the system's own <c>cmd.exe</c>. A <c>cmd.exe</c> from
    /// anywhere else answers nothing.
    /// </remarks>
    public static (LockedBrowser Browser, uint Pid)? BrowserAbove(uint hostPid)
    {
        var table = Snapshot();
        if (!table.TryGetValue(hostPid, out var host)) return null;

        // When the host can't be opened its start time is null, and Parent then falls back to the
        // pid link alone.
        var hostStart = Started(hostPid);
        var parent = Parent(table, host, hostStart);
        if (parent is null) return null;

        if (string.Equals(parent.Value.Process.Exe, "cmd.exe", StringComparison.OrdinalIgnoreCase))
        {
            var system = CallerCheck.ImagePath(parent.Value.Process.Pid);
            var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            // GetFullPath normalises the queried path before it is compared with the System
            // folder's cmd.exe, so any other copy, or an unreadable path, ends the search.
            if (system is null || !string.Equals(Path.GetFullPath(system), real, StringComparison.OrdinalIgnoreCase)) return null;

            // Only one cmd.exe hop is taken: when a cmd.exe sits under another cmd.exe, the second
            // one reaches Verified, which doesn't accept it as a browser.
            parent = Parent(table, parent.Value.Process, parent.Value.Started);
            if (parent is null) return null;
        }

        var browser = Verified(parent.Value.Process.Pid);
        return browser is null ? null : (browser.Value, parent.Value.Process.Pid);
    }

    /// <summary>
    /// The parent of a process, with the moment IT started — or nothing when the parent is the process itself (pid 0 is its own
    /// parent), is gone, or started after the child: PIDs are reused, and a later-starting process cannot have launched an earlier one.
    /// </summary>
    private static (Entry Process, DateTimeOffset? Started)? Parent(Dictionary<uint, Entry> table, Entry child, DateTimeOffset? childStart)
    {
        // The parent must still be in the snapshot, and a process listed as its own parent stops
        // the climb.
        if (!table.TryGetValue(child.Parent, out var parent) || parent.Pid == child.Pid) return null;

        var parentStart = Started(parent.Pid);
        // For example, a child that started at 10:00:05 and a process now holding the parent pid
        // that started at 10:00:07 give nothing. When either time is unknown, the pid link is
        // accepted.
        if (parentStart is not null && childStart is not null && parentStart > childStart) return null;
        return (parent, parentStart);
    }

    /// <summary>
    /// Which browser runs at a pid, or nothing — judged about the program that process runs.
    /// </summary>
    public static LockedBrowser? Verified(uint pid)
    {
        var image = CallerCheck.ImagePath(pid);
        return image is null ? null : VerifiedProgram(image);
    }

    /// <summary>Whether a program file is a browser — the Core verdict, about the file the path names.</summary>
    public static LockedBrowser? VerifiedProgram(string path)
    {
        var signature = AppIdentity.SignatureOf(path);
        var verdict = BrowserIdentity.Judge(new ProgramFacts(path, Signer: signature.Signer, Product: signature.Product, OriginalFile: signature.OriginalFile, HasEngine: false),
            false, CallerCheck.InstallFolder,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // Only a Supported verdict names a browser, and FromName may still return nothing for that
        // name.
        return verdict.Kind == BrowserKind.Supported ? LockedBrowsers.FromName(verdict.Name) : null;
    }

    /// <summary>Every named, verified browser with an INTERACTIVE process — what to close before an extension folder opens.</summary>
    /// <remarks>
    /// Found by name and then judged: the name is a filter and the verdict is the decision, so a file CALLED <c>msedge.exe</c> that
    /// isn't the vendor's is turned away.
    /// </remarks>
    public static List<RunningBrowserFound> Browsers()
    {
        var found = new List<RunningBrowserFound>();
        foreach (var process in Snapshot().Values)
        {
            // The cheap name filter runs first, so the image-path and signature checks run only
            // for program names LockedBrowsers knows.
            if (LockedBrowsers.FromProgram(process.Exe) is null) continue;

            var image = CallerCheck.ImagePath(process.Pid);
            if (image is null || VerifiedProgram(image) is not { } browser) continue;

            // Session 0 is the services' session — a browser there is nobody's to close.
            if (AgentSessions.SessionOf(process.Pid) is not { } session || session == 0) continue;
            // A process that exited after the snapshot has no start time and is skipped.
            if (Started(process.Pid) is not { } started) continue;
            found.Add(new RunningBrowserFound(session, browser, image, started));
        }
        return found;
    }

    /// <summary>One process, the pid of the process that started it, and its program name.</summary>
    internal sealed record Entry(uint Pid, uint Parent, string Exe);

    /// <summary>A running browser, where it runs, and when it started — for closing one before its extension folder opens.</summary>
    internal sealed record RunningBrowserFound(uint Session, LockedBrowser Browser, string Path, DateTimeOffset Started);
}
