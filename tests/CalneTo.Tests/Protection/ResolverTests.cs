/*
 * Tests the resolver as the service builds it: the policy's rules around the baseline bundle, a
 * family line and the network upstream. A name on the baseline's adult list gets the block answer
 * and is counted; an allowed name is answered by the upstream.
 */
using CalneTo.Core.Dns;
using CalneTo.Core.Policy;
using CalneTo.Protection.Policy;
using CalneTo.Protection.Resolver;
using CalneTo.Protection.Rules;

namespace CalneTo.Tests.Protection;

/// <summary>ProtectionResolver's block and forward paths.</summary>
public sealed class ResolverTests
{
    /// <summary>Answers every question with one A record, 192.0.2.1.</summary>
    private sealed class Upstream : IDnsUpstream
    {
        public int Asked;
        public Task<byte[]> AskAsync(ReadOnlyMemory<byte> query, CancellationToken cancellation)
        {
            Interlocked.Increment(ref Asked);
            var reply = DnsMessage.Parse(query.Span)!.Reply(DnsMessage.Rcodes.NoError);
            reply.Answers.Add(new(reply.Questions[0].Name, DnsMessage.Types.A, DnsClass.Internet, 300, [192, 0, 2, 1]));
            return Task.FromResult(reply.Encode());
        }
    }

    private static byte[] Query(string name) =>
        new DnsMessage { Id = 7, Flags = 0x0100, Questions = [new(name, DnsMessage.Types.A, DnsClass.Internet)] }.Encode();

    [Fact]
    public async Task Blocked_name_gets_the_block_answer_and_is_counted()
    {
        var policy = new PolicyDocument();
        policy.Blocker.Adult = true;
        var stats = new ResolverStats();
        var upstream = new Upstream();
        var resolver = new ProtectionResolver(new RulesStore(PolicyAuthority.RulesFor(policy, Baseline.Load())),
            new FamilyChain([]), upstream, new AnswerCache(), stats, new SelfTestProbe());

        var blocked = DnsMessage.Parse(await resolver.ResolveAsync(Query("videos.example-adult.test"), default))!;
        var allowed = DnsMessage.Parse(await resolver.ResolveAsync(Query("www.example.org"), default))!;

        Assert.Equal(DnsMessage.Rcodes.NxDomain, blocked.Rcode);
        Assert.Equal(7, blocked.Id);
        Assert.Equal(1, stats.Blocked);
        Assert.Equal(DnsMessage.Rcodes.NoError, allowed.Rcode);
        Assert.Equal([192, 0, 2, 1], allowed.Answers.Single().Data);
        Assert.Equal(1, upstream.Asked);
    }
}
