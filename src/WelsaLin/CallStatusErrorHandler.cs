/*
 * Turns a foreign error buffer into an exception of type E, or null.
 */
using System;
using System.Runtime.CompilerServices;



namespace WelsaLin { 
internal interface CallStatusErrorHandler<E> where E: Exception {
    E? Lift(RustBuffer error_buf);
}
}
