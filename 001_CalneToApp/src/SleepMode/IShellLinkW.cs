/*
 * A source-generated COM interface identified by its GUID. GetPath keeps its vtable slot by its
 * position, and it writes into a caller-owned UTF-16 buffer.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.InteropServices.Marshalling;
using global::WinRT;

namespace CalneTo.App.SleepMode
{
    [GeneratedComInterface]
    [global::System.Runtime.InteropServices.Guid("000214f9-0000-0000-c000-000000000046")]
    internal partial interface IShellLinkW
    {
        /// <summary>
        /// The length must match the buffer's size in characters. findData is passed as a raw
        /// pointer.
        /// </summary>
        unsafe void GetPath(char* file, int length, nint findData, uint flags);
    }
}
