/*
 * Lets a device check the resolver from outside. NewName hands out a random probe name and records
 * when it was issued. TryAnswer, which the resolver calls before any rule, answers that name, or
 * the fixed health name, with a loopback address instead of forwarding. Only NewName sweeps the
 * shared table, so a name stops working once a later issue finds it older than two minutes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalneTo.Core.Dns;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// Questions this resolver answers itself, so a device can tell "filtering is working" apart from "my Wi-Fi has no internet". Recognises a probe name only by suffix and only for a name it issued itself.
/// </summary>
public sealed class SelfTestProbe
{
    /// <summary>127.0.0.54, the loopback address a healthy resolver answers the health probe with.</summary>
    public static readonly byte[] HealthAddress = [127, 0, 0, 54];

    /// <summary>127.0.0.53, the loopback address a healthy resolver answers an issued probe name with.</summary>
    public static readonly byte[] Address = [127, 0, 0, 53];

    /// <summary>Names issued, with when: a random nonce per probe, so a cached answer from one test can never satisfy the next.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _pending = new(StringComparer.Ordinal);
    private long _seen;

    public string NewName()
    {
        // 8 random bytes give 16 hex characters, so no earlier cached answer can already hold the
        // new name.
        var name = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)) + ".probe.calneto.app";
        _pending[name] = DateTimeOffset.UtcNow;
        // Removing entries while enumerating a ConcurrentDictionary is permitted, and this sweep
        // runs only when a new name is issued.
        foreach (var (old, at) in _pending)                  // a probe unanswered for two minutes is not the answer being slow — it was never arriving
            if (DateTimeOffset.UtcNow - at > TimeSpan.FromMinutes(2))
                _pending.TryRemove(old, out _);
        return name;
    }

    internal DnsMessage? TryAnswer(DnsMessage query)
    {
        // Normalised may return null. The health comparison then simply fails, and the null check
        // below rejects the name.
        var name = HostName.Normalised(query.Questions[0].Name);
        if (name == "health.probe.calneto.app")
        {
            var health = query.Reply(DnsMessage.Rcodes.NoError);
            // Only an A question gets the health address, and the zero TTL keeps the answer from
            // being cached downstream.
            if (query.Questions[0].Type == DnsMessage.Types.A)
                health.Answers.Add(new(query.Questions[0].Name, DnsMessage.Types.A, DnsClass.Internet, 0, HealthAddress));
            return health;
        }

        // An answered name stays in the table, so repeated queries for it keep succeeding until a
        // later NewName sweeps it out.
        if (name is null || !name.EndsWith(".probe.calneto.app", StringComparison.Ordinal) || !_pending.ContainsKey(name))
            return null;                                     // not for us, or issued too long ago and forgotten

        Interlocked.Increment(ref _seen);
        var reply = query.Reply(DnsMessage.Rcodes.NoError);
        if (query.Questions[0].Type == DnsMessage.Types.A)                  // an A question gets the address; other record types get the presence
            reply.Answers.Add(new(query.Questions[0].Name, DnsMessage.Types.A, DnsClass.Internet, 0, Address));
        return reply;
    }
}
