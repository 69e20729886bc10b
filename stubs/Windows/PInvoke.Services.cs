/*
 * Stands in for the Windows service control manager: CsWin32's advapi32 service functions
 * (OpenSCManager, OpenService, ControlService, QueryServiceStatusEx), their types and
 * the service handle, declared by hand in the shapes CsWin32 generates since CsWin32 is not served
 * off Windows. The manager is in memory and holds the services CALNETO_SERVICES names
 * ("Name[=running|stopped],..."; none by default), each with its state; the access each handle
 * was opened with is checked as Windows checks it.
 */
using System.Runtime.InteropServices;
using CalneTo.Stubs.WindowsHost;
using Windows.Win32.Foundation;
using Windows.Win32.System.Services;

namespace Windows.Win32
{
    /// <summary>An open service manager or service handle.</summary>
    internal sealed class CloseServiceHandleSafeHandle : SafeHandle
    {
        internal CloseServiceHandleSafeHandle(IntPtr preexistingHandle, bool ownsHandle = true) : base(-1, ownsHandle) => SetHandle(preexistingHandle);

        public override bool IsInvalid => handle == 0 || handle == -1;

        protected override bool ReleaseHandle() => ServiceManager.Close((long)handle);
    }

    internal static unsafe partial class PInvoke
    {
        /// <summary>Opens this machine's service manager; another machine or database can't be reached.</summary>
        internal static CloseServiceHandleSafeHandle OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess) =>
            new((IntPtr)(lpMachineName is null && lpDatabaseName is null ? ServiceManager.OpenManager(dwDesiredAccess) : ServiceManager.Failed(WIN32_ERROR.ERROR_INVALID_PARAMETER)));

        /// <summary>Opens a service the manager holds; an invalid handle when it holds none by that name.</summary>
        internal static CloseServiceHandleSafeHandle OpenService(SafeHandle hSCManager, string lpServiceName, uint dwDesiredAccess) =>
            new((IntPtr)ServiceManager.OpenService((long)hSCManager.DangerousGetHandle(), lpServiceName, dwDesiredAccess));

        /// <summary>Sends a running service a control; the stand-in's services take only the parameter change (6).</summary>
        internal static BOOL ControlService(SafeHandle hService, uint dwControl, out SERVICE_STATUS lpServiceStatus) =>
            ServiceManager.Control((long)hService.DangerousGetHandle(), dwControl, out lpServiceStatus);

        /// <summary>The service's status with its process id, written into <paramref name="lpBuffer"/> as a SERVICE_STATUS_PROCESS.</summary>
        internal static BOOL QueryServiceStatusEx(SafeHandle hService, SC_STATUS_TYPE InfoLevel, Span<byte> lpBuffer, out uint pcbBytesNeeded)
        {
            pcbBytesNeeded = (uint)sizeof(SERVICE_STATUS_PROCESS);
            if (InfoLevel != SC_STATUS_TYPE.SC_STATUS_PROCESS_INFO) return ServiceManager.Fail(WIN32_ERROR.ERROR_INVALID_PARAMETER);
            if (lpBuffer.Length < sizeof(SERVICE_STATUS_PROCESS)) return ServiceManager.Fail(WIN32_ERROR.ERROR_INSUFFICIENT_BUFFER);
            if (!ServiceManager.Query((long)hService.DangerousGetHandle(), out var status)) return false;
            MemoryMarshal.Write(lpBuffer, in status);
            return true;
        }
    }
}

namespace Windows.Win32.System.Services
{
    /// <summary>The rights a service manager handle is asked for.</summary>
    [Flags]
    internal enum SERVICE_MANAGER_ACCESS_RIGHTS : uint
    {
        SC_MANAGER_CONNECT = 0x1,
    }

    /// <summary>The rights a service handle is asked for.</summary>
    [Flags]
    internal enum SERVICE_ACCESS_RIGHTS : uint
    {
        SERVICE_QUERY_STATUS = 0x4,
        SERVICE_PAUSE_CONTINUE = 0x40,
    }

    /// <summary>A service's state.</summary>
    internal enum SERVICE_STATUS_CURRENT_STATE : uint
    {
        SERVICE_STOPPED = 1,
        SERVICE_RUNNING = 4,
    }

    /// <summary>What QueryServiceStatusEx is asked for.</summary>
    internal enum SC_STATUS_TYPE
    {
        SC_STATUS_PROCESS_INFO = 0,
    }

    /// <summary>A service's status.</summary>
    internal struct SERVICE_STATUS
    {
        internal SERVICE_STATUS_CURRENT_STATE dwCurrentState;
    }

    /// <summary>A service's status with the id of the process it runs in (0 for none).</summary>
    internal struct SERVICE_STATUS_PROCESS
    {
        internal SERVICE_STATUS_CURRENT_STATE dwCurrentState;
        internal uint dwProcessId;
    }
}

namespace CalneTo.Stubs.WindowsHost
{
    /// <summary>The service manager in memory: named services with their states, and the handles open on them.</summary>
    internal static class ServiceManager
    {
        private const uint ControlParamChange = 6;

        /// <summary>A service the manager holds.</summary>
        internal sealed class Entry(string name, SERVICE_STATUS_CURRENT_STATE state)
        {
            public readonly string Name = name;
            public SERVICE_STATUS_CURRENT_STATE State = state;
        }

        /// <summary>An open handle: the manager (no service) or one service, with the access it was opened with.</summary>
        private sealed record Opened(Entry? Service, uint Access);

        private static readonly object s_gate = new();
        private static readonly Dictionary<long, Opened> s_handles = [];
        private static long s_nextHandle = 0x8000;
        private static readonly Dictionary<string, Entry> s_services = Seed();

        /// <summary>The services CALNETO_SERVICES names, stopped unless marked "=running".</summary>
        private static Dictionary<string, Entry> Seed()
        {
            var services = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in (Environment.GetEnvironmentVariable("CALNETO_SERVICES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = item.Split('=', 2, StringSplitOptions.TrimEntries);
                var running = parts.Length == 2 && string.Equals(parts[1], "running", StringComparison.OrdinalIgnoreCase);
                services[parts[0]] = new Entry(parts[0], running ? SERVICE_STATUS_CURRENT_STATE.SERVICE_RUNNING : SERVICE_STATUS_CURRENT_STATE.SERVICE_STOPPED);
            }
            return services;
        }

        /// <summary>The names of every service held.</summary>
        internal static string[] Names()
        {
            lock (s_gate) return [.. s_services.Keys];
        }

        /// <summary>The state of a service, or null when none is held by that name.</summary>
        internal static SERVICE_STATUS_CURRENT_STATE? StateOf(string name)
        {
            lock (s_gate) return s_services.TryGetValue(name, out var entry) ? entry.State : null;
        }

        internal static long OpenManager(uint access)
        {
            lock (s_gate)
            {
                s_handles[++s_nextHandle] = new Opened(null, access);
                return s_nextHandle;
            }
        }

        internal static long OpenService(long manager, string name, uint access)
        {
            lock (s_gate)
            {
                if (!s_handles.TryGetValue(manager, out var opened) || opened.Service is not null) return Failed(WIN32_ERROR.ERROR_INVALID_HANDLE);
                if (!s_services.TryGetValue(name, out var entry)) return Failed(WIN32_ERROR.ERROR_SERVICE_DOES_NOT_EXIST);
                s_handles[++s_nextHandle] = new Opened(entry, access);
                return s_nextHandle;
            }
        }

        internal static bool Close(long handle)
        {
            lock (s_gate) return s_handles.Remove(handle);
        }

        internal static bool Control(long handle, uint control, out SERVICE_STATUS status)
        {
            lock (s_gate)
            {
                status = default;
                if (control != ControlParamChange) return Fail(WIN32_ERROR.ERROR_INVALID_PARAMETER);
                if (Service(handle, (uint)SERVICE_ACCESS_RIGHTS.SERVICE_PAUSE_CONTINUE) is not { } entry) return false;
                if (entry.State != SERVICE_STATUS_CURRENT_STATE.SERVICE_RUNNING) return Fail(WIN32_ERROR.ERROR_SERVICE_NOT_ACTIVE);
                status = new SERVICE_STATUS { dwCurrentState = entry.State };
                return true;
            }
        }

        /// <summary>The service's status; the stand-in's services run in no process of their own, so the id is 0.</summary>
        internal static bool Query(long handle, out SERVICE_STATUS_PROCESS status)
        {
            lock (s_gate)
            {
                status = default;
                if (Service(handle, (uint)SERVICE_ACCESS_RIGHTS.SERVICE_QUERY_STATUS) is not { } entry) return false;
                status = new SERVICE_STATUS_PROCESS { dwCurrentState = entry.State };
                return true;
            }
        }

        /// <summary>Starts a held service by name, for the ServiceController stand-in; false when it isn't stopped.</summary>
        internal static bool Start(string name)
        {
            lock (s_gate)
            {
                if (!s_services.TryGetValue(name, out var entry) || entry.State != SERVICE_STATUS_CURRENT_STATE.SERVICE_STOPPED) return false;
                entry.State = SERVICE_STATUS_CURRENT_STATE.SERVICE_RUNNING;
                return true;
            }
        }

        /// <summary>The service a handle is open on, when it was opened with <paramref name="right"/>.</summary>
        private static Entry? Service(long handle, uint right)
        {
            if (!s_handles.TryGetValue(handle, out var opened) || opened.Service is null)
            {
                Fail(WIN32_ERROR.ERROR_INVALID_HANDLE);
                return null;
            }
            if ((opened.Access & right) != right)
            {
                Fail(WIN32_ERROR.ERROR_ACCESS_DENIED);
                return null;
            }
            return opened.Service;
        }

        internal static bool Fail(WIN32_ERROR error)
        {
            Marshal.SetLastPInvokeError((int)error);
            return false;
        }

        /// <summary>Sets the last error and gives the null handle value.</summary>
        internal static long Failed(WIN32_ERROR error)
        {
            Fail(error);
            return 0;
        }
    }
}
