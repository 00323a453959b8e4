using System;

namespace WelsaLin;

/// <summary>
/// A converter for values passed to and from the native library serialized in a RustBuffer.
/// </summary>
internal abstract class FfiConverterRustBuffer<CsType> : FfiConverter<CsType, RustBuffer>
{
    public override CsType Lift(RustBuffer value)
    {
        try
        {
            return Read(value.AsStream());
        }
        finally
        {
            RustBuffer.Free(value);
        }
    }

    public override RustBuffer Lower(CsType value)
    {
        var buffer = RustBuffer.Alloc(AllocationSize(value));
        var stream = buffer.AsWriteableStream();
        Write(value, stream);
        buffer.len = Convert.ToUInt64(stream.Position);
        return buffer;
    }
}
