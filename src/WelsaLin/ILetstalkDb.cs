/*
 * Database contract with explicit begin, commit and rollback, SQL execution and queries with
 * argument arrays, batched statements returning an array of results, rekeying, and copying to a
 * keyed file.
 */
using System;
using System.Runtime.CompilerServices;



namespace WelsaLin { 
internal interface ILetstalkDb {
    
    void BeginTransaction();
    
    void ChangePassword(string newKey);
    
    void CloneTo(string filepath, string key);
    
    void CommitTransaction();
    
    void Execute(string sql, Value[] args);
    
    StatementResult[] ExecuteBatch(Statement[] statements);
    
    TableColumnInfo[] GetColumnInfo(string table);
    
    QueryResult Query(string sql, Value[] args);
    
    void RollbackTransaction();
}
}
