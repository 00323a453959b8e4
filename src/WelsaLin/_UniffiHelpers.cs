using System;

namespace WelsaLin;

/// <summary>
/// Runs a native call with a call status and turns a failed status into an exception.
/// </summary>
internal static class _UniffiHelpers
{
    public delegate void RustCallAction(ref UniffiRustCallStatus status);

    public delegate U RustCallFunc<out U>(ref UniffiRustCallStatus status);

    public static U RustCallWithError<U, E>(CallStatusErrorHandler<E> errorHandler, RustCallFunc<U> callback) where E : Exception
    {
        var status = new UniffiRustCallStatus();
        var result = callback(ref status);
        CheckCallStatus(errorHandler, status);
        return result;
    }

    public static void RustCallWithError<E>(CallStatusErrorHandler<E> errorHandler, RustCallAction callback) where E : Exception
    {
        var status = new UniffiRustCallStatus();
        callback(ref status);
        CheckCallStatus(errorHandler, status);
    }

    public static U RustCall<U>(RustCallFunc<U> callback)
    {
        return RustCallWithError<U, UniffiException>(null, callback);
    }

    public static void RustCall(RustCallAction callback)
    {
        RustCallWithError<UniffiException>(null, callback);
    }

    private static void CheckCallStatus<E>(CallStatusErrorHandler<E> errorHandler, UniffiRustCallStatus status) where E : Exception
    {
        if (status.IsSuccess())
        {
            return;
        }
        if (status.IsError())
        {
            Exception error = errorHandler?.Lift(status.error_buf);
            throw error ?? new InternalException("native call failed with an error it does not declare");
        }
        if (status.IsPanic())
        {
            if (status.error_buf.len > 0)
            {
                throw new InternalException(FfiConverterString.INSTANCE.Lift(status.error_buf));
            }
            throw new InternalException("native call panicked");
        }
        throw new InternalException("unknown native call status: " + status.code);
    }
}
