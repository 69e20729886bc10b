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
        /// <summary>Added to the asked ID in the reply; 0 echoes it.</summary>
        public ushort IdShift;
        public Task<byte[]> AskAsync(ReadOnlyMemory<byte> query, CancellationToken cancellation)
        {
            Interlocked.Increment(ref Asked);
            var reply = DnsMessage.Parse(query.Span)!.Reply(DnsMessage.Rcodes.NoError);
            reply.Id += IdShift;
            reply.Answers.Add(new(reply.Questions[0].Name, DnsMessage.Types.A, DnsClass.Internet, 300, [192, 0, 2, 1]));
            return Task.FromResult(reply.Encode());
        }
    }

    /// <summary>Never answers: waits until it is given up on.</summary>
    private sealed class Silent : IDnsUpstream
    {
        public async Task<byte[]> AskAsync(ReadOnlyMemory<byte> query, CancellationToken cancellation)
        {
            await Task.Delay(Timeout.Infinite, cancellation).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            return null!;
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

    [Fact]
    public async Task A_reply_carrying_another_id_is_not_served()
    {
        var upstream = new Upstream { IdShift = 1 };
        var resolver = new ProtectionResolver(new RulesStore(PolicyAuthority.RulesFor(new PolicyDocument(), Baseline.Load())),
            new FamilyChain([]), upstream, new AnswerCache(), new ResolverStats(), new SelfTestProbe());

        var answer = DnsMessage.Parse(await resolver.ResolveAsync(Query("www.example.org"), default))!;

        Assert.Equal(DnsMessage.Rcodes.ServFail, answer.Rcode);
        Assert.Empty(answer.Answers);
    }

    [Fact]
    public async Task Silent_upstreams_keep_the_client_no_longer_than_one_question_budget()
    {
        var policy = new PolicyDocument();
        policy.Blocker.Adult = true;
        var route = new FamilyRoute("family", ["192.0.2.53"], new Uri("https://192.0.2.53/dns-query"), ["0.0.0.0"]);
        var resolver = new ProtectionResolver(new RulesStore(PolicyAuthority.RulesFor(policy, Baseline.Load())),
            new FamilyChain([(route, new Silent())]), new Silent(), new AnswerCache(), new ResolverStats(), new SelfTestProbe());

        var clock = System.Diagnostics.Stopwatch.StartNew();
        var answer = DnsMessage.Parse(await resolver.ResolveAsync(Query("www.example.org"), default))!;

        // The family route gives up at 2.5 s and the public ask then has what is left of the 8 s.
        Assert.Equal(DnsMessage.Rcodes.ServFail, answer.Rcode);
        Assert.True(clock.Elapsed < ProtectionResolver.QuestionBudget + TimeSpan.FromSeconds(1), clock.Elapsed.ToString());
    }
}
