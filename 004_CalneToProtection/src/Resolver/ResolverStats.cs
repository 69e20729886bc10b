/*
 * Counts resolver events with Interlocked increments, so the resolver can report from any thread
 * without a lock. The counting methods are explicit IResolverEvents members, reached only through
 * that interface, while three totals are read through public properties.
 */
using CalneTo.Core.Dns;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>Counters of what the resolver has been up to, cumulative over the process.</summary>
public sealed class ResolverStats : IResolverEvents
{
    private long _blocked, _familyBlocked, _family, _network, _cached, _familyUnavailable, _noUpstream;

    public long Blocked => Interlocked.Read(ref _blocked);
    public long FamilyUnavailableCount => Interlocked.Read(ref _familyUnavailable);
    public long NoUpstreamCount => Interlocked.Read(ref _noUpstream);

    void IResolverEvents.Blocked(BlockReason? reason)
    {
        Interlocked.Increment(ref _blocked);
        // A family block raises both counters, so Blocked includes the family ones.
        if (reason == BlockReason.FamilyResolver)
        {
            Interlocked.Increment(ref _familyBlocked);
        }
    }

    void IResolverEvents.Answered(UpstreamKind upstream, bool fromCache)
    {
        // A cached answer counts as cached alone, whichever upstream it first came from.
        if (fromCache)
        {
            Interlocked.Increment(ref _cached);
        }
        else if (upstream == UpstreamKind.Family)
        {
            Interlocked.Increment(ref _family);
        }
        else
        {
            Interlocked.Increment(ref _network);
        }
    }

    void IResolverEvents.FamilyUnavailable() => Interlocked.Increment(ref _familyUnavailable);
    void IResolverEvents.NoUpstream() => Interlocked.Increment(ref _noUpstream);
}
