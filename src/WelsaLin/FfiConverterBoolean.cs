namespace WelsaLin;

/// <summary>
/// A bool crosses to the native library as one signed byte, 1 for true and 0 for false.
/// </summary>
internal class FfiConverterBoolean : FfiConverter<bool, sbyte>
{
    public static FfiConverterBoolean INSTANCE = new FfiConverterBoolean();

    public override bool Lift(sbyte value)
    {
        return value != 0;
    }

    public override sbyte Lower(bool value)
    {
        return value ? (sbyte)1 : (sbyte)0;
    }

    public override bool Read(BigEndianStream stream)
    {
        return stream.ReadByte() != 0;
    }

    public override int AllocationSize(bool value)
    {
        return 1;
    }

    public override void Write(bool value, BigEndianStream stream)
    {
        stream.WriteByte(value ? (byte)1 : (byte)0);
    }
}
