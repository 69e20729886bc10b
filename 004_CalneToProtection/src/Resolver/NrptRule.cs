/*
 * Sorts NRPT rules into narrow and wide and gathers their servers. A rule is narrow only when it
 * has namespaces and every one of them is narrow. A namespace is narrow when its normalised form
 * lies under a reverse-lookup zone, and otherwise when SplitDns.IsAcceptable says so. The server
 * lists flatten the rules' servers, drop loopback addresses and keep each address once.
 */
using System.Net;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// One step of NRPT as the registry holds it: the namespaces a rule covers
/// and where those names go. A name is answered by the rule with the most
/// specific match on it; where none matches, the default DNS servers do it.
/// </summary>
public sealed record NrptRule(IReadOnlyList<string> Namespaces, IReadOnlyList<IPAddress> Servers);

/// <summary>
/// Stateless, so its methods can be called from any thread on rules built anywhere.
/// </summary>
public static class NrptRules
{
    /// <summary>
    /// Whether a rule covers only part of the name space. One that covers
    /// all of it sends every name on the machine to its servers. Every
    /// namespace of the rule has to be narrow for this to hold, and a rule
    /// with no namespaces isn't.
    /// </summary>
    public static bool IsNarrow(NrptRule rule)
        => rule.Namespaces.Count > 0 && rule.Namespaces.All(IsNarrow);

    /// <summary>
    /// Whether this one name is narrow –
    /// <see cref="IsNarrow(NrptRule)"/> is every name a rule is asked about,
    /// but one is often asked about on its own.
    /// </summary>
    public static bool IsNarrow(string ns)
    {
        // A namespace is written with a leading dot sometimes and not others.
        // A name that can't be normalised isn't narrow.
        var name = HostName.Normalised(ns.Trim().TrimStart('.'));
        if (name is null)
        {
            return false;
        }
        // The suffix carries its leading dot, so "10.in-addr.arpa" matches. "in-addr.arpa" on its
        // own doesn't match and is left to SplitDns.
        if (name.EndsWith(".in-addr.arpa", StringComparison.Ordinal)
            || name.EndsWith(".ip6.arpa", StringComparison.Ordinal))
        {
            // A reverse-lookup namespace is taken as narrow without asking SplitDns.
            return true;
        }
        // Every other name is narrow only as far as SplitDns.IsAcceptable allows it.
        return SplitDns.IsAcceptable(name);
    }

    /// <summary>
    /// The servers of the narrow rules only, loopback left out and each
    /// named once.
    /// </summary>
    public static IReadOnlyList<IPAddress> PermittedServers(IEnumerable<NrptRule> rules)
        => [.. rules.Where(IsNarrow).SelectMany(r => r.Servers).Where(a => !IPAddress.IsLoopback(a)).Distinct()];

    /// <summary>
    /// Every server the rules ask for their names, narrow or not, loopback
    /// left out and each named once.
    /// </summary>
    public static IReadOnlyList<IPAddress> AllServers(IEnumerable<NrptRule> rules)
        => [.. rules.SelectMany(r => r.Servers).Where(a => !IPAddress.IsLoopback(a)).Distinct()];

    /// <summary>How many rules cover a machine's whole name space.</summary>
    public static int WideCount(IEnumerable<NrptRule> rules) => rules.Count(r => !IsNarrow(r));
}
