/*
 * Decides each question against the filter rules in force and shapes what goes back. Decide
 * blocks the person's own sites, sites closed now, the short-video service, the bundle's adult and
 * keyword lists and encrypted-DNS names, lets allowed names through, and swaps safe-search names.
 * A block is answered NXDOMAIN with a short-lived SOA. Respond fits an upstream answer to the
 * client's question, CacheLife says how long an answer may be kept, and FamilyBlocked tells a
 * family route's block answer from an ordinary one.
 */
using System.Net;
using CalneTo.Core.Dns;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>The resolver's policy: which questions are blocked, rewritten or forwarded, and where.</summary>
public static class DnsPolicy
{
    /// <summary>How long a block answer may be kept by the client (one minute, so a change of rules shows soon).</summary>
    public const uint BlockTtl = 60;

    /// <summary>The longest a site that a schedule names may be kept, so a closing takes hold within a minute.</summary>
    public const uint ScheduledTtl = 60;

    /// <summary>The decision for one query with one question, under one snapshot of the rules.</summary>
    public static DnsAction Decide(DnsMessage query, FilterRules rules)
    {
        var question = query.Questions[0];
        var name = HostName.Normalised(question.Name);
        var upstream = rules.AdultBlockerOn ? UpstreamKind.Family : UpstreamKind.Network;
        if (name is null) return new DnsAction.Forward(query.Clone(), upstream, null, null);

        // A name folded into a translation or AMP proxy is judged as the site it carries.
        var hosts = ProxiedHost.Carried(name) is { } carried ? new[] { name, carried } : [name];
        if (hosts.Any(rules.IsAllowed)) return new DnsAction.Forward(query.Clone(), UpstreamKind.Network, null, null);
        if (Reason(hosts, rules) is { } reason)
            return new DnsAction.Answer(query.NxDomain(name, BlockTtl), reason);

        uint? ceiling = hosts.Any(rules.IsScheduled) ? ScheduledTtl : null;
        if (SafeName(name, rules) is { } safe)
        {
            var swapped = query.Clone();
            swapped.Questions = [question with { Name = safe }];
            return new DnsAction.Forward(swapped, upstream, question.Name, ceiling);
        }
        return new DnsAction.Forward(query.Clone(), upstream, null, ceiling);
    }

    /// <summary>Why one of the hosts is blocked, or null when none is.</summary>
    private static BlockReason? Reason(string[] hosts, FilterRules rules)
    {
        if (hosts.Any(rules.IsOwnSite)) return BlockReason.YourSite;
        if (hosts.Any(rules.IsClosedNow)) return BlockReason.SiteSchedule;
        if (rules.TikTok && hosts.Any(h => HostName.Suffixes(h).Any(ShortVideoHosts.TikTok.Contains))) return BlockReason.ShortVideo;
        if (rules.Bundle is not { } bundle) return null;
        if (rules.AdultBlockerOn)
        {
            // The bundle's own allow list lifts a name off its adult lists, not off the keywords' exceptions.
            foreach (var host in hosts.Where(h => !bundle.Contains(h, RuleBundle.Section.AllowHosts)))
            {
                if (bundle.Contains(host, RuleBundle.Section.ExactHosts) || bundle.Contains(host, RuleBundle.Section.SuffixHosts))
                    return BlockReason.AdultList;
                if (bundle.Keywords.Match(host) is not null) return BlockReason.AdultKeyword;
            }
        }
        if (rules.BlocksAnything && hosts.Any(h => bundle.Contains(h, RuleBundle.Section.DohHosts))) return BlockReason.EncryptedDns;
        return null;
    }

    /// <summary>The safe-search name to ask in place of this one; YouTube's moderate name turns strict when asked.</summary>
    private static string? SafeName(string name, FilterRules rules)
    {
        if (!rules.SafeSearch || rules.Bundle?.SafeSearch.TryGetValue(name, out var safe) != true) return null;
        return rules.YouTubeStrict && safe!.StartsWith("restrictmoderate.", StringComparison.Ordinal)
            ? "restrict." + safe["restrictmoderate.".Length..]
            : safe;
    }

    /// <summary>
    /// The upstream's answer as a reply to the client's query: the client's id, question and RD
    /// bit. For a safe-search swap, a CNAME from the client's name to the name asked leads it.
    /// </summary>
    public static DnsMessage Respond(DnsMessage query, DnsMessage answer, string? safeSearchFrom)
    {
        var reply = answer.Clone();
        reply.Id = query.Id;
        reply.Flags = (ushort)((answer.Flags & ~0x0100) | (query.Flags & 0x0100));
        reply.Questions = [.. query.Questions];
        if (safeSearchFrom is not null && answer.Questions.Count == 1)
        {
            var ttl = answer.Answers.Select(r => r.Ttl).DefaultIfEmpty(BlockTtl).Min();
            reply.Answers.Insert(0, new DnsMessage.Record(safeSearchFrom, DnsMessage.Types.Cname, DnsClass.Internet, ttl,
                DnsMessage.EncodeName(answer.Questions[0].Name)));
        }
        return reply;
    }

    /// <summary>
    /// How long an answer may be kept: its shortest record TTL, or for an answer without records
    /// the SOA's minimum (RFC 2308), capped at a day; nothing usable gives zero, which keeps nothing.
    /// </summary>
    public static TimeSpan CacheLife(DnsMessage answer)
    {
        if (answer.Rcode is not (DnsMessage.Rcodes.NoError or DnsMessage.Rcodes.NxDomain)) return TimeSpan.Zero;
        var ttls = answer.Answers.Where(r => r.Type != DnsMessage.Types.Opt).Select(r => r.Ttl).ToList();
        if (ttls.Count == 0)
            ttls = answer.Authority.Where(r => r.Type == DnsMessage.Types.Soa && r.Data.Length >= 4)
                .Select(r => Math.Min(r.Ttl, System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(r.Data.AsSpan(r.Data.Length - 4)))).ToList();
        return ttls.Count == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Min(ttls.Min(), 86400));
    }

    /// <summary>Whether a family route's answer is its block signal: an address record holding one of its block addresses.</summary>
    public static bool FamilyBlocked(DnsMessage answer, FamilyRoute route)
    {
        var blocks = route.BlockAddresses.Select(a => IPAddress.TryParse(a, out var ip) ? ip : null).OfType<IPAddress>().ToList();
        return answer.Answers.Any(r => r.Type is DnsMessage.Types.A or DnsMessage.Types.Aaaa
            && r.Data.Length is 4 or 16 && blocks.Contains(new IPAddress(r.Data)));
    }
}
