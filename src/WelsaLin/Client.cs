/*
 * Native interop shapes: a byte span passed across the boundary and a future-completion callback.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

#pragma warning disable 8125
#nullable enable

namespace WelsaLin {
[StructLayout(LayoutKind.Sequential)]
internal struct ForeignBytes {
    public int length;
    public IntPtr data;
}

/// <summary>
/// Cdecl here must match how native code invokes this function pointer.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void UniFfiFutureCallback(IntPtr continuationHandle, byte pollResult);

}
#pragma warning restore 8125
#nullable restore
