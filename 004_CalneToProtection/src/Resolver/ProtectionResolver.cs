/*
 * Turns one raw DNS query into reply bytes. ResolveAsync screens the header, lets SelfTestProbe
 * answer its own names, takes one rules snapshot, and then either returns the policy's own answer
 * or hands the question to ForwardAsync. ForwardAsync tries the cache, then a split-DNS server,
 * then the family line or the public upstream, falling back between them and storing what it gets
 * under the rules generation. Every upstream ask goes through AskOnceAsync, which shares one
 * attempt per upstream, name, type, class and generation. AskAsync gives that attempt a random ID
 * and an 8 s budget, and RaceFamilyAsync hedges family routes. Accept alone decides whether a
 * reply counts.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using CalneTo.Core.Dns;
using CalneTo.Core.Rules;
using CalneTo.Protection.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>Answers the DNS questions that arrive on the OS resolver endpoint.</summary>
/// <remarks>
/// We reply only after the decision is final. A slow upstream never makes the client wait
/// past 2.5 s per route and 8 s per question.
/// </remarks>
public sealed class ProtectionResolver(
    RulesStore rules,
    FamilyChain family,
    IDnsUpstream network,
    AnswerCache cache,
    IResolverEvents events,
    SelfTestProbe probe,
    Func<SplitDns>? splitDns = null)
{
    /// <summary>Where split DNS currently sends a name; changes without a rules reload.</summary>
    private readonly Func<SplitDns> _splitDns = splitDns ?? (static () => SplitDns.None);
    /// <summary>Hears every answer the resolver forwards.</summary>
    public Action<DnsMessage>? AnswerSeen { get; set; }

    /// <summary>One question has to be settled before its client stops waiting: no more than this, ever.</summary>
    public static readonly TimeSpan QuestionBudget = TimeSpan.FromSeconds(8);

    /// <summary>One route is worth this long before we look away and settle for less (2.5 s).</summary>
    public static readonly TimeSpan RouteBudget = TimeSpan.FromSeconds(5.0 / 2);

    /// <summary>How long to watch the preferred route before also asking the other (350 ms).</summary>
    public static readonly TimeSpan HedgeDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>Asks in flight, shared by every caller of the same question.</summary>
    private readonly ConcurrentDictionary<(UpstreamKind upstream, string name, ushort type, ushort klass, long generation),
        Lazy<Task<Asked?>>> _inFlight = new();

    /// <summary>Decides and answers one question. Returns <see langword="null"/> for a response or one we cannot parse — dropped, as a query server must.</summary>
    public async Task<byte[]?> ResolveAsync(ReadOnlyMemory<byte> raw, CancellationToken cancellation)
    {
        // Parse returns null for bytes it cannot read, and FormatError then replies from the raw
        // header alone, since there is no parsed message to build a reply from.
        var query = DnsMessage.Parse(raw.Span);
        if (query is null)
            return FormatError(raw.Span);                    // asked us something, garbled

        if (query.IsResponse)
            return null;                                     // a stray answer arriving on the query path

        // Bits 11 to 14 of the flags hold the OPCODE. For example, flags 0x2800 shift down to 5,
        // which is not 0, so the query gets rcode 4.
        if ((query.Flags >> 11 & 0xF) != 0)                  // not a standard query
            return query.Reply(DnsMessage.Rcodes.NotImp).Encode();

        // Everything below reads Questions[0], so a query with zero or several questions is turned
        // away here with rcode 1.
        if (query.Questions.Count != 1)
            return query.Reply(DnsMessage.Rcodes.FormErr).Encode();

        // Probe names are answered before any rule or upstream is consulted, so neither a block
        // rule nor an outage can hide them.
        if (probe.TryAnswer(query) is { } self)
            return self.Encode();

        var current = rules.Current;                         // one snapshot for the whole decision: a swap mid-flight cannot split the policy
        // The generation is passed to every cache and in-flight lookup below, so entries made
        // under earlier rules are neither served nor joined.
        var generation = rules.Generation;
        switch (DnsPolicy.Decide(query, current))
        {
            // Here the policy built the reply itself. Each such answer is reported as a block with
            // the policy's reason, and nothing goes upstream.
            case DnsAction.Answer a:
                events.Blocked(a.Reason);
                return a.Message.Encode();
            case DnsAction.Forward f:
                var answer = await ForwardAsync(query, f, generation, cancellation).ConfigureAwait(false);
                // The ceiling is applied after ForwardAsync returns, so it also covers replies
                // served from the cache.
                if (f.MaxTtl is { } ceiling)
                    answer = answer.WithTtlAtMost(ceiling);
                AnswerSeen?.Invoke(answer);                  // each consumer reads it synchronously, right here
                return answer.Encode();
            default:
                throw new UnreachableException();
        }
    }

    /// <summary>Answers a self-test probe without involving a rules reload or raising a block — who is checking must not affect any count.</summary>
    public byte[]? AnswerSelfTest(ReadOnlySpan<byte> raw)
    {
        // Unlike ResolveAsync, this path never replies with an error: a malformed or non-probe
        // message simply gets null.
        var query = DnsMessage.Parse(raw);
        return query is null || query.IsResponse || query.Questions.Count != 1
            ? null
            : probe.TryAnswer(query)?.Encode();
    }



    /// <summary>
    /// Answers a forwarded question from the cache, split DNS, the family line or the public upstream, in that order.
    /// </summary>
    private async Task<DnsMessage> ForwardAsync(DnsMessage query, DnsAction.Forward forward, long generation, CancellationToken cancellation)
    {
        // The question is read from the policy's message, which is what goes upstream. The
        // client's query is used only to build the reply.
        var question = forward.Message.Questions[0];
        // This lowercased name keys both split-DNS matching and in-flight sharing, so differently
        // cased asks of one name join one attempt.
        var name = HostName.Normalised(question.Name) ?? question.Name.ToLowerInvariant();
        // One 8 s budget covers every upstream ask made for this question, taken together.
        using var questionBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        questionBudget.CancelAfter(QuestionBudget);
        cancellation = questionBudget.Token;

        // On a hit, the out flag is the stored block verdict. A remembered family block is
        // answered NXDOMAIN, and anything else is the stored reply rewritten for this client.
        if (cache.Get(question, forward.Upstream, generation, out var cached) is { } remembered)
        {
            events.Answered(forward.Upstream, fromCache: true);
            return cached ? Blocked(query) : DnsPolicy.Respond(query, remembered, forward.SafeSearchFrom);
        }

        // A name under a configured private suffix resolves against its own servers. A name that doesn't answer
        // falls through to the ordinary path.
        if (_splitDns().Match(name) is { } local)
        {
            // A fresh plain-DNS client is built per question from the matched entry. The policy's
            // message goes out as it is, without the random ID that AskAsync would give it, and
            // Accept still checks the echoed question.
            var splitUpstream = new PlainDnsUpstream("split:" + local.Suffix, () => local.Authoritative);
            var answered = Accept(await splitUpstream.AskAsync(forward.Message.Encode(), cancellation).ConfigureAwait(false), forward.Message);
            if (answered is not null)
            {
                // Stored with the blocked flag false, because a split-DNS answer is never judged
                // by the family line.
                cache.Store(question, UpstreamKind.Network, answered, DnsPolicy.CacheLife(answered), generation, false);
                events.Answered(UpstreamKind.Network, fromCache: false);
                return DnsPolicy.Respond(query, answered, forward.SafeSearchFrom);
            }
        }

        // While every family route is down, the family branch is skipped and the question reaches
        // the public ask below with no family verdict. TakeDownTry admits only an occasional
        // probe; that probe runs on CancellationToken.None and its result is dropped, because its
        // value is the health update RaceFamilyAsync records.
        if (forward.Upstream == UpstreamKind.Family && family.AllDown)
        {
            // Asked once, in the background, so a route that has come back is noticed.
            if (family.TakeDownTry())
                _ = AskOnceAsync(UpstreamKind.Family, forward.Message, name, generation, CancellationToken.None);

            // No healthy family line left: the question goes on to the public upstream.
            events.FamilyUnavailable();
        }
        else if (forward.Upstream == UpstreamKind.Family)
        {
            // A question the family line cannot answer with a block address is judged by the name's address record.
            if (question.Type is not (DnsMessage.Types.A or DnsMessage.Types.Aaaa) && question.Class == DnsClass.Internet)
            {
                // Example: an MX question for a name is settled by asking the family line for that
                // name's A record, and a block verdict there makes the MX reply NXDOMAIN too.
                var addressQuestion = new DnsMessage.Question(question.Name, DnsMessage.Types.A, DnsClass.Internet);
                if (await ClassifyAsync(addressQuestion, generation, cancellation).ConfigureAwait(false) == true)        // only a positive verdict: an inconclusive lookup must never turn a healthy site away
                    return Blocked(query);
            }

            // A null here means no family route answered in time, not that the name is blocked.
            var asked = await AskOnceAsync(UpstreamKind.Family, forward.Message, name, generation, cancellation).ConfigureAwait(false);
            if (asked is not null)
            {
                // A block verdict is cached for ten minutes with the blocked flag set, so the
                // cache check at the top answers repeats with NXDOMAIN without asking again.
                var blocked = asked.Route is { } route && DnsPolicy.FamilyBlocked(asked.Answer, route);
                cache.Store(question, UpstreamKind.Family, asked.Answer,
                    blocked ? TimeSpan.FromMinutes(10) : DnsPolicy.CacheLife(asked.Answer), generation, blocked);
                events.Answered(UpstreamKind.Family, fromCache: false);
                return blocked ? Blocked(query) : DnsPolicy.Respond(query, asked.Answer, forward.SafeSearchFrom);
            }

            // After this event the question continues to the public ask below, as in the all-down
            // case.
            events.FamilyUnavailable();       // an upstream that will not answer is not an answer to serve
        }

        // A public ask carries no route, so its reply is never judged as a family block.
        var accepted = await AskOnceAsync(UpstreamKind.Network, forward.Message, name, generation, cancellation).ConfigureAwait(false);
        if (accepted is not null)
        {
            // The reply is stored only when the public upstream was the intended one. A public
            // reply given in place of a family answer is served once and not remembered.
            if (forward.Upstream == UpstreamKind.Network)
                cache.Store(question, UpstreamKind.Network, accepted.Answer,
                    DnsPolicy.CacheLife(accepted.Answer), generation, false);
            events.Answered(UpstreamKind.Network, fromCache: false);
            return DnsPolicy.Respond(query, accepted.Answer, forward.SafeSearchFrom);
        }

        // The public upstream failed: use the family line anyway.
        if (forward.Upstream == UpstreamKind.Network && !family.AllDown
            && await AskOnceAsync(UpstreamKind.Family, forward.Message, name, generation, cancellation).ConfigureAwait(false) is { } lastResort)
        {
            // This last-resort reply is not cached, not judged for a block, and raises no Answered
            // event.
            return DnsPolicy.Respond(query, lastResort.Answer, forward.SafeSearchFrom);
        }

        // SERVFAIL, unlike NXDOMAIN, makes no claim that the name does not exist.
        events.NoUpstream();
        return query.ServFail();
    }

    /// <summary>Whether the family line blocks this question: the verdict, or <see langword="null"/> when the family line could not settle it.</summary>
    private async Task<bool?> ClassifyAsync(DnsMessage.Question question, long generation, CancellationToken cancellation)
    {
        // A cached family verdict is reused whether or not it was a block, because the stored flag
        // is itself the answer.
        if (cache.Get(question, UpstreamKind.Family, generation, out var blocked) is not null)
            return blocked;

        // AskAsync replaces this Id and these flags with a random ID and its own flags before
        // anything is sent.
        var ask = new DnsMessage { Id = 0, Flags = 0x0100, Questions = new List<DnsMessage.Question>(1) { question } };   // recursion desired; nothing leaves the phone that identifies anyone
        // Using the same normalised name as ForwardAsync lets this classification join an A ask
        // for that name that is already in flight.
        var asked = await AskOnceAsync(UpstreamKind.Family, ask, HostName.Normalised(question.Name) ?? question.Name.ToLowerInvariant(), generation, cancellation).ConfigureAwait(false);
        if (asked?.Route is not { } route)
            return null;                                                                 // the line could not settle this one; serving is better than refusing

        // Example: if a route answers the A question with its block signal, the verdict is true
        // and is cached for ten minutes; an ordinary address gives false, cached for the reply's
        // own life.
        var verdict = DnsPolicy.FamilyBlocked(asked.Answer, route);
        cache.Store(question, UpstreamKind.Family, asked.Answer,
            verdict ? TimeSpan.FromMinutes(10) : DnsPolicy.CacheLife(asked.Answer), generation, verdict);
        return verdict;
    }

    /// <summary>Collapses concurrent asks of one (upstream, name, type, class, generation) onto one attempt; the in-flight entry leaves the table when the attempt ends.</summary>
    private async Task<Asked?> AskOnceAsync(UpstreamKind upstream, DnsMessage message, string name, long generation, CancellationToken cancellation)
    {
        var question = message.Questions[0];
        // The generation in the key keeps a question asked after a rules reload from joining an
        // attempt that began before it.
        var key = (upstream, name, question.Type, question.Class, generation);
        // GetOrAdd may run its factory more than once under a race, but only the Lazy that lands
        // in the table is ever read, so at most one AskAndForgetAsync starts per key. That attempt
        // takes no caller's token.
        var shared = _inFlight.GetOrAdd(key, _ => new Lazy<Task<Asked?>>(() => AskAndForgetAsync(key, upstream, message)));
        try
        {
            // WaitAsync ends only this caller's wait. The shared attempt keeps running for the
            // other waiters within its own budget.
            return await shared.Value.WaitAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;                                     // a waiter gone away pays no one else's price
        }
    }

    private async Task<Asked?> AskAndForgetAsync(
        (UpstreamKind, string, ushort, ushort, long) key, UpstreamKind upstream, DnsMessage message)
    {
        try
        {
            return await AskAsync(upstream, message).ConfigureAwait(false);
        }
        finally
        {
            // The key is removed whether the attempt succeeded, failed or threw, so the next
            // identical question starts fresh instead of reusing a finished result.
            _inFlight.TryRemove(key, out _);
        }
    }

    private async Task<Asked?> AskAsync(UpstreamKind upstream, DnsMessage message)
    {
        // The 8 s budget starts inside the shared attempt, so it bounds the upstream work however
        // long the waiters stay.
        using var budget = new CancellationTokenSource(QuestionBudget);

        // Never an ID a client reused, so the 16 bits that match a reply to its ask cannot be guessed (RFC 5452). Cloned so the caller's own message is not changed underneath it.
        var outgoing = message.Clone();
        // GetInt32's upper bound is exclusive, so every value from 0 to 65535 can be drawn.
        outgoing.Id = (ushort)RandomNumberGenerator.GetInt32(0, 1 << 16);
        outgoing.Flags = (ushort)(0x0100 | (message.Flags & 0x0010));   // recursion desired; checking disabled only if the client asked
        var bytes = outgoing.Encode();

        // The public upstream gets one plain ask with no hedging, and its reply carries no route.
        if (upstream == UpstreamKind.Network)
        {
            var one = Accept(await network.AskAsync(bytes, budget.Token).ConfigureAwait(false), outgoing);
            return one is null ? null : new Asked(one, null);
        }

        return await RaceFamilyAsync(bytes, outgoing, budget.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Biased towards doing nothing: in healthy operation exactly one line is asked, because the hedge only starts when the first route is slow or broken.
    /// </summary>
    private async Task<Asked?> RaceFamilyAsync(byte[] bytes, DnsMessage outgoing, CancellationToken budget)
    {
        // winner is linked to the question budget and is cancelled once any route answers. That
        // cancellation also stops every other running attempt through its own linked source.
        var winner = CancellationTokenSource.CreateLinkedTokenSource(budget);
        try
        {
            var routes = family.Order();
            if (routes.Count == 0)
                return null;

            async Task<Asked?> Attempt((FamilyRoute Route, IDnsUpstream Client) opt)
            {
                // Each attempt ends at 2.5 s or when another attempt wins, whichever comes first,
                // and the whole race stays inside the 8 s question budget.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(winner.Token);
                attempt.CancelAfter(RouteBudget);
                var sw = Stopwatch.GetTimestamp();
                var raw = await opt.Client.AskAsync(bytes, attempt.Token).ConfigureAwait(false);
                // A reply that Accept rejects counts against the route just as a timeout does.
                var answer = Accept(raw, outgoing);
                if (answer is not null)
                {
                    family.Answered(opt.Route, Stopwatch.GetElapsedTime(sw));
                    return new Asked(answer, opt.Route);
                }

                if (!winner.IsCancellationRequested)
                    family.Failed(opt.Route);              // time is not held against a healthy route for having lost
                return null;
            }

            // Example with routes A, B and C: A starts at 0 ms, and B starts at 350 ms if A is
            // still pending. If A then fails at 500 ms, a fresh 350 ms hedge delay begins, so C
            // starts near 850 ms unless B has answered first.
            var tasks = new List<Task<Asked?>> { Attempt(routes[0]) };
            var next = 1;
            while (tasks.Count > 0)
            {
                // The delay's slot, last in the array, marks when the hedge is due.
                var snapshot = new Task[tasks.Count + 1];
                for (var i = 0; i < tasks.Count; i++) snapshot[i] = tasks[i];
                // Once every route has started there is nothing left to hedge, so this slot waits
                // only for the question budget to run out.
                snapshot[tasks.Count] = next < routes.Count
                    ? Task.Delay(HedgeDelay, budget)
                    : Task.Delay(Timeout.Infinite, budget);
                // WhenAny does not throw when the delay ends by cancellation, so the budget check
                // below is how expiry is noticed.
                var done = (await Task.WhenAny(snapshot).ConfigureAwait(false))!;
                if (ReferenceEquals(done, snapshot[tasks.Count]))
                {
                    // Attempts still running are abandoned here. Their tokens are linked to the
                    // budget, so they stop as well.
                    if (budget.IsCancellationRequested)
                        break;
                    tasks.Add(Attempt(routes[next++]));
                    continue;
                }
                var finished = (Task<Asked?>)done;
                tasks.Remove(finished);
                var winning = await finished.ConfigureAwait(false);
                if (winning is null)
                {
                    // If a failure leaves nothing running, the next route starts at once instead
                    // of waiting out the hedge delay. Otherwise the loop goes back to waiting with
                    // a new hedge delay.
                    if (next < routes.Count && tasks.Count == 0)
                        tasks.Add(Attempt(routes[next++]));
                    continue;
                }

                await winner.CancelAsync().ConfigureAwait(false);      // enough; the other attempt is worthless now
                return winning;
            }

            // Reached only when every started route has failed and no route is left to try.
            return null;
        }
        finally
        {
            winner.Dispose();
        }
    }

    /// <summary>The reply if it is well-formed and answers our question, or <see langword="null"/>. A reply echoes a <b>case-insensitive</b> question, so one written in a client’s case is still ours.</summary>
    private static DnsMessage? Accept(byte[]? raw, DnsMessage asked)
    {
        // A missing reply, bytes that do not parse, or a message without the response bit all
        // count as no answer.
        if (raw is null || DnsMessage.Parse(raw) is not { IsResponse: true } reply)
            return null;

        // FORMERR, NOTIMP and REFUSED mean that box will not serve the question,
        // not that no one will.
        if (reply.Rcode is DnsMessage.Rcodes.FormErr or DnsMessage.Rcodes.NotImp or DnsMessage.Rcodes.Refused)
            return null;
        // Rcodes 1, 4 and 5 are rejected above, while SERVFAIL and NXDOMAIN pass here and are
        // served as answers.
        if (reply.Questions.Count != 1)
            return null;

        var heard = reply.Questions[0];
        var sent = asked.Questions[0];
        // Example: an A ask for "Example.COM." matches a reply for "example.com" of type A,
        // because the trailing dot is trimmed and case is ignored. An AAAA reply to that ask does
        // not match.
        return reply.Id == asked.Id && heard.Type == sent.Type && heard.Class == sent.Class
            && string.Equals(heard.Name.TrimEnd('.'), sent.Name.TrimEnd('.'), StringComparison.OrdinalIgnoreCase)
                ? reply
                : null;
    }

    /// <summary>
    /// Every block decided here, whether from the cache or from classification, is counted as a
    /// rule block and answered NXDOMAIN, whatever the family line returned.
    /// </summary>
    private DnsMessage Blocked(DnsMessage query)
    {
        events.Blocked(BlockReason.AdultList);
        return query.NxDomain();
    }

    /// <summary>
    /// No header at all means nothing identifies the asker, so no reply is possible, and a
    /// message that is already a response gets none either. Otherwise return a FORMERR
    /// header (RFC 1035 §4.1.1) with the request ID, OPCODE and RD echoed, QR and RA set
    /// and every count zero.
    /// </summary>
    private static byte[]? FormatError(ReadOnlySpan<byte> raw) =>
        raw.Length < 12 || (raw[2] & 0x80) != 0 ? null : [raw[0], raw[1], (byte)(0x80 | (raw[2] & 0x79)), 0x81, 0, 0, 0, 0, 0, 0, 0, 0];

    /// <summary>One answer, with the family route that gave it, if any.</summary>
    private sealed record Asked(DnsMessage Answer, FamilyRoute? Route);
}
