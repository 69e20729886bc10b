/*
 * Reads the name-resolution policy rules other software has put on the machine, from the DNS
 * Client's own store and the group-policy store, leaving out CalneTo's own rule. Rules gives each
 * rule's names and servers, PolicyServers the servers of the rules that name only some names, and
 * Signature one text that changes whenever any rule does.
 */
using System.Net;
using System.Runtime.Versioning;
using Microsoft.Win32;
using CalneTo.Protection.Resolver;

namespace CalneTo.Service.Windows;

/// <summary>
/// Other software's name-resolution policy rules, as the registry holds them.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class SplitDnsSource
{
    /// <summary>Every rule but CalneTo's own, from both stores.</summary>
    public static List<NrptRule> Rules()
    {
        var rules = new List<NrptRule>();
        foreach (var store in new[] { DnsRouting.ServiceStore, DnsRouting.MachineStore })
        {
            using var policies = Registry.LocalMachine.OpenSubKey(store);
            foreach (var name in policies?.GetSubKeyNames() ?? [])
            {
                if (string.Equals(name, DnsRouting.RuleName, StringComparison.OrdinalIgnoreCase)) continue;
                using var rule = policies!.OpenSubKey(name);
                var names = rule?.GetValue("Name") as string[] ?? [];
                var servers = (rule?.GetValue("GenericDNSServers") as string ?? "")
                    .Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
                    .Select(text => IPAddress.TryParse(text, out var address) ? address : null)
                    .OfType<IPAddress>().ToList();
                if (names.Length > 0) rules.Add(new NrptRule(names, servers));
            }
        }
        return rules;
    }

    /// <summary>The DNS servers of the rules that send only some names elsewhere, such as a VPN's.</summary>
    public static IReadOnlyList<IPAddress> PolicyServers() => NrptRules.PermittedServers(Rules());

    /// <summary>One line per rule, in a fixed order, so any change to the rules changes the text.</summary>
    public static string Signature() => string.Join("\n", Rules()
        .Select(r => string.Join(",", r.Namespaces) + "=" + string.Join(",", r.Servers))
        .Order(StringComparer.Ordinal));
}
