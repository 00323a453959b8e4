/*
 * Contract that turns an error buffer into a typed exception.
 */
using System;

namespace uniffi.tallera_store;

internal interface CallStatusErrorHandler<E> where E : Exception
{
    public E Lift(RustBuffer error_buf);
}
