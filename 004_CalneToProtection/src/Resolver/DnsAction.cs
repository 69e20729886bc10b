/*
 * What the policy makes of one question: an answer it gives itself, or a question to forward with
 * where it goes, whose name it stands in for and how long its answer may live.
 */
using CalneTo.Core.Dns;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>The policy's decision for one question.</summary>
public abstract record DnsAction
{
    private DnsAction() { }

    /// <summary>The policy answers itself (a block), for the reason given.</summary>
    public sealed record Answer(DnsMessage Message, BlockReason? Reason) : DnsAction;

    /// <summary>
    /// Ask <paramref name="Message"/> of the upstream. <paramref name="SafeSearchFrom"/> is the
    /// client's name when a safe-search name is asked in its place; <paramref name="MaxTtl"/> caps
    /// the answer's TTL.
    /// </summary>
    public sealed record Forward(DnsMessage Message, UpstreamKind Upstream, string? SafeSearchFrom, uint? MaxTtl) : DnsAction;
}
