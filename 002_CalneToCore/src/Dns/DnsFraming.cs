/*
 * Prefixes a DNS message with its length as a two byte big-endian count for TCP, returning null
 * above 65535 bytes.
 */
using System.Buffers.Binary;

namespace CalneTo.Core.Dns;

public static class DnsFraming
{
    public static byte[]? Frame(ReadOnlySpan<byte> message)
    {
        if (message.Length > ushort.MaxValue)
            return null;

        var framed = new byte[message.Length + 2];
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)message.Length);
        message.CopyTo(framed.AsSpan(2));
        return framed;
    }
}
