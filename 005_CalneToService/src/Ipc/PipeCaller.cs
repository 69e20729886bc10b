/*
 * Names the process at the other end of one pipe connection: its process id and the session it
 * runs in. On Windows the pipe itself tells the client's process id; elsewhere .NET's named pipe
 * is a Unix domain socket and the peer's credentials tell it. A session that can't be read is
 * null.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CalneTo.Service.Ipc;

/// <summary>
/// Who asked over the pipe: the caller's process id, 0 when unknown, and its session, when known.
/// </summary>
internal sealed record PipeCaller(uint Pid, uint? Session)
{
    /// <summary>The process at the other end of a connected pipe, and its session.</summary>
    public static PipeCaller Of(NamedPipeServerStream pipe)
    {
        uint pid = ClientPid(pipe);
        return new PipeCaller(pid, pid == 0 ? null : AgentSessions.SessionOf(pid));
    }

    private static uint ClientPid(NamedPipeServerStream pipe)
    {
        if (OperatingSystem.IsWindows())
            return GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint pid) ? pid : 0;
        // SO_PEERCRED gives the peer's pid, uid and gid, three 32-bit numbers.
        using var socket = new Socket(new SafeSocketHandle(pipe.SafePipeHandle.DangerousGetHandle(), false));
        byte[] credentials = new byte[12];
        int length = socket.GetRawSocketOption(SolSocket, SoPeerCred, credentials);
        return length >= 4 ? BitConverter.ToUInt32(credentials, 0) : 0;
    }

    /// <summary>SOL_SOCKET and SO_PEERCRED as Linux numbers them.</summary>
    private const int SolSocket = 1, SoPeerCred = 17;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafeHandle pipe, out uint clientProcessId);
}
