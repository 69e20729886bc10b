/*
 * Routes the machine's DNS to the resolver on loopback and proves it by resolving a fresh probe
 * name, which passes only when it resolves to the probe's test address. TakeAsync first writes a
 * name-resolution policy rule into the registry. If the probe then fails, it records each
 * adapter's static servers under a CalneTo key and points them at loopback. Release and Remove
 * undo both, restoring adapters from that record. Every change is followed by NotifyDnsClient,
 * which signals the DNS Client, refreshes policy when needed and flushes its cache. Mode and
 * VerifiedAt report the last proof, and _lastProven steers which mechanism a restricted retake may
 * use.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CalneTo.Protection.Resolver;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.NetworkManagement.IpHelper;

namespace CalneTo.Service.Windows;

/// <summary>
/// Steers every name on the machine to the local resolver: a name-resolution policy rule, or else a
/// per-adapter DNS override.
/// </summary>
/// <remarks>
/// Both are machine state, so they outlive a restart. Before overriding an adapter, its previous servers
/// are recorded so they can be restored later. NRPT has no high-level API, so the rule is written to the
/// registry directly.
/// </remarks>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class DnsRouting
{
    /// <summary>
    /// The DNS Client's own policy store; the rule is always written here.
    /// </summary>
    internal const string ServiceStore = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";
    /// <summary>
    /// The group-policy store; the rule is mirrored here only when it already holds other rules.
    /// </summary>
    internal const string MachineStore = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig";
    /// <summary>
    /// The key name of this service's rule in either store; HasRule, DeleteRule and
    /// PolicyStoreHasOtherRules all match on it.
    /// </summary>
    internal const string RuleName = "{6F2C1B9A-3D4E-4F70-8A1B-2C3D4E5F6071}";
    /// <summary>
    /// One subkey per adapter id, holding its IPv4 and IPv6 servers from before the override; any
    /// subkey here is what AdaptersOverridden reads as an active override.
    /// </summary>
    private const string AdapterRecord = @"SOFTWARE\CalneTo\State\AdapterDns";

    private readonly SelfTestProbe _probe;
    private readonly ILogger _logger;

    /// <summary>What the last proof settled on.</summary>
    private RoutingMode _lastProven;

    /// <summary>
    /// A DLL without this export makes the call throw EntryPointNotFoundException, which the
    /// wrapper further down swallows.
    /// </summary>
    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern int DnsFlushResolverCacheNative();

    public DnsRouting(SelfTestProbe probe, ILogger logger)
    {
        _probe = probe;
        _logger = logger;
    }

    /// <summary>The mechanism the proof last rested on.</summary>
    public RoutingMode Mode { get; private set; }

    /// <summary>When that proof was taken.</summary>
    public DateTimeOffset? VerifiedAt { get; private set; }

    /// <summary>Proves the routing already in place, crediting whichever mechanism is present.</summary>
    public async Task<bool> CheckAsync(CancellationToken cancellation)
    {
        // The probe runs before any registry state is read, so a rule or record left behind while
        // routing isn't working gives false and leaves Mode and VerifiedAt untouched.
        if (!await ProbeAsync(cancellation).ConfigureAwait(false))
        {
            return false;
        }

        // A rule present wins over an adapter record; when the probe passes with neither found,
        // Policy is credited.
        Proven(HasRule() ? RoutingMode.Policy : AdaptersOverridden() ? RoutingMode.Adapters : RoutingMode.Policy);
        return true;
    }

    /// <summary>
    /// Sets up and proves the routing that lets names reach the local resolver: the policy rule first, then
    /// the adapter override.
    /// </summary>
    /// <param name="lastWayOnly">Don't retake a mechanism unlike the one the last proof settled on.</param>
    public async Task<bool> TakeAsync(bool lastWayOnly, CancellationToken cancellation)
    {
        // Example: with lastWayOnly true and _lastProven Adapters, tryRule is false and
        // tryAdapters true; with Policy it is the reverse; with any other value, or lastWayOnly
        // false, both are tried in order.
        bool tryRule = !lastWayOnly || _lastProven != RoutingMode.Adapters;
        bool tryAdapters = !lastWayOnly || _lastProven != RoutingMode.Policy;

        if (tryRule)
        {
            WriteRule();
            // The notification makes the running DNS Client and its cache see the new rule before
            // the probe runs.
            NotifyDnsClient();

            if (await ProbeAsync(cancellation).ConfigureAwait(false))
            {
                _logger.LogInformation("DNS routing in force through the name-resolution policy.");
                Proven(RoutingMode.Policy);
                return true;
            }
        }

        if (tryAdapters)
        {
            if (tryRule)
            {
                _logger.LogWarning(
                    "The name-resolution policy didn't take; setting each adapter's DNS server instead.");
            }

            // Adapters already overridden are pointed at loopback again, while their recorded
            // originals are kept.
            OverrideAdapters();
            NotifyDnsClient();

            if (await ProbeAsync(cancellation).ConfigureAwait(false))
            {
                _logger.LogInformation("DNS routing in force through each adapter's DNS server.");
                Proven(RoutingMode.Adapters);
                return true;
            }
        }

        _logger.LogWarning("Windows isn't asking CalneTo's resolver.");

        // On failure whatever was written stays in place and only Mode is reset; _lastProven and
        // VerifiedAt keep the last success.
        Mode = RoutingMode.None;
        return false;
    }

    /// <summary>The settled proof: which mechanism, and when it was taken.</summary>
    private void Proven(RoutingMode mode)
    {
        // _lastProven changes only here, so a failed take never changes which mechanism a later
        // restricted take may retry.
        Mode = _lastProven = mode;
        VerifiedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Removes the rule, sends each adapter back to the servers it had before CalneTo overrode them, and clears
    /// the record of what that was.
    /// </summary>
    public void Release()
    {
        // Rule deletion and adapter restore both tolerate absent state, so with nothing in place
        // this only signals and flushes the DNS Client.
        DeleteRule();
        RestoreAdapters();
        NotifyDnsClient();
        Mode = RoutingMode.None;
    }

    /// <summary>Releases again if a rule or an adapter override is still in place.</summary>
    public void KeepReleased()
    {
        // Release runs only when some trace remains, so a check with nothing in place sends no
        // notification and flushes no cache.
        if (HasRule() || AdaptersOverridden())
        {
            Release();
        }
    }

    /// <summary>Clears the DNS Client's resolver cache.</summary>
    public static void Flush()
    {
        DnsFlushResolverCache();
    }

    /// <summary>Whether a fresh probe name resolves to the resolver's own test address, with up to three tries.</summary>
    public async Task<bool> ProbeAsync(CancellationToken cancellation)
    {
        var attempt = 0;
        while (attempt < 3)
        {
            // A new name on each attempt means an answer cached for an earlier name can't count.
            var name = _probe.NewName();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // Each lookup gets its own three-second limit on top of the caller's token; a
                // lookup that hits only this limit throws OperationCanceledException, is caught,
                // and is retried.
                timeout.CancelAfter(TimeSpan.FromSeconds(3));

                var addresses = await Dns.GetHostAddressesAsync(name, AddressFamily.InterNetwork, timeout.Token).ConfigureAwait(false);
                // Only an IPv4 answer equal to the probe's test address counts; any other answer,
                // or none, is a failed try.
                if (addresses.Any(a => a.GetAddressBytes().AsSpan().SequenceEqual(SelfTestProbe.Address)))
                {
                    return true;
                }
            }
            catch (Exception fault) when (fault is SocketException or OperationCanceledException)
            {
                // If we were cancelled there is no retrying past it.
                if (cancellation.IsCancellationRequested)
                {
                    return false;
                }
            }

            // The waits grow 500, 1000 and 1500 ms, and one also follows the third try, so a full
            // failure takes up to about 12 seconds; cancellation during a wait throws out of the
            // method instead of returning false.
            await Task.Delay(TimeSpan.FromMilliseconds(500 * (attempt + 1)), cancellation).ConfigureAwait(false);
            attempt++;
        }

        return false;
    }

    /// <summary>True when the machine policy store carries any rule other than this service's own.</summary>
    private static bool PolicyStoreHasOtherRules()
    {
        // A missing store counts as having no other rules.
        using var policies = Registry.LocalMachine.OpenSubKey(MachineStore);
        return policies != null
            && policies.GetSubKeyNames().Any(n => !string.Equals(n, RuleName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when either store carries a rule this service owns.</summary>
    public static bool HasOwnRule() => HasRule();

    private static bool HasRule()
    {
        // The rule is looked for in both stores, and a copy in either one is enough.
        using var service = Registry.LocalMachine.OpenSubKey(ServiceStore + "\\" + RuleName);
        using var machine = Registry.LocalMachine.OpenSubKey(MachineStore + "\\" + RuleName);

        return service != null || machine != null;
    }

    /// <summary>Creates or updates the rule in the service store, and in the machine store when that carries other rules.</summary>
    private void WriteRule()
    {
        WriteRuleTo(ServiceStore);

        if (PolicyStoreHasOtherRules())
        {
            WriteRuleTo(MachineStore);
        }
    }

    /// <summary>Removes every copy of the rule.</summary>
    private void DeleteRule()
    {
        foreach (var store in new[] { ServiceStore, MachineStore })
        {
            using var policies = Registry.LocalMachine.OpenSubKey(store, writable: true);
            policies?.DeleteSubKeyTree(RuleName, false);
        }
    }

    /// <summary>Writes the rule, pointing every name at the loopback resolver, to one store.</summary>
    private static void WriteRuleTo(string store)
    {
        // CreateSubKey also opens an existing rule key, so a rewrite overwrites the values in
        // place and never makes a second rule.
        using var policies = Registry.LocalMachine.CreateSubKey(store + "\\" + RuleName, true);
        policies.SetValue("Version", 2, RegistryValueKind.DWord);
        // The single name "." is what lets this rule cover every name, and both servers listed
        // below are loopback addresses.
        policies.SetValue("Name", new[] { "." }, RegistryValueKind.MultiString);
        policies.SetValue("ConfigOptions", 0x8, RegistryValueKind.DWord);
        policies.SetValue("GenericDNSServers", "127.0.0.1;::1", RegistryValueKind.String);
        policies.SetValue("IPSECCARestriction", string.Empty, RegistryValueKind.String);
    }

    /// <summary>Nudges a running DNS Client to take a policy change already made in the registry.</summary>
    private void NotifyDnsClient()
    {
        try
        {
            // Failures to open or signal the DNS Client are only logged at debug level, so the
            // policy refresh and cache flush below still run.
            using var control = new ServiceControl("Dnscache");
            control.ParamChange();
        }
        catch (Exception fault) when (fault is InvalidOperationException or ExternalException)
        {
            _logger.LogDebug(fault, "The DNS Client didn't take a parameter change.");
        }

        // A policy refresh is forced under the same condition that makes WriteRule mirror the rule
        // into the machine store.
        if (PolicyStoreHasOtherRules())
        {
            PInvoke.RefreshPolicyEx(true, 1);
        }

        DnsFlushResolverCache();
    }

    /// <summary>Clears the DNS Client's resolver cache, where the DLL provides it.</summary>
    private static void DnsFlushResolverCache()
    {
        try
        {
            // The native return code is ignored.
            DnsFlushResolverCacheNative();
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>Removes the rule and restores the adapters.</summary>
    public void Remove()
    {
        // Same steps as Release, in the same order: rule, adapters, then one notification for
        // both.
        DeleteRule();
        RestoreAdapters();
        NotifyDnsClient();
        Mode = RoutingMode.None;
    }

    /// <summary>
    /// The DNS servers the adapters use, other than loopback; when there are none, the servers recorded
    /// before CalneTo overrode the adapters and their DHCP-supplied servers.
    /// </summary>
    public static IReadOnlyList<IPEndPoint> NetworkServers()
    {
        var servers = new List<IPEndPoint>();

        // Once the override is in place, adapters pointing at loopback contribute nothing here,
        // which is when the fallback to the record below matters.
        foreach (var adapter in Adapters())
        {
            foreach (var address in adapter.GetIPProperties().DnsAddresses)
            {
                // IPv6 site-local addresses are dropped along with loopback.
                if (!IPAddress.IsLoopback(address) && !address.IsIPv6SiteLocal)
                {
                    servers.Add(new IPEndPoint(address, 53));
                }
            }
        }

        if (servers.Count == 0)
        {
            using var record = Registry.LocalMachine.OpenSubKey(AdapterRecord);
            // For each recorded adapter, its IPv4 servers from before the override and the
            // DHCP-supplied servers from its TCP/IP interface key are gathered; the recorded IPv6
            // value isn't read.
            foreach (var guid in record?.GetSubKeyNames() ?? [])
            {
                using var pair = record!.OpenSubKey(guid);
                AddServers(pair?.GetValue("IPv4") as string, servers);

                using var tcpip = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid);
                AddServers(tcpip?.GetValue("DhcpNameServer") as string, servers);
            }
        }

        // Duplicates are removed by address, keeping the first; every endpoint uses port 53.
        return [.. servers.DistinctBy(s => s.Address)];
    }

    /// <summary>Adds each non-loopback address in a comma-, semicolon- or space-separated list, on port 53.</summary>
    internal static void AddServers(string? text, List<IPEndPoint> into)
    {
        foreach (var part in (text ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            if (IPAddress.TryParse(part, out var address) && !IPAddress.IsLoopback(address))
            {
                into.Add(new IPEndPoint(address, 53));
            }
        }
    }

    /// <summary>Interfaces that are up, other than loopback and tunnels.</summary>
    private static IEnumerable<NetworkInterface> Adapters() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType
                    is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && n.OperationalStatus == OperationalStatus.Up);

    /// <summary>True when any adapter's previous servers are on record, i.e. the override is in place.</summary>
    private static bool AdaptersOverridden()
    {
        using var adapters = Registry.LocalMachine.OpenSubKey(AdapterRecord);
        return adapters is not null && adapters.GetSubKeyNames().Length > 0;
    }

    /// <summary>Records each adapter's static DNS servers, then points them at the resolver.</summary>
    private void OverrideAdapters()
    {
        using var record = Registry.LocalMachine.CreateSubKey(AdapterRecord, true);
        foreach (var adapter in Adapters())
        {
            // Adapters whose id isn't a GUID are neither recorded nor changed.
            if (Guid.TryParse(adapter.Id, out var guid))
            {
                // Recorded once: on a later run the addresses read would already be ours.
                if (record.OpenSubKey(adapter.Id) == null)
                {
                    using var pair = record.CreateSubKey(adapter.Id);
                    pair.SetValue("IPv4", ReadStatic(guid, ipv6: false), RegistryValueKind.String);
                    pair.SetValue("IPv6", ReadStatic(guid, ipv6: true), RegistryValueKind.String);
                }

                // Both families are set on every pass, including adapters recorded on an earlier
                // run.
                SetStatic(guid, "127.0.0.1", ipv6: false);
                SetStatic(guid, "::1", ipv6: true);
            }
        }
    }

    /// <summary>Restores every adapter from the record, clearing the record as it goes.</summary>
    private void RestoreAdapters()
    {
        using var record = Registry.LocalMachine.OpenSubKey(AdapterRecord, true);
        if (record is null)
        {
            return;
        }

        // GetSubKeyNames returns an array, so deleting subkeys inside the loop doesn't disturb it.
        foreach (var guid in record.GetSubKeyNames())
        {
            // Closed before the delete below.
            using (var stash = record.OpenSubKey(guid))
            {
                if (stash is not null && Guid.TryParse(guid, out var adapter))
                {
                    // A missing value becomes empty, which clears that family's static servers
                    // rather than restoring any.
                    SetStatic(adapter, stash.GetValue("IPv4") as string ?? string.Empty, ipv6: false);
                    SetStatic(adapter, stash.GetValue("IPv6") as string ?? string.Empty, ipv6: true);
                }
            }

            // The entry is deleted even when its values couldn't be read, so a failed restore
            // isn't retried later.
            record.DeleteSubKeyTree(guid, false);
        }
    }

    /// <summary>One family of one adapter's static DNS servers, or empty when they can't be read.</summary>
    private static string ReadStatic(Guid adapter, bool ipv6)
    {
        var read = new DNS_INTERFACE_SETTINGS
        {
            Version = 1,
            Flags = PInvoke.DNS_SETTING_NAMESERVER | (ipv6 ? PInvoke.DNS_SETTING_IPV6 : default)
        };
        // Any read error gives an empty string, and on restore that empty string clears the
        // family's static servers.
        if (PInvoke.GetInterfaceDnsSettings(adapter, ref read) != WIN32_ERROR.ERROR_SUCCESS)
        {
            return string.Empty;
        }

        try
        {
            // The string is copied out before the finally frees the native buffer the settings
            // point to.
            return read.NameServer.ToString() ?? string.Empty;
        }
        finally
        {
            PInvoke.FreeInterfaceDnsSettings(ref read);
        }
    }

    /// <summary>Replaces (or clears, with an empty server string) one family of one adapter's static registration.</summary>
    private unsafe void SetStatic(Guid adapter, string servers, bool ipv6)
    {
        // Pinning keeps the pointer valid for the native call; an empty string still yields a
        // pointer to an empty terminated string, which is the clearing case.
        fixed (char* text = servers)
        {
            var set = new DNS_INTERFACE_SETTINGS
            {
                Version = 1,
                Flags = PInvoke.DNS_SETTING_NAMESERVER | (ipv6 ? PInvoke.DNS_SETTING_IPV6 : default),
                NameServer = text
            };
            var result = PInvoke.SetInterfaceDnsSettings(adapter, in set);
            // Failure is logged rather than thrown, so the remaining adapters and families are
            // still processed.
            if (result != WIN32_ERROR.ERROR_SUCCESS)
            {
                _logger.LogWarning("Setting an adapter's DNS failed ({Result}).", result);
            }
        }
    }
}
