/*
 * Collects host sets, safe-search pairs, keywords and address rules, and Build turns each into a
 * section payload, writes a fixed header and a table of (kind, count, offset, length) entries,
 * then appends an Ed25519 signature over all of it. Host sets become sorted, de-duplicated 64-bit
 * SipHash-2-4 tokens under the writer's two keys, and those keys go into the header. Text lists
 * are length-prefixed UTF-8. Address rules are sorted, de-duplicated and checked for overlap. The
 * public collections can be filled in any order before Build, which does not change them.
 */
using System.Buffers.Binary;
using System.Text;
using CalneTo.Core.Crypto;

namespace CalneTo.Core.Rules;

/// <summary>
/// Builds a signed rule bundle from sets of host names, text lists and
/// address rules.
/// </summary>
public sealed class RuleBundleWriter
{
    /// <summary>
    /// SipHash key halves used for every host token and written into the header, so a lookup only
    /// matches if it hashes with the same pair.
    /// </summary>
    private readonly ulong _k0, _k1;

    public RuleBundleWriter(ulong rulesVersion, ulong createdAtMs, ulong k0, ulong k1)
    {
        _k0 = k0; _k1 = k1;
        RulesVersion = rulesVersion;
        CreatedAtMs = createdAtMs;
        ExactHosts = [];
        SuffixHosts = [];
        AllowHosts = [];
        DohHosts = [];
        SafeSearch = [];
        HostKeywords = [];
        BlockedAddresses = [];
    }

    public ulong RulesVersion { get; }
    public ulong CreatedAtMs { get; }
    public HashSet<string> ExactHosts { get; }
    public HashSet<string> SuffixHosts { get; }
    public HashSet<string> AllowHosts { get; }
    public HashSet<string> DohHosts { get; }
    /// <summary>host → replacement.</summary>
    public Dictionary<string, string> SafeSearch { get; }
    public List<string> HostKeywords { get; }
    public List<AddressRule> BlockedAddresses { get; }

    /// <summary>The finished, signed file: build sections, write and sign.</summary>
    public byte[] Build(byte[] privateKey)
    {
        var hasher = new SipHash24(_k0, _k1);

        // Flattens the map to alternating host and replacement in ordinal host order, so insertion
        // order never changes the bytes; {b→y, a→x} gives [a, x, b, y], and the section count is
        // then 4 strings, not 2 pairs.
        var safePairs = SafeSearch.Keys.Order(StringComparer.Ordinal)
            .SelectMany(k => new[] { k, SafeSearch[k] }).ToList();
        var sections = new List<(RuleBundle.Section Kind, (int Count, byte[] Payload) Part)>
        {
            (RuleBundle.Section.ExactHosts, Token8(ExactHosts, hasher)),
            (RuleBundle.Section.SuffixHosts, Token8(SuffixHosts, hasher)),
            (RuleBundle.Section.AllowHosts, Token8(AllowHosts, hasher)),
            (RuleBundle.Section.DohHosts, Token8(DohHosts, hasher)),
            (RuleBundle.Section.SafeSearch, TextList(safePairs)),
            (RuleBundle.Section.HostKeywordsSection, TextList(HostKeywords)),
        };
        // The address section is added only when rules exist, so a bundle has either six or seven
        // sections.
        if (BlockedAddresses.Count > 0)
            sections.Add((RuleBundle.Section.BlockedAddresses, Addresses(BlockedAddresses)));

        using var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(RuleBundle.Magic);
        writer.Write((ushort)1);
        writer.Write((ushort)0);
        writer.Write(RulesVersion);
        writer.Write(CreatedAtMs);
        writer.Write(_k0);
        writer.Write(_k1);
        writer.Write((uint)sections.Count);
        writer.Write(0u);
        // 48 is the header length the offsets assume, and each table entry is 24 bytes (uint,
        // uint, ulong, ulong); with six sections the first payload starts at 48 + 144 = 192.
        var offset = (ulong)(RuleBundle.HeaderSize + sections.Count * RuleBundle.EntrySize);
        foreach (var section in sections)
        {
            var (kind, (count, payload)) = section;
            writer.Write((uint)kind);
            writer.Write((uint)count);
            writer.Write(offset);
            writer.Write((ulong)payload.Length);
            offset += (ulong)payload.Length;
        }
        // Payloads are written in table order, which is what makes the running offsets above point
        // at them.
        foreach (var section in sections) writer.Write(section.Part.Payload);
        writer.Flush();
        var unsigned = stream.ToArray();
        // The signature covers the header, table and payloads, and is appended after them as the
        // file's last bytes.
        var signature = Ed25519.Sign(privateKey, unsigned);
        return unsigned.Concat(signature).ToArray();
    }

    // ---- section payloads ---------------------------------------------

    internal static (int Count, byte[] Payload) Token8(IEnumerable<string> names, SipHash24 hasher)
    {
        // Names for which Normalised gives null are dropped. Spellings that normalise alike, or
        // that hash to the same token, collapse into one, so the count can be lower than the
        // input. Tokens are sorted numerically and stored as 8 little-endian bytes each.
        var tokens = names.Select(HostName.Normalised).OfType<string>()
            .Select(n => hasher.Hash(n)).Distinct().Order().ToArray();
        var payload = new byte[tokens.Length * 8];
        for (var i = 0; i < tokens.Length; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(
                payload.AsSpan(i * 8), tokens[i]);
        return (tokens.Length, payload);
    }

    internal static (int Count, byte[] Payload) TextList(IReadOnlyList<string> list)
    {
        using var stream = new MemoryStream();
        Span<byte> prefix = stackalloc byte[2];
        foreach (var item in list)
        {
            var bytes = Encoding.UTF8.GetBytes(item);
            // A 16-bit length prefix holds at most 65535, so longer items are cut to that many
            // bytes.
            if (bytes.Length > 0xFFFF) bytes = bytes[..0xFFFF];
            BinaryPrimitives.WriteUInt16LittleEndian(prefix, (ushort)bytes.Length);
            stream.Write(prefix);
            stream.Write(bytes);
        }
        // The count is the number of items, so an empty string still counts and is written as a
        // bare zero prefix.
        return (list.Count, stream.ToArray());
    }

    internal static (int Count, byte[] Payload) Addresses(IEnumerable<AddressRule> rules)
    {
        var clean = new List<AddressRule>();
        // Rules are sorted by their SortKey bytes, and a rule is dropped when it equals the one
        // kept just before it.
        foreach (var rule in rules.OrderBy(r => r.SortKey(), ByteArrayComparer.Instance))
            if (clean.Count == 0 || clean[^1] != rule) clean.Add(rule);

        using var stream = new MemoryStream();
        AddressRule? previous = null;
        foreach (var rule in clean)
        {
            // Within one family, a rule that starts at or before the previous rule's last address
            // throws, unless both have the same network and prefix.
            if (previous is not null && previous.Family == rule.Family)
            {
                var same = previous.Network == rule.Network && previous.Prefix == rule.Prefix;
                if (!same && rule.First <= previous.Last)
                    throw new InvalidOperationException(
                        $"overlapping addresses {previous.Network}/{previous.Prefix} "
                        + $"and {rule.Network}/{rule.Prefix}");
            }
            stream.Write(rule.Encoded());
            previous = rule;
        }
        return (clean.Count, stream.ToArray());
    }

    private sealed class ByteArrayComparer : IComparer<byte[]>
    {
        public static readonly ByteArrayComparer Instance = new();
        /// <summary>
        /// Bytes are compared in order, and where one array is a prefix of the other, the shorter
        /// one sorts first.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y);
    }
}
