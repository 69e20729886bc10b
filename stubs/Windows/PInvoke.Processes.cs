/*
 * Stands in for CsWin32's process functions (kernel32.dll's toolhelp snapshot, OpenProcess,
 * GetProcessTimes, CloseHandle, GetPackageFamilyName) and their types,
 * declared by hand in the shapes CsWin32 generates since CsWin32 is not served off Windows. They
 * answer from /proc: the process table, each process's parent, program and start time; no process
 * here runs in an app package.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using CalneTo.Stubs.WindowsHost;
using Microsoft.Win32.SafeHandles;
using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;
using Windows.Win32.System.Threading;

namespace Windows.Win32
{
    internal static unsafe partial class PInvoke
    {
        /// <summary>Takes a snapshot of the process table; a handle no snapshot stands behind when asked for anything else.</summary>
        internal static SafeFileHandle CreateToolhelp32Snapshot_SafeHandle(CREATE_TOOLHELP_SNAPSHOT_FLAGS dwFlags, uint th32ProcessID)
        {
            if ((dwFlags & CREATE_TOOLHELP_SNAPSHOT_FLAGS.TH32CS_SNAPPROCESS) == 0)
            {
                Marshal.SetLastPInvokeError((int)WIN32_ERROR.ERROR_INVALID_PARAMETER);
                return new SafeFileHandle(-1, false);
            }
            return ProcTable.Snapshot();
        }

        internal static BOOL Process32FirstW(SafeHandle hSnapshot, ref PROCESSENTRY32W lppe) => ProcTable.Entry(hSnapshot, ref lppe, first: true);

        internal static BOOL Process32NextW(SafeHandle hSnapshot, ref PROCESSENTRY32W lppe) => ProcTable.Entry(hSnapshot, ref lppe, first: false);

        /// <summary>A handle to a running process, or a null handle when there is none with that id.</summary>
        internal static HANDLE OpenProcess(PROCESS_ACCESS_RIGHTS dwDesiredAccess, BOOL bInheritHandle, uint dwProcessId) => ProcTable.Open(dwProcessId);

        internal static BOOL CloseHandle(HANDLE hObject) => ProcTable.Close(hObject);

        /// <summary>When the process started, and the user and kernel time it has had; the exit time stays zero.</summary>
        internal static BOOL GetProcessTimes(HANDLE hProcess, out FILETIME lpCreationTime, out FILETIME lpExitTime, out FILETIME lpKernelTime, out FILETIME lpUserTime)
        {
            lpCreationTime = lpExitTime = lpKernelTime = lpUserTime = default;
            if (ProcTable.Times(hProcess) is not var (created, kernel, user)) return false;
            lpCreationTime = FileTime(created);
            lpKernelTime = FileTime(kernel);
            lpUserTime = FileTime(user);
            return true;
        }

        /// <summary>Answers that the process runs in no app package, as no process here does.</summary>
        internal static WIN32_ERROR GetPackageFamilyName(HANDLE hProcess, uint* packageFamilyNameLength, PWSTR packageFamilyName) =>
            ProcTable.Live(hProcess) is null ? WIN32_ERROR.ERROR_INVALID_HANDLE : WIN32_ERROR.APPMODEL_ERROR_NO_PACKAGE;

        private static FILETIME FileTime(long ticks) => new() { dwLowDateTime = (int)(uint)ticks, dwHighDateTime = (int)(ticks >> 32) };
    }
}

namespace Windows.Win32.System.Diagnostics.ToolHelp
{
    /// <summary>What a toolhelp snapshot takes.</summary>
    [Flags]
    internal enum CREATE_TOOLHELP_SNAPSHOT_FLAGS : uint
    {
        TH32CS_SNAPPROCESS = 0x2,
    }

    /// <summary>One process of a snapshot: its id, its parent's id and its program's file name.</summary>
    internal struct PROCESSENTRY32W
    {
        internal uint dwSize;
        internal uint th32ProcessID;
        internal uint th32ParentProcessID;
        internal __char_260 szExeFile;
    }
}

namespace Windows.Win32.System.Threading
{
    /// <summary>The rights a process handle is asked for.</summary>
    [Flags]
    internal enum PROCESS_ACCESS_RIGHTS : uint
    {
        PROCESS_QUERY_LIMITED_INFORMATION = 0x1000,
    }
}

namespace CalneTo.Stubs.WindowsHost
{
    /// <summary>The process table as /proc shows it, with the snapshots and process handles handed out over it.</summary>
    internal static class ProcTable
    {
        /// <summary>Clock ticks per second in /proc's times (USER_HZ, fixed by the kernel's interface).</summary>
        private const long TicksPerSecond = 100;

        /// <summary>One process as a snapshot holds it.</summary>
        private sealed record Row(uint Pid, uint Parent, string Exe);

        /// <summary>A snapshot's rows and how far a walk has got.</summary>
        private sealed class Walk(List<Row> rows)
        {
            public readonly List<Row> Rows = rows;
            public int Next;
        }

        /// <summary>An open process handle: the process and the start time it had when opened.</summary>
        private sealed record Opened(uint Pid, ulong Start);

        private static readonly ConditionalWeakTable<SafeHandle, Walk> s_walks = new();
        private static readonly Dictionary<long, Opened> s_handles = [];
        private static long s_nextHandle = 0x4000;

        /// <summary>Reads every process now in /proc into a new snapshot handle.</summary>
        internal static SafeFileHandle Snapshot()
        {
            var rows = new List<Row>();
            foreach (var folder in Directory.EnumerateDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(folder), out var pid) || Stat(pid) is not { } stat) continue;
                rows.Add(new Row(pid, uint.Parse(stat[1]), ExeName(pid)));
            }
            var handle = new SafeFileHandle((nint)Interlocked.Increment(ref s_nextHandle), false);
            s_walks.Add(handle, new Walk(rows));
            return handle;
        }

        /// <summary>Fills the entry with the snapshot's first or next process; false at the end, or for a wrong size or handle.</summary>
        internal static unsafe bool Entry(SafeHandle snapshot, ref PROCESSENTRY32W entry, bool first)
        {
            if (!s_walks.TryGetValue(snapshot, out var walk)) return Fail(WIN32_ERROR.ERROR_INVALID_HANDLE);
            if (entry.dwSize < sizeof(PROCESSENTRY32W)) return Fail(WIN32_ERROR.ERROR_BAD_LENGTH);
            lock (walk)
            {
                if (first) walk.Next = 0;
                if (walk.Next >= walk.Rows.Count) return Fail(WIN32_ERROR.ERROR_NO_MORE_FILES);
                var row = walk.Rows[walk.Next++];
                entry.th32ProcessID = row.Pid;
                entry.th32ParentProcessID = row.Parent;
                var name = entry.szExeFile.AsSpan();
                name.Clear();
                row.Exe.AsSpan(0, Math.Min(row.Exe.Length, name.Length - 1)).CopyTo(name);
                return true;
            }
        }

        /// <summary>A handle to the process, or a null handle when it isn't running.</summary>
        internal static HANDLE Open(uint pid)
        {
            if (Stat(pid) is not { } stat)
            {
                Marshal.SetLastPInvokeError((int)WIN32_ERROR.ERROR_INVALID_PARAMETER);
                return HANDLE.Null;
            }
            lock (s_handles)
            {
                var handle = ++s_nextHandle;
                s_handles[handle] = new Opened(pid, ulong.Parse(stat[19]));
                return new HANDLE((IntPtr)handle);
            }
        }

        internal static bool Close(HANDLE handle)
        {
            lock (s_handles)
            {
                return s_handles.Remove((long)handle.Value) || Fail(WIN32_ERROR.ERROR_INVALID_HANDLE);
            }
        }

        /// <summary>The process's start, kernel and user times as file times, while it is still the process the handle opened.</summary>
        internal static (long Created, long Kernel, long User)? Times(HANDLE handle)
        {
            if (Live(handle) is not { } stat) return null;
            var boot = File.ReadLines("/proc/stat").First(l => l.StartsWith("btime ", StringComparison.Ordinal))[6..];
            var created = DateTimeOffset.FromUnixTimeSeconds(long.Parse(boot)).ToFileTime() + long.Parse(stat[19]) * TimeSpan.TicksPerSecond / TicksPerSecond;
            return (created, long.Parse(stat[12]) * TimeSpan.TicksPerSecond / TicksPerSecond, long.Parse(stat[11]) * TimeSpan.TicksPerSecond / TicksPerSecond);
        }

        /// <summary>The stat fields of the process a handle opened, or null when the handle is unknown or the process is gone.</summary>
        internal static string[]? Live(HANDLE handle)
        {
            Opened? opened;
            lock (s_handles) s_handles.TryGetValue((long)handle.Value, out opened);
            var stat = opened is null ? null : Stat(opened.Pid);
            if (stat is not null && ulong.Parse(stat[19]) == opened!.Start) return stat;
            Fail(WIN32_ERROR.ERROR_INVALID_HANDLE);
            return null;
        }

        /// <summary>The fields of /proc/pid/stat after the program name (state is [0], ppid [1]), or null when there is no such process.</summary>
        private static string[]? Stat(uint pid)
        {
            try
            {
                var text = File.ReadAllText($"/proc/{pid}/stat");
                return text[(text.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>The file name of the process's program, or its kernel name where the program can't be read.</summary>
        private static string ExeName(uint pid)
        {
            try
            {
                if (new FileInfo($"/proc/{pid}/exe").LinkTarget is { } target) return Path.GetFileName(target);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            try
            {
                return File.ReadAllText($"/proc/{pid}/comm").TrimEnd('\n');
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }

        private static bool Fail(WIN32_ERROR error)
        {
            Marshal.SetLastPInvokeError((int)error);
            return false;
        }
    }
}
