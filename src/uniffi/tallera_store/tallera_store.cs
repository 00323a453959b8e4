#pragma warning disable 105
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using NotNullWhenAttribute = System.Diagnostics.CodeAnalysis.NotNullWhenAttribute;
#pragma warning restore 105
namespace uniffi.tallera_store;

internal class FfiConverterTypeValue : FfiConverterRustBuffer<Value> {
    public static FfiConverterRustBuffer<Value> INSTANCE = new FfiConverterTypeValue();

    public override Value Read(BigEndianStream stream) {
        var value = stream.ReadInt();
        switch(value) {
            case 1: return new Value.Null();
            case 2: return new Value.Integer(
                FfiConverterInt64.INSTANCE.Read(stream)
                );
            case 3: return new Value.Real(
                FfiConverterDouble.INSTANCE.Read(stream)
                );
            case 4: return new Value.Text(
                FfiConverterString.INSTANCE.Read(stream)
                );
            case 5: return new Value.Blob(
                FfiConverterSequenceUInt8.INSTANCE.Read(stream)
                );
        }
        throw new InternalException($"invalid enum value '{value}' in FfiConverterTypeValue.Read()");
    }

    public override int AllocationSize(Value value) {
        switch(value) {
            case Value.Null:
                return 4;


            case Value.Integer(var value1): return 4
                + FfiConverterInt64.INSTANCE.AllocationSize(value1)
            ;
            case Value.Real(var value1): return 4
                + FfiConverterDouble.INSTANCE.AllocationSize(value1)
            ;
            case Value.Text(var value1): return 4
                + FfiConverterString.INSTANCE.AllocationSize(value1)
            ;
            case Value.Blob(var value1): return 4
                + FfiConverterSequenceUInt8.INSTANCE.AllocationSize(value1)
            ;
        }
        throw new InternalException($"invalid enum value '{value}' in FfiConverterTypeValue.AllocationSize()");
    }

    public override void Write(Value value, BigEndianStream stream) {
        switch(value) {
            case Value.Null:
                stream.WriteInt(1);
                return;


            case Value.Integer(var value1):
                stream.WriteInt(2);
                FfiConverterInt64.INSTANCE.Write(value1, stream);
                return;
            case Value.Real(var value1):
                stream.WriteInt(3);
                FfiConverterDouble.INSTANCE.Write(value1, stream);
                return;
            case Value.Text(var value1):
                stream.WriteInt(4);
                FfiConverterString.INSTANCE.Write(value1, stream);
                return;
            case Value.Blob(var value1):
                stream.WriteInt(5);
                FfiConverterSequenceUInt8.INSTANCE.Write(value1, stream);
                return;
        }
        throw new InternalException($"invalid enum value '{value}' in FfiConverterTypeValue.Write()");
    }
}





internal class FfiConverterOptionalString: FfiConverterRustBuffer<string?> {
    public static FfiConverterOptionalString INSTANCE = new FfiConverterOptionalString();

    public override string? Read(BigEndianStream stream) {
        if (stream.ReadByte() == 0) {
            return null;
        }
        return FfiConverterString.INSTANCE.Read(stream);
    }

    public override int AllocationSize(string? value) {
        if (value == null) {
            return 1;
        } else {
            return 1 + FfiConverterString.INSTANCE.AllocationSize(value);
        }
    }

    public override void Write(string? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteByte(0);
        } else {
            stream.WriteByte(1);
            FfiConverterString.INSTANCE.Write(value, stream);
        }
    }
}




internal class FfiConverterOptionalTypeQueryResult: FfiConverterRustBuffer<QueryResult?> {
    public static FfiConverterOptionalTypeQueryResult INSTANCE = new FfiConverterOptionalTypeQueryResult();

    public override QueryResult? Read(BigEndianStream stream) {
        if (stream.ReadByte() == 0) {
            return null;
        }
        return FfiConverterTypeQueryResult.INSTANCE.Read(stream);
    }

    public override int AllocationSize(QueryResult? value) {
        if (value == null) {
            return 1;
        } else {
            return 1 + FfiConverterTypeQueryResult.INSTANCE.AllocationSize((QueryResult)value);
        }
    }

    public override void Write(QueryResult? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteByte(0);
        } else {
            stream.WriteByte(1);
            FfiConverterTypeQueryResult.INSTANCE.Write((QueryResult)value, stream);
        }
    }
}




internal class FfiConverterSequenceUInt8: FfiConverterRustBuffer<byte[]> {
    public static FfiConverterSequenceUInt8 INSTANCE = new FfiConverterSequenceUInt8();

    public override byte[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            byte[] result = new byte[length];
            Func<BigEndianStream, byte> fn = FfiConverterUInt8.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(byte[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterUInt8.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(byte[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<byte, BigEndianStream> writerFn = FfiConverterUInt8.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}



internal class FfiConverterSequenceTypeColumnMeta: FfiConverterRustBuffer<ColumnMeta[]> {
    public static FfiConverterSequenceTypeColumnMeta INSTANCE = new FfiConverterSequenceTypeColumnMeta();

    public override ColumnMeta[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            ColumnMeta[] result = new ColumnMeta[length];
            Func<BigEndianStream, ColumnMeta> fn = FfiConverterTypeColumnMeta.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(ColumnMeta[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterTypeColumnMeta.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(ColumnMeta[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<ColumnMeta, BigEndianStream> writerFn = FfiConverterTypeColumnMeta.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}



internal class FfiConverterSequenceTypeRow: FfiConverterRustBuffer<Row[]> {
    public static FfiConverterSequenceTypeRow INSTANCE = new FfiConverterSequenceTypeRow();

    public override Row[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            Row[] result = new Row[length];
            Func<BigEndianStream, Row> fn = FfiConverterTypeRow.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(Row[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterTypeRow.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(Row[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<Row, BigEndianStream> writerFn = FfiConverterTypeRow.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}



internal class FfiConverterSequenceTypeStatement: FfiConverterRustBuffer<Statement[]> {
    public static FfiConverterSequenceTypeStatement INSTANCE = new FfiConverterSequenceTypeStatement();

    public override Statement[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            Statement[] result = new Statement[length];
            Func<BigEndianStream, Statement> fn = FfiConverterTypeStatement.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(Statement[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterTypeStatement.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(Statement[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<Statement, BigEndianStream> writerFn = FfiConverterTypeStatement.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}



internal class FfiConverterSequenceTypeStatementResult: FfiConverterRustBuffer<StatementResult[]> {
    public static FfiConverterSequenceTypeStatementResult INSTANCE = new FfiConverterSequenceTypeStatementResult();

    public override StatementResult[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            StatementResult[] result = new StatementResult[length];
            Func<BigEndianStream, StatementResult> fn = FfiConverterTypeStatementResult.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(StatementResult[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterTypeStatementResult.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(StatementResult[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<StatementResult, BigEndianStream> writerFn = FfiConverterTypeStatementResult.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}



internal class FfiConverterSequenceTypeTableColumnInfo: FfiConverterRustBuffer<TableColumnInfo[]> {
    public static FfiConverterSequenceTypeTableColumnInfo INSTANCE = new FfiConverterSequenceTypeTableColumnInfo();

    public override TableColumnInfo[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            TableColumnInfo[] result = new TableColumnInfo[length];
            Func<BigEndianStream, TableColumnInfo> fn = FfiConverterTypeTableColumnInfo.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(TableColumnInfo[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterTypeTableColumnInfo.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(TableColumnInfo[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<TableColumnInfo, BigEndianStream> writerFn = FfiConverterTypeTableColumnInfo.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}



internal class FfiConverterSequenceTypeValue: FfiConverterRustBuffer<Value[]> {
    public static FfiConverterSequenceTypeValue INSTANCE = new FfiConverterSequenceTypeValue();

    public override Value[] Read(BigEndianStream stream) {
        var length = stream.ReadInt();
        if (length == 0) {
            return [];
        } else {
            Value[] result = new Value[length];
            Func<BigEndianStream, Value> fn = FfiConverterTypeValue.INSTANCE.Read;
            for (int i = 0; i < length; i++) {
                result[i] = fn(stream);
            }
            return result;
        }
    }

    public override int AllocationSize(Value[]? value) {
        int sizeForLength = 4;

        if (value == null) {
            return sizeForLength;
        }

        var allocationSizeFn = FfiConverterTypeValue.INSTANCE.AllocationSize;
        int sizeForItems = value
            .Sum(item => allocationSizeFn(item));

        return sizeForLength + sizeForItems;
    }

    public override void Write(Value[]? value, BigEndianStream stream) {
        if (value == null) {
            stream.WriteInt(0);
        } else {
            stream.WriteInt(value.Length);
            Action<Value, BigEndianStream> writerFn = FfiConverterTypeValue.INSTANCE.Write;
            value.ForEach(item => writerFn(item, stream));
        }
    }
}
