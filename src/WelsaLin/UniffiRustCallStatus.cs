using System.Runtime.InteropServices;

namespace WelsaLin;

/// <summary>
/// How a native call ended: code 0 success, 1 an error of the call's declared type serialized in
/// error_buf, 2 a panic whose message (if any) is in error_buf.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct UniffiRustCallStatus
{
    public sbyte code;
    public RustBuffer error_buf;

    public bool IsSuccess()
    {
        return code == 0;
    }

    public bool IsError()
    {
        return code == 1;
    }

    public bool IsPanic()
    {
        return code == 2;
    }
}
