using System;

namespace WelsaLin;

/// <summary>
/// Base of the exceptions the native bindings throw.
/// </summary>
internal class UniffiException : Exception
{
    public UniffiException() : base()
    {
    }

    public UniffiException(string message) : base(message)
    {
    }
}
