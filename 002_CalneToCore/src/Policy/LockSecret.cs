/*
 * Makes and checks the secrets that open a lock. MakeKey and MakeCard draw random symbols and a
 * salt, keep only a stretched SHA-256 digest in a LockOpener, and return the readable text once.
 * On a press, Opens first needs an opener that can check. LookAt then turns the typed text into a
 * candidate through Normalize for keys or Read for cards, and only a candidate is digested with
 * the stored salt and rounds and compared.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CalneTo.Core.Policy;

/// <summary>
/// What the lock is proved with when it is set: a ten-symbol key to write down, or twenty-five symbols for a card to
/// keep or hide.
/// </summary>
public static class LockSecret
{
    /// <summary>
    /// Thirty-two symbols without 0/O and 1/I, so each symbol carries five bits and is easy to read back.
    /// </summary>
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Ten symbols of five bits each give fifty bits, and the card's twenty-five give a hundred and
    /// twenty-five.
    /// </summary>
    public const int KeyLength = 10;
    public const int SecretLength = 25;
    public const int TagLength = 4;
    public const int SaltBytes = 16;
    public const string CardPrefix = "KIP";
    /// <summary>
    /// The numbered form written today. A card a later copy wrote reads as Newer here, not as no card.
    /// </summary>
    public const int CardVersion = 1;
    /// <summary>
    /// The round count is stored on each opener, so the count used when locking is the one used
    /// when testing.
    /// </summary>
    public const int DefaultRounds = 100_000;

    /// <summary>
    /// A fresh key, shown once when its lock is started. The returned string is never stored.
    /// </summary>
    public static (string Display, LockOpener Opener) MakeKey(DateTimeOffset now, int rounds = DefaultRounds)
    {
        // The raw symbols are digested without dashes, which matches Opens, where Normalize drops
        // the dashes that Format adds.
        var raw = Symbols(KeyLength);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var opener = new LockOpener(
            OpenerForm.Key,
            Convert.ToBase64String(salt),
            Convert.ToBase64String(Digest(raw, salt, rounds)),
            rounds,
            null,
            now);
        return (Format(raw), opener);
    }

    /// <summary>
    /// A fresh card, shown once when its lock is started. Its tag is drawn from the salt under its own
    /// domain, so it tells cards apart without giving the digest away.
    /// </summary>
    public static (string Display, LockOpener Opener) MakeCard(DateTimeOffset now, int rounds = DefaultRounds)
    {
        var secret = Symbols(SecretLength);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var tag = Tag(salt);
        var opener = new LockOpener(
            OpenerForm.Card,
            Convert.ToBase64String(salt),
            Convert.ToBase64String(Digest(secret, salt, rounds)),
            rounds,
            tag,
            now);
        // The displayed card is the prefix with its version, then the tag, then the secret, joined
        // by colons: the layout Read splits apart.
        return ($"{CardPrefix}{CardVersion}:{tag}:{secret}", opener);
    }

    /// <summary>
    /// The key as it is printed down: its ten symbols in two fours and a two.
    /// </summary>
    public static string Format(string raw) =>
        raw.Length == KeyLength ? $"{raw[..4]}-{raw[4..8]}-{raw[8..]}" : raw;

    /// <summary>
    /// The symbols out of what was typed, in order with every other character dropped, or null unless exactly
    /// KeyLength are there.
    /// </summary>
    public static string? Normalize(string typed)
    {
        var raw = new string(typed.ToUpperInvariant().Where(Alphabet.Contains).ToArray());
        return raw.Length == KeyLength ? raw : null;
    }

    /// <summary>
    /// Which of the card's written layouts the text is: the prefix with its number, the tag and the symbols,
    /// split at the colons. A higher number is a card a later copy wrote.
    /// </summary>
    public static CardRead Read(string text)
    {
        var parts = text.Trim().Split(':');
        // Exactly two colons are required; any other count, or a first part without the prefix, is
        // no card.
        if (parts.Length != 3 || !parts[0].StartsWith(CardPrefix, StringComparison.Ordinal)) return CardRead.NotCard;
        // The number after the prefix may carry a sign, but zero and below are rejected, so "KIP0"
        // is no card while "KIP2" reads as Newer.
        if (!int.TryParse(parts[0][CardPrefix.Length..], NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var version) || version < 1) return CardRead.NotCard;
        // A different version is reported before the tag and symbols are checked, so a later card
        // is never judged by this layout.
        if (version != CardVersion) return new CardRead(CardReadKind.Newer, Version: version);

        // Unlike a key, card symbols are not upper-cased here, so a lowercase tag or secret makes
        // the text no card.
        return parts is [_, var tag, var secret] && tag.Length == TagLength
            && secret.Length == SecretLength && tag.All(Alphabet.Contains) && secret.All(Alphabet.Contains)
                ? new CardRead(CardReadKind.Card, Tag: tag, Secret: secret)
                : CardRead.NotCard;
    }

    /// <summary>
    /// What a key the client has in the boxes stands for: nothing decisive, a key, a card with its symbols, a
    /// card it cannot open or a card a later copy wrote.
    /// </summary>
    public static Look LookAt(string proof, LockOpener opener)
    {
        if (opener.Form == OpenerForm.Key)
        {
            var key = Normalize(proof);
            return key is null ? new Look(LookKind.Incomplete) : new Look(LookKind.Candidate, key);
        }

        var read = Read(proof);
        return read.Kind switch
        {
            CardReadKind.Card => opener.Tag is not null && opener.Tag != read.Tag
                ? new Look(LookKind.OtherCard, Tag: read.Tag)
                : new Look(LookKind.Candidate, read.Secret),
            CardReadKind.Newer => new Look(LookKind.Newer),
            _ => new Look(LookKind.NotCard),
        };
    }

    /// <summary>
    /// Whether what the client has typed is the proof. Opening compares digests, not the strings, so an opener never
    /// has to keep the key itself. An opener whose salt or digest will not decode opens nothing.
    /// </summary>
    public static bool Opens(string proof, LockOpener opener)
    {
        // Client copies fail here because ForClients leaves their salt and digest empty, so they
        // never open.
        if (!opener.CanCheck || StrictBase64.Decode(opener.Salt!) is not { } salt
            || StrictBase64.Decode(opener.Digest!) is not { } expected) return false;

        // Opening compares digests, not proofs: only the digest is kept, and the proof stays here.
        return LookAt(proof, opener) is { Kind: LookKind.Candidate, Secret: { } secret }
            && CryptographicOperations.FixedTimeEquals(Digest(secret, salt, opener.Rounds), expected);
    }

    /// <summary>
    /// One SHA-256 over the salt and the proof, then over the digest and the salt again until there are as many
    /// hashes as rounds, so every test costs the same whatever the proof is.
    /// </summary>
    public static byte[] Digest(string secret, byte[] salt, int rounds)
    {
        // The salt comes before the proof's UTF-8 bytes in the first pass and after the digest in
        // every later one.
        var bytes = salt.Concat(Encoding.UTF8.GetBytes(secret)).ToArray();
        var digest = SHA256.HashData(bytes);
        // Starting at 1 makes rounds the total count: rounds 3 gives the first hash and two more,
        // and rounds 1 gives only the first.
        for (var index = 1; index < rounds; index++)
            digest = SHA256.HashData(digest.Concat(salt).ToArray());
        return digest;
    }

    /// <summary>
    /// The four symbols printed with a card, taken from a hash of the salt, so a card meant for another lock
    /// can be told apart.
    /// </summary>
    public static string Tag(byte[] salt) => new(
        SHA256.HashData(Encoding.UTF8.GetBytes("tag").Concat(salt).ToArray())
            .Take(TagLength)
            .Select(b => Alphabet[b % Alphabet.Length])
            .ToArray());

    /// <summary>
    /// The 256 byte values split evenly over 32 symbols, eight each, so every symbol is equally
    /// likely.
    /// </summary>
    private static string Symbols(int count) => new(
        RandomNumberGenerator.GetBytes(count).Select(b => Alphabet[b % Alphabet.Length]).ToArray());

    /// <summary>
    /// One of the three ways a card's text can be written: as a card this version reads, as a card a later
    /// copy wrote, or as text that is no card at all.
    /// </summary>
    public readonly record struct CardRead(
        CardReadKind Kind,
        string? Tag = null,
        string? Secret = null,
        int Version = 0)
    {
        public static CardRead NotCard => new(CardReadKind.NotCard);
    }

    /// <summary>
    /// What a press on a known lock has to say, decided from the typed proof alone: nothing decisive while
    /// what was typed is not complete, a key or the symbols of a card, a card meant for another lock,
    /// a card a later copy wrote, or text that is no card.
    /// </summary>
    public readonly record struct Look(LookKind Kind, string? Secret = null, string? Tag = null);

    public enum CardReadKind
    {
        Card,
        Newer,
        NotCard,
    }

    /// <summary>
    /// Incomplete comes only from key openers; OtherCard, NotCard and Newer come only from card
    /// openers.
    /// </summary>
    public enum LookKind
    {
        Candidate,
        OtherCard,
        NotCard,
        Newer,
        Incomplete,
    }
}
