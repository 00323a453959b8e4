namespace WelsaLin;

/// <summary>
/// Moves a value between its C# form and the form the native library takes (Lift/Lower), and reads or
/// writes it inside a serialized buffer (Read/Write, taking AllocationSize bytes).
/// </summary>
internal abstract class FfiConverter<CsType, FfiType>
{
    public abstract CsType Lift(FfiType value);

    public abstract FfiType Lower(CsType value);

    public abstract CsType Read(BigEndianStream stream);

    public abstract int AllocationSize(CsType value);

    public abstract void Write(CsType value, BigEndianStream stream);
}
