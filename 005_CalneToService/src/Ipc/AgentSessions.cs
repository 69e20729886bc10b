/*
 * Knows the sessions people are signed in to and starts CalneTo Agent (CalneTo.exe --agent) in
 * them. Active lists the signed-in sessions, UserOf gives a session's account SID and SessionOf
 * tells the session of a process. Running says whether the agent this instance started, or any
 * process of the agent's program, runs in a session. Start launches the agent as the session's user. On
 * Windows these are the terminal services' sessions; elsewhere the Unix sessions of processes
 * that have a terminal, where the agent can't be started into another person's session.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CalneTo.Service.Ipc;

/// <summary>
/// The signed-in sessions, and CalneTo Agent in each of them.
/// </summary>
internal sealed class AgentSessions : IDisposable
{
    /// <summary>CalneTo Agent's program: the app, CalneTo.exe, in the install folder.</summary>
    public static string AgentPath => Path.Combine(CallerCheck.InstallFolder, "CalneTo.exe");

    /// <summary>The agents this instance started, by session.</summary>
    private readonly Dictionary<uint, Process> _started = new();

    /// <summary>The sessions someone is signed in to now.</summary>
    public static List<uint> Active()
    {
        if (!OperatingSystem.IsWindows())
        {
            var sessions = new HashSet<uint>();
            foreach (var (_, stat) in StatLines())
            {
                // Fields after the name: state, ppid, pgrp, session, tty_nr.
                if (stat.Length > 4 && stat[4] != "0" && uint.TryParse(stat[3], out uint sid) && sid != 0)
                    sessions.Add(sid);
            }
            return [.. sessions];
        }
        var active = new List<uint>();
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out IntPtr list, out int count)) return active;
        try
        {
            int size = Marshal.SizeOf<WtsSessionInfo>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WtsSessionInfo>(list + i * size);
                // Session 0 is the services' own; only active sessions have someone signed in.
                if (info.SessionId != 0 && info.State == WtsActive) active.Add(info.SessionId);
            }
        }
        finally { WTSFreeMemory(list); }
        return active;
    }

    /// <summary>
    /// The account signed in to a session, as its SID, or null. Away from Windows an account is its
    /// Unix user id in the Unix-user SID form, S-1-22-1-uid.
    /// </summary>
    public static string? UserOf(uint session)
    {
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                // The session leader's owner, read from its status; when the leader has gone, the
                // owner of a process left in the session.
                string? pid = Directory.Exists($"/proc/{session}") ? session.ToString()
                    : StatLines().FirstOrDefault(s => s.Fields.Length > 3 && s.Fields[3] == session.ToString()).Pid;
                if (pid is null) return null;
                var uid = File.ReadLines($"/proc/{pid}/status").FirstOrDefault(l => l.StartsWith("Uid:", StringComparison.Ordinal))
                    ?.Split('\t', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1);
                return uid is null ? null : "S-1-22-1-" + uid;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
        string? user = Query(session, WtsUserName), domain = Query(session, WtsDomainName);
        if (user is null) return null;
        try
        {
            return new NTAccount(domain ?? "", user).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException) { return null; }
    }

    /// <summary>One text the terminal services tell of a session, or null.</summary>
    private static string? Query(uint session, int what)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, session, what, out IntPtr text, out _)) return null;
        try
        {
            string? value = Marshal.PtrToStringUni(text);
            return string.IsNullOrEmpty(value) ? null : value;
        }
        finally { WTSFreeMemory(text); }
    }

    /// <summary>The session a process runs in, or null when the process is gone.</summary>
    public static uint? SessionOf(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return (uint)process.SessionId;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }
    }

    /// <summary>Whether CalneTo Agent runs in the session; null when it can't be told.</summary>
    public bool? Running(uint session)
    {
        if (_started.TryGetValue(session, out var mine))
        {
            if (!mine.HasExited) return true;
            mine.Dispose();
            _started.Remove(session);
        }
        try
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    if (process.SessionId == session && CallerCheck.ImagePath((uint)process.Id) is { } path
                        && string.Equals(path, AgentPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>
    /// Starts CalneTo in the session as its user, as the agent unless another argument is given;
    /// false when it couldn't be.
    /// </summary>
    public bool Start(uint session, string argument = "--agent")
    {
        if (!File.Exists(AgentPath) || !OperatingSystem.IsWindows()) return false;
        if (!WTSQueryUserToken(session, out IntPtr token)) return false;
        try
        {
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            string line = $"\"{AgentPath}\" {argument}";
            if (!CreateProcessAsUserW(token, null, line, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero,
                    CallerCheck.InstallFolder, ref startup, out ProcessInformation started))
                return false;
            CloseHandle(started.Thread);
            CloseHandle(started.Process);
            if (argument == "--agent")
            {
                try { _started[session] = Process.GetProcessById((int)started.ProcessId); }
                catch (ArgumentException) { }
            }
            return true;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>Lets go of the agents started; they go on running.</summary>
    public void Dispose()
    {
        foreach (var process in _started.Values) process.Dispose();
        _started.Clear();
    }

    /// <summary>Each process's id and its /proc stat fields after its name.</summary>
    private static IEnumerable<(string Pid, string[] Fields)> StatLines()
    {
        foreach (var folder in Directory.EnumerateDirectories("/proc"))
        {
            string? text = null;
            try
            {
                if (char.IsDigit(Path.GetFileName(folder)[0])) text = File.ReadAllText(Path.Combine(folder, "stat"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // The name sits in parentheses and may hold spaces, so the fields start after the last ')'.
            if (text is not null && text.LastIndexOf(')') is var close and > 0)
                yield return (Path.GetFileName(folder), text[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    private const int WtsActive = 0, WtsUserName = 5, WtsDomainName = 7;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfo
    {
        public uint SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved2Pointer, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public uint ProcessId, ThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, uint session, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out IntPtr token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(IntPtr token, string? application, string commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
