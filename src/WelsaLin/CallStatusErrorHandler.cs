using System;
using System.Runtime.CompilerServices;


using FfiConverterDateTime = UniffiConverterRustBuffer<System.DateTime>;
using FfiConverterBoolean = UniffiConverterPrimitive<bool>;
using FfiConverterUInt64 = UniffiConverterPrimitive<ulong>;

namespace WelsaLin { 
/// <summary>
/// Turns an error buffer from the native side into a managed exception.
/// </summary>
internal interface CallStatusErrorHandler<E> where E: Exception {
    /// <summary>
    /// May return null when the buffer maps to no exception of type E.
    /// </summary>
    E? Lift(RustBuffer error_buf);
}
}
