namespace WelsaLin;

/// <summary>
/// A native function's checksum differs from the one these bindings were made for.
/// </summary>
internal class UniffiContractChecksumException : UniffiException
{
    public UniffiContractChecksumException(string message) : base(message)
    {
    }
}
