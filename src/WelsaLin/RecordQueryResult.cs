/*
 * Carries a query's column metadata and row data as two arrays in an immutable record, and
 * converts it to and from a BigEndianStream. The converter writes the columns sequence first and
 * the rows sequence second, using the sequence converters for ColumnMeta and Row. The record's
 * equality, hashing and copying act on the array references themselves, not on their contents.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using CallbackStatus=System.Int32;
using Handle=System.UInt64;
namespace WelsaLin {
internal record QueryResult {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ColumnMeta[] _columns;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly Row[] _rows;
    /// <summary>
    /// The arrays are stored as passed, without copying, so later changes the caller makes to their
    /// elements are visible through this record.
    /// </summary>
    public QueryResult(ColumnMeta[] columns, Row[] rows) {
        this._columns = columns;
        this._rows = rows;
    }

    virtual protected System.Type EqualityContract => typeof(QueryResult);
    public ColumnMeta[] columns {
        get { return _columns; }
        init { _columns = value; }
    }
    public Row[] rows {
        get { return _rows; }
        init { _rows = value; }
    }

    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("QueryResult");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    virtual protected bool PrintMembers(StringBuilder builder) {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("columns = ");
        // StringBuilder.Append(object) calls the array's ToString, which yields its type name (for
        // example "ColumnMeta[]") rather than its elements.
        builder.Append(columns);
        builder.Append(", rows = ");
        builder.Append(rows);
        return true;
    }
    public override int GetHashCode() {
        // Arrays do not override GetHashCode, so the hash depends on which array instances are
        // held, not on the values they contain.
        return (EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<ColumnMeta[]>.Default.GetHashCode(_columns)) * -1521134295 + EqualityComparer<Row[]>.Default.GetHashCode(_rows);
    }

    virtual public bool Equals(QueryResult? other) {
        if ((object)this == other) return true;
        if ((object)other == null) return false;
        // Array equality here is reference equality. Two results whose columns and rows hold
        // identical data in separate arrays compare unequal.
        return EqualityContract == other.EqualityContract && EqualityComparer<ColumnMeta[]>.Default.Equals(_columns, other._columns) && EqualityComparer<Row[]>.Default.Equals(_rows, other._rows);
    }
    /// <summary>
    /// A with expression copies only the references, so the copy and the original share the same
    /// column and row arrays.
    /// </summary>
    protected QueryResult(QueryResult original) {
        this._columns = original._columns;
        this._rows = original._rows;
    }
    public void Deconstruct(out ColumnMeta[] columns, out Row[] rows) {
        columns = this.columns;
        rows = this.rows;
    }
}
class FfiConverterTypeQueryResult: FfiConverterRustBuffer<QueryResult> {
    public static FfiConverterTypeQueryResult INSTANCE = new FfiConverterTypeQueryResult();

    /// <summary>
    /// Named arguments do not change evaluation order. The columns sequence is read before the rows
    /// sequence, matching the order used in Write.
    /// </summary>
    override public QueryResult Read(BigEndianStream stream) {
        return new QueryResult(
            columns: FfiConverterSequenceTypeColumnMeta.INSTANCE.Read(stream),
            rows: FfiConverterSequenceTypeRow.INSTANCE.Read(stream)
        );
    }

    override public int AllocationSize(QueryResult value) {
        return 
            FfiConverterSequenceTypeColumnMeta.INSTANCE.AllocationSize(value.columns) +
            FfiConverterSequenceTypeRow.INSTANCE.AllocationSize(value.rows);
    }

    public override void Write(QueryResult value, BigEndianStream stream) {
            FfiConverterSequenceTypeColumnMeta.INSTANCE.Write(value.columns, stream);
            FfiConverterSequenceTypeRow.INSTANCE.Write(value.rows, stream);
    }
}
}
