/*
 * Converts table column descriptions and store errors to and from a big-endian byte stream, and
 * defines the error and value types they use. Each converter's Read, Write and AllocationSize go
 * over the same fields in the same order, so bytes written by one can be read back field by field,
 * and AllocationSize lets a caller size the buffer before Write. Error variants travel as an int
 * tag followed by a string message, and Read rebuilds the matching nested exception type.
 */
using CommunityToolkit.Mvvm.Messaging.__Internals;

namespace uniffi.letstalk_store;

/// <summary>
/// Shared through INSTANCE; it holds no state, so one instance serves every call.
/// </summary>
internal class FfiConverterTypeTableColumnInfo : FfiConverterRustBuffer<TableColumnInfo> {

    public static FfiConverterTypeTableColumnInfo INSTANCE = new FfiConverterTypeTableColumnInfo();

    /// <summary>
    /// Arguments are read in the exact order that Write emits them (cid, name, dataType, notNull,
    /// defaultValue, primaryKey); reordering either side would shift every later field and misread
    /// the stream.
    /// </summary>
    public override TableColumnInfo Read(BigEndianStream stream) {
        return new TableColumnInfo(
            FfiConverterInt32.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterString.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream),
            FfiConverterOptionalString.INSTANCE.Read(stream),
            FfiConverterBoolean.INSTANCE.Read(stream));
    }

    /// <summary>
    /// Sums each field's encoded size, so the total matches the bytes Write will produce for the
    /// same value.
    /// </summary>
    public override int AllocationSize(TableColumnInfo value) {
        return FfiConverterInt32.INSTANCE.AllocationSize(value.cid)
            + FfiConverterString.INSTANCE.AllocationSize(value.name)
            + FfiConverterString.INSTANCE.AllocationSize(value.dataType)
            + FfiConverterBoolean.INSTANCE.AllocationSize(value.notNull)
            + FfiConverterOptionalString.INSTANCE.AllocationSize(value.defaultValue)
            + FfiConverterBoolean.INSTANCE.AllocationSize(value.primaryKey);
    }

    public override void Write(TableColumnInfo value, BigEndianStream stream) {
        FfiConverterInt32.INSTANCE.Write(value.cid, stream);
        FfiConverterString.INSTANCE.Write(value.name, stream);
        FfiConverterString.INSTANCE.Write(value.dataType, stream);
        FfiConverterBoolean.INSTANCE.Write(value.notNull, stream);
        // defaultValue is optional, so it goes through the optional-string converter and may be
        // null.
        FfiConverterOptionalString.INSTANCE.Write(value.defaultValue, stream);
        FfiConverterBoolean.INSTANCE.Write(value.primaryKey, stream);
    }
}

/// <summary>
/// Both base constructors are private, so only the nested variants below can be created.
/// </summary>
internal class LetstalkException : UniffiException {

    private LetstalkException() {
    }

    private LetstalkException(string Message) : base(Message) {
    }

    public class Database : LetstalkException {
        /// <summary>
        /// Keeps the raw message apart from the exception's Message, which carries a prefix from
        /// ErrorMessages; the converter serialises this field, so a round trip does not stack the
        /// prefix twice.
        /// </summary>
        public string message;

        public Database(string message) : base(string.Concat(ErrorMessages.sv3ma7("", "", 2, 9), message)) {
            this.message = message;
        }
    }

    public class Cipher : LetstalkException {
        public string message;

        public Cipher(string message) : base(string.Concat(ErrorMessages.sv3ma7("", "", 2, 9), message)) {
            this.message = message;
        }
    }

    public class InvalidQuery : LetstalkException {
        public string message;

        public InvalidQuery(string message) : base(string.Concat(ErrorMessages.sv3ma7("", "", 2, 9), message)) {
            this.message = message;
        }
    }

    public class Internal : LetstalkException {
        public string message;

        public Internal(string message) : base(string.Concat(ErrorMessages.sv3ma7("", "", 2, 9), message)) {
            this.message = message;
        }
    }
}

/// <summary>
/// Encodes an error as an int variant tag followed by that variant's message string.
/// </summary>
internal class FfiConverterTypeLetstalkError : FfiConverterRustBuffer<LetstalkException>, CallStatusErrorHandler<LetstalkException> {

    public static FfiConverterTypeLetstalkError INSTANCE = new FfiConverterTypeLetstalkError();

    public override LetstalkException Read(BigEndianStream stream) {
        // The tag comes first; 1 to 4 select Database, Cipher, InvalidQuery and Internal, in the
        // same numbering Write uses.
        int value = stream.ReadInt();
        switch (value) {
            case 1:
                return new LetstalkException.Database(FfiConverterString.INSTANCE.Read(stream));
            case 2:
                return new LetstalkException.Cipher(FfiConverterString.INSTANCE.Read(stream));
            case 3:
                return new LetstalkException.InvalidQuery(FfiConverterString.INSTANCE.Read(stream));
            case 4:
                return new LetstalkException.Internal(FfiConverterString.INSTANCE.Read(stream));
            // Any other tag cannot be mapped to a variant, so an InternalException reporting the
            // tag value is thrown instead of returning a partial result.
            default:
                throw new InternalException(string.Format(ErrorMessages.sv3ma7("", "", 9, 65), value));
        }
    }

    /// <summary>
    /// The constant 4 is the size of the int tag written ahead of the message.
    /// </summary>
    public override int AllocationSize(LetstalkException value) {
        switch (value) {
            case LetstalkException.Database database:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(database.message);
            case LetstalkException.Cipher cipher:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(cipher.message);
            case LetstalkException.InvalidQuery invalidQuery:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(invalidQuery.message);
            case LetstalkException.Internal internalError:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(internalError.message);
            default:
                // A LetstalkException that is not one of the four variants cannot be encoded and
                // throws here.
                throw new InternalException(string.Format(ErrorMessages.sv3ma7("", "", 10, 75), value));
        }
    }

    /// <summary>
    /// Each case writes its tag and then its message; the tag values must stay in step with the
    /// cases in Read.
    /// </summary>
    public override void Write(LetstalkException value, BigEndianStream stream) {
        switch (value) {
            case LetstalkException.Database database:
                stream.WriteInt(1);
                FfiConverterString.INSTANCE.Write(database.message, stream);
                break;
            case LetstalkException.Cipher cipher:
                stream.WriteInt(2);
                FfiConverterString.INSTANCE.Write(cipher.message, stream);
                break;
            case LetstalkException.InvalidQuery invalidQuery:
                stream.WriteInt(3);
                FfiConverterString.INSTANCE.Write(invalidQuery.message, stream);
                break;
            case LetstalkException.Internal internalError:
                stream.WriteInt(4);
                FfiConverterString.INSTANCE.Write(internalError.message, stream);
                break;
            default:
                throw new InternalException(string.Format(ErrorMessages.sv3ma7("", "", 9, 66), value));
        }
    }
}

/// <summary>
/// A set of variants, each holding one kind of value; callers tell them apart by pattern matching
/// on the nested type.
/// </summary>
internal record Value {

    public record Null : Value {
    }

    public record Integer(long value) : Value {
    }

    public record Real(double value) : Value {
    }

    public record Text(string value) : Value {
    }

    /// <summary>
    /// Record equality compares the byte array by reference, so two Blobs with equal contents in
    /// different arrays are not equal.
    /// </summary>
    public record Blob(byte[] value) : Value {
    }
}
