/*
 * A source-generated COM interface identified by its GUID. Methods take vtable slots in
 * declaration order, so that order must stay as written.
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
    [global::System.Runtime.InteropServices.Guid("0000010b-0000-0000-c000-000000000046")]
    internal partial interface IPersistFile
    {
        void GetClassID(out Guid id);
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so success codes other than zero reach the caller
        /// instead of disappearing.
        /// </summary>
        [PreserveSig]
        int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string file, uint mode);
    }
}
