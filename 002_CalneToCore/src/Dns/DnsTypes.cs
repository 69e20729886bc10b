/*
 * Parses DNS wire messages into a mutable model of header, questions and three record sections,
 * and writes them back out with every name uncompressed. Parse walks the header counts through
 * ByteReader, a bounds-checked cursor, and ReadName. Name-bearing RDATA is re-emitted by
 * ExpandedNames so those records still read correctly once moved into a new message. The reply
 * builders start from the query and keep only its questions and OPT record, while WithTtlAtMost
 * and WithoutEch return rewritten clones. Malformed input makes parsing return null rather than
 * throw.
 */
using System.Buffers.Binary;
using System.Text;

namespace CalneTo.Core.Dns;

public sealed class DnsMessage
{
    public static class Types
    {
        public const ushort A = 1, Ns = 2, Cname = 5, Soa = 6, Ptr = 12, Mx = 15, Txt = 16, Aaaa = 28, Srv = 33, Dname = 39, Opt = 41, Svcb = 64, Https = 65;
    }

    public static class Rcodes
    {
        public const int NoError = 0, FormErr = 1, ServFail = 2, NxDomain = 3, NotImp = 4, Refused = 5;
    }

    public sealed record Question(string Name, ushort Type, ushort Class);

    public sealed record Record(string Name, ushort Type, ushort Class, uint Ttl, byte[] Data);

    public ushort Id { get; set; }

    public ushort Flags { get; set; }

    public List<Question> Questions { get; set; } = new();

    public List<Record> Answers { get; set; } = new();

    public List<Record> Authority { get; set; } = new();

    public List<Record> Additional { get; set; } = new();

    /// <summary>
    /// Header bit layout: 0x8000 is QR, 0x0200 is TC, and the low four bits hold the response code;
    /// extended codes carried in OPT are not folded in.
    /// </summary>
    public bool IsResponse => (Flags & 0x8000) != 0;

    public int Rcode => Flags & 0x0F;

    public bool IsTruncated => (Flags & 0x0200) != 0;

    /// <summary>
    /// Shallow copy: the lists are new, so adding or removing records leaves this message alone,
    /// but Question and Record instances and their Data arrays are shared.
    /// </summary>
    public DnsMessage Clone() => new()
    {
        Id = Id,
        Flags = Flags,
        Questions = new List<Question>(Questions),
        Answers = new List<Record>(Answers),
        Authority = new List<Record>(Authority),
        Additional = new List<Record>(Additional),
    };

    public static DnsMessage? Parse(ReadOnlySpan<byte> data)
    {
        var reader = new ByteReader(data);
        // Input shorter than the 12 byte header yields null.
        if (!reader.U16(out var id) ||
            !reader.U16(out var flags) ||
            !reader.U16(out var qdCount) ||
            !reader.U16(out var anCount) ||
            !reader.U16(out var nsCount) ||
            !reader.U16(out var arCount))
            return null;

        var message = new DnsMessage { Id = id, Flags = flags };
        // Each count holds only as far as the data lasts: a count larger than the data runs out of
        // bytes and returns null. Bytes left after the last record are never examined.
        for (var i = 0; i < qdCount; i++)
        {
            var name = ReadName(ref reader, data);
            if (name is null || !reader.U16(out var type) || !reader.U16(out var clazz))
                return null;
            message.Questions.Add(new Question(name, type, clazz));
        }

        if (!Records(ref reader, data, anCount, message.Answers) ||
            !Records(ref reader, data, nsCount, message.Authority) ||
            !Records(ref reader, data, arCount, message.Additional))
            return null;

        return message;
    }

    /// <summary>
    /// Reads count resource records in order into the list and returns false on the first one that
    /// is cut short or malformed; records already added stay in the list.
    /// </summary>
    private static bool Records(ref ByteReader r, ReadOnlySpan<byte> data, ushort count, List<Record> into)
    {
        for (var i = 0; i < count; i++)
        {
            var name = ReadName(ref r, data);
            if (name is null)
                return false;
            if (!r.U16(out var type) || !r.U16(out var clazz) || !r.U32(out var ttl) || !r.U16(out var rdLength))
                return false;
            // RDATA holding a name (CNAME, NS, PTR, DNAME) can carry pointers that refer back
            // into this message. Once copied out those pointers point at nothing, so every
            // record we rewrite or re-pack has to have its names expanded first.
            var dataStart = r.Offset;
            if (!r.Bytes(rdLength, out var rdata))
                return false;
            // ExpandedNames gives null both for types without names and for names it cannot parse,
            // and in either case the raw RDATA is kept as received.
            var raw = ExpandedNames(type, dataStart, rdLength, data) ?? rdata.ToArray();
            into.Add(new Record(name, type, clazz, ttl, raw));
        }

        return true;
    }

    // Rewrites names inside RDATA so the record no longer leans on message compression.
    // Returns null for every other type, whose RDATA is carried across untouched.
    internal static byte[]? ExpandedNames(ushort type, int start, int length, ReadOnlySpan<byte> whole)
    {
        int names, afterNames, afterFixed;
        // names is how many names follow, afterFixed the bytes before them and afterNames the
        // bytes after them; for SOA nothing precedes the two names and 20 bytes follow.
        switch (type)
        {
            case Types.Ns or Types.Cname or Types.Ptr or Types.Dname:
                (names, afterNames, afterFixed) = (names: 1, afterNames: 0, afterFixed: 0);
                break;
            case Types.Mx:
                // Priority, then the exchange
                (names, afterNames, afterFixed) = (names: 1, afterNames: 0, afterFixed: 2);
                break;
            case Types.Soa:
                // MNAME then RNAME, then five 32 bit intervals
                (names, afterNames, afterFixed) = (names: 2, afterNames: 20, afterFixed: 0);
                break;
            case Types.Srv:
                // Priority, weight and port, then the target
                (names, afterNames, afterFixed) = (names: 1, afterNames: 0, afterFixed: 6);
                break;
            default:
                return null;
        }

        var reader = new ByteReader(whole);
        // The reader spans the whole message so pointers inside the names can be followed.
        if (!reader.Seek(start) || !reader.Bytes(afterFixed, out var fixedPrefix))
            return null;

        var output = new List<byte>(length + 16);
        output.AddRange(fixedPrefix);

        // Names are re-encoded without pointers, so the output can be longer than length. The
        // offset check afterwards rejects RDATA whose names and tail do not end exactly at the
        // record's end.
        for (var i = 0; i < names; i++)
        {
            var name = ReadName(ref reader, whole);
            if (name is null)
                return null;
            WriteName(name, output);
        }

        // Anything left of the record after the names is copied as it is
        if (!reader.Bytes(afterNames, out var tail) || reader.Offset != start + length)
            return null;
        output.AddRange(tail);

        return output.ToArray();
    }

    /// <summary>
    /// Decodes a possibly compressed name starting at r and joins its labels with dots. r is left
    /// just past the name, or just past the first pointer if one was followed, which is where the
    /// next field starts. Example: bytes 03 w w w C0 0C read www, then jump to offset 12; r ends
    /// after the C0 0C pair.
    /// </summary>
    internal static string? ReadName(ref ByteReader r, ReadOnlySpan<byte> whole)
    {
        var sb = new StringBuilder(64);
        // ByteReader is a struct, so this copy moves on its own and r is only written back at the
        // points below.
        var working = r;
        var followed = false;
        var hops = 0;
        var total = 0;

        while (true)
        {
            if (!working.U8(out var len))
                return null;
            if (len == 0)
                break;
            if ((len & 0xC0) == 0xC0)
            {
                // Compression pointer, always two bytes
                if (!working.U8(out var low))
                    return null;
                // Capping jumps at 32 stops pointer loops, such as a pointer to itself, from
                // spinning forever.
                if (++hops > 32)
                    return null;
                if (!followed)
                {
                    r = working;
                    followed = true;
                }

                working = new ByteReader(whole);
                // The low six bits of the first byte and the whole second byte form a 14 bit
                // offset into the whole message.
                if (!working.Seek(((len & 0x3F) << 8) | low))
                    return null;
            }
            else
            {
                // Lengths 64 to 191 carry the reserved top-bit patterns and are rejected here
                // along with labels cut short.
                if (len > 63 || !working.Bytes(len, out var label))
                    return null;
                // total counts each label plus its length byte, so a name spread across pointers
                // still fails once its labels pass 255 bytes.
                total += len + 1;
                if (total > 255)
                    return null;
                if (sb.Length > 0)
                    sb.Append('.');
                sb.Append(Encoding.UTF8.GetString(label));
            }
        }

        if (!followed)
            r = working;

        return sb.ToString();
    }

    /// <summary>
    /// Writes the header, the questions, then answer, authority and additional records in the order
    /// the header counts declare. Names are always written in full with no pointers, which is why
    /// names inside RDATA are expanded at parse time.
    /// </summary>
    public byte[] Encode()
    {
        var output = new List<byte>(512);
        void U16(ushort v)
        {
            output.Add((byte)(v >> 8));
            output.Add((byte)v);
        }

        void U32(uint v)
        {
            U16((ushort)(v >> 16));
            U16((ushort)v);
        }

        U16(Id);
        U16(Flags);
        U16((ushort)Questions.Count);
        U16((ushort)Answers.Count);
        U16((ushort)Authority.Count);
        U16((ushort)Additional.Count);

        foreach (var q in Questions)
        {
            WriteName(q.Name, output);
            U16(q.Type);
            U16(q.Class);
        }

        foreach (var record in Answers.Concat(Authority).Concat(Additional))
        {
            WriteName(record.Name, output);
            U16(record.Type);
            U16(record.Class);
            U32(record.Ttl);
            U16((ushort)record.Data.Length);
            output.AddRange(record.Data);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Empty labels are dropped, so a trailing or doubled dot encodes the same as without it;
    /// labels longer than 63 bytes are cut to 63. The zero byte ends the name.
    /// </summary>
    public static void WriteName(string name, List<byte> output)
    {
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            var len = Math.Min(bytes.Length, 63);
            output.Add((byte)len);
            output.AddRange(bytes.AsSpan(0, len));
        }

        output.Add(0);
    }

    public static byte[] EncodeName(string name)
    {
        var list = new List<byte>(name.Length + 2);
        WriteName(name, list);
        return list.ToArray();
    }

    // The OPT pseudo-record carries the requester's UDP payload limit (RFC 6891) in its class
    // field. Clients that did not send one are held to the historic 512 byte ceiling, anything
    // larger has to be truncated rather than sent and dropped on the path.
    public Record? Edns => Additional.FirstOrDefault(r => r.Type == Types.Opt);

    /// <summary>
    /// Example: an OPT class of 4096 gives 4096, a class of 300 is raised to 512, and no OPT gives
    /// 512.
    /// </summary>
    public int MaxUdpPayload => Edns is { } opt ? Math.Max((int)opt.Class, 512) : 512;

    /// <summary>
    /// Builds an answerless response: sets QR, keeps opcode and RD through mask 0x7900, sets RA and
    /// puts rcode in the low four bits. Example: query flags 0x0100 with rcode 3 give 0x8183. The
    /// OPT record is carried over so the client still sees EDNS.
    /// </summary>
    public DnsMessage Reply(int rcode) => new()
    {
        Id = Id,
        Flags = (ushort)(0x8000 | (Flags & 0x7900) | 0x0080 | (rcode & 0x0F)),
        Questions = new List<Question>(Questions),
        Additional = Additional.Where(r => r.Type == Types.Opt).ToList(),
    };

    public DnsMessage NxDomain() => Reply(Rcodes.NxDomain);

    /// <summary>
    /// Adds an SOA for zone in the authority section. Its intervals are serial 1 followed by
    /// refresh, retry, expire and minimum, all set to ttl, which is also the record's own TTL.
    /// </summary>
    public DnsMessage NxDomain(string zone, uint ttl)
    {
        var response = Reply(Rcodes.NxDomain);

        var soa = new List<byte>(64);
        soa.AddRange(EncodeName("calneto.invalid"));
        soa.AddRange(EncodeName("hostmaster.calneto.invalid"));
        Span<byte> intervals = stackalloc byte[20];
        BinaryPrimitives.WriteUInt32BigEndian(intervals, 1);
        BinaryPrimitives.WriteUInt32BigEndian(intervals[4..], ttl);
        BinaryPrimitives.WriteUInt32BigEndian(intervals[8..], ttl);
        BinaryPrimitives.WriteUInt32BigEndian(intervals[12..], ttl);
        BinaryPrimitives.WriteUInt32BigEndian(intervals[16..], ttl);
        soa.AddRange(intervals.ToArray());

        response.Authority = [new Record(zone, Types.Soa, DnsClass.Internet, ttl, soa.ToArray())];

        return response;
    }

    /// <summary>
    /// OPT is skipped because its TTL field holds EDNS flags, not a lifetime. Example: with cap 300
    /// a 3600 second record drops to 300 and a 60 second one stays 60.
    /// </summary>
    public DnsMessage WithTtlAtMost(uint cap)
    {
        // Caps how long records may live in client caches
        static Record Cap(Record r, uint cap) => r.Type == Types.Opt || r.Ttl <= cap ? r : r with { Ttl = cap };
        var copy = Clone();
        copy.Answers = Answers.Select(r => Cap(r, cap)).ToList();
        copy.Authority = Authority.Select(r => Cap(r, cap)).ToList();
        copy.Additional = Additional.Select(r => Cap(r, cap)).ToList();
        return copy;
    }

    public DnsMessage ServFail() => Reply(Rcodes.ServFail);

    /// <summary>
    /// Keeps every existing flag bit, rcode included, and adds TC. Answers, authority and every
    /// additional record except OPT are dropped.
    /// </summary>
    public DnsMessage Truncated() => new()
    {
        Id = Id,
        Flags = (ushort)(Flags | 0x0200),
        Questions = new List<Question>(Questions),

        // The flag tells the client to retry over TCP
        Additional = Additional.Where(r => r.Type == Types.Opt).ToList(),
    };

    // Returns a copy of the message with every HTTPS or SVCB record rebuilt without its
    // Encrypted ClientHello parameter (SvcParamKey 5). Nothing else is touched, so the answers
    // still point at the right addresses.
    public DnsMessage WithoutEch(out bool changed)
    {
        // any is shared by both lambdas and turns true if even one record lost a parameter.
        // Authority records stay as Clone copied them.
        var any = false;
        var copy = Clone();
        copy.Answers = Answers.Select(r => StrippingEch(r, ref any)).ToList();
        copy.Additional = Additional.Select(r => StrippingEch(r, ref any)).ToList();
        changed = any;
        return copy;
    }

    /// <summary>
    /// Parses RDATA as priority, target name, then a run of key, length and value parameters. A
    /// record that does not parse cleanly or has no key 5 comes back as the same instance, and
    /// changed is only ever set, never cleared.
    /// </summary>
    internal static Record StrippingEch(Record record, ref bool changed)
    {
        if (record.Type != Types.Https && record.Type != Types.Svcb)
            return record;
        ReadOnlySpan<byte> data = record.Data;
        var reader = new ByteReader(data);
        if (!reader.U16(out var priority))
            return record;
        var afterPriority = reader.Offset;

        var target = reader;
        // The target is read only to find where it ends; its bytes are copied back unchanged
        // rather than re-encoded.
        if (ReadName(ref target, data) is null)
            return record;
        var afterTarget = target.Offset;

        reader = target;
        var kept = new List<byte>(data.Length);
        var removed = false;
        while (reader.Remaining > 0)
        {
            // A parameter whose length runs past the data aborts the rewrite and keeps the
            // original record.
            if (!reader.U16(out var key) || !reader.U16(out var valueLength) || !reader.Bytes(valueLength, out var value))
                return record;
            if (key == 5)
            {
                removed = true;
                continue;
            }

            kept.Add((byte)(key >> 8));
            kept.Add((byte)key);
            kept.Add((byte)(valueLength >> 8));
            kept.Add((byte)valueLength);
            kept.AddRange(value);
        }

        if (!removed)
            return record;

        changed = true;
        // Example: key 1 with a 3 byte value and key 5 with a 10 byte value keep 7 bytes and drop
        // 14.
        var rebuilt = new List<byte>(data.Length)
        {
            (byte)(priority >> 8),
            (byte)priority,
        };
        rebuilt.AddRange(data.Slice(afterPriority, afterTarget - afterPriority));
        rebuilt.AddRange(kept);

        return record with { Data = rebuilt.ToArray() };
    }
}

/// <summary>
/// Forward-only cursor over a span. Every read checks Remaining first and on shortfall returns
/// false with a zero value and Offset unmoved. Assigning the struct snapshots its position, which
/// ReadName and StrippingEch rely on to look ahead.
/// </summary>
internal ref struct ByteReader
{
    private readonly ReadOnlySpan<byte> _data;
    public int Offset { get; private set; }

    public readonly int Remaining => _data.Length - Offset;

    public ByteReader(ReadOnlySpan<byte> data)
    {
        _data = data;
    }

    /// <summary>
    /// An offset equal to the length is allowed and leaves nothing to read.
    /// </summary>
    public bool Seek(int offset)
    {
        if (offset < 0 || offset > _data.Length)
            return false;
        Offset = offset;
        return true;
    }

    public bool U8(out byte value)
    {
        value = 0;
        if (Remaining < 1)
            return false;
        value = _data[Offset++];
        return true;
    }

    public bool U16(out ushort value)
    {
        value = 0;
        if (Remaining < 2)
            return false;
        value = BinaryPrimitives.ReadUInt16BigEndian(_data[Offset..]);
        Offset += 2;
        return true;
    }

    public bool U32(out uint value)
    {
        value = 0;
        if (Remaining < 4)
            return false;
        value = BinaryPrimitives.ReadUInt32BigEndian(_data[Offset..]);
        Offset += 4;
        return true;
    }

    public bool Bytes(int count, out ReadOnlySpan<byte> value)
    {
        value = default;
        // A negative count is refused so a bad length cannot move Offset backwards.
        if (count < 0 || Remaining < count)
            return false;
        value = _data.Slice(Offset, count);
        Offset += count;
        return true;
    }
}
