// CalneTo — an IP address as bytes: the form ranges are compared and split in.

using System.Net;

namespace CalneTo.Core.Rules;

/// <summary>
/// An IP address as 16 bytes, so IPv4 and IPv6 addresses and ranges all
/// compare and split the same way.
/// </summary>
/// <remarks>
/// Every comparison and split in the engine works on these, and
/// <see cref="IPAddress"/> only appears where an address is handed to the
/// platform's own types. IPv4 addresses are kept in their IPv4-mapped form,
/// so byte-wise order is the numeric order.
/// </remarks>
public readonly struct NetAddress : IEquatable<NetAddress>, IComparable<NetAddress>
{
    /// <summary>
    /// Every array here is 16 bytes when built through FromRaw and belongs to this value alone,
    /// since each construction gets a fresh array.
    /// </summary>
    private readonly byte[] _bytes;

    /// <summary>The address as 16 bytes, IPv4 ones in mapped form.</summary>
    public ReadOnlySpan<byte> Bytes => _bytes;

    private NetAddress(byte[] bytes)
    {
        _bytes = bytes;
    }

    /// <summary>Returns null for anything that isn't 4 or 16 bytes.</summary>
    public static NetAddress? FromRaw(ReadOnlySpan<byte> raw)
    {
        switch (raw.Length)
        {
            case 4:
            {
                var mapped = new byte[16];
                mapped[10] = 0xFF;
                mapped[11] = 0xFF;
                raw.CopyTo(mapped.AsSpan(12));
                return new NetAddress(mapped);
            }
            case 16:
                // A 16-byte input already in mapped form gives the same bytes as its 4-byte twin,
                // so the two compare equal.
                return new NetAddress(raw.ToArray());
            default:
                return null;
        }
    }

    /// <summary>Null when the address is neither 4 nor 16 bytes.</summary>
    public static NetAddress? FromIPAddress(IPAddress address) =>
        FromRaw(address.GetAddressBytes());

    /// <summary>True when the bytes are the IPv4-mapped form.</summary>
    public bool IsIPv4
    {
        get
        {
            // This checks exactly the layout FromRaw builds for 4 bytes; any nonzero byte before
            // index 10 means IPv6.
            for (var i = 0; i < 10; i++)
            {
                if (_bytes[i] != 0)
                {
                    return false;
                }
            }

            return _bytes[10] == 0xFF && _bytes[11] == 0xFF;
        }
    }

    /// <summary>The form the platform's own types take for it.</summary>
    public IPAddress ToIPAddress()
    {
        // Mapped addresses go back to the platform as 4-byte IPv4, so ToString prints the dotted
        // form rather than the ::ffff: notation.
        return IsIPv4
            ? new IPAddress(_bytes.AsSpan(12, 4))
            : new IPAddress(_bytes);
    }

    /// <summary>The last address of the prefix containing this one.</summary>
    public NetAddress LastOfPrefix(int prefix)
    {
        var bytes = (byte[])_bytes.Clone();
        for (var i = prefix; i < 128; i++)
        {
            bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        }

        return new NetAddress(bytes);
    }

    /// <summary>The first address of the prefix containing this one.</summary>
    public NetAddress FirstOfPrefix(int prefix)
    {
        var bytes = (byte[])_bytes.Clone();
        for (var i = prefix; i < 128; i++)
        {
            bytes[i / 8] &= (byte)~(0x80 >> (i % 8));
        }

        return new NetAddress(bytes);
    }

    /// <summary>Byte-wise order: the numeric order both families use.</summary>
    public int CompareTo(NetAddress other) =>
        _bytes.AsSpan().SequenceCompareTo(other._bytes);

    /// <summary>
    /// Equality compares the bytes' content and matches GetHashCode, which hashes the same 16
    /// bytes.
    /// </summary>
    public bool Equals(NetAddress other) =>
        _bytes.AsSpan().SequenceEqual(other._bytes);

    public override bool Equals(object? obj) => obj is NetAddress other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.AddBytes(_bytes);
        return hash.ToHashCode();
    }

    public static bool operator ==(NetAddress a, NetAddress b) => a.Equals(b);

    public static bool operator !=(NetAddress a, NetAddress b) => !a.Equals(b);

    public static bool operator <(NetAddress a, NetAddress b) => a.CompareTo(b) < 0;

    public static bool operator >(NetAddress a, NetAddress b) => a.CompareTo(b) > 0;

    public static bool operator <=(NetAddress a, NetAddress b) => a.CompareTo(b) <= 0;

    public static bool operator >=(NetAddress a, NetAddress b) => a.CompareTo(b) >= 0;

    public override string ToString() => ToIPAddress().ToString();
}
