/*
 * Computes a keyed 64-bit SipHash-2-4 of bytes, or of a string after UTF-8 encoding. The struct
 * holds only the two key halves, so equal keys and equal input always give the same value.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace CalneTo.Core.Rules;

/// <summary>
/// SipHash-2-4.  Two rounds per 64-bit word, four at the end; the
/// finaliser XORs <c>0xff</c> into the third state word.
/// </summary>
public readonly struct SipHash24
{
    public SipHash24(ulong k0, ulong k1) { K0 = k0; K1 = k1; }

    public ulong K0 { get; }
    public ulong K1 { get; }

    public ulong Hash(string text)
    {
        // GetMaxByteCount is an upper bound on the encoded length. Up to 512 bytes the buffer goes
        // on the stack and above that on the heap, and only the bytes actually written are hashed.
        var max = Encoding.UTF8.GetMaxByteCount(text.Length);
        Span<byte> scratch = max <= 512 ? stackalloc byte[max] : new byte[max];
        var count = Encoding.UTF8.GetBytes(text.AsSpan(), scratch);
        return Hash(scratch[..count]);
    }

    public ulong Hash(ReadOnlySpan<byte> bytes)
    {
        var v0 = 0x736f6d6570736575UL ^ K0;
        var v1 = 0x646f72616e646f6dUL ^ K1;
        var v2 = 0x6c7967656e657261UL ^ K0;
        var v3 = 0x7465646279746573UL ^ K1;

        // Rounds the length down to a multiple of 8; for 11 bytes, full is 8 and rest is 3.
        var full = bytes.Length & ~7;
        for (var i = 0; i < full; i += 8)
        {
            var m = BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(i, 8));
            v3 ^= m;
            Round(ref v0, ref v1, ref v2, ref v3);
            Round(ref v0, ref v1, ref v2, ref v3);
            v0 ^= m;
        }

        // The final word carries the length modulo 256 in its top byte and the leftover bytes
        // little-endian below it; for 11 bytes, that is 0x0B << 56 with three data bytes in the
        // low end.
        var last = (ulong)(bytes.Length & 0xFF) << 56;
        var rest = bytes.Length - full;
        for (var i = 0; i < rest; i++) last |= (ulong)bytes[full + i] << (8 * i);

        v3 ^= last;
        Round(ref v0, ref v1, ref v2, ref v3);
        Round(ref v0, ref v1, ref v2, ref v3);
        v0 ^= last;

        // Finalisation: XOR into v2, then four rounds, and the result folds all four state words
        // together.
        v2 ^= 0xff;
        Round(ref v0, ref v1, ref v2, ref v3);
        Round(ref v0, ref v1, ref v2, ref v3);
        Round(ref v0, ref v1, ref v2, ref v3);
        Round(ref v0, ref v1, ref v2, ref v3);
        return v0 ^ v1 ^ v2 ^ v3;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Round(ref ulong v0, ref ulong v1, ref ulong v2, ref ulong v3)
    {
        v0 += v1; v1 = ulong.RotateLeft(v1, 13); v1 ^= v0; v0 = ulong.RotateLeft(v0, 32);
        v2 += v3; v3 = ulong.RotateLeft(v3, 16); v3 ^= v2;
        v0 += v3; v3 = ulong.RotateLeft(v3, 21); v3 ^= v0;
        v2 += v1; v1 = ulong.RotateLeft(v1, 17); v1 ^= v2; v2 = ulong.RotateLeft(v2, 32);
    }
}
