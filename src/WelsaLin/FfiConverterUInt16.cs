namespace WelsaLin;

internal class FfiConverterUInt16 : FfiConverter<ushort, ushort>
{
    public static FfiConverterUInt16 INSTANCE = new FfiConverterUInt16();

    public override ushort Lift(ushort value)
    {
        return value;
    }

    public override ushort Lower(ushort value)
    {
        return value;
    }

    public override ushort Read(BigEndianStream stream)
    {
        return stream.ReadUShort();
    }

    public override int AllocationSize(ushort value)
    {
        return 2;
    }

    public override void Write(ushort value, BigEndianStream stream)
    {
        stream.WriteUShort(value);
    }
}
