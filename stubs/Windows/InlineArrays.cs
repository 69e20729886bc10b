/*
 * Stands in for the fixed-length arrays CsWin32 generates inside Win32 structs (__byte_16 for
 * addresses, __char_260 for a process entry's program name), declared by hand since CsWin32 is
 * not served off Windows.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

/// <summary>Sixteen bytes held inside a struct.</summary>
[InlineArray(16)]
internal struct __byte_16
{
    private byte _element0;

    /// <summary>The sixteen bytes as a span.</summary>
    internal Span<byte> AsSpan() => MemoryMarshal.CreateSpan(ref _element0, 16);
}

/// <summary>260 UTF-16 characters held inside a struct, read up to the first null.</summary>
[InlineArray(260)]
internal struct __char_260
{
    private char _element0;

    /// <summary>The characters as a span.</summary>
    internal Span<char> AsSpan() => MemoryMarshal.CreateSpan(ref _element0, 260);

    /// <summary>The text before the first null.</summary>
    public override string ToString()
    {
        ReadOnlySpan<char> all = this;
        var end = all.IndexOf('\0');
        return new string(end < 0 ? all : all[..end]);
    }
}
