/*
 * Keeps DNS answers in a concurrent dictionary, keyed by the lower-cased name without trailing
 * dots, its type and class, and the upstream kind. Each entry remembers when it was stored, when
 * it expires, the blocklist generation it was given under and whether it was a family redirect.
 * Get hands back a copy with every answer and authority TTL lowered by the whole seconds since
 * storing. It drops an entry it finds expired or from another generation. Store overwrites
 * whatever the key held, and once the count passes capacity it sweeps, first the expired entries
 * and then the oldest stored, with one sweep at a time.
 */
using System.Collections.Concurrent;
using CalneTo.Core.Dns;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// Answers already given, so the next ask of the same name doesn't make
/// the same journey again. What the system resolver kept, done properly:
/// keyed by what was asked, remembers each answer's lifetime, forgets the
/// rest.
///
/// What it keeps stays small and short-lived. Records only – nothing of the
/// person it serves.
///
/// A family-safe answer says so. Turning the filter off must not let the
/// cached family-safe answer keep serving until it quietly expires. So each
/// answer carries the generation of the blocklists it was given under, and
/// an answer from another generation isn't given again.
/// </summary>
public sealed class AnswerCache
{
    /// <summary>
    /// The count past which Store sweeps; the sweep trims to nine tenths of it, so the default
    /// 20,000 comes down to 18,000.
    /// </summary>
    private readonly int _capacity;
    private readonly ConcurrentDictionary<Key, Entry> _entries;
    private readonly TimeProvider _time;
    /// <summary>
    /// Set to 1 while a sweep runs and back to 0 after; only Interlocked and Volatile touch it, so
    /// callers on any thread see the same flag.
    /// </summary>
    private int _sweeping;

    public AnswerCache(TimeProvider? time = null, int capacity = 20_000)
    {
        _capacity = capacity;
        _entries = new ConcurrentDictionary<Key, Entry>();
        _time = time ?? TimeProvider.System;
    }

    // The name in the casing it was asked in changes nothing that comes
    // back – there is no DNS 0x20 here – so the answer belongs to whichever
    // way round we store it.
    private static Key KeyFor(DnsMessage.Question q, UpstreamKind upstream)
    {
        // "Example.COM." and "example.com" come out as the same key; TrimEnd takes off every
        // trailing dot, not just one.
        var name = q.Name.ToLowerInvariant().TrimEnd('.');
        // The upstream kind is part of the key, so an answer got through one kind of upstream is
        // never handed to a question routed through another.
        return new Key(name, q.Type, q.Class, upstream);
    }

    /// <summary>
    /// What the cache has for this question, with its lifetimes counted down.
    /// The generation is the blocklists': an answer given under a different
    /// one isn't given again. <paramref name="familyBlocked"/> says whether
    /// the answer is one we redirected, so the caller can answer for the
    /// filter fact and not the network.
    /// </summary>
    public DnsMessage? Get(
        DnsMessage.Question question,
        UpstreamKind upstream,
        long generation,
        out bool familyBlocked)
    {
        familyBlocked = false;
        if (!_entries.TryGetValue(KeyFor(question, upstream), out var entry))
            return null;

        var now = _time.GetUtcNow();
        // A generation mismatch is dealt with exactly like expiry, so a blocklist change empties
        // the cache lazily, one question at a time.
        if (entry.Generation != generation || now >= entry.Expires)
        {
            _entries.TryRemove(KeyFor(question, upstream), out _);
            return null;
        }

        familyBlocked = entry.FamilyBlocked;
        // Whole seconds since storing, truncated by the cast, with Max guarding a clock that
        // stepped back. Stored 12.7 s ago gives 12, so a TTL of 300 reads 288 and a TTL of 5 reads
        // 0 rather than wrapping round.
        var elapsed = (uint)Math.Max(0, (now - entry.StoredAt).TotalSeconds);
        // The lowered TTLs go on new records set on the clone, while the stored entry keeps the
        // TTLs it arrived with. That is why elapsed is always measured from StoredAt and never
        // from the last Get.
        var answer = entry.Answer.Clone();

        answer.Answers = answer.Answers
            .Select(r => r with { Ttl = r.Ttl > elapsed ? r.Ttl - elapsed : 0 }).ToList();
        answer.Authority = answer.Authority
            .Select(r => r with { Ttl = r.Ttl > elapsed ? r.Ttl - elapsed : 0 }).ToList();
        return answer;
    }

    public void Store(DnsMessage.Question question, UpstreamKind upstream, DnsMessage answer,
        TimeSpan life, long generation, bool familyBlocked)
    {
        // A zero or negative life stores nothing and leaves any older entry under the same key
        // where it was.
        if (life <= TimeSpan.Zero)
        {
            return;                  // an answer that says it isn't to be kept
        }
        var now = _time.GetUtcNow();
        // The indexer replaces any earlier entry outright, so the newest Store sets the answer,
        // StoredAt, generation and redirect flag together.
        _entries[KeyFor(question, upstream)] = new Entry(answer, now, now + life, generation, familyBlocked);
        if (_entries.Count > _capacity)
        {
            Sweep();
        }
    }

    private void Sweep()
    {
        // Under the flood that fills the cache this runs on every Store, and
        // every one of them walks all the entries. Several at once is no
        // use to anyone: it just finds the same things and pays for it. So a
        // caller that finds another already at it lets it be, and the next
        // Store sweeps on.
        if (Interlocked.Exchange(ref _sweeping, 1) == 1)
        {
            return;
        }
        try
        {
            var now = _time.GetUtcNow();
            // A ConcurrentDictionary may be walked while entries are removed from it, here and by
            // other threads, without throwing.
            foreach (var (key, entry) in _entries)
            {
                if (now >= entry.Expires)
                {
                    _entries.TryRemove(key, out _);
                }
            }
            // With capacity 20,000 and 20,500 left after expiry, excess is 2,500. The oldest 2,500
            // by StoredAt go, leaving 18,000, so the next few Stores don't each sweep again.
            var excess = _entries.Count - _capacity * 9 / 10;
            if (excess <= 0)
            {
                return;
            }
            // Still too many: let go of what was kept longest ago.
            foreach (var (key, _) in _entries.OrderBy(e => e.Value.StoredAt).Take(excess).ToList())
            {
                // ToList took the whole ordered list before any removal, so removing here doesn't
                // disturb the ordering being walked.
                _entries.TryRemove(key, out _);
            }
        }
        finally
        {
            // In the finally, so the flag is let go on the early return and on an exception alike;
            // otherwise no Store would ever sweep again.
            Volatile.Write(ref _sweeping, 0);
        }
    }

    /// <summary>
    /// A record struct compares by value, so two questions with the same normalised name, type,
    /// class and upstream land on one entry.
    /// </summary>
    private readonly record struct Key(string Name, ushort Type, ushort Class, UpstreamKind Upstream);

    private sealed record Entry(
        DnsMessage Answer,
        DateTimeOffset StoredAt,
        DateTimeOffset Expires,
        long Generation,
        bool FamilyBlocked);
}
