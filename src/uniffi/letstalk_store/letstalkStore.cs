/*
 * Converts the store's query and statement records to and from the byte layout of a big-endian
 * stream. Each converter reads fields in declaration order, sizes a value as the sum of its
 * fields' sizes, and writes the fields in that same order, so Read, AllocationSize and Write must
 * change together. Composite converters hand each field to a string, integer, sequence or optional
 * converter through that converter's static INSTANCE.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace uniffi.letstalk_store {
internal class FfiConverterTypeQueryResult: FfiConverterRustBuffer<QueryResult> {
    public static FfiConverterTypeQueryResult INSTANCE = new FfiConverterTypeQueryResult();

    /// <summary>
    /// Columns are read before rows because the stream carries no field names, so this order must
    /// match Write exactly.
    /// </summary>
    public override QueryResult Read(BigEndianStream stream) {
        return new QueryResult(
            columns: FfiConverterSequenceTypeColumnMeta.INSTANCE.Read(stream),
            rows: FfiConverterSequenceTypeRow.INSTANCE.Read(stream)
        );
    }

    /// <summary>
    /// The total is the sum of the two sequence sizes, which stays exact only while Write emits
    /// just these two fields.
    /// </summary>
    public override int AllocationSize(QueryResult value) {
            return 
                FfiConverterSequenceTypeColumnMeta.INSTANCE.AllocationSize(value.columns) +
                FfiConverterSequenceTypeRow.INSTANCE.AllocationSize(value.rows);
    }

    public override void Write(QueryResult value, BigEndianStream stream) {
            FfiConverterSequenceTypeColumnMeta.INSTANCE.Write(value.columns, stream);
            FfiConverterSequenceTypeRow.INSTANCE.Write(value.rows, stream);
    }
}




/// <summary>
/// Record equality compares the values array by reference, so two rows with equal contents in
/// different arrays are not equal.
/// </summary>
internal record Row (
    Value[] values
) {
}

internal class FfiConverterTypeRow: FfiConverterRustBuffer<Row> {
    public static FfiConverterTypeRow INSTANCE = new FfiConverterTypeRow();

    public override Row Read(BigEndianStream stream) {
        return new Row(
            values: FfiConverterSequenceTypeValue.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(Row value) {
        return 
            FfiConverterSequenceTypeValue.INSTANCE.AllocationSize(value.values);
    }

    public override void Write(Row value, BigEndianStream stream) {
            FfiConverterSequenceTypeValue.INSTANCE.Write(value.values, stream);
    }
}




/// <summary>
/// As with Row, equality compares args by reference and not element by element.
/// </summary>
internal record Statement (
    string sql, 
    Value[] args
) {
}

internal class FfiConverterTypeStatement: FfiConverterRustBuffer<Statement> {
    public static FfiConverterTypeStatement INSTANCE = new FfiConverterTypeStatement();

    /// <summary>
    /// The SQL text comes first and its argument values second, mirroring Write.
    /// </summary>
    public override Statement Read(BigEndianStream stream) {
        return new Statement(
            sql: FfiConverterString.INSTANCE.Read(stream),
            args: FfiConverterSequenceTypeValue.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(Statement value) {
            return 
                FfiConverterString.INSTANCE.AllocationSize(value.sql) +
                FfiConverterSequenceTypeValue.INSTANCE.AllocationSize(value.args);
    }

    public override void Write(Statement value, BigEndianStream stream) {
            FfiConverterString.INSTANCE.Write(value.sql, stream);
            FfiConverterSequenceTypeValue.INSTANCE.Write(value.args, stream);
    }
}




/// <summary>
/// A null query marks a statement that returned no result set, leaving only rowsAffected.
/// </summary>
internal record StatementResult (
    ulong rowsAffected, 
    QueryResult? query
) {
}

internal class FfiConverterTypeStatementResult: FfiConverterRustBuffer<StatementResult> {
    public static FfiConverterTypeStatementResult INSTANCE = new FfiConverterTypeStatementResult();

    /// <summary>
    /// The query field is read through the optional converter, so a missing result set comes back
    /// as null rather than as an empty QueryResult.
    /// </summary>
    public override StatementResult Read(BigEndianStream stream) {
        return new StatementResult(
            rowsAffected: FfiConverterUInt64.INSTANCE.Read(stream),
            query: FfiConverterOptionalTypeQueryResult.INSTANCE.Read(stream)
        );
    }

    public override int AllocationSize(StatementResult value) {
            return 
                FfiConverterUInt64.INSTANCE.AllocationSize(value.rowsAffected) +
                FfiConverterOptionalTypeQueryResult.INSTANCE.AllocationSize(value.query);
    }

    public override void Write(StatementResult value, BigEndianStream stream) {
            FfiConverterUInt64.INSTANCE.Write(value.rowsAffected, stream);
            FfiConverterOptionalTypeQueryResult.INSTANCE.Write(value.query, stream);
    }
}




/// <summary>
/// The defaultValue field is typed as a non-nullable string.
/// </summary>
internal record TableColumnInfo (
    int cid, 
    string name, 
    string dataType, 
    bool notNull, 
    string defaultValue, 
    bool primaryKey
) {
}
}
