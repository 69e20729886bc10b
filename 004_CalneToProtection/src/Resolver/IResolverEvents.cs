using CalneTo.Core.Dns;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// What the resolver tells its owner, which alone knows the log and the counters. None of it
/// carries the names that were asked.
/// </summary>
public interface IResolverEvents
{
    /// <summary>A question was refused, with the reason the rules gave, if any.</summary>
    void Blocked(BlockReason? reason);

    /// <summary>A question was answered: where the answer was taken from.</summary>
    void Answered(UpstreamKind upstream, bool fromCache);

    /// <summary>A question was asked for an address family whose transport is unavailable.</summary>
    void FamilyUnavailable();

    /// <summary>A question was refused because there was no upstream at all.</summary>
    void NoUpstream();
}
