/*
 * Wraps a native database handle in a reference-counted C# object and provides converters that
 * move it and two small records across the native boundary. Every database method goes through
 * CallWithPointer, which raises a shared call counter, hands the lambda a pointer from the native
 * clone function, runs the native call with errors lifted through the DbError converter, and then
 * lowers the counter again. The counter starts at 1 for the object's own share. Destroy releases
 * that share once, and whichever decrement reaches zero frees the native pointer. The record
 * converters read and write fields in declaration order, so Read, Write and AllocationSize must
 * stay in step.
 */
namespace WelsaLin;
using System;
using System.Runtime.CompilerServices;
#pragma warning disable 8019
using System.Threading;



internal class LetstalkDb: IDisposable, ILetstalkDb {
    protected IntPtr pointer;
    /// <summary>
    /// Set from 0 to 1 by the first Destroy, so the owning share in _callCounter is released only
    /// once even if Destroy, Dispose and the finalizer all run.
    /// </summary>
    private int _wasDestroyed = 0;
    /// <summary>
    /// Starts at 1, the share held by the object itself. Trace: a call raises it to 2, and if
    /// Destroy runs meanwhile it drops to 1. The call's own decrement then reaches 0 and frees the
    /// pointer, so the handle is not freed under a running call.
    /// </summary>
    private long _callCounter = 1;

    /// <summary>
    /// Takes over an existing native pointer, as Lift does; no clone is made here.
    /// </summary>
    public LetstalkDb(IntPtr pointer) {
        this.pointer = pointer;
    }

    /// <summary>
    /// Opens the database by lowering the path, key and version to the native constructor. A native
    /// failure surfaces as the DbError converter's exception, and no object is built.
    /// </summary>
    public LetstalkDb(string filepath, string key, uint cipherVersion) :
        this(_UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
            _UniFFILib.uniffi_letstalk_core_fn_constructor_letstalkdb_new(
                FfiConverterString.INSTANCE.Lower(filepath),
                FfiConverterString.INSTANCE.Lower(key),
                FfiConverterUInt32.INSTANCE.Lower(cipherVersion),
                ref _status))) {
    }

    ~LetstalkDb() {
        Destroy();
    }

    protected void FreeRustArcPtr() {
    _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_free_letstalkdb(
        pointer, ref _status);
    });
    }

    protected IntPtr CloneRustArcPtr()
    {
        return _UniffiHelpers.RustCall((ref UniffiRustCallStatus _status) =>
        {return
    _UniFFILib.uniffi_letstalk_core_fn_clone_letstalkdb(
        pointer, ref _status);
    });
    }

    public void Destroy()
    {
        if (Interlocked.CompareExchange(ref _wasDestroyed, 1, 0) == 0) {
            // Drops the object's own share. If a call is still in flight, the count stays above
            // zero and that call's DecrementCallCounter does the free.
            if (Interlocked.Decrement(ref _callCounter) == 0) {
                FreeRustArcPtr();
            }
        }
    }

    public void Dispose()
    {
        Destroy();
        // The finalizer would only repeat Destroy, which the _wasDestroyed flag already makes a
        // no-op, so it is skipped.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Uses a compare-and-swap loop rather than a plain increment so that it can refuse to revive a
    /// counter already at 0, whose pointer is freed, and refuse to pass Int64.MaxValue. It retries
    /// whenever another thread changed the value between the read and the swap.
    /// </summary>
    private void IncrementCallCounter()
    {
        long _curr;
        do {
            _curr = Interlocked.Read(ref _callCounter);
            if (_curr == 0) {
                throw new ObjectDisposedException($"{GetType().Name} object has already been destroyed");
            }
            if (_curr == Int64.MaxValue) {
                throw new OverflowException($"{GetType().Name} call counter would overflow");
            }
        } while (Interlocked.CompareExchange(ref _callCounter, _curr + 1, _curr) != _curr);
    }

    private void DecrementCallCounter()
    {
        if (Interlocked.Decrement(ref _callCounter) == 0) {
            FreeRustArcPtr();
        }
    }

    internal void CallWithPointer(Action<IntPtr> action)
    {
        IncrementCallCounter();
        try {
            // The lambda receives a pointer from the native clone function, not the stored pointer
            // itself. The finally block lowers the counter even when the native call throws.
            action(CloneRustArcPtr());
        } finally {
            DecrementCallCounter();
        }
    }

    /// <summary>
    /// Follows the same counting protocol as the Action overload and returns the lambda's result.
    /// </summary>
    internal T CallWithPointer<T>(Func<IntPtr, T> func)
    {
        IncrementCallCounter();
        try {
            return func(CloneRustArcPtr());
        } finally {
            DecrementCallCounter();
        }
    }
    
    /// <summary>
    /// BeginTransaction, CommitTransaction and RollbackTransaction each make a separate native call
    /// and keep no state on the C# side, so pairing them is left to the caller.
    /// </summary>
    public void BeginTransaction() {
            CallWithPointer((thisPtr) =>
    {
    _UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_begin_transaction(
        thisPtr, ref _status);
    });
    });
    }

    
    public void ChangePassword(string newKey) {
            CallWithPointer((thisPtr) =>
    {
    _UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_change_password(
        thisPtr,
        FfiConverterString.INSTANCE.Lower(newKey),
        ref _status);
    });
    });
    }

    
    public void CloneTo(string filepath, string key) {
            CallWithPointer((thisPtr) =>
    {
    _UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_clone_to(
        thisPtr,
        FfiConverterString.INSTANCE.Lower(filepath),
        FfiConverterString.INSTANCE.Lower(key),
        ref _status);
    });
    });
    }

    
    public void CommitTransaction() {
            CallWithPointer((thisPtr) =>
    {
    _UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_commit_transaction(
        thisPtr, ref _status);
    });
    });
    }

    
    /// <summary>
    /// args defaults to null and is passed straight to the sequence converter; Query takes args
    /// without a default.
    /// </summary>
    public void Execute(string sql, Value[] args = null) {
            CallWithPointer((thisPtr) =>
    {
    _UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_execute(
        thisPtr,
        FfiConverterString.INSTANCE.Lower(sql),
        FfiConverterSequenceTypeValue.INSTANCE.Lower(args),
        ref _status);
});
});
    }

    
    /// <summary>
    /// Sends all statements in one native call and lifts the returned buffer into a StatementResult
    /// array.
    /// </summary>
    public StatementResult[] ExecuteBatch(Statement[] statements) {
        return CallWithPointer((thisPtr) =>
    {
    return FfiConverterSequenceTypeStatementResult.INSTANCE.Lift(_UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    return _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_execute_batch(
        thisPtr,
        FfiConverterSequenceTypeStatement.INSTANCE.Lower(statements),
        ref _status);
})
);
});
    }

    
    public TableColumnInfo[] GetColumnInfo(string table) {
        return CallWithPointer((thisPtr) =>
    {
    return FfiConverterSequenceTypeTableColumnInfo.INSTANCE.Lift(_UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    return _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_get_column_info(
        thisPtr,
        FfiConverterString.INSTANCE.Lower(table),
        ref _status);
})
);
});
    }

    
    public QueryResult Query(string sql, Value[] args) {
        return CallWithPointer((thisPtr) =>
    {
    return FfiConverterTypeQueryResult.INSTANCE.Lift(_UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    return _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_query(
        thisPtr,
        FfiConverterString.INSTANCE.Lower(sql),
        FfiConverterSequenceTypeValue.INSTANCE.Lower(args),
        ref _status);
})
);
});
    }

    
    public void RollbackTransaction() {
            CallWithPointer((thisPtr) =>
    {
    _UniffiHelpers.RustCallWithError(FfiConverterTypeDbError.INSTANCE, (ref UniffiRustCallStatus _status) =>
    {
    _UniFFILib.uniffi_letstalk_core_fn_method_letstalkdb_rollback_transaction(
        thisPtr, ref _status);
    });
    });
    }

}

/// <summary>
/// Moves LetstalkDb across the boundary as a raw pointer: directly in Lower and Lift, and as a
/// 64-bit integer in Read and Write.
/// </summary>
class FfiConverterTypeLetstalkDb: FfiConverter<LetstalkDb, IntPtr> {
    public static FfiConverterTypeLetstalkDb INSTANCE = new FfiConverterTypeLetstalkDb();

    public override IntPtr Lower(LetstalkDb value) {
        // Returns the cloned pointer produced inside CallWithPointer. The counter is lowered again
        // before the pointer is used, so the pointer handed out is the clone, not the object's
        // stored one.
        return value.CallWithPointer(thisPtr => thisPtr);
    }

    /// <summary>
    /// Wraps the pointer in a new object whose counter starts at 1; that object then owns the
    /// pointer and frees it.
    /// </summary>
    public override LetstalkDb Lift(IntPtr value) {
        return new LetstalkDb(value);
    }

    public override LetstalkDb Read(BigEndianStream stream) {
        return Lift(new IntPtr(stream.ReadLong()));
    }

    /// <summary>
    /// Fixed at 8 because Write stores the pointer as a 64-bit long, and Read reads it back the
    /// same way.
    /// </summary>
    public override int AllocationSize(LetstalkDb value) {
        return 8;
    }

    public override void Write(LetstalkDb value, BigEndianStream stream) {
        stream.WriteLong(Lower(value).ToInt64());
    }
}





internal record ApiClientAuthState (
    string? refreshToken
    , string? jwt
    ) {
}

class FfiConverterTypeApiClientAuthState: FfiConverterRustBuffer<ApiClientAuthState> {
    public static FfiConverterTypeApiClientAuthState INSTANCE = new FfiConverterTypeApiClientAuthState();

    /// <summary>
    /// Fields are read in the order Write writes them: refreshToken, then jwt.
    /// </summary>
    public override ApiClientAuthState Read(BigEndianStream stream) {
        return new ApiClientAuthState(
            FfiConverterOptionalString.INSTANCE.Read(stream),
            FfiConverterOptionalString.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// Sums the two field sizes so that the buffer fits exactly what Write puts in.
    /// </summary>
    public override int AllocationSize(ApiClientAuthState value) {
            return 
                FfiConverterOptionalString.INSTANCE.AllocationSize(value.refreshToken)
                + FfiConverterOptionalString.INSTANCE.AllocationSize(value.jwt)
            ;
    }

    public override void Write(ApiClientAuthState value, BigEndianStream stream) {
            FfiConverterOptionalString.INSTANCE.Write(value.refreshToken, stream);
            FfiConverterOptionalString.INSTANCE.Write(value.jwt, stream);
    }
}





internal record BroadcastSequence (
    ulong @global
    , ulong current
    ) {
}

class FfiConverterTypeBroadcastSequence: FfiConverterRustBuffer<BroadcastSequence> {
    public static FfiConverterTypeBroadcastSequence INSTANCE = new FfiConverterTypeBroadcastSequence();

    /// <summary>
    /// Reads global then current as two unsigned 64-bit values, the same order Write uses. Swapping
    /// either side would silently exchange the fields.
    /// </summary>
    public override BroadcastSequence Read(BigEndianStream stream) {
        return new BroadcastSequence(
            FfiConverterUInt64.INSTANCE.Read(stream),
            FfiConverterUInt64.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// Sum of two fixed-width 64-bit fields.
    /// </summary>
    public override int AllocationSize(BroadcastSequence value) {
            return 
                FfiConverterUInt64.INSTANCE.AllocationSize(value.@global)
                + FfiConverterUInt64.INSTANCE.AllocationSize(value.current)
            ;
    }

    public override void Write(BroadcastSequence value, BigEndianStream stream) {
            FfiConverterUInt64.INSTANCE.Write(value.@global, stream);
            FfiConverterUInt64.INSTANCE.Write(value.current, stream);
    }
}
