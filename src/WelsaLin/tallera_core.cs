/*
 * Converts strings and two native client handles between .NET and a native library, and wraps each
 * handle in a reference-counted .NET object. Strings cross as UTF-8 bytes: whole in a native
 * buffer when passed alone, or with a 4-byte big-endian length prefix inside a stream. ApiClient
 * and BroadcastClient keep a shared call counter, so the native object is freed only after Destroy
 * and every call in flight have released it. Each method raises the counter, receives a handle
 * from the native clone function, makes its native call and then lowers the counter. Async methods
 * start a native future and hand it to the shared async driver with poll, complete, free and lift
 * callbacks.
 */
#pragma warning disable 0105
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers;
using System.Text;

#pragma warning restore 0105
namespace WelsaLin;

/// <summary>
/// Handles strings in both layouts: Lift and Lower use a bare buffer whose length field gives the
/// byte count, while Read and Write add a 4-byte length prefix for use inside larger streams.
/// </summary>
internal class FfiConverterString : FfiConverter<string, RustBuffer>
{
    public static FfiConverterString INSTANCE = new FfiConverterString();

    /// <summary>
    /// The buffer is consumed here: the finally block frees it even when reading or UTF-8 decoding
    /// throws, so callers must not free or reuse it afterward.
    /// </summary>
    public override string Lift(RustBuffer value) {
        try {
            // Convert.ToInt32 throws OverflowException if the buffer length does not fit in an
            // int.
            byte[] borrowedBytes = value.AsStream().ReadBytes(Convert.ToInt32(value.len));
            return Encoding.UTF8.GetString(borrowedBytes);
        } finally {
            RustBuffer.Free(value);
        }
    }

    public override string Read(BigEndianStream stream) {
        // The length counts UTF-8 bytes, not characters, matching what Write emits.
        var length = stream.ReadInt();
        var bytes = stream.ReadBytes(length);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// No length prefix is written; the buffer's own length marks the end of the string, which is
    /// what Lift expects.
    /// </summary>
    public override RustBuffer Lower(string value) {
        var bytes = Encoding.UTF8.GetBytes(value);
        var buf = RustBuffer.Alloc(bytes.Length);
        buf.AsWriteableStream().WriteBytes(bytes);
        return buf;
    }

    /// <summary>
    /// Prefix plus encoded bytes, for example "héllo" encodes to 6 UTF-8 bytes because é takes two,
    /// giving 4 + 6 = 10.
    /// </summary>
    public override int AllocationSize(string value) {
        var bytesLength = Encoding.UTF8.GetByteCount(value);
        return 4 + bytesLength;
    }

    public override void Write(string value, BigEndianStream stream) {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The prefix is the byte count of the encoded array, so it must be taken from bytes rather
        // than from value.Length.
        stream.WriteInt(bytes.Length);
        stream.WriteBytes(bytes);
    }

    /// <summary>
    /// Returns the same total as the one-argument overload.
    /// </summary>
    public int AllocationSize(string value, int size) {
        var bytesLength = Encoding.UTF8.GetByteCount(value);
        return 4 + bytesLength;
    }
}



partial class ApiClient: IApiClient, IDisposable {
    /// <summary>
    /// Native handle owned by this object; it stays valid until the call counter reaches zero and
    /// FreeRustArcPtr releases it.
    /// </summary>
    protected IntPtr pointer;
    /// <summary>
    /// Set to 1 by the first Destroy, which makes every later Destroy, including the finalizer's, a
    /// no-op.
    /// </summary>
    private int _wasDestroyed = 0;
    /// <summary>
    /// Starts at 1 for the object's own reference; each active call adds one and Destroy removes
    /// the initial one, so the native free happens on whichever release reaches zero last.
    /// </summary>
    private long _callCounter = 1;

    public ApiClient(IntPtr pointer) {
        this.pointer = pointer;
    }

    /// <summary>
    /// Runs only when Dispose was never called, since Dispose suppresses finalization.
    /// </summary>
    ~ApiClient() {
        Destroy();
    }

    protected void FreeRustArcPtr() {
        _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
        {
            _UniFFILib.uniffi_letstalk_core_fn_free_apiclient(
                pointer,
                ref status);
        });
    }
    protected IntPtr CloneRustArcPtr() {
        return _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
        {
            return _UniFFILib.uniffi_letstalk_core_fn_clone_apiclient(
                pointer,
                ref status);
        });
    }

    public void Destroy() {
        // The compare-exchange makes sure the initial reference is dropped exactly once, even if
        // Destroy races with the finalizer or another thread.
        if (Interlocked.CompareExchange(ref _wasDestroyed, 1, 0) == 0) {
            // With no calls active the counter goes 1 to 0 and the handle is freed now; if a call
            // is running, for example counter at 2, it drops to 1 and that call's
            // DecrementCallCounter frees it.
            if (Interlocked.Decrement(ref _callCounter) == 0) {
                FreeRustArcPtr();
            }
        }
    }

    public void Dispose() {
        Destroy();
        GC.SuppressFinalize(this);
    }

    private void IncrementCallCounter() {
        long initial;
        // Compare-and-swap loop: the increment only succeeds if no other thread changed the
        // counter between the read and the swap, otherwise it retries with the new value.
        do {
            initial = Interlocked.Read(ref _callCounter);
            // Zero means the handle is already freed, so no new call may start on it.
            if (initial == 0) {
                throw new ObjectDisposedException($"ApiClient");
            }
            // Check for integer overflow.
            if (initial == long.MaxValue) {
                throw new OverflowException($"ApiClient call counter would overflow");
            }
        } while (initial != Interlocked.CompareExchange(ref _callCounter, initial + 1, initial));
    }

    private void DecrementCallCounter() {
        if (Interlocked.Decrement(ref _callCounter) == 0) {
            FreeRustArcPtr();
        }
    }

    /// <summary>
    /// Every native method goes through here, so the handle cannot be freed while the callback is
    /// using it; the finally releases the count even when the callback throws.
    /// </summary>
    internal void CallWithPointer(Action<IntPtr> action) {
        IncrementCallCounter();
        try {
            // The callback receives the handle returned by the clone function, not the stored
            // pointer itself.
            action(CloneRustArcPtr());
        }
        finally {
            DecrementCallCounter();
        }
    }

    internal T CallWithPointer<T>(Func<IntPtr, T> func) {
        IncrementCallCounter();
        try {
            return func(CloneRustArcPtr());
        }
        finally {
            DecrementCallCounter();
        }
    }
    

    /// <summary>
    /// CallWithPointer only covers starting the native future, so the counter is released as soon
    /// as the future handle exists, before it is awaited; the remaining lambdas poll, complete,
    /// free the future and lift the returned buffer into VersionMetadata.
    /// </summary>
    public async Task<VersionMetadata>CheckVersion(CheckVersionRequest @request) {
        return await _UniFFIAsync.UniffiRustCallAsync(
            CallWithPointer((thisPtr) => {
                return _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_check_version(
                    thisPtr,
                    FfiConverterTypeCheckVersionRequest.INSTANCE.Lower(@request)
                );
            }),
            (future, continuation, data) => _UniFFILib.ffi_letstalk_core_rust_future_poll_rust_buffer(future, continuation, data),
            (IntPtr future, ref UniffiRustCallStatus status) => {
                // Completion yields a native buffer, and any failure is reported through status,
                // which the driver checks using the error converter passed last.
                var returnValue = _UniFFILib.ffi_letstalk_core_rust_future_complete_rust_buffer(future, ref status);
                return returnValue;

            },
            future => _UniFFILib.ffi_letstalk_core_rust_future_free_rust_buffer(future),
            result => FfiConverterTypeVersionMetadata.INSTANCE.Lift(result),
            FfiConverterTypeApiClientError.INSTANCE);
    }
    
    
    /// <summary>
    /// Synchronous call with no return value; RustCall runs it with a status the helper inspects
    /// after the native function returns.
    /// </summary>
    public  void ClearAuth() {
        CallWithPointer(thisPtr => {
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_clear_auth(thisPtr, ref _status)
            );
        });
    }
    

    

    
    

    /// <summary>
    /// The native call returns a value that the auth-state converter lifts while the counter is
    /// still raised.
    /// </summary>
    public ApiClientAuthState GetAuthState() {
        return this.CallWithPointer(thisPtr =>
            FfiConverterTypeApiClientAuthState.INSTANCE.Lift(
                _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                    _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_get_auth_state(thisPtr, ref _status)
            )));
    }

    /// <summary>
    /// Same async pattern as CheckVersion: the request is lowered into a native buffer before the
    /// future starts, and the reply is lifted into MessageStateResponse.
    /// </summary>
    public async Task<MessageStateResponse>GetMessageState(MessageStateRequest @request) {
        return await _UniFFIAsync.UniffiRustCallAsync(
            CallWithPointer((thisPtr) => {
                return _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_get_message_state(
                    thisPtr,
                    FfiConverterTypeMessageStateRequest.INSTANCE.Lower(@request)
                );
            }),
            (future, continuation, data) => _UniFFILib.ffi_letstalk_core_rust_future_poll_rust_buffer(future, continuation, data),
            (IntPtr future, ref UniffiRustCallStatus status) => {
                var returnValue = _UniFFILib.ffi_letstalk_core_rust_future_complete_rust_buffer(future, ref status);
                return returnValue;

            },
            future => _UniFFILib.ffi_letstalk_core_rust_future_free_rust_buffer(future),
            result => FfiConverterTypeMessageStateResponse.INSTANCE.Lift(result),
            FfiConverterTypeApiClientError.INSTANCE);
    }
    

    /// <summary>
    /// Follows the same future lifecycle, lifting the completed buffer into TopicMessagesResponse
    /// and using the ApiClient error converter for failures.
    /// </summary>
    public async Task<TopicMessagesResponse>GetTopicMessages(TopicMessagesRequest @request) {
        return await _UniFFIAsync.UniffiRustCallAsync(
            CallWithPointer((thisPtr) => {
                return _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_get_topic_messages(
                    thisPtr,
                    FfiConverterTypeTopicMessagesRequest.INSTANCE.Lower(@request)
                );
            }),
            (future, continuation, data) => _UniFFILib.ffi_letstalk_core_rust_future_poll_rust_buffer(future, continuation, data),
            (IntPtr future, ref UniffiRustCallStatus status) => {
                var returnValue = _UniFFILib.ffi_letstalk_core_rust_future_complete_rust_buffer(future, ref status);
                return returnValue;

            },
            future => _UniFFILib.ffi_letstalk_core_rust_future_free_rust_buffer(future),
            result => FfiConverterTypeTopicMessagesResponse.INSTANCE.Lift(result),
            FfiConverterTypeApiClientError.INSTANCE);
    }
    

    /// <summary>
    /// Refresh profile state from the API
    /// </summary>
    public async Task<ProfileStateResponse>RefreshProfileState(ProfileStateRequest @request) {
        // The request is lowered inside the CallWithPointer callback, so lowering runs while the
        // handle is held.
        return await _UniFFIAsync.UniffiRustCallAsync(
            CallWithPointer((thisPtr) => {
                return _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_refresh_profile_state(
                    thisPtr,
                    FfiConverterTypeProfileStateRequest.INSTANCE.Lower(@request)
                );
            }),
            (future, continuation, data) => _UniFFILib.ffi_letstalk_core_rust_future_poll_rust_buffer(future, continuation, data),
            (IntPtr future, ref UniffiRustCallStatus status) => {
                var returnValue = _UniFFILib.ffi_letstalk_core_rust_future_complete_rust_buffer(future, ref status);
                return returnValue;

            },
            future => _UniFFILib.ffi_letstalk_core_rust_future_free_rust_buffer(future),
            result => FfiConverterTypeProfileStateResponse.INSTANCE.Lift(result),
            FfiConverterTypeApiClientError.INSTANCE);
    }
    
    

    /// <summary>
    /// The token is lowered into a native buffer in the string's bare layout, with no length
    /// prefix.
    /// </summary>
    public  void SetJwt(string @jwt) {
        CallWithPointer(thisPtr => {
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_set_jwt(thisPtr, FfiConverterString.INSTANCE.Lower(@jwt), ref _status)
            );
        });
    }
    

    

    

    /// <summary>
    /// Same shape as SetJwt, passing the lowered refresh token to its own native setter.
    /// </summary>
    public  void SetRefreshToken(string @refreshToken) {
        CallWithPointer(thisPtr => {
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_set_refresh_token(thisPtr, FfiConverterString.INSTANCE.Lower(@refreshToken), ref _status)
            );
        });
    }
}

/// <summary>
/// Passes ApiClient instances across the boundary as raw handles, written into streams as 64-bit
/// integers.
/// </summary>
class FfiConverterTypeApiClient: FfiConverter<ApiClient, IntPtr>
{
    public static FfiConverterTypeApiClient INSTANCE = new FfiConverterTypeApiClient();

    /// <summary>
    /// Routed through CallWithPointer, so it throws ObjectDisposedException on a destroyed client
    /// and returns the handle from the clone function rather than the stored one.
    /// </summary>
    public override IntPtr Lower(ApiClient value) {
        return value.CallWithPointer(thisPtr => thisPtr);
    }

    /// <summary>
    /// Wraps the handle directly with a new counter of 1, so the new object takes over ownership of
    /// that handle.
    /// </summary>
    public override ApiClient Lift(IntPtr value) {
        return new ApiClient(value);
    }

    public override ApiClient Read(BigEndianStream stream) {
        return Lift(new IntPtr(stream.ReadLong()));
    }
    public override int AllocationSize(ApiClient value) {
        // Eight bytes because the handle is always written as a 64-bit long, whatever the process
        // pointer size.
        return 8;
    }

    public override void Write(ApiClient value, BigEndianStream stream) {
        stream.WriteLong(Lower(value).ToInt64());
    }

    public void Write(ApiClient value, BigEndianStream stream, int allocationSize) {
        var obj = Lower(value);
        stream.WriteLong(obj.ToInt64());
    }
}



partial class BroadcastClient: IBroadcastClient, IDisposable {
    /// <summary>
    /// Handle, destroy flag and call counter follow the same rules as in ApiClient: the counter
    /// starts at 1 and the last release frees the native object.
    /// </summary>
    protected IntPtr pointer;
    private int _wasDestroyed = 0;
    private long _callCounter = 1;

    public BroadcastClient(IntPtr pointer) {
        this.pointer = pointer;
    }

    ~BroadcastClient() {
        Destroy();
    }

    protected void FreeRustArcPtr() {
        _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
        {
            _UniFFILib.uniffi_letstalk_core_fn_free_broadcastclient(
                pointer,
                ref status);
        });
    }
    protected IntPtr CloneRustArcPtr() {
        return _UniffiHelpers.RustCall((ref UniffiRustCallStatus status) =>
        {
            return _UniFFILib.uniffi_letstalk_core_fn_clone_broadcastclient(
                pointer,
                ref status);
        });
    }

    public void Destroy() {
        if (Interlocked.CompareExchange(ref _wasDestroyed, 1, 0) == 0) {
            if (Interlocked.Decrement(ref _callCounter) == 0) {
                FreeRustArcPtr();
            }
        }
    }

    public void Dispose() {
        Destroy();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A zero counter means the handle has been freed, and long.MaxValue is refused before the
    /// increment could wrap.
    /// </summary>
    private void IncrementCallCounter() {
        long initial;
        do {
            initial = Interlocked.Read(ref _callCounter);
            if (initial == 0) {
                throw new ObjectDisposedException($"BroadcastClient");
            }
            // Check for integer overflow.
            if (initial == long.MaxValue) {
                throw new OverflowException($"BroadcastClient call counter would overflow");
            }
        } while (initial != Interlocked.CompareExchange(ref _callCounter, initial + 1, initial));
    }

    private void DecrementCallCounter() {
        if (Interlocked.Decrement(ref _callCounter) == 0) {
            FreeRustArcPtr();
        }
    }

    internal void CallWithPointer(Action<IntPtr> action) {
        IncrementCallCounter();
        try {
            action(CloneRustArcPtr());
        }
        finally {
            DecrementCallCounter();
        }
    }

    /// <summary>
    /// The finally ensures the count taken by IncrementCallCounter is always returned, even if the
    /// native call throws.
    /// </summary>
    internal T CallWithPointer<T>(Func<IntPtr, T> func) {
        IncrementCallCounter();
        try {
            return func(CloneRustArcPtr());
        }
        finally {
            DecrementCallCounter();
        }
    }
    
    /// <summary>
/// Get broadcast sequences for a user
/// </summary>
    public async Task<BroadcastSequence>GetBroadcastSequences(ulong @userId) {
        // The user id is lowered as an unsigned 64-bit value; failures are mapped with the
        // broadcast error converter rather than the ApiClient one.
        return await _UniFFIAsync.UniffiRustCallAsync(
            CallWithPointer((thisPtr) => {
                return _UniFFILib.uniffi_letstalk_core_fn_method_broadcastclient_get_broadcast_sequences(
                    thisPtr,
                    FfiConverterUInt64.INSTANCE.Lower(@userId)
                );
            }),
            (future, continuation, data) => _UniFFILib.ffi_letstalk_core_rust_future_poll_rust_buffer(future, continuation, data),
            (IntPtr future, ref UniffiRustCallStatus status) => {
                var returnValue = _UniFFILib.ffi_letstalk_core_rust_future_complete_rust_buffer(future, ref status);
                return returnValue;

            },
            future => _UniFFILib.ffi_letstalk_core_rust_future_free_rust_buffer(future),
            result => FfiConverterTypeBroadcastSequence.INSTANCE.Lift(result),
            FfiConverterTypeBroadcastError.INSTANCE);
    }
    
    

    

    

    

    
}

class FfiConverterTypeBroadcastClient: FfiConverter<BroadcastClient, IntPtr>
{
    public static FfiConverterTypeBroadcastClient INSTANCE = new FfiConverterTypeBroadcastClient();

    /// <summary>
    /// Like the ApiClient converter, this throws on a destroyed client and returns the handle from
    /// the clone function.
    /// </summary>
    public override IntPtr Lower(BroadcastClient value) {
        return value.CallWithPointer(thisPtr => thisPtr);
    }

    public override BroadcastClient Lift(IntPtr value) {
        return new BroadcastClient(value);
    }

    public override BroadcastClient Read(BigEndianStream stream) {
        return Lift(new IntPtr(stream.ReadLong()));
    }
    public override int AllocationSize(BroadcastClient value) {
        return 8;
    }

    public override void Write(BroadcastClient value, BigEndianStream stream) {
        stream.WriteLong(Lower(value).ToInt64());
    }

    public void Write(BroadcastClient value, BigEndianStream stream, int allocationSize) {
        var obj = Lower(value);
        stream.WriteLong(obj.ToInt64());
    }
}


partial class ApiClient {
    public  ApiClientAuthState GetAuthState(int @_dummy) {
        return this.CallWithPointer(thisPtr =>
            FfiConverterTypeApiClientAuthState.INSTANCE.Lift(
                _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                    _UniFFILib.uniffi_letstalk_core_fn_method_apiclient_get_auth_state(thisPtr, ref _status)
            )));
    }
     
    /// <summary>
    /// Create a new API client with the specified base URL and optional refresh token
    /// </summary>
    public static ApiClient New(string @baseUrl, string? @refreshToken) {
        // The optional token uses the optional-string converter, so null is passed through to the
        // native constructor, and the returned handle becomes the new object's owned pointer.
        return FfiConverterTypeApiClient.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_letstalk_core_fn_constructor_apiclient_new(FfiConverterString.INSTANCE.Lower(@baseUrl), FfiConverterOptionalString.INSTANCE.Lower(@refreshToken), ref _status)
        ));
    }
    
}
partial class BroadcastClient {
    /// <summary>
    /// Create a new broadcast client with the specified base URL
    /// </summary>
    public static BroadcastClient New(string @baseUrl) {
        // The constructor's handle is wrapped through the converter's Lift, which gives the new
        // BroadcastClient a counter of 1.
        return FfiConverterTypeBroadcastClient.INSTANCE.Lift(
            _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
                _UniFFILib.uniffi_letstalk_core_fn_constructor_broadcastclient_new(FfiConverterString.INSTANCE.Lower(@baseUrl), ref _status)
        ));
    }
    public void Destroy(int dummy) {
        Destroy();
    }
}
