/*
 * Interface to a database handle with transaction begin, commit and rollback, single statements
 * with Value arguments, statement batches, queries and per-table column info.
 */
using System.Runtime.CompilerServices;

namespace uniffi.tallera_store;

internal interface ITalleraDb
{
    public void BeginTransaction();
    public void CommitTransaction();
    public void Execute(string sql, Value[] args);
    public StatementResult[] ExecuteBatch(Statement[] statements);
    public TableColumnInfo[] GetColumnInfo(string table);
    public QueryResult Query(string sql, Value[] args);
    public void RollbackTransaction();
}
