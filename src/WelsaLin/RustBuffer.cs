using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WelsaLin;

/// <summary>
/// A byte buffer whose memory belongs to the native library: capacity and len in bytes, data the memory.
/// Buffers passed to the native side are allocated there (Alloc), buffers it returns are freed there (Free).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct RustBuffer
{
    public ulong capacity;
    public ulong len;
    public IntPtr data;

    public static RustBuffer Alloc(int size)
    {
        return _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
        {
            return _UniFFILib.ffi_letstalk_core_rustbuffer_alloc(Convert.ToUInt64(size), ref status);
        });
    }

    public static void Free(RustBuffer buffer)
    {
        _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
        {
            _UniFFILib.ffi_letstalk_core_rustbuffer_free(buffer, ref status);
        });
    }

    public BigEndianStream AsStream()
    {
        unsafe
        {
            return new BigEndianStream(new UnmanagedMemoryStream((byte*)data.ToPointer(), Convert.ToInt64(len)));
        }
    }

    public BigEndianStream AsWriteableStream()
    {
        unsafe
        {
            return new BigEndianStream(new UnmanagedMemoryStream((byte*)data.ToPointer(), Convert.ToInt64(capacity), Convert.ToInt64(capacity), FileAccess.Write));
        }
    }
}
