using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WelsaLin;

/// <summary>
/// Awaits a native future: polls it until the native side reports it ready, then completes it,
/// lifts the result and frees the future.
/// </summary>
internal static class _UniFFIAsync
{
    private const byte UNIFFI_RUST_FUTURE_POLL_READY = 0;

    public delegate F CompleteFuncDelegate<F>(IntPtr future, ref UniffiRustCallStatus status);

    private static readonly ConcurrentHandleMap<TaskCompletionSource<byte>> _async_handle_map = new ConcurrentHandleMap<TaskCompletionSource<byte>>();

    // Kept in a field so the delegate the native side calls back is not collected.
    private static readonly UniFfiFutureCallback _continuation = Continuation;

    private static readonly IntPtr _continuationPointer = Marshal.GetFunctionPointerForDelegate(_continuation);

    private static void Continuation(IntPtr continuationHandle, byte pollResult)
    {
        if (_async_handle_map.Remove((ulong)continuationHandle.ToInt64(), out var task))
        {
            task.SetResult(pollResult);
        }
    }

    public static async Task<T> UniffiRustCallAsync<T, F, E>(
        IntPtr rustFuture,
        Action<IntPtr, IntPtr, IntPtr> pollFunc,
        CompleteFuncDelegate<F> completeFunc,
        Action<IntPtr> freeFunc,
        Func<F, T> liftFunc,
        CallStatusErrorHandler<E> errorHandler) where E : Exception
    {
        try
        {
            byte pollResult;
            do
            {
                var task = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
                var handle = _async_handle_map.Insert(task);
                pollFunc(rustFuture, _continuationPointer, new IntPtr((long)handle));
                pollResult = await task.Task;
            } while (pollResult != UNIFFI_RUST_FUTURE_POLL_READY);

            var result = _UniffiHelpers.RustCallWithError(errorHandler, (ref UniffiRustCallStatus status) => completeFunc(rustFuture, ref status));
            return liftFunc(result);
        }
        finally
        {
            freeFunc(rustFuture);
        }
    }
}
