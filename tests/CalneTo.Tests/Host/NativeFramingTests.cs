/*
 * Tests NativeFraming's reading of the browser's stream: frames split across reads, and a length
 * prefix larger than the host accepts.
 */
using System.Text;
using CalneTo.Core.Extension;

namespace CalneTo.Tests.Host;

/// <summary>NativeFraming.Unframe, fed the way the host's read loop feeds it.</summary>
public sealed class NativeFramingTests
{
    /// <summary>Frames split across reads come out whole, once the rest arrives.</summary>
    [Fact]
    public void Split_frames_are_completed_by_later_reads()
    {
        byte[] stream = [.. NativeFraming.Frame("{\"a\":1}"u8), .. NativeFraming.Frame("{\"b\":22}"u8)];
        var buffer = new List<byte>();

        buffer.AddRange(stream[..3]);
        var none = NativeFraming.Unframe(buffer);
        buffer.AddRange(stream[3..14]);
        var first = NativeFraming.Unframe(buffer);
        buffer.AddRange(stream[14..]);
        var second = NativeFraming.Unframe(buffer);

        Assert.Empty(none);
        Assert.Equal(["{\"a\":1}"], first.Select(Encoding.UTF8.GetString));
        Assert.Equal(["{\"b\":22}"], second.Select(Encoding.UTF8.GetString));
        Assert.Empty(buffer);
    }

    /// <summary>A prefix over the limit is refused as soon as it is read, before any body.</summary>
    [Fact]
    public void Oversized_frame_is_refused()
    {
        var buffer = new List<byte> { 0x01, 0x00, 0x01, 0x00 }; // 65537, one over MaxMessage

        Assert.Throws<InvalidDataException>(() => NativeFraming.Unframe(buffer));
    }
}
