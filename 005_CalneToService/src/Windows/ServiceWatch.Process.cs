/*
 * The acting half of ServiceWatch: ProcessId reads the service's current process from the SCM,
 * and EnsureRunning brings a service that isn't running back: a stopped one is set to start with
 * the machine and started, and one stuck between states has its process killed so the SCM's
 * recovery starts it again.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Windows.Win32;
using Windows.Win32.System.Services;

namespace CalneTo.Service.Windows;

internal sealed partial class ServiceWatch
{
    /// <summary>The service's process id, or 0 when it has none or can't be asked.</summary>
    public unsafe uint ProcessId()
    {
        using var manager = PInvoke.OpenSCManager(null, null, (uint)SERVICE_MANAGER_ACCESS_RIGHTS.SC_MANAGER_CONNECT);
        if (manager.IsInvalid) return 0;
        using var service = PInvoke.OpenService(manager, Name, (uint)SERVICE_ACCESS_RIGHTS.SERVICE_QUERY_STATUS);
        if (service.IsInvalid) return 0;
        SERVICE_STATUS_PROCESS status = default;
        return PInvoke.QueryServiceStatusEx(service, SC_STATUS_TYPE.SC_STATUS_PROCESS_INFO,
                new Span<byte>(&status, sizeof(SERVICE_STATUS_PROCESS)), out _)
            ? status.dwProcessId : 0;
    }

    /// <summary>Whether the service had to be started or killed for a restart; false when it runs or can't be helped.</summary>
    public bool EnsureRunning()
    {
        var status = Status();
        if (status is null or ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
            return false;
        if (status != ServiceControllerStatus.Stopped)
            return Kill();
        try
        {
            SetAutomatic();
            using var controller = new ServiceController(Name);
            controller.Start();
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }
}
