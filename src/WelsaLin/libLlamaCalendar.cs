/*
 * Defines the row, statement, statement-result and table-column records and, for each, a converter
 * that moves it into and out of a BigEndianStream by handing every field to a per-type converter.
 * Each converter's Read, AllocationSize and Write visit the same fields in the same order, so the
 * byte layout is the fields placed one after another in declaration order. Nested data composes: a
 * Row or Statement hands its Value array to the sequence converter, and a StatementResult hands
 * its optional QueryResult to the optional converter. AllocationSize lets a caller size a buffer
 * before Write fills it.
 */
namespace WelsaLin;
using System.Runtime.CompilerServices;

/// A row returned from a query.
internal record Row
{
    public Row(Value[] values)
    {
        this.values = values;
    }

    public Value[] values { get; init; }
}

/// FfiConverter for Row.
internal class FfiConverterTypeRow : FfiConverterRustBuffer<Row>
{
    /// <summary>
    /// Converters are reached through this shared instance rather than built per call, the same way
    /// these methods reach the converters for their own field types.
    /// </summary>
    public static FfiConverterTypeRow INSTANCE = new FfiConverterTypeRow();

    public override Row Read(BigEndianStream stream)
    {
        // A Row carries only its values, so reading one is a single sequence read, with nothing
        // before or after it in the stream.
        return new Row(
            values: FfiConverterSequenceTypeValue.INSTANCE.Read(stream));
    }

    public override int AllocationSize(Row value)
    {
        // The size is exactly the sequence's size because Write emits nothing else; a new field
        // must be added to Read, AllocationSize and Write together.
        return
            FfiConverterSequenceTypeValue.INSTANCE.AllocationSize(value.values);
    }

    public override void Write(Row value, BigEndianStream stream)
    {
        FfiConverterSequenceTypeValue.INSTANCE.Write(value.values, stream);
    }
}



/// A SQL statement with optional parameters.
internal record Statement
{
    public Statement(string sql, Value[] args)
    {
        this.sql = sql;
        this.args = args;
    }

    public string sql { get; init; }
    public Value[] args { get; init; }
}

/// FfiConverter for Statement.
internal class FfiConverterTypeStatement : FfiConverterRustBuffer<Statement>
{
    public static FfiConverterTypeStatement INSTANCE =
        new FfiConverterTypeStatement();

    public override Statement Read(BigEndianStream stream)
    {
        // Named arguments are evaluated in source order, so sql is read before args, matching the
        // order Write uses below; swapping either side would misparse the stream.
        return new Statement(
            sql: FfiConverterString.INSTANCE.Read(stream),
            args: FfiConverterSequenceTypeValue.INSTANCE.Read(stream));
    }

    public override int AllocationSize(Statement value)
    {
        // The size is the sum of the two field sizes, with nothing written between them.
        return
            FfiConverterString.INSTANCE.AllocationSize(value.sql) +
            FfiConverterSequenceTypeValue.INSTANCE.AllocationSize(value.args);
    }

    public override void Write(Statement value, BigEndianStream stream)
    {
        FfiConverterString.INSTANCE.Write(value.sql, stream);
        FfiConverterSequenceTypeValue.INSTANCE.Write(value.args, stream);
    }
}

/// Result of a `Statement`.
internal record StatementResult
{
    public StatementResult(ulong rowsAffected, QueryResult? query)
    {
        this.rowsAffected = rowsAffected;
        this.query = query;
    }

    public ulong rowsAffected { get; init; }
    public QueryResult? query { get; init; }
}

/// FfiConverter for StatementResult.
internal class FfiConverterTypeStatementResult : FfiConverterRustBuffer<StatementResult>
{
    public static FfiConverterTypeStatementResult INSTANCE =
        new FfiConverterTypeStatementResult();

    public override StatementResult Read(BigEndianStream stream)
    {
        // rowsAffected comes first as an unsigned 64-bit value, then the query; a null query is
        // left to the optional converter rather than handled here.
        return new StatementResult(
            rowsAffected: FfiConverterUInt64.INSTANCE.Read(stream),
            query: FfiConverterOptionalTypeQueryResult.INSTANCE.Read(stream));
    }

    public override int AllocationSize(StatementResult value)
    {
        return
            FfiConverterUInt64.INSTANCE.AllocationSize(value.rowsAffected) +
            FfiConverterOptionalTypeQueryResult.INSTANCE.AllocationSize(value.query);
    }

    public override void Write(StatementResult value, BigEndianStream stream)
    {
        // The write order mirrors Read: the count first, then the optional query.
        FfiConverterUInt64.INSTANCE.Write(value.rowsAffected, stream);
        FfiConverterOptionalTypeQueryResult.INSTANCE.Write(value.query, stream);
    }
}



/// Information about a database table column.
internal record TableColumnInfo
{
    public TableColumnInfo(int cid, string name, string dataType, bool notNull, string? defaultValue, bool primaryKey)
    {
        this.cid = cid;
        this.name = name;
        this.dataType = dataType;
        this.notNull = notNull;
        this.defaultValue = defaultValue;
        this.primaryKey = primaryKey;
    }

    public int cid { get; init; }
    public string name { get; init; }
    public string dataType { get; init; }
    public bool notNull { get; init; }
    public string? defaultValue { get; init; }
    public bool primaryKey { get; init; }
}

/// FfiConverter for TableColumnInfo.
internal class FfiConverterTypeTableColumnInfo : FfiConverterRustBuffer<TableColumnInfo>
{
    public static FfiConverterTypeTableColumnInfo INSTANCE =
        new FfiConverterTypeTableColumnInfo();

    public override TableColumnInfo Read(BigEndianStream stream)
    {
        // Six fields are read in declaration order: cid, name, dataType, notNull, the nullable
        // defaultValue, then primaryKey. The two booleans are not adjacent, so the reads cannot be
        // grouped by type.
        return new TableColumnInfo(
            cid: FfiConverterInt32.INSTANCE.Read(stream),
            name: FfiConverterString.INSTANCE.Read(stream),
            dataType: FfiConverterString.INSTANCE.Read(stream),
            notNull: FfiConverterBoolean.INSTANCE.Read(stream),
            defaultValue: FfiConverterOptionalString.INSTANCE.Read(stream),
            primaryKey: FfiConverterBoolean.INSTANCE.Read(stream));
    }

    public override int AllocationSize(TableColumnInfo value)
    {
        // Each field adds its own encoded size, and defaultValue is sized through the optional
        // string converter so that a null default is measured the same way it is written.
        return
            FfiConverterInt32.INSTANCE.AllocationSize(value.cid) +
            FfiConverterString.INSTANCE.AllocationSize(value.name) +
            FfiConverterString.INSTANCE.AllocationSize(value.dataType) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.notNull) +
            FfiConverterOptionalString.INSTANCE.AllocationSize(value.defaultValue) +
            FfiConverterBoolean.INSTANCE.AllocationSize(value.primaryKey);
    }

    public override void Write(TableColumnInfo value, BigEndianStream stream)
    {
        // Writes must follow the exact field order Read expects, since these methods write no
        // field names or tags that a reader could use to match fields.
        FfiConverterInt32.INSTANCE.Write(value.cid, stream);
        FfiConverterString.INSTANCE.Write(value.name, stream);
        FfiConverterString.INSTANCE.Write(value.dataType, stream);
        FfiConverterBoolean.INSTANCE.Write(value.notNull, stream);
        FfiConverterOptionalString.INSTANCE.Write(value.defaultValue, stream);
        FfiConverterBoolean.INSTANCE.Write(value.primaryKey, stream);
    }
}
