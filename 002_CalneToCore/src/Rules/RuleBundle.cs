/*
 * Checks a signed rules bundle and then serves lookups from it. The constructor verifies the
 * Ed25519 signature over everything but the trailing 64 bytes, then reads the fixed header and the
 * section table. It checks every range and the sort order of each hashed section, and decodes the
 * string sections into SafeSearch and Keywords. The caller's array and the range table are kept,
 * and Contains binary-searches SipHash values directly in that array.
 */
using System.Buffers.Binary;
using System.Text;
using CalneTo.Core.Crypto;

namespace CalneTo.Core.Rules;

/// A rules bundle read out of the signed binary format.
///
/// The bundle is verified against the given public keys before anything in
/// it is used. Raw entries are the SipHash-2-4 (64-bit) of the normalised
/// host, so the bundle can be matched against without holding any domain
/// names.
public sealed partial class RuleBundle
{
    public static ReadOnlySpan<byte> Magic => "SXRB"u8;
    public const ushort Format = 1;

    public enum Section : uint
    {
        ExactHosts = 1,
        SuffixHosts = 2,
        AllowHosts = 3,
        DohHosts = 4,
        SafeSearch = 5,
        HostKeywordsSection = 6,
        BlockedAddresses = 7,
    }

    /// Why a bundle was rejected. <c>Reason</c> is the short reason string.
    public sealed class FormatException(string reason) : Exception(reason)
    {
        public string Reason { get; } = reason;
    }

    // The ranges (count, offset, length) for each present section.
    private readonly SipHash24 _hasher;
    private readonly byte[] _data;
    /// <summary>
    /// Keyed by section id. Offset and Length are byte positions within the whole bundle; Count is
    /// the number of entries.
    /// </summary>
    private readonly Dictionary<Section, (int Count, int Offset, int Length)> _ranges;

    public ulong RulesVersion { get; }
    public ulong CreatedAtMs { get; }
    public IReadOnlyDictionary<string, string> SafeSearch { get; }
    public IReadOnlyList<string> HostKeywordEntries { get; }
    public HostKeywords Keywords { get; }

    /// Number of host entries in a section.
    public int Count(Section section) => _ranges.TryGetValue(section, out var r) ? r.Count : 0;

    // MARK: decoding

    // internal: RuleBundle+Addresses.cs (the blocked-address decode) uses it.
    internal const int HeaderSize = 48;
    /// <summary>
    /// A section-table entry holds the id and count as 32-bit values, then the offset and length as
    /// 64-bit values, all little-endian. Each blocked-address record is the same size.
    /// </summary>
    internal const int EntrySize = 24;
    internal const int SignatureSize = 64;

    /// Verify against <paramref name="publicKeys"/> and decode. Throws <see cref="FormatException"/>.
    public static RuleBundle FromSigned(byte[] data, IReadOnlyList<byte[]> publicKeys) =>
        new(data, publicKeys);

    /// Decode a sealed bundle without verifying its signature: for data that
    /// was verified when first opened and has been held since in protected,
    /// read-only memory.
    public static RuleBundle FromSealedBaseline(byte[] data) => new(data, null);

    private RuleBundle(byte[] data, IReadOnlyList<byte[]>? publicKeys)
    {
        if (data.Length < HeaderSize + SignatureSize) throw new FormatException("truncated");
        int bodyEnd = data.Length - SignatureSize;
        var body = data.AsSpan(0, bodyEnd);

        // A null key list, passed only by FromSealedBaseline, skips verification; an empty list
        // always fails it.
        if (publicKeys is not null)
        {
            // The signature covers the header and the section table as well, so a change to any
            // byte before it fails verification.
            var signature = data.AsSpan(bodyEnd);
            bool verified = false;
            foreach (var key in publicKeys)
                if (Ed25519.Verify(signature, body, key))
                {
                    verified = true;
                    break;
                }

            if (!verified) throw new FormatException("badSignature");
        }

        // Header layout: magic at 0, format at 4, rules version at 8, creation time at 16, the two
        // SipHash keys at 24 and 32, and the section count at 40.
        if (!data.AsSpan(0, 4).SequenceEqual(Magic)) throw new FormatException("badMagic");
        var version = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
        if (version != Format) throw new FormatException($"unsupportedFormat({version})");

        RulesVersion = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8));
        CreatedAtMs = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(16));
        _hasher = new SipHash24(
            BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(24)),
            BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(32)));

        ulong maxSections = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(40));
        // Computed in 64 bits so that a count near 2^32 times 24 cannot overflow. With 3 sections,
        // for example, the table ends at 48 + 72 = 120.
        ulong tableEnd64 = HeaderSize + maxSections * (ulong)EntrySize;
        if (tableEnd64 > (ulong)bodyEnd) throw new FormatException("truncated");
        int tableEnd = (int)tableEnd64;

        var ranges = new Dictionary<Section, (int Count, int Offset, int Length)>();
        for (int i = 0; i < (int)maxSections; i++)
        {
            int off = HeaderSize + i * EntrySize;
            var sectionRaw = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(off));
            var count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(off + 4));
            ulong start = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(off + 8));
            ulong len = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(off + 16));
            // Each range must start after the table and end within the body. len is tested against
            // bodyEnd first so that bodyEnd - len cannot underflow, and comparing start against
            // that difference avoids adding start + len.
            if (start < (ulong)tableEnd || len > (ulong)bodyEnd || start > (ulong)bodyEnd - len)
                throw new FormatException($"sectionOutOfBounds({sectionRaw})");
            // Unknown ids are still bounds-checked but not stored; a repeated known id replaces
            // the earlier range.
            if (!Enum.IsDefined(typeof(Section), sectionRaw)) continue;
            if (count > int.MaxValue) throw new FormatException($"sectionOutOfBounds({sectionRaw})");
            ranges[(Section)sectionRaw] = ((int)count, (int)start, (int)len);
        }

        foreach (var section in new[]
                     { Section.ExactHosts, Section.SuffixHosts, Section.AllowHosts, Section.DohHosts })
        {
            if (!ranges.TryGetValue(section, out var r)) continue;
            // Hashed sections are arrays of 8-byte values in ascending order. Equal neighbours are
            // allowed and only a decrease fails, which is the order Search relies on.
            if (r.Count * 8L != r.Length) throw new FormatException($"sectionOutOfBounds({(uint)section})");
            ulong prev = 0;
            for (int i = 0; i < r.Count; i++)
            {
                ulong current = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(r.Offset + i * 8));
                if (i > 0 && current < prev) throw new FormatException($"unsorted({(uint)section})");
                prev = current;
            }
        }

        // Addresses are checked here as well, so a sealed bundle loaded without verification still
        // gets range and order checks.
        if (ranges.TryGetValue(Section.BlockedAddresses, out var blocked)) CheckAddresses(data, blocked);

        var safe = Strings(data, ranges, Section.SafeSearch);
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        // Strings alternate key and value; an odd last string is dropped, and a repeated key keeps
        // its last value.
        for (int i = 0; i + 1 < safe.Count; i += 2) dict[safe[i]] = safe[i + 1];
        SafeSearch = dict;
        HostKeywordEntries = Strings(data, ranges, Section.HostKeywordsSection);
        Keywords = new HostKeywords(HostKeywordEntries);

        _data = data;
        _ranges = ranges;
    }

    /// <summary>
    /// Each string is a 16-bit little-endian byte length followed by that many UTF-8 bytes. Reading
    /// stops after Count strings, and a string that runs past the section end throws.
    /// </summary>
    private static List<string> Strings(byte[] data,
        Dictionary<Section, (int Count, int Offset, int Length)> ranges,
        Section section)
    {
        var result = new List<string>();
        if (!ranges.TryGetValue(section, out var r)) return result;
        int cursor = r.Offset;
        int limit = r.Offset + r.Length;
        for (int i = 0; i < r.Count; i++)
        {
            if (cursor + 2 > limit) throw new FormatException($"sectionOutOfBounds({(uint)section})");
            int len = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(cursor));
            cursor += 2;
            if (cursor + len > limit) throw new FormatException($"sectionOutOfBounds({(uint)section})");
            result.Add(Encoding.UTF8.GetString(data, cursor, len));
            cursor += len;
        }

        return result;
    }

    // MARK: membership

    /// True when the normalised host, or any domain it sits under, is in the section.
    public bool Contains(string host, Section section)
    {
        // The host is hashed as given, so it must be normalised the same way the stored hashes
        // were. ExactHosts tests only the host itself. Other sections test each suffix, so "a.b.c"
        // tries "a.b.c", "b.c" and "c".
        if (!_ranges.TryGetValue(section, out var r) || r.Count == 0) return false;
        if (section == Section.ExactHosts) return Search(_hasher.Hash(host), r);
        foreach (var suffix in HostName.Suffixes(host))
            if (Search(_hasher.Hash(suffix), r))
                return true;

        return false;
    }

    private bool Search(ulong value, (int Count, int Offset, int Length) entry)
    {
        int low = 0, high = entry.Count - 1;
        while (low <= high)
        {
            // The unsigned shift keeps the midpoint correct even when low + high exceeds
            // int.MaxValue.
            int mid = (low + high) >>> 1;
            ulong current = BinaryPrimitives.ReadUInt64LittleEndian(_data.AsSpan(entry.Offset + mid * 8));
            if (current == value) return true;
            if (current < value) low = mid + 1;
            else high = mid - 1;
        }

        return false;
    }
}
