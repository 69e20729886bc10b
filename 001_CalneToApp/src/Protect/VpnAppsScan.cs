/*
 * Gathers, off the UI thread, the VPN apps installed on this PC and the VPN connection that is up
 * right now. ReadNow reads the live adapters first and then the uninstall entries from three
 * registry locations. It hands both to the Core's VpnApps.Found, so the app list is judged against
 * the same connected value the result reports. An unreadable adapter list or a closed registry
 * hive shrinks the answer instead of throwing.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;
using CalneTo.Core.Guard;
using CalneTo.Core.Protect;

namespace CalneTo.App.Protect;

/// <summary>What the scan found: the VPN apps installed on this PC, and the VPN connection that
/// is up right now, if any.</summary>
internal sealed record VpnsOnThisPc(IReadOnlyList<FoundVpn> Found, string? Connected);

/// <summary>Reads the installed app list and the live network adapters together.</summary>
internal static class VpnAppsScan
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Task.Run moves the blocking registry and adapter reads onto a pool thread, so the UI thread
    /// can await the result.
    /// </summary>
    public static Task<VpnsOnThisPc> ReadAsync() => Task.Run(ReadNow);

    private static VpnsOnThisPc ReadNow()
    {
        // Connected is read once and reused for both the matcher and the record, so the two can
        // never disagree.
        var connected = Connected();
        var found = VpnApps.Found(Installed(), connected);
        return new VpnsOnThisPc(found, connected);
    }

    /// <summary>The VPN connection that is up right now, as the Core identifies it from the network
    /// adapters. Null when the adapter list can't be read.</summary>
    public static string? Connected()
    {
        try
        {
            // Each adapter is reduced to its name, description and whether its status is Up, and
            // the Core picks the connection from those.
            return VpnIdentity.Connected(NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => new VpnIdentity.Adapter(n.Name, n.Description,
                    n.OperationalStatus == OperationalStatus.Up)));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>The uninstall entries Windows keeps for installed software — 64-bit, 32-bit, and the
    /// current user's own per-user installs.</summary>
    private static List<InstalledEntry> Installed()
    {
        var entries = new List<InstalledEntry>();
        // Both the 64-bit and 32-bit views of LocalMachine are read because 32-bit installers
        // register under a separate view. An app listed in more than one location is added once
        // per location.
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default),
        })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(Uninstall);
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(name);
                    // A subkey can vanish between listing its name and opening it, so a null here
                    // is skipped rather than dereferenced.
                    if (key is null) continue;
                    // Absent or non-string values come through as null because of the as casts.
                    entries.Add(new InstalledEntry(
                        key.GetValue("DisplayName") as string,
                        key.GetValue("Publisher") as string));
                }
            }
            catch (Exception e) when (e is System.Security.SecurityException
                                      or UnauthorizedAccessException
                                      or IOException)
            {
                // That hive is closed to this person; the rest of the list is the answer.
            }
        }
        return entries;
    }
}
