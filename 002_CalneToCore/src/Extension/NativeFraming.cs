/*
 * Wraps outgoing JSON in the browser's length prefix and splits incoming bytes back into whole
 * messages. Frame keeps no state. Unframe works on a buffer the caller owns and keeps between
 * reads: the caller appends each new read to it and calls Unframe again.
 */
using System.Buffers.Binary;

namespace CalneTo.Core.Extension;

/// <summary>
/// The stdin/stdout protocol every browser uses with a program it starts. Each message is a
/// number of bytes as a little-endian 32 bit integer, then that many bytes of JSON.
/// </summary>
public static class NativeFraming
{
    /// <summary>The most a message from the browser may be, so a wrong one cannot run away with memory.</summary>
    public const int MaxMessage = 64 * 1024;

    /// <summary>The most a message to the browser may be.</summary>
    public const int MaxOutgoing = 1024 * 1024;

    /// <summary>One message as the browser expects to read it.</summary>
    public static byte[] Frame(ReadOnlySpan<byte> json)
    {
        // Checked before allocating, so an oversized reply throws instead of reaching the browser.
        if (json.Length > MaxOutgoing)
        {
            throw new InvalidDataException("A message to the browser is over 1 MiB.");
        }
        byte[] framed = new byte[4 + json.Length];
        // For example, 5 bytes of JSON give a 9-byte array starting 05 00 00 00.
        BinaryPrimitives.WriteUInt32LittleEndian(framed, (uint)json.Length);
        json.CopyTo(framed.AsSpan(4));
        return framed;
    }

    /// <summary>
    /// Takes every whole message off the front of what has been read so far, and leaves in
    /// <paramref name="buffer"/> whatever is still half-arrived, until more comes.
    /// </summary>
    /// <exception cref="InvalidDataException">A message asks for more memory than is allowed.</exception>
    public static List<byte[]> Unframe(List<byte> buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        List<byte[]> messages = new();
        int at = 0;
        while (buffer.Count - at >= 4)
        {
            // Little-endian, so the byte at position at holds the lowest 8 bits.
            uint length = (uint)buffer[at]
                | ((uint)buffer[at + 1] << 8)
                | ((uint)buffer[at + 2] << 16)
                | ((uint)buffer[at + 3] << 24);
            // Checked as soon as the prefix is readable, so it throws before any body is awaited;
            // messages already split off in this call are not removed from the buffer and are not
            // returned.
            if (length > MaxMessage)
            {
                throw new InvalidDataException("A message from the browser is too long.");
            }
            if (buffer.Count - at - 4 < length)
            {
                // The rest has not arrived yet.
                break;
            }
            messages.Add(buffer.GetRange(at + 4, (int)length).ToArray());
            // For example, 14 bytes (prefix 10, then a ten-byte body) followed by 3 more bytes
            // give one message and at = 14, and the 3 bytes stay for the next call.
            at += 4 + (int)length;
        }
        if (at > 0)
        {
            // Removed once after the loop rather than once per message.
            buffer.RemoveRange(0, at);
        }
        return messages;
    }
}
