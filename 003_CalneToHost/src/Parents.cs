/*
 * Finds which program started this host by copying every running process into a pid-keyed map and
 * walking from the current pid to its parent, or past one cmd.exe to the grandparent.
 * BrowserProgram is the only entry point. Snapshot owns the native handle and always closes it,
 * and ProcessEntry mirrors the record the native enumeration fills.
 */
using System.Runtime.InteropServices;

namespace CalneTo.Host;

/// <summary>
/// The program that launched the native helper, found through one toolhelp snapshot of every running process.
/// </summary>
internal static partial class Parents
{
    /// <summary>
    /// The executable name of this process's parent, or of the grandparent when the parent is cmd.exe. The snapshot
    /// and the read are best-effort, and a failure of either is a missing browser, not a running one.
    /// </summary>
    public static string? BrowserProgram()
    {
        try
        {
            // Both lookups below run against this one copy, so a process missing from it, or one
            // that exited before the snapshot, gives null rather than a fresh query.
            var snap = Snapshot();
            var self = (uint) Environment.ProcessId;
            if (!snap.TryGetValue(self, out var me) || !snap.TryGetValue(me.ParentId, out var parent)) return null;

            // Example: browser 100 starts cmd.exe 200, which starts this host 300; 300 maps to
            // 200, whose name is cmd.exe, so 100's name is returned. If 100 is absent from the
            // snapshot, cmd.exe itself is returned.
            if (string.Equals(parent.Exe, "cmd.exe", StringComparison.OrdinalIgnoreCase) && snap.TryGetValue(parent.ParentId, out var grand)) return grand.Exe;
            return parent.Exe;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException) { return null; }
    }

    /// <summary>One snapshot of every running process: pid to parent pid and executable name.</summary>
    private static unsafe Dictionary<uint, (uint ParentId, string Exe)> Snapshot()
    {
        var processes = new Dictionary<uint, (uint, string)>();
        var snapshot = CreateToolhelp32Snapshot(2u, 0u);
        // A failed snapshot yields an empty map, which makes BrowserProgram return null instead of
        // throwing.
        if (snapshot == -1) return processes;

        try
        {
            // The enumeration reads Size to know the record layout, so it is set before the first
            // call; the same entry is reused and overwritten on every step.
            var entry = new ProcessEntry { Size = (uint) sizeof(ProcessEntry) };
            if (Process32FirstW(snapshot, ref entry) == 0) return processes;
            do
            {
                // The name is read up to the first null character of the fixed buffer; a pid seen
                // twice keeps its last entry.
                processes[entry.ProcessId] = (entry.ParentProcessId, new string(entry.ExeFile));
            } while (Process32NextW(snapshot, ref entry) != 0);
        }
        finally { CloseHandle(snapshot); }

        return processes;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int Process32NextW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern int CloseHandle(nint handle);

    /// <summary>Win32 PROCESSENTRY32W, field for field, with the file name as a fixed buffer.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct ProcessEntry
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nuint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriClassBase;
        public uint Flags;
        public fixed char ExeFile[260];
    }
}
