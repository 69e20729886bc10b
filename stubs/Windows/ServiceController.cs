/*
 * Stands in for System.ServiceProcess.ServiceController, which off Windows only throws
 * PlatformNotSupportedException. Declared in CalneTo.Service, it takes the real one's place for
 * the service's files (a type of the enclosing namespace is found before one a using imports), so
 * ServiceWatch runs unchanged. It reads the in-memory service manager of PInvoke.Services.cs.
 */
using System.ServiceProcess;
using CalneTo.Stubs.WindowsHost;

namespace CalneTo.Service;

/// <summary>One named service of the stand-in service manager.</summary>
internal sealed class ServiceController(string name) : IDisposable
{
    public string ServiceName { get; } = name;

    /// <summary>The service's state; throws InvalidOperationException when the manager holds no such service.</summary>
    public ServiceControllerStatus Status => ServiceManager.StateOf(ServiceName) is { } state
        ? (ServiceControllerStatus)state
        : throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");

    /// <summary>Every service the manager holds.</summary>
    public static ServiceController[] GetServices() => [.. ServiceManager.Names().Select(n => new ServiceController(n))];

    /// <summary>Starts the service; throws InvalidOperationException when it can't be started.</summary>
    public void Start()
    {
        if (!ServiceManager.Start(ServiceName))
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.");
    }

    public void Dispose() { }
}
