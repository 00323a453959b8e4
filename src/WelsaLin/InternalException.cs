namespace WelsaLin;

/// <summary>
/// A native call ended in a way the bindings did not expect (a panic, an undeclared error, a bad buffer).
/// </summary>
internal class InternalException : UniffiException
{
    public InternalException(string message) : base(message)
    {
    }
}
