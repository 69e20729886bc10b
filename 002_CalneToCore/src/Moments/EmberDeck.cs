/*
 * Deals daily embers from per-tier piles, seeding each deal's generator from the deck's seed mixed
 * with the day, so one seed and one day always give the same draws. Dealing passes that generator
 * to the two-argument overload, which returns the scene with the advanced deck. ToJson writes the
 * seed and piles in a fixed order, and FromJson reads them back. Equality and hashing both compare
 * that JSON text.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Moments;

/// <summary>
/// A uniform random source over &#91;0,1). The deal must be replayable bit-for-bit from a seed.
/// </summary>
public interface IEmberRandom
{
    double Next();
}

/// <summary>
/// mulberry32 with a fixed 2^32 divisor.
/// </summary>
public sealed class EmberSeededRandom(uint seed) : IEmberRandom
{
    /// <summary>
    /// Starts at the seed and moves by a fixed step on each call, so the n-th value depends only on
    /// the seed and n.
    /// </summary>
    uint _state = seed;

    public double Next()
    {
        _state += 0x6D2B79F5;
        var t = (_state ^ (_state >> 15)) * (1 | _state);
        t = ((t + ((t ^ (t >> 7)) * (61 | t))) ^ t);
        // t is at most 2^32 − 1, so dividing by 2^32 gives a value in [0,1); the uint arithmetic
        // above wraps modulo 2^32.
        return (t ^ (t >> 14)) / 4294967296.0;
    }
}

/// <summary>
/// The per-tier piles an ember day is dealt from. Every pile draw is a pure function of
/// <see cref="Seed"/> and the day, so a recorded seed replays the same deal.
/// </summary>
public sealed partial class EmberDeck : IEquatable<EmberDeck?>
{
    // Per tier: the pile left to deal, and the last id dealt.
    private readonly Dictionary<string, Pile> _piles;

    /// <summary>How much of each tier's recent dealing is kept.</summary>
    public const int HistoryKept = 16;

    /// <summary>The seed every pile draw is a pure function of, so a host can record it and replay.</summary>
    public uint Seed { get; }

    /// <param name="seed">
    /// The base seed. Null draws one at random. A caller that passes a constant gets a bit-for-bit repeat.
    /// </param>
    public EmberDeck(uint? seed = null)
    {
        // NextInt64 returns 0 to 2^32 − 1, so the cast keeps the value and any uint seed can come
        // up.
        Seed = seed ?? (uint)Random.Shared.NextInt64(uint.MinValue, 4294967296L);
        _piles = new Dictionary<string, Pile>();
    }

    private EmberDeck(uint seed, Dictionary<string, Pile> piles)
    {
        Seed = seed;
        _piles = piles;
    }

    /// <summary>
    /// The ember this <paramref name="day"/> is dealt, together with the deck that dealt it, or <c>null</c>
    /// when nothing is dealt.
    /// </summary>
    public (EmberScene Ember, EmberDeck Advanced)? Dealing(int day)
    {
        // A per-day salt on the seed.
        uint salt = (uint)(day * 2654435761L);
        // The salt product is taken in long and cut to 32 bits, e.g. day 2 gives 5308871522, salt
        // 1013904226. A new generator on each call makes repeated calls for one day draw alike.
        return Dealing(day, new EmberSeededRandom(Seed ^ salt));
    }

    /// <summary>
    /// The ember <paramref name="day"/> is dealt with <paramref name="random"/>: a signature day is
    /// its own scene and leaves the deck as it is; any other day takes the next look from its
    /// tier's pile, which is refilled in a fresh shuffle when empty (never opening on the look just
    /// dealt) and takes in looks unlocked since it was filled. Null when the day offers no look.
    /// </summary>
    public (EmberScene Ember, EmberDeck Advanced)? Dealing(int day, IEmberRandom random)
    {
        var resolved = EmberDays.Resolve(day);
        if (resolved.Signature is { } sig)
            return (new EmberScene(day, sig.Id, sig.Name, sig.Tier, resolved.Stage), this);
        var family = resolved.Family!.Value;
        var ids = EmberDays.Available(family, resolved.Stage);
        if (ids.Count == 0) return null;
        string tier = resolved.Tier.Name();
        var piles = _piles.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
        var pile = piles.GetValueOrDefault(tier) ?? new Pile();
        // Looks unlocked since the pile was filled join it; looks no longer offered leave it.
        var fresh = ids.Where(id => !pile.Seen.Contains(id)).ToList();
        pile.Seen.AddRange(fresh);
        pile.Left.AddRange(Shuffled(fresh, random));
        pile.Left.RemoveAll(id => !ids.Contains(id));
        if (pile.Left.Count == 0)
        {
            pile.Left = Shuffled([.. ids], random);
            if (pile.Left.Count > 1 && pile.Left[0] == pile.Last)
                (pile.Left[0], pile.Left[^1]) = (pile.Left[^1], pile.Left[0]);
        }
        string look = pile.Left[0];
        pile.Left.RemoveAt(0);
        pile.Last = look;
        pile.History.Add(look);
        if (pile.History.Count > HistoryKept) pile.History.RemoveRange(0, pile.History.Count - HistoryKept);
        piles[tier] = pile;
        return (EmberDays.SceneOf(resolved, family, look), new EmberDeck(Seed, piles));
    }

    /// <summary>
    /// Fisher–Yates over a copy of <paramref name="items"/>. The clamp keeps the swap index at most i.
    /// </summary>
    internal static List<string> Shuffled(List<string> items, IEmberRandom random)
    {
        // Shuffles a copy, so the caller's list keeps its order; empty and one-item lists come
        // back unchanged.
        var shuffled = new List<string>(items);

        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            // E.g. i = 3 and Next() = 0.6 give floor(2.4) = 2, so positions 3 and 2 swap.
            int j = Math.Min((int)Math.Floor(random.Next() * (i + 1)), i);

            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }

        return shuffled;
    }

    /// <summary>
    /// One tier's pile: the ids left to deal, the last id dealt, the ids seen and the recent history.
    /// </summary>
    private sealed class Pile
    {
        public List<string> Left = [];
        public string? Last;
        public List<string> Seen = [];
        public List<string> History = [];

        /// <summary>
        /// Builds new lists, so changing the copy leaves this pile's lists untouched.
        /// </summary>
        public Pile Copy() => new() { Left = [.. Left], Last = Last, Seen = [.. Seen], History = [.. History] };
    }

    public JsonObject ToJson()
    {
        var piles = new JsonObject();

        // Ordinal key order makes the JSON text independent of insertion order, which Equals and
        // GetHashCode rely on.
        foreach (var (tier, pile) in _piles.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            piles[tier] = new JsonObject
            {
                ["left"] = new JsonArray([.. pile.Left.Select(x => (JsonNode?)x)]),
                ["last"] = pile.Last,
                ["seen"] = new JsonArray([.. pile.Seen.Select(x => (JsonNode?)x)]),
                ["history"] = new JsonArray([.. pile.History.Select(x => (JsonNode?)x)])
            };
        }

        // The seed rides along, so a reloaded deck keeps dealing from the same seed.
        return new JsonObject { ["seed"] = Seed, ["piles"] = piles };
    }

    /// <summary>Null when the node is not a deck, or carries no seed to replay a deck from.</summary>
    public static EmberDeck? FromJson(JsonNode? json)
    {
        // The seed must read as a long in 0..uint.MaxValue; a string, fraction, negative or larger
        // number yields null rather than a wrapped seed.
        if (json is not JsonObject obj
            || obj["seed"] is not JsonValue seedNode
            || !TryReadSeed(seedNode, out long seed)
            || seed is < 0 or > uint.MaxValue)
        {
            return null;
        }

        var piles = new Dictionary<string, Pile>();

        // Missing or non-object piles give a deck with only the seed; non-object tier entries are
        // skipped, and a non-string last becomes null.
        if (obj["piles"] is JsonObject tiers)
        {
            foreach (var (tier, node) in tiers)
            {
                if (node is JsonObject pile)
                {
                    piles[tier] = new Pile
                    {
                        Left = StringsOf(pile["left"]),
                        Last = pile["last"] is JsonValue last && last.TryGetValue(out string? s) ? s : null,
                        Seen = StringsOf(pile["seen"]),
                        History = StringsOf(pile["history"])
                    };
                }
            }
        }

        return new EmberDeck((uint)seed, piles);
    }

    private static bool TryReadSeed(JsonValue node, out long seed)
    {
        if (node.TryGetValue(out uint u))
        {
            seed = u;
            return true;
        }

        return node.TryGetValue(out seed);
    }

    /// <summary>The string ids in a JSON array — anything that isn't one is dropped rather than coerced.</summary>
    internal static List<string> StringsOf(JsonNode? n)
    {
        if (n is not JsonArray arr)
        {
            return [];
        }

        // E.g. ["a", 3, null, "b"] gives ["a", "b"].
        return [.. arr.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>()];
    }

    /// <summary>
    /// Equal means the same seed and the same tiers holding the same lists in the same order.
    /// </summary>
    public bool Equals(EmberDeck? other) => other is not null && ToJson().ToJsonString() == other.ToJson().ToJsonString();

    public override bool Equals(object? obj) => Equals(obj as EmberDeck);

    /// <summary>
    /// Hashes the same text Equals compares, so equal decks hash alike.
    /// </summary>
    public override int GetHashCode() => ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);
}
