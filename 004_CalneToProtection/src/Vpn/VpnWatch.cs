/*
 * Answers the VPN pass's two questions of the machine: which programs run as services (where VPN
 * apps keep their always-on part), read from the service entries' image paths, and which consumer
 * VPN is connected now, judged from the network adapters that are up.
 */
using System.Net.NetworkInformation;
using CalneTo.Core.Guard;
using Microsoft.Win32;

namespace CalneTo.Protection.Vpn;

/// <summary>
/// The facts about VPN apps that need the operating system to answer: their services and their
/// adapters. Decisions on them belong to <see cref="VpnIdentity"/>.
/// </summary>
public static class VpnWatch
{
    /// <summary>
    /// The program of every installed service outside Windows' own folder, once each. Empty where
    /// there is no service list to read.
    /// </summary>
    public static List<string> Services(string windowsFolder)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return [];
        try
        {
            using var services = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services");
            foreach (var name in services?.GetSubKeyNames() ?? [])
            {
                using var service = services!.OpenSubKey(name);
                // Drivers and shared service hosts name no program of their own, so ExeInCommand
                // passes over them.
                if (BrowserIdentity.ExeInCommand(Environment.ExpandEnvironmentVariables(service?.GetValue("ImagePath") as string ?? "")) is { } exe
                    && !exe.StartsWith(windowsFolder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    found.Add(exe);
            }
        }
        catch (Exception fault) when (fault is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }
        return [.. found];
    }

    /// <summary>The consumer VPN maker whose adapter is up now, or null.</summary>
    public static string? Connected()
    {
        try
        {
            return VpnIdentity.Connected(NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => new VpnIdentity.Adapter(n.Name, n.Description, n.OperationalStatus == OperationalStatus.Up)));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
