/*
 * Carries a removal from the app to the service and on to the uninstaller. Product reads the
 * installed product's uninstall entry, Route says which uninstaller it names, ReadGateAsync asks
 * the service's removal-gate op, and HandOverAsync asks its remove op and, once accepted, starts
 * the uninstaller and waits for its exit code. Sight looks at what is still on the device while
 * the removal runs, and ClearOwnFolderAfterExit removes the data folder once this process is gone.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using CalneTo.Core.Extension;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.App.Services;

/// <summary>The app's side of removing CalneTo: the gate, the service's consent and the uninstaller.</summary>
internal static class RemovalLink
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\CalneToService";

    /// <summary>
    /// The installed product: the installer's product code, the own uninstaller's command line, or
    /// empty when CalneTo is not installed.
    /// </summary>
    public static string Product()
    {
        try
        {
            using var all = Registry.LocalMachine.OpenSubKey(UninstallKey);
            foreach (var name in all?.GetSubKeyNames() ?? [])
            {
                using var entry = all!.OpenSubKey(name);
                if (entry?.GetValue("DisplayName") as string != "CalneTo") continue;
                // An entry the Windows Installer wrote is named by its product code.
                if (entry.GetValue("WindowsInstaller") is int and 1) return name;
                return entry.GetValue("UninstallString") as string ?? "";
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            AppErrors.Note(e);
        }
        return "";
    }

    /// <summary>Which uninstaller removes the product.</summary>
    public static RemovalRoute Route(string product) =>
        product.Length == 0 ? RemovalRoute.None
        : product.StartsWith('{') ? RemovalRoute.Installer
        : RemovalRoute.Own;

    /// <summary>The service's removal gate; one that can't be read is Unreadable.</summary>
    public static async Task<RemovalGate> ReadGateAsync()
    {
        var (answer, _, _) = await Task.Run(() => ServiceClient.AskAsync(ServiceOps.RemovalGate, null, TimeSpan.FromSeconds(4)));
        return answer is { Ok: true } && RemovalGateWire.Read(answer.Body) is { } gate
            ? gate
            : new RemovalGate(RemovalGateKind.Unreadable);
    }

    /// <summary>
    /// Asks the service to stand down, then runs the uninstaller. Gives the uninstaller's exit code
    /// (null when it never ran) and the error its start met (0 when none).
    /// </summary>
    public static async Task<(int? Exit, int StartError)> HandOverAsync(RemovalRoute route, string product, Action started)
    {
        if (route == RemovalRoute.None) return (null, 0);
        var (answer, _, _) = await Task.Run(() => ServiceClient.AskAsync(ServiceOps.Remove, null, TimeSpan.FromSeconds(15)));
        var decision = answer is { Ok: true, Body: { } body } ? ProposalWire.ReadDecision(body) : null;
        if (decision?.Outcome != ProposalOutcome.Accepted) return (null, 0);

        var start = route == RemovalRoute.Installer
            ? new ProcessStartInfo("msiexec.exe", $"/x {product}") { UseShellExecute = true }
            : Command(product);
        Process? uninstaller;
        try { uninstaller = Process.Start(start); }
        // A refused elevation prompt comes back as 1223, which End reads as a cancel.
        catch (Win32Exception e) { return (null, e.NativeErrorCode); }
        if (uninstaller is null) return (null, 0);
        using (uninstaller)
        {
            started();
            await uninstaller.WaitForExitAsync();
            return (uninstaller.ExitCode, 0);
        }
    }

    /// <summary>What is still on the device: the service, its DNS rule, the browser host keys, the service entry.</summary>
    public static async Task<RemovalSight> Sight()
    {
        var running = await ServiceClient.StatusAsync() is not null;
        var rule = false;
        try
        {
            // The service's rule points the PC's DNS at its own resolver on this machine.
            rule = NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.GetIPProperties().DnsAddresses.Any(IPAddress.IsLoopback));
        }
        catch (NetworkInformationException e) { AppErrors.Note(e); }
        var hostKeys = NativeHostRegistration.UserKeys.Any(k => Has(Registry.LocalMachine, k) || Has(Registry.CurrentUser, k));
        return new RemovalSight(running, rule, hostKeys, Has(Registry.LocalMachine, ServiceKey));
    }

    /// <summary>Removes the app's data folder once this process has left.</summary>
    public static void ClearOwnFolderAfterExit()
    {
        try
        {
            var folder = AppInfo.DataFolder;
            // A hidden shell gives this process a few seconds to leave, then deletes the folder.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{folder}\"")
            { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { AppErrors.Note(e); }
    }

    /// <summary>The own uninstaller's command line, split into program and arguments.</summary>
    private static ProcessStartInfo Command(string line)
    {
        var quoted = line.StartsWith('"');
        var end = quoted ? line.IndexOf('"', 1) : line.IndexOf(' ');
        var program = end < 0 ? line.Trim('"') : line[(quoted ? 1 : 0)..end];
        var rest = end < 0 ? "" : line[(end + 1)..].Trim();
        return new ProcessStartInfo(program, rest) { UseShellExecute = true };
    }

    private static bool Has(RegistryKey hive, string path)
    {
        try { using var key = hive.OpenSubKey(path); return key is not null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }
}
