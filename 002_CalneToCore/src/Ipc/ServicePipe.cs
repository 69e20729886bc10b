/*
 * Both sides frame each message the same way: a four-byte little-endian length, then that many
 * bytes of UTF-8 JSON. WriteAsync and ReadAsync apply the same MaxMessage bound, so a writer can't
 * send what a reader would reject. ReadAsync relies on ReadExactlyAsync because a pipe read may
 * return fewer bytes than requested. Encode and the Decode methods use the source-generated
 * ServiceJson metadata for the two record types.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace CalneTo.Core.Ipc;

/// What goes down the pipe between a program and CalneTo's own
/// service - the four-byte length of a single UTF-8 JSON message,
/// then the message itself, to and from both sides. The messages
/// themselves are in 'ServiceMessages'.
public static class ServicePipe
{
    /// The pipe the service hosts under its own name.
    public const string Name = "CalneTo.Service";

    /// Protocol version sent with every request.
    public const int Version = 1;

    /// The most a single message may weigh.
    public const int MaxMessage = 256 * 1024;

    /// Write one message to a stream - its length as four bytes
    /// (little-endian), then the message itself.
    public static async Task WriteAsync(Stream stream, byte[] json,
        CancellationToken cancellation)
    {
        // The bound is checked before anything is written, so an oversized message never leaves a
        // partial frame on the stream.
        if (json.Length > MaxMessage)
        {
            throw new InvalidDataException("message too long");
        }

        byte[] head = new byte[4];
        // For example, a 300-byte message gives the header bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(head, json.Length);
        await stream.WriteAsync(head, cancellation).ConfigureAwait(false);
        await stream.WriteAsync(json, cancellation).ConfigureAwait(false);
        // Flushing makes sure the peer has the whole frame before this side waits for the reply.
        await stream.FlushAsync(cancellation).ConfigureAwait(false);
    }

    /// Read one message from a stream - 'null' when it ended (or did
    /// not even start a single message).
    public static async Task<byte[]?> ReadAsync(Stream stream,
        CancellationToken cancellation)
    {
        byte[] head = new byte[4];
        // This is false when the stream ends before four header bytes arrive, whether it sent none
        // or only some of them.
        if (!await ReadExactlyAsync(stream, head, cancellation).ConfigureAwait(false))
        {
            return null;
        }

        int length = BinaryPrimitives.ReadInt32LittleEndian(head);
        // The shortest JSON object, {}, is two bytes. A header with its high bit set reads as
        // negative and fails here too, and the upper bound stops a bad header from causing a huge
        // allocation.
        if (length < 2 || length > MaxMessage)
        {
            throw new InvalidDataException("bad message length");
        }

        byte[] body = new byte[length];
        // A body cut short is reported as null, just like a stream that ended cleanly.
        return await ReadExactlyAsync(stream, body, cancellation).ConfigureAwait(false)
            ? body
            : null;
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] into,
        CancellationToken cancellation)
    {
        int at = 0;
        while (at < into.Length)
        {
            // Each read fills from offset at onward, so short reads are appended until the buffer
            // is full.
            int got = await stream.ReadAsync(into.AsMemory(at), cancellation).ConfigureAwait(false);
            // A zero-byte read means the stream has ended.
            if (got == 0)
            {
                return false;
            }
            at += got;
        }
        return true;
    }

    /// Encode a message for the wire.
    public static byte[] Encode(ServiceRequest request) =>
        JsonSerializer.SerializeToUtf8Bytes(request, ServiceJson.Default.ServiceRequest);

    /// Encode an answer for the wire.
    public static byte[] Encode(ServiceAnswer answer) =>
        JsonSerializer.SerializeToUtf8Bytes(answer, ServiceJson.Default.ServiceAnswer);

    /// Decode a request from the wire - 'null' when it is no message of
    /// ours.
    public static ServiceRequest? DecodeRequest(byte[] json) =>
        Decode(json, ServiceJson.Default.ServiceRequest);

    /// Decode an answer from the wire - 'null' when it is no message of
    /// ours.
    public static ServiceAnswer? DecodeAnswer(byte[] json) =>
        Decode(json, ServiceJson.Default.ServiceAnswer);

    private static T? Decode<T>(byte[] json, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
        where T : class
    {
        try
        {
            return JsonSerializer.Deserialize(json, type);
        }
        catch (JsonException)
        {
            // Malformed JSON becomes null rather than an exception, so callers treat it as a
            // message that isn't theirs.
            return null;
        }
    }
}
