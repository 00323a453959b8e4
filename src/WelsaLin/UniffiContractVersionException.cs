namespace WelsaLin;

/// <summary>
/// The native library was built for another version of the binding contract.
/// </summary>
internal class UniffiContractVersionException : UniffiException
{
    public UniffiContractVersionException(string message) : base(message)
    {
    }
}
