/*
 * Reads and writes the fixed 24-byte records of a rules bundle's BlockedAddresses section. A record
 * is: the family (4 or 6), the network's first address as 16 bytes (IPv4 in mapped form), the
 * prefix length, the first and last port (little-endian), the reason (0 for none) and one zero
 * byte. The first 18 bytes are the record's key, which the section is sorted by.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace CalneTo.Core.Rules;

/// <summary>One blocked-address record as it stands in the bundle's bytes.</summary>
public readonly struct StoredAddress
{
    /// <summary>The size of one record, the same as a section-table entry.</summary>
    public const int Size = 24;

    /// <summary>The size of the key: family, network and prefix.</summary>
    public const int KeySize = 18;

    private StoredAddress(byte[] key, AddressFamily family, NetAddress first, int prefix,
        ushort firstPort, ushort lastPort, AddressReason? reason)
    {
        Key = key;
        Family = family;
        First = first;
        Prefix = prefix;
        FirstPort = firstPort;
        LastPort = lastPort;
        Reason = reason;
    }

    /// <summary>Family byte, network bytes and prefix: what the section is ordered by.</summary>
    public byte[] Key { get; }

    public AddressFamily Family { get; }

    /// <summary>The first address of the network.</summary>
    public NetAddress First { get; }

    /// <summary>The prefix length within the family (0–32 for IPv4).</summary>
    public int Prefix { get; }

    /// <summary>The last address of the network.</summary>
    public NetAddress Last => First.LastOfPrefix(Bits(Family, Prefix));

    public ushort FirstPort { get; }

    public ushort LastPort { get; }

    /// <summary>Null for a record that names no reason.</summary>
    public AddressReason? Reason { get; }

    /// <summary>The 17 bytes an address is searched by: its family byte and its 16 address bytes.</summary>
    public static byte[] KeyFor(NetAddress address)
    {
        var key = new byte[KeySize - 1];
        key[0] = address.IsIPv4 ? (byte)4 : (byte)6;
        address.Bytes.CopyTo(key.AsSpan(1));
        return key;
    }

    /// <summary>The prefix length over the 128 bits a <see cref="NetAddress"/> holds.</summary>
    public static int Bits(AddressFamily family, int prefix) =>
        family == AddressFamily.InterNetwork ? 96 + prefix : prefix;

    /// <summary>Whether the address is of this family and inside the network.</summary>
    public bool Contains(NetAddress address) =>
        address.IsIPv4 == (Family == AddressFamily.InterNetwork) && address >= First && address <= Last;

    /// <summary>Whether both records are for the same network and prefix.</summary>
    public bool SameNetwork(StoredAddress other) => Key.AsSpan().SequenceEqual(other.Key);

    /// <summary>
    /// The record in <paramref name="bytes"/>, or null when it is not a readable one: the wrong
    /// size, an unknown family or reason, a prefix too long for its family, an IPv4 network not in
    /// mapped form, or a port range that runs backwards.
    /// </summary>
    public static StoredAddress? Read(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Size) return null;
        var family = bytes[0] switch
        {
            4 => AddressFamily.InterNetwork,
            6 => AddressFamily.InterNetworkV6,
            _ => AddressFamily.Unknown,
        };
        if (family == AddressFamily.Unknown) return null;
        if (NetAddress.FromRaw(bytes.Slice(1, 16)) is not { } network) return null;
        if (network.IsIPv4 != (family == AddressFamily.InterNetwork)) return null;
        int prefix = bytes[17];
        if (prefix > (family == AddressFamily.InterNetwork ? 32 : 128)) return null;
        var firstPort = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(18, 2));
        var lastPort = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(20, 2));
        if (firstPort > lastPort) return null;
        AddressReason? reason = bytes[22] == 0 ? null : (AddressReason)bytes[22];
        if (reason is { } named && !Enum.IsDefined(named)) return null;
        return new StoredAddress(bytes[..KeySize].ToArray(), family, network.FirstOfPrefix(Bits(family, prefix)),
            prefix, firstPort, lastPort, reason);
    }

    /// <summary>One record's bytes, in the layout <see cref="Read"/> takes.</summary>
    public static byte[] Write(AddressFamily family, NetAddress first, int prefix, ushort firstPort, ushort lastPort,
        AddressReason reason)
    {
        var bytes = new byte[Size];
        bytes[0] = family == AddressFamily.InterNetwork ? (byte)4 : (byte)6;
        first.Bytes.CopyTo(bytes.AsSpan(1, 16));
        bytes[17] = (byte)prefix;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(18, 2), firstPort);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(20, 2), lastPort);
        bytes[22] = (byte)reason;
        return bytes;
    }
}
