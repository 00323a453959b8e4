/*
 * Binds the native tallera_store library to C# through P/Invoke and lets none of these bindings be
 * used until the loaded library passes the checks written into this class. Every member is static
 * and the class has an explicit static constructor, so the first use of any member runs the
 * contract-version check and then the checksum checks. If either check fails, the class stays
 * unusable for the rest of the process. The declarations cover a database handle (constructor,
 * clone, free, transaction and SQL calls), native buffer management, a poll, cancel, free and
 * complete set for each future result type, and the sequential structs and cdecl delegates those
 * futures exchange. Calls that take a UniffiRustCallStatus by reference let the native side write
 * their outcome into it, so the caller must read it after the call; warning CS8618 about
 * uninitialized non-nullable fields is silenced for the whole file.
 */
#pragma warning disable 8618
using System;
using System.Runtime.InteropServices;

namespace uniffi.tallera_store {
/// <summary>
/// Internal and static: only code in this assembly can reach these raw entry points, and the class
/// keeps no instance state, so all it carries from one call to the next is whether its one-time
/// initialization succeeded.
/// </summary>
internal static class _UniFFILib {

    /// <summary>
    /// Runs first in the static constructor, so when the version differs the checksum functions are
    /// never called at all.
    /// </summary>
    private static void uniffiCheckContractApiVersion() {
        // Get the scaffolding contract version by calling into the native library
        var scaffolding_contract_version = ffi_tallera_store_uniffi_contract_version();
        // The check is strict equality against 29, the contract version this class expects, so a
        // higher value is rejected just as firmly as a lower one.
        if (29 != scaffolding_contract_version) {
            // The exception escapes the static constructor, so callers see it wrapped in a
            // TypeInitializationException, and every later access to _UniFFILib throws again
            // without re-running the check.
            throw new UniffiContractVersionException($"uniffi: UniFFI contract version mismatch: try cleaning and rebuilding your project: ${scaffolding_contract_version}");
        }
    }

    /// <summary>
    /// Compares the 16-bit checksum reported by each of eight native functions with the constant
    /// this class expects, one block at a time in a fixed order, and throws on the first mismatch
    /// so the later blocks never run. Only the seven database methods and the constructor are
    /// checked here; the clone, free, buffer and future entry points have no checksum in this list.
    /// Each block has its own braces so the local name checksum can be declared again in the next
    /// one.
    /// </summary>
    private static void uniffiCheckApiChecksums() {
        {
            // Example: if the library returned 50218 here, this first block would throw, and the
            // commit, execute and remaining checks would never be reached.
            var checksum = uniffi_tallera_store_checksum_method_talleradb_begin_transaction();
            if (checksum != 50219) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_begin_transaction: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            var checksum = uniffi_tallera_store_checksum_method_talleradb_commit_transaction();
            if (checksum != 4875) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_commit_transaction: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            var checksum = uniffi_tallera_store_checksum_method_talleradb_execute();
            if (checksum != 35326) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_execute: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            var checksum = uniffi_tallera_store_checksum_method_talleradb_execute_batch();
            if (checksum != 46124) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_execute_batch: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            var checksum = uniffi_tallera_store_checksum_method_talleradb_get_column_info();
            if (checksum != 42404) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_get_column_info: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            var checksum = uniffi_tallera_store_checksum_method_talleradb_query();
            if (checksum != 5649) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_query: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            var checksum = uniffi_tallera_store_checksum_method_talleradb_rollback_transaction();
            if (checksum != 19744) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_method_talleradb_rollback_transaction: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
        {
            // The constructor's checksum is checked last, so if both a method and the constructor
            // differ, the method's mismatch is the one reported.
            var checksum = uniffi_tallera_store_checksum_constructor_talleradb_new();
            if (checksum != 51918) {
                throw new UniffiContractChecksumException($"uniffi_tallera_store_checksum_constructor_talleradb_new: UniFFI API checksum mismatch: try cleaning and rebuilding your project: ${checksum}");
            }
        }
    }

    /// <summary>
    /// Cdecl matches the calling convention of the DllImport declarations below; when a delegate of
    /// this type is turned into a native function pointer, the runtime builds a cdecl thunk that
    /// takes a single 64-bit value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiCallbackInterfaceFree(
        UInt64 handle
    );

    /// <summary>
    /// Pairs a 64-bit handle with a raw function pointer; structs get sequential layout by default
    /// in C#, so the field order below is the memory order even without a StructLayout attribute.
    /// </summary>
    public struct UniffiForeignFuture {
        /// <summary>
        /// An opaque 64-bit value that nothing in this class reads or interprets.
        /// </summary>
        public UInt64 handle;
        /// <summary>
        /// Being an IntPtr rather than a delegate, this field must be filled from a delegate such
        /// as UniffiForeignFutureFree, whose single UInt64 parameter matches handle, via
        /// Marshal.GetFunctionPointerForDelegate, and that delegate must stay reachable while
        /// native code may call it.
        /// </summary>
        public IntPtr free;
    }

    /// <summary>
    /// Sequential layout keeps returnValue first and callStatus second in memory; reordering or
    /// retyping a field changes the layout the native side sees, since nothing checks it across the
    /// boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructU8 {
        public byte returnValue;
        public UniffiRustCallStatus callStatus;
    }

    /// <summary>
    /// Receives the whole result struct by value rather than a pointer, so the marshaller copies
    /// both returnValue and callStatus into the managed call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteU8(UInt64 callbackData, UniffiForeignFutureStructU8 result);

    /// <summary>
    /// The signed and wider integer and floating-point variants below repeat this shape with only
    /// returnValue's type changed; each field type has to keep the byte width of its variant, for
    /// example ushort at 2 bytes for U16 and long at 8 bytes for I64.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructI8 {
        public sbyte returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteI8(UInt64 callbackData, UniffiForeignFutureStructI8 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructU16 {
        public ushort returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteU16(UInt64 callbackData, UniffiForeignFutureStructU16 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructI16 {
        public short returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteI16(UInt64 callbackData, UniffiForeignFutureStructI16 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructU32 {
        public uint returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteU32(UInt64 callbackData, UniffiForeignFutureStructU32 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructI32 {
        public int returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteI32(UInt64 callbackData, UniffiForeignFutureStructI32 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructU64 {
        public ulong returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteU64(UInt64 callbackData, UniffiForeignFutureStructU64 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructI64 {
        public long returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteI64(UInt64 callbackData, UniffiForeignFutureStructI64 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructF32 {
        public float returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteF32(UInt64 callbackData, UniffiForeignFutureStructF32 result);

    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructF64 {
        public double returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteF64(UInt64 callbackData, UniffiForeignFutureStructF64 result);

    /// <summary>
    /// returnValue is an IntPtr, so its size follows the process: 4 bytes in a 32-bit process and 8
    /// in a 64-bit one, which moves the offset where callStatus starts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructPointer {
        public IntPtr returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompletePointer(UInt64 callbackData, UniffiForeignFutureStructPointer result);

    /// <summary>
    /// RustBuffer is nested by value here, so its own field sizes decide the offset of callStatus
    /// in this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructRustBuffer {
        public RustBuffer returnValue;
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteRustBuffer(UInt64 callbackData, UniffiForeignFutureStructRustBuffer result);

    /// <summary>
    /// With no returnValue field, callStatus sits at offset zero, and completion for a result with
    /// no value carries only the outcome.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UniffiForeignFutureStructVoid {
        public UniffiRustCallStatus callStatus;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureCompleteVoid(UInt64 callbackData, UniffiForeignFutureStructVoid result);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiForeignFutureFree(UInt64 handle);

    /// <summary>
    /// The native side calls through this signature of a UInt64 and a signed byte with no managed
    /// type check, so the parameter types and the cdecl convention must match exactly.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void UniffiRustFutureContinuationCallback(UInt64 data, sbyte pollResult);

    /// <summary>
    /// Takes the current object pointer and returns a new IntPtr of the same type the method entry
    /// points take as ptr; any failure is written into the status argument instead of being
    /// returned.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr uniffi_tallera_store_fn_clone_talleradb(IntPtr ptr,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// The @ prefix only marks a verbatim identifier; the parameter is still named ptr and nothing
    /// changes at runtime.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void uniffi_tallera_store_fn_free_talleradb(IntPtr @ptr,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// filepath and key cross as RustBuffer values while cipherVersion is a plain 32-bit unsigned
    /// integer; the IntPtr returned has the same type as the ptr argument of the methods below.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr uniffi_tallera_store_fn_constructor_talleradb_new(RustBuffer @filepath,RustBuffer @key,uint @cipherVersion,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// Begin, commit and rollback take only the object pointer and return nothing, so their sole
    /// output is what the native side writes into the status argument.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void uniffi_tallera_store_fn_method_talleradb_begin_transaction(
        IntPtr ptr,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void uniffi_tallera_store_fn_method_talleradb_commit_transaction(
        IntPtr ptr,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// Unlike query, this returns nothing, so its result reaches the caller only as success or
    /// failure in the status argument; sql and args travel as two separate buffers.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void uniffi_tallera_store_fn_method_talleradb_execute(
        IntPtr ptr,RustBuffer @sql,RustBuffer @args,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// All statements go in as one RustBuffer and one RustBuffer comes back, so any per-statement
    /// results have to be encoded inside that single returned buffer and decoded by the caller.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer uniffi_tallera_store_fn_method_talleradb_execute_batch(
        IntPtr ptr,RustBuffer @statements,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// The table name travels as a RustBuffer and the column description returns as another; how
    /// both are laid out is decided by the code that writes and reads them, not by this
    /// declaration.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer uniffi_tallera_store_fn_method_talleradb_get_column_info(
        IntPtr ptr,RustBuffer @table,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// Same arguments as execute, but returns a RustBuffer, so rows come back as one serialized
    /// buffer that the caller has to decode.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer uniffi_tallera_store_fn_method_talleradb_query(
        IntPtr ptr,RustBuffer @sql,RustBuffer @args,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void uniffi_tallera_store_fn_method_talleradb_rollback_transaction(
        IntPtr ptr,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// size is a 64-bit unsigned value, so a managed int length must be checked to be non-negative
    /// before the cast, because -1 would become 18446744073709551615.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer ffi_tallera_store_rustbuffer_alloc(
        UInt64 @size,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// Takes ForeignBytes by value and returns a RustBuffer built from it, with any failure
    /// reported through the status argument.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer ffi_tallera_store_rustbuffer_from_bytes(
        ForeignBytes @bytes,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// The buffer is passed by value, so this call does not clear the caller's copy of the struct,
    /// which still holds the same fields afterwards.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rustbuffer_free(
        RustBuffer @buf,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// The buffer goes in by value and a RustBuffer comes back; keep the returned value, because
    /// the caller's copy is not updated if the native side moves the storage to make room for the
    /// additional bytes.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer ffi_tallera_store_rustbuffer_reserve(
        RustBuffer @buf,UInt64 @additional,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// Every result type has four entry points: poll, cancel, free and complete. Poll takes the
    /// callback and its data as raw IntPtr values, so a managed delegate has to be converted with
    /// Marshal.GetFunctionPointerForDelegate and kept reachable by the caller, because the garbage
    /// collector cannot see a reference that only native code holds.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_u8(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    /// <summary>
    /// Cancel and free take only the handle and no status argument, so neither one can report a
    /// failure to the caller.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_u8(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_u8(
        IntPtr handle);

    /// <summary>
    /// Complete returns the typed value directly and also writes the outcome through the status
    /// reference, so the caller has to read both the returned byte and the status.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern byte ffi_tallera_store_rust_future_complete_u8(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_i8(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_i8(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_i8(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern sbyte ffi_tallera_store_rust_future_complete_i8(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_u16(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_u16(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_u16(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort ffi_tallera_store_rust_future_complete_u16(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_i16(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_i16(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_i16(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern short ffi_tallera_store_rust_future_complete_i16(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_u32(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_u32(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_u32(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint ffi_tallera_store_rust_future_complete_u32(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_i32(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_i32(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_i32(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern int ffi_tallera_store_rust_future_complete_i32(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_u64(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_u64(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_u64(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong ffi_tallera_store_rust_future_complete_u64(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_i64(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_i64(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_i64(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern long ffi_tallera_store_rust_future_complete_i64(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_f32(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_f32(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_f32(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern float ffi_tallera_store_rust_future_complete_f32(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_f64(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_f64(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_f64(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern double ffi_tallera_store_rust_future_complete_f64(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_pointer(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_pointer(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_pointer(
        IntPtr handle);

    /// <summary>
    /// The pointer variant returns an IntPtr whose width follows the process, 8 bytes in a 64-bit
    /// process and 4 in a 32-bit one.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr ffi_tallera_store_rust_future_complete_pointer(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_rust_buffer(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_rust_buffer(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_rust_buffer(
        IntPtr handle);

    /// <summary>
    /// Returns a whole RustBuffer struct by value, so the caller gets a copy of its fields rather
    /// than a pointer to them.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern RustBuffer ffi_tallera_store_rust_future_complete_rust_buffer(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_poll_void(
        IntPtr handle,IntPtr callback,IntPtr callbackData);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_cancel_void(
        IntPtr handle);

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_free_void(
        IntPtr handle);

    /// <summary>
    /// With nothing to return, the status argument is the only result this call produces.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffi_tallera_store_rust_future_complete_void(
        IntPtr handle,ref UniffiRustCallStatus _uniffi_out_err
    );

    /// <summary>
    /// The eight checksum getters take no arguments and no status and each returns a 16-bit
    /// unsigned value, so every expected constant in uniffiCheckApiChecksums lies between 0 and
    /// 65535, from 4875 up to 51918.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_begin_transaction(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_commit_transaction(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_execute(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_execute_batch(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_get_column_info(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_query(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_method_talleradb_rollback_transaction(
        
    );

    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern ushort uniffi_tallera_store_checksum_constructor_talleradb_new(
        
    );

    /// <summary>
    /// This is the first native call the class makes, so the library named uniffi_tallera_store is
    /// loaded here; the runtime tries platform forms of the name such as uniffi_tallera_store.dll
    /// or libuniffi_tallera_store.so, and if the load fails, callers see that failure wrapped in a
    /// TypeInitializationException.
    /// </summary>
    [DllImport("uniffi_tallera_store", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint ffi_tallera_store_uniffi_contract_version(
        
    );

    /// <summary>
    /// Runs once, before the first access to any static member including the extern methods, so no
    /// native entry point can be reached through this class until both checks have passed.
    /// </summary>
    static _UniFFILib() {
        // The version check comes first so that the checksum functions are only called once the
        // library has reported the expected contract version.
        uniffiCheckContractApiVersion();
        // If either check throws, the runtime keeps that failure and every later use of the class
        // raises TypeInitializationException again; the checks do not run again in the same
        // process.
        uniffiCheckApiChecksums();

    }
}
}
