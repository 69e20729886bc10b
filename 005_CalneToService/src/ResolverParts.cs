/*
 * Builds the resolver's graph once and hands out its parts. The rules start from the saved
 * download or the built-in baseline, whichever is newer, shaped by the policy, and the store's
 * clock reads the schedule's minute of day. The family line is one DNS-over-HTTPS road per family
 * route; the network upstream asks the network's own DNS servers; split DNS follows the narrow
 * name-resolution rules of other software. Resolver makes a resolver over these shared parts for
 * each server start. TickClock moves the rules' clock on; NetworkChanged forgets what the family
 * line learned about the old network and reads split DNS again.
 */
using System.Net;
using CalneTo.Core.Policy;
using CalneTo.Core.Rules;
using CalneTo.Protection.Policy;
using CalneTo.Protection.Resolver;
using CalneTo.Protection.Rules;
using CalneTo.Service.Windows;

namespace CalneTo.Service;

/// <summary>
/// The resolver's shared parts: rules, family line, network upstream, cache, counters and probe.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class ResolverParts
{
    /// <summary>Where the policy authority keeps its files.</summary>
    public static string PolicyFolder => Path.Combine(ServiceSettings.DataFolder, "policy");

    /// <summary>Where the downloaded rules bundle and the updater's state live.</summary>
    public static RulesFiles Files => new(Path.Combine(ServiceSettings.DataFolder, "rules"));

    /// <summary>The loopback endpoints the DNS server listens on.</summary>
    public static IReadOnlyList<IPEndPoint> Listen => ServiceSettings.Listen;

    private readonly Func<DateTimeOffset> _now;
    private readonly AnswerCache _cache = new();
    private readonly IDnsUpstream _network;
    private SplitDns _split = SplitDns.None;

    public ResolverParts(PolicyDocument policy, Func<DateTimeOffset> now)
    {
        _now = now;
        RuleBundle bundle = RulesDownload.AtStart(RulesUpdater.Saved(Files), Baseline.Load())!;
        Rules = new RulesStore(PolicyAuthority.RulesFor(policy, bundle),
            () => RulesClock.MinuteOfDay(_now(), TimeZoneInfo.Local));
        Chain = new FamilyChain(FamilyRoutes());
        // The network's servers are read on every ask, so a network change needs no rebuild.
        _network = new PlainDnsUpstream("network",
            () => ServiceSettings.Upstream ?? DnsRouting.NetworkServers());
        _split = ReadSplit();
    }

    public RulesStore Rules { get; }
    public FamilyChain Chain { get; }
    public SelfTestProbe Probe { get; } = new();
    public ResolverStats Stats { get; } = new();

    /// <summary>A resolver over the shared parts, for one server start.</summary>
    public ProtectionResolver Resolver() => new(Rules, Chain, _network, _cache, Stats, Probe, () => _split);

    /// <summary>Moves the rules' clock to this minute, and says how long until the next look.</summary>
    public TimeSpan TickClock()
    {
        Rules.Tick();
        return RulesClock.UntilNextTick(_now());
    }

    /// <summary>A new network: the family line's failures are forgotten and split DNS is read again.</summary>
    public void NetworkChanged()
    {
        Chain.NetworkChanged();
        _split = ReadSplit();
    }

    /// <summary>Every narrow rule's names, answered by that rule's servers.</summary>
    private static SplitDns ReadSplit()
    {
        try
        {
            return new SplitDns(SplitDnsSource.Rules().Where(NrptRules.IsNarrow)
                .SelectMany(rule => rule.Namespaces.Select(suffix => (suffix,
                    (IReadOnlyList<IPEndPoint>)[.. rule.Servers.Select(a => new IPEndPoint(a, 53))]))));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return SplitDns.None;
        }
    }

    /// <summary>
    /// The family line's DNS-over-HTTPS road. Provider addresses are never written into the code:
    /// the family route comes from the install's configuration (CALNETO_FAMILY_DOH), reached at its
    /// literal address, and answers a blocked name with the unspecified address. With none set the
    /// family line has no route, and questions go on to the network upstream.
    /// </summary>
    private static IReadOnlyList<(FamilyRoute Route, IDnsUpstream Upstream)> FamilyRoutes()
    {
        if (ServiceSettings.FamilyDoh is not { } doh) return [];
        var route = new FamilyRoute("family", [doh.Host], doh, ["0.0.0.0", "::"]);
        return [(route, new DohUpstream(route))];
    }
}
