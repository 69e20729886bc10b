/*
 * Reads and acts on one named Windows service through the SCM. Installed scans the registered
 * services case-insensitively, while Status opens the service directly and gives null when that
 * fails. Kill ends the service's current process to trigger the SCM's restart. SetAutomatic runs
 * sc.exe to switch the service to automatic start.
 */
#nullable enable

using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace CalneTo.Service.Windows;

/// <summary>The SCM's live view of one named service — what the protection services need that demand-start can't give them.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class ServiceWatch(string name)
{
    public string Name { get; } = name;

    /// <summary><c>true</c> while the service is registered, whatever state it is in.</summary>
    public bool Installed => ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, Name, StringComparison.OrdinalIgnoreCase));

    /// <summary><c>true</c> while the SCM reports the service running.</summary>
    public bool Running => Status() == ServiceControllerStatus.Running;

    /// <summary>The SCM's live state, or nothing where the service can't be opened — never registered, or no rights over it.</summary>
    public ServiceControllerStatus? Status()
    {
        // ServiceController reports a service it can't open by throwing InvalidOperationException
        // when Status is read, and that becomes null.
        try { using var controller = new ServiceController(Name); return controller.Status; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Marks the service to start with the machine, through sc.exe.</summary>
    private void SetAutomatic()
    {
        // `start=` and its value are separate words to sc.
        var configure = new ProcessStartInfo("sc.exe") { ArgumentList = { "config", Name, "start=", "auto" }, CreateNoWindow = true, UseShellExecute = false };
        using var process = Process.Start(configure);
        // The wait is capped at five seconds, and sc.exe's exit code isn't read, so a refused
        // change passes silently.
        process?.WaitForExit(5000);
    }

    /// <summary>
    /// Kills the service's current process — the supported route to a respawn.
    /// </summary>
    /// <remarks>
    /// Never this process itself; a process that is already gone, or can't be killed, answers <c>false</c>.
    /// </remarks>
    public bool Kill()
    {
        var pid = ProcessId();
        // 0 is the SCM's spelling of "no process"; and this process is never the one to kill.
        if (pid == 0 || pid == Environment.ProcessId) return false;
        // A pid that exits between the lookup and the kill throws, and the catch turns that into
        // false.
        try { using var process = Process.GetProcessById((int)pid); process.Kill(); return true; }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }
}
