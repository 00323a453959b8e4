namespace WelsaLin;

/// <summary>
/// A value bound to a store statement or read from a result row. It crosses to the native store as an
/// enum: an i32 variant index (Null 1, Integer 2, Real 3, Text 4, Blob 5) and then the variant's value.
/// </summary>
internal record Value
{
    public record Null : Value
    {
    }

    public record Integer(long value) : Value
    {
    }

    public record Real(double value) : Value
    {
    }

    public record Text(string value) : Value
    {
    }

    public record Blob(byte[] value) : Value
    {
    }
}
