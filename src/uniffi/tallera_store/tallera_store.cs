/*
 * Converts the tagged `Value` union and optional strings to and from a byte stream. A `Value` is
 * laid out as an int tag followed by the payload of its variant; an optional string is laid out as
 * a one-byte presence flag followed by the string. Each type's `AllocationSize`, `Write` and
 * `Read` must agree on this layout so that buffers sized in advance match what is written and read
 * back.
 */
#pragma warning disable 105
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using NotNullWhenAttribute = System.Diagnostics.CodeAnalysis.NotNullWhenAttribute;
#pragma warning restore 105
namespace WelsaLin;

internal class FfiConverterTypeValue : FfiConverterRustBuffer<Value> {
    public static FfiConverterRustBuffer<Value> INSTANCE = new FfiConverterTypeValue();

    /// <summary>
    /// Reads the int tag first, then hands the rest of the stream to the converter for that
    /// variant's payload; the tag numbers here must match those used in `Write`.
    /// </summary>
    public override Value Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        switch(value) {
            case 1: return new Value.Null();
            case 2: return new Value.Integer(
                FfiConverterInt64.INSTANCE.Read(stream)
                );
            case 3: return new Value.Real(
                FfiConverterDouble.INSTANCE.Read(stream)
                );
            case 4: return new Value.Text(
                FfiConverterString.INSTANCE.Read(stream)
                );
            case 5: return new Value.Blob(
                FfiConverterSequenceUInt8.INSTANCE.Read(stream)
                );
        }
        // Any tag outside 1 to 5, such as 0 or 6, means the stream does not hold a known variant,
        // so decoding stops with an exception instead of guessing.
        throw new InternalException($"invalid enum value '{value}' in FfiConverterTypeValue.Read()");
    }

    /// <summary>
    /// Mirrors `Write`: 4 bytes for the int tag plus the payload size, so `Null`, which has no
    /// payload, takes exactly 4 bytes.
    /// </summary>
    public override int AllocationSize(Value value) {
        switch(value) {
            case Value.Null:
                return 4;


            case Value.Integer(var value1): return 4
                + FfiConverterInt64.INSTANCE.AllocationSize(value1)
            ;
            case Value.Real(var value1): return 4
                + FfiConverterDouble.INSTANCE.AllocationSize(value1)
            ;
            case Value.Text(var value1): return 4
                + FfiConverterString.INSTANCE.AllocationSize(value1)
            ;
            case Value.Blob(var value1): return 4
                + FfiConverterSequenceUInt8.INSTANCE.AllocationSize(value1)
            ;
        }
        throw new InternalException($"invalid enum value '{value}' in FfiConverterTypeValue.AllocationSize()");
    }

    public override void Write(Value value, BigEndianStream stream) {
        switch(value) {
            case Value.Null:
                stream.WriteInt(1);
                return;


            case Value.Integer(var value1):
                stream.WriteInt(2);
                FfiConverterInt64.INSTANCE.Write(value1, stream);
                return;
            case Value.Real(var value1):
                stream.WriteInt(3);
                FfiConverterDouble.INSTANCE.Write(value1, stream);
                return;
            case Value.Text(var value1):
                stream.WriteInt(4);
                FfiConverterString.INSTANCE.Write(value1, stream);
                return;
            case Value.Blob(var value1):
                stream.WriteInt(5);
                FfiConverterSequenceUInt8.INSTANCE.Write(value1, stream);
                return;
        }
        // Reached only for a `Value` subtype not matched by any case above.
        throw new InternalException($"invalid enum value '{value}' in FfiConverterTypeValue.Write()");
    }
}





internal class FfiConverterOptionalString: FfiConverterRustBuffer<string?> {
    public static FfiConverterOptionalString INSTANCE = new FfiConverterOptionalString();

    public override string? Read(BigEndianStream stream) {
        // Any nonzero flag counts as present, though `Write` only ever emits 1.
        if (stream.ReadByte() == 0) {
            return null;
        }
        return FfiConverterString.INSTANCE.Read(stream);
    }

    public override int AllocationSize(string? value) {
        if (value == null) {
            // A null string costs just the single flag byte, while a present string adds 1 to the
            // string's own size.
            return 1;
        } else {
            return 1 + FfiConverterString.INSTANCE.AllocationSize(value);
        }
    }

    public override void Write(string? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteByte(0);
        } else {
            stream.WriteByte(1);
            FfiConverterString.INSTANCE.Write(value, stream);
        }
    }
}
