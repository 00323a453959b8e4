using System;

namespace WelsaLin;

/// <summary>
/// Lifts the errors of the native store (LetstalkDb) into DbException; variants in declaration order from 1.
/// </summary>
class FfiConverterTypeDbError : FfiConverterRustBuffer<DbException>, CallStatusErrorHandler<DbException> {
    public static FfiConverterTypeDbError INSTANCE = new FfiConverterTypeDbError();

    public override DbException Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        switch(value) {
            case 1: return new DbException.Database(FfiConverterString.INSTANCE.Read(stream));
            case 2: return new DbException.Cipher(FfiConverterString.INSTANCE.Read(stream));
            case 3: return new DbException.InvalidQuery(FfiConverterString.INSTANCE.Read(stream));
            case 4: return new DbException.Internal(FfiConverterString.INSTANCE.Read(stream));
            default: throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeDbError.Read", value));
        }
    }

    public override int AllocationSize(DbException value) {
        switch(value) {
            case DbException.Database variant_value:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case DbException.Cipher variant_value:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case DbException.InvalidQuery variant_value:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
            case DbException.Internal variant_value:
                return 4 + FfiConverterString.INSTANCE.AllocationSize(variant_value.message);
        }
        throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeDbError.AllocationSize", value));
    }

    public override void Write(DbException value, BigEndianStream stream) {
        switch(value) {
            case DbException.Database variant_value:
                stream.WriteInt(1);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case DbException.Cipher variant_value:
                stream.WriteInt(2);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case DbException.InvalidQuery variant_value:
                stream.WriteInt(3);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            case DbException.Internal variant_value:
                stream.WriteInt(4);
                FfiConverterString.INSTANCE.Write(variant_value.message, stream);
                break;
            default:
                throw new InternalException(String.Format("invalid error value `{0}` in FfiConverterTypeDbError.Write", value));
        }
    }
}
