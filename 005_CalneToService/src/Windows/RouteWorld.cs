/*
 * Gives the DNS route holder its live operations: checking the routing, probing the watched host,
 * reading the local server's counter, taking and releasing DNS, and persisting the hand-back.
 * HandBack writes the firewall permits before releasing DNS, because the released servers need
 * those rules to be reached. The hand-back record lives in a string value under HKLM; Save, Load
 * and Clear share that key and value name. Firewall and registry failures are logged or turned
 * into null so the check loop keeps running.
 */
#nullable enable

using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CalneTo.Core.Rules;
using CalneTo.Protection.Firewall;
using CalneTo.Protection.Resolver;
using CalneTo.Protection.Routing;
using CalneTo.Protection.Server;
using System.Runtime.Versioning;

namespace CalneTo.Service.Windows;

/// <summary>The live world the route holder judges and acts on — the DNS routing, the local server, the firewall and the saved hand-back.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class RouteWorld : IRouteWorld
{
    private DnsRouting routing;
    private Func<DnsServer?> server;
    private ILogger logger;

    public RouteWorld(DnsRouting routing, Func<DnsServer?> server, ILogger logger)
    {
        this.routing = routing;
        this.server = server;
        this.logger = logger;
    }

    // Two tries, so a single missed answer doesn't count as the resolver gone.
    private const int AnswerAttempts = 2;

    private const string RegistryKey = @"SOFTWARE\CalneTo\State";
    private const string HandBackValue = "DnsHandBack";

    /// <summary><c>true</c> while the local server is the one this machine asks — a local listener this machine doesn't ask isn't one.</summary>
    public Task<bool> ProbeAsync(CancellationToken cancellation) => routing.CheckAsync(cancellation);

    /// <summary><c>true</c> when the watched host answers, within two tries.</summary>
    public async Task<bool> ResolverAnswersAsync(CancellationToken cancellation)
    {
        for (var attempt = 0; attempt < AnswerAttempts; attempt++)
        {
            // Each try waits for WatchHost in turn; a true answer on the first try skips the
            // second.
            if (await WatchHost.AnswersAsync(cancellation).ConfigureAwait(false)) return true;
        }
        return false;
    }

    /// <summary>The agent's own DNS server's running total of questions.</summary>
    public long QuestionsReceived => server()?.Received ?? 0;

    /// <summary>Hands DNS to the machine's own way.</summary>
    public Task<bool> TakeAsync(bool lastWayOnly, CancellationToken cancellation) => routing.TakeAsync(lastWayOnly, cancellation);

    /// <summary>
    /// Writes the firewall's DNS permits for the hand-back, then releases DNS. A firewall that refuses is logged and tried again on
    /// the next check; the release happens either way.
    /// </summary>
    public void HandBack()
    {
        try
        {
            // Only FirewallException is caught here; any other exception skips the release.
            OpenFirewall();
        }
        catch (FirewallException error)
        {
            logger.LogError(error, "The firewall's DNS permits for the hand-back couldn't be written; trying again next check.");
        }
        // The release runs after the firewall attempt whether or not the permits were written.
        routing.Release();
    }

    /// <summary>Keeps an already-made hand-back released.</summary>
    public void KeepHandedBack() => routing.KeepReleased();

    /// <summary>Clears the whole resolver cache.</summary>
    public void Flush() => DnsRouting.Flush();

    /// <summary>Persists the hand-back, or clears it when there is none.</summary>
    /// <remarks>
    /// Failure is logged and tolerated: the in-memory copy still serves the decision later in the same run.
    /// </remarks>
    public void Save(HandBackRecord? record)
    {
        try
        {
            // A null record deletes the value; a failure from Clear is caught by the same filter
            // below.
            if (record is null) { Clear(); return; }

            // CreateSubKey opens the key for writing, creating it when it is missing.
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKey, true)!;
            key.SetValue(HandBackValue, record.Encode(), RegistryValueKind.String);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            logger.LogWarning(error, "The DNS hand-back couldn't be saved; it holds in memory.");
        }
    }

    /// <summary>
    /// Writes the firewall rules that let the hand-back's DNS servers through, scoped to this program, and records their fingerprint.
    /// </summary>
    public static void OpenFirewall()
    {
        // Nothing is rewritten unless Count reports more current than held rules for this name.
        var (current, held, _) = FirewallRules.Count("A VPN's DNS server");
        if (current - held <= 0) return;

        var rules = FirewallPlan.HandBackRules(HandBackServers());
        // The rules are replaced as a named set and scoped to this service's own executable.
        FirewallRules.ReplaceNamed("A VPN's DNS server", rules,
            Environment.ProcessPath!);

        // The fingerprint of the rules just written is stored under FirewallVpn, tying the record
        // to this exact rule set.
        FirewallRules.RecordFingerprint(FirewallPlan.Fingerprint(rules), "FirewallVpn");
    }

    /// <summary>
    /// Every DNS server the machine's network and its NRPT rules name, once each.
    /// </summary>
    public static List<NetAddress> HandBackServers()
        => [.. DnsRouting.NetworkServers().Select(e => e.Address)
            .Concat(NrptRules.AllServers(SplitDnsSource.Rules()))
            .Select(NetAddress.FromIPAddress).OfType<NetAddress>().Distinct()];

    /// <summary>
    /// The saved hand-back, or nothing when none is saved or the registry can't be read.
    /// </summary>
    public static HandBackRecord? Load()
    {
        try
        {
            // A missing key gives null here, so Decode receives null.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKey);
            return HandBackRecord.Decode(key?.GetValue(HandBackValue) as string);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    /// <summary><c>true</c> while a hand-back is saved.</summary>
    public static bool HandedBack() => Load() is not null;

    /// <summary>Forgets the saved hand-back.</summary>
    public static void Clear()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryKey, true);
        // Neither a missing key nor a missing value throws, so clearing twice is harmless.
        key?.DeleteValue(HandBackValue, false);
    }
}
