/*
 * Keeps a bounded table of IP addresses that the Door's names resolved to, each with an expiry.
 * Learn accepts only single-question answers about a covered name, takes their A and AAAA
 * addresses, and passes them to Add with the TTL raised to at least KeepAtLeast. Current drops
 * lapsed entries and returns the rest in a fixed order. Version rises when an address enters or
 * leaves, so callers can compare it to tell whether the set changed.
 */
namespace CalneTo.Protection.Extension;

using System.Net;
using System.Net.Sockets;

using CalneTo.Core.Dns;
using CalneTo.Core.Extension;

/// <summary>
/// What the Door's names pointed to recently, learned from lookup answers, kept so the
/// enforcer may also shut what reaches those addresses.
/// </summary>
public sealed class DoorAddresses {
    /// <summary>The least time an address is kept, however short the answer's TTL.</summary>
    public static readonly TimeSpan KeepAtLeast = TimeSpan.FromMinutes(30);

    private readonly Lock _gate = new();
    private readonly Dictionary<IPAddress, DateTimeOffset> _until = [];
    private long _version;

    /// <summary>
    /// Counts the addresses that come and go – a known address whose time only moves
    /// forward does not count.
    /// </summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>Takes in the answer to a lookup of one of the Door's names, keyed on how long it can be trusted for.</summary>
    public void Learn(DnsMessage answer, DateTimeOffset now) {
        ArgumentNullException.ThrowIfNull(answer);
        // Answers with zero or several questions are ignored, so an address is never credited to a
        // name the Door does not cover.
        if (answer.Questions.Count != 1 || !DoorNames.Covers(answer.Questions[0].Name)) return;

        foreach (DnsMessage.Record record in answer.Answers) {
            // Records whose data length does not match their type become null and are skipped.
            IPAddress? address = record.Type switch {
                DnsMessage.Types.A    when record.Data.Length == 4  => new IPAddress(record.Data),
                DnsMessage.Types.Aaaa when record.Data.Length == 16 => new IPAddress(record.Data),
                _ => null,
            };

            if (address is null || IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
                continue;

            // A TTL of 300 seconds keeps the address 30 minutes, while a TTL of 3600 seconds keeps
            // it one hour.
            TimeSpan ttl = TimeSpan.FromSeconds(record.Ttl);
            Add(address, now + (ttl > KeepAtLeast ? ttl : KeepAtLeast));
        }
    }

    /// <summary>Records an address until a moment – later sightings only ever move it forward, and the table is bounded.</summary>
    public void Add(IPAddress address, DateTimeOffset until) {
        ArgumentNullException.ThrowIfNull(address);

        lock (_gate) {
            bool fresh = !_until.TryGetValue(address, out DateTimeOffset noted);
            // An equal or earlier expiry leaves the entry and Version untouched.
            if (!fresh && noted >= until) return;

            _until[address] = until;

            // Past 1024 entries, the entry that expires soonest is dropped.
            if (_until.Count > 1024)
                _until.Remove(_until.MinBy(p => p.Value).Key);

            if (fresh) Interlocked.Increment(ref _version);
        }
    }

    /// <summary>The addresses still in hand, ordered by family and bytes; lapsed ones are dropped.</summary>
    public IReadOnlyList<IPAddress> Current(DateTimeOffset now) {
        lock (_gate) {
            // The lapsed keys are copied to a list first, because the dictionary cannot be changed
            // while it is being enumerated. Each removal raises Version.
            foreach (IPAddress gone in _until.Where(p => p.Value < now).Select(p => p.Key).ToList()) {
                _until.Remove(gone);
                Interlocked.Increment(ref _version);
            }

            // Ordered, so the same set of addresses always prints the same way.
            return [.. _until.Keys.OrderBy(a => a.AddressFamily).ThenBy(a => Convert.ToHexString(a.GetAddressBytes()), StringComparer.Ordinal)];
        }
    }
}
