/*
 * Opens another service through the Service Control Manager and sends it the parameter-change
 * control. The constructor throws ExternalException carrying the last Win32 error when either
 * handle can't be opened, and Dispose releases both handles.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using global::Windows.Win32;
using global::Windows.Win32.System.Services;

namespace CalneTo.Service.Windows;

/// <summary>The little Service Control Manager conversation this service needs with another service.</summary>
/// <remarks>
/// The single consumer is DnsRouting, which notifies the DNS Client after it edits the policy stores so a
/// running client takes the change without a restart.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class ServiceControl : IDisposable
{
    private readonly CloseServiceHandleSafeHandle _manager;
    private readonly CloseServiceHandleSafeHandle _service;

    /// <summary>Opens the named service for control.</summary>
    public ServiceControl(string name)
    {
        // Only the connect right is asked of the manager, and only pause/continue of the service,
        // which is the access ParamChange relies on.
        _manager = PInvoke.OpenSCManager(null, null, (uint)SERVICE_MANAGER_ACCESS_RIGHTS.SC_MANAGER_CONNECT);
        if (_manager.IsInvalid)
        {
            throw new ExternalException("Can't reach the service manager.", Marshal.GetLastWin32Error());
        }

        _service = PInvoke.OpenService(_manager, name, (uint)SERVICE_ACCESS_RIGHTS.SERVICE_PAUSE_CONTINUE);
        if (_service.IsInvalid)
        {
            throw new ExternalException($"Can't open the {name} service.", Marshal.GetLastWin32Error());
        }
    }

    /// <summary>Tells the service its parameters changed (control 6, SERVICE_CONTROL_PARAMCHANGE).</summary>
    public void ParamChange()
    {
        // A refusal throws with the Win32 error code, which DnsRouting catches and logs.
        if (!PInvoke.ControlService(_service, 6, out _))
        {
            throw new ExternalException("The service refused the parameter change.", Marshal.GetLastWin32Error());
        }
    }

    public void Dispose()
    {
        // The service handle is closed before the manager handle it was opened through.
        _service.Dispose();
        _manager.Dispose();
    }
}
