/*
 * Stand-in helper: the native memory the Windows stand-in hands back to callers (WFP app ids and
 * filter lists, DNS settings strings), allocated in sets so that the one free call Windows offers
 * for each (FwpmFreeMemory0, FreeInterfaceDnsSettings) releases everything that came with it.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace CalneTo.Stubs.WindowsHost;

/// <summary>Native blocks handed to callers, freed together by the root pointer they were handed under.</summary>
internal static unsafe class NativeBlocks
{
    private static readonly ConcurrentDictionary<nint, List<nint>> s_handed = new();

    /// <summary>Frees every block handed under this root; an unknown or null pointer frees nothing.</summary>
    internal static void Free(void* root)
    {
        if (root is not null && s_handed.TryRemove((nint)root, out var blocks))
        {
            foreach (var block in blocks)
                NativeMemory.Free((void*)block);
        }
    }

    /// <summary>Blocks allocated for one answer, handed over together.</summary>
    internal sealed class Set
    {
        private readonly List<nint> _blocks = [];

        /// <summary>Zeroed room for <paramref name="count"/> values.</summary>
        internal T* New<T>(int count = 1) where T : unmanaged
        {
            var block = NativeMemory.AllocZeroed((nuint)(sizeof(T) * Math.Max(count, 1)));
            _blocks.Add((nint)block);
            return (T*)block;
        }

        /// <summary>A null-terminated copy of the text, or null for null.</summary>
        internal char* Text(string? text)
        {
            if (text is null) return null;
            var copy = New<char>(text.Length + 1);
            text.CopyTo(new Span<char>(copy, text.Length));
            return copy;
        }

        /// <summary>A copy of the bytes.</summary>
        internal byte* Bytes(ReadOnlySpan<byte> bytes)
        {
            var copy = New<byte>(bytes.Length);
            bytes.CopyTo(new Span<byte>(copy, bytes.Length));
            return copy;
        }

        /// <summary>Records the set under the pointer the caller will free, and returns that pointer.</summary>
        internal T* Hand<T>(T* root) where T : unmanaged
        {
            s_handed[(nint)root] = _blocks;
            return root;
        }
    }
}
