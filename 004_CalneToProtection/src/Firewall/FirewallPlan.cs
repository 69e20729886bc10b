/*
 * Builds lists of firewall rules as data; nothing is applied here. For produces the full set while
 * the filter is in charge: permits for the app's own service, for loopback and for VPN DNS
 * servers, blocks on DNS ports 53 and 853, and blocks taken from the bundle's address rules.
 * HandBackRules gives the permits used once DNS is handed back. The counting helpers turn rules
 * into filter counts, and Fingerprint hashes a plan so two plans can be compared.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Firewall;

/// <summary>
/// One rule of the firewall mirror: a permit or a block, its weight, and what it matches.
/// </summary>
public sealed record FirewallRule(string Name, bool Permit, byte Weight, ushort? FirstPort = null, ushort? LastPort = null, NetAddress? Network = null, int Prefix = 0, bool OwnService = false, bool Loopback = false)
{
    /// <summary>
    /// A rule with a network counts as one filter, and a rule without one counts as two.
    /// </summary>
    public int FilterCount => Network.HasValue ? 1 : 2;
}

/// <summary>What the firewall mirror has to contain, decided without setting anything.</summary>
public static class FirewallPlan
{
    /// <summary>
    /// The names of the rules that make up the lock.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> LockRuleNames = ["DNS elsewhere", "DNS over TLS elsewhere"];

    /// <summary>
    /// What the firewall has to contain while the filter is in charge — a permit for our own
    /// service, a permit for the loopback addresses, a block on DNS and DNS over TLS
    /// elsewhere, a permit for each DNS server a VPN has chosen, and a block for each address
    /// rule of the bundle whose list is switched on.
    /// </summary>
    public static System.Collections.Generic.List<FirewallRule> For(FilterRules rules, System.Collections.Generic.IEnumerable<NetAddress> vpnDnsServers = null)
    {
        // Weights run from 15 for the own service, through 14 for loopback and 13 for VPN DNS, to
        // 10 for the DNS blocks and 9 for the address blocks.
        var plan = new System.Collections.Generic.List<FirewallRule>();
        plan.Add(new FirewallRule("CalneTo service", true, 15, OwnService: true));
        plan.Add(new FirewallRule("Loopback", true, 14, Loopback: true));
        plan.Add(new FirewallRule("DNS elsewhere", false, 10, 53, 53));
        plan.Add(new FirewallRule("DNS over TLS elsewhere", false, 10, 853, 853));
        // VPN permits are added even when there is no bundle, so an early return still contains
        // them.
        plan.AddRange(VpnRules(vpnDnsServers));
        if (rules.Bundle is null)
        {
            return plan;
        }
        foreach (var address in rules.Bundle.AddressRules())
        {
            // Web addresses are blocked only when the adult blocker is on, network addresses
            // whenever anything is blocked, and any other reason is never blocked.
            bool block = address.Reason switch
            {
                AddressReason.TorRelay => rules.AdultBlockerOn,
                AddressReason.EncryptedDns => rules.BlocksAnything,
                _ => false,
            };
            if (!block)
            {
                continue;
            }
            plan.Add(new FirewallRule(
                address.Reason == AddressReason.TorRelay ? "Tor relay" : "Encrypted DNS by address",
                false, 9, address.FirstPort, address.LastPort, address.Network, address.Prefix));
        }
        return plan;
    }

    /// <summary>
    /// How many filters the lock rules of a plan put in the engine.
    /// </summary>
    public static int LockFilterCount(System.Collections.Generic.IEnumerable<FirewallRule> plan)
    {
        // Only blocks with a lock name are counted. Neither lock rule has a network, so a plan
        // from For gives 2 + 2 = 4.
        return plan.Where(r => !r.Permit && LockRuleNames.Contains(r.Name)).Sum(r => r.FilterCount);
    }

    /// <summary>
    /// Of what was in the lock while the filter was in charge, the part that still is:
    /// nothing once DNS is handed back, and otherwise the blocks in force.
    /// </summary>
    public static int LockFilters(int dnsBlocksInForce, bool handedBack)
    {
        // A negative count is clamped, so -3 in force gives 0, and 5 gives 5 unless DNS is handed
        // back.
        return handedBack ? 0 : System.Math.Max(0, dnsBlocksInForce);
    }

    /// <summary>
    /// The rules for every DNS server a VPN has chosen for this computer — one each.
    /// </summary>
    public static System.Collections.Generic.List<FirewallRule> VpnRules(System.Collections.Generic.IEnumerable<NetAddress> vpnDnsServers)
    {
        // Removing duplicates and sorting means the same servers in any order yield the same list,
        // and so the same fingerprint. A prefix of 32 or 128 covers exactly one host.
        return (vpnDnsServers ?? System.Array.Empty<NetAddress>()).Distinct()
            .OrderBy(server => server)
            .Select(server => new FirewallRule(
                "A VPN's DNS server", true, 13, 53, 53,
                server, server.IsIPv4 ? 32 : 128))
            .ToList();
    }

    /// <summary>
    /// The rules that free DNS once it is handed back: a permit for DNS and DNS over TLS,
    /// and a permit for HTTPS to each of the network's own DNS servers.
    /// </summary>
    public static System.Collections.Generic.List<FirewallRule> HandBackRules(System.Collections.Generic.IEnumerable<NetAddress> networkDnsServers)
    {
        var plans = new System.Collections.Generic.List<FirewallRule>();
        // These two port-only permits have no network, so each counts as two filters.
        plans.Add(new FirewallRule("A VPN's DNS server", true, 13, 53, 53));
        plans.Add(new FirewallRule("A VPN's DNS server", true, 13, 853, 853));
        // Each distinct network DNS server gets one permit for port 443, limited to that single
        // host.
        plans.AddRange((networkDnsServers ?? System.Array.Empty<NetAddress>()).Distinct()
            .OrderBy(server => server)
            .Select(server => new FirewallRule(
                "A VPN's DNS server", true, 13, 443, 443,
                server, server.IsIPv4 ? 32 : 128)));
        return plans;
    }

    /// <summary>
    /// How many separate filters a plan puts in the engine.
    /// </summary>
    public static int FilterCount(System.Collections.Generic.IEnumerable<FirewallRule> plan) => plan.Sum(r => r.FilterCount);

    /// <summary>
    /// Identifies the generation of <see cref="For"/> that produced <paramref name="plan"/>, for
    /// detecting that the live set trails the current algorithm. Every field of every rule
    /// goes in with an explicit version.
    /// </summary>
    public static string Fingerprint(System.Collections.Generic.IEnumerable<FirewallRule> plan)
    {
        // Bumped by hand when the output of the algorithm changes without the rule set changing.
        const int Generation = 2;
        var text = new StringBuilder($"v{Generation};");
        foreach (FirewallRule r in plan)
        {
            // Fields are joined by '|' and each rule ends with ';'. Null ports and a null network
            // add nothing, so the separators keep the positions apart, and changing the order of
            // the rules changes the hash.
            _ = text.Append(r.Name).Append('|').Append(r.Permit).Append('|').Append(r.Weight).Append('|').Append(r.FirstPort)
                .Append('|').Append(r.LastPort).Append('|').Append(r.Network?.ToString()).Append('/').Append(r.Prefix)
                .Append('|').Append(r.OwnService).Append('|').Append(r.Loopback).Append(';');
        }
        // The result is 64 lowercase hex characters of SHA-256 over the UTF-8 text.
        return System.Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
