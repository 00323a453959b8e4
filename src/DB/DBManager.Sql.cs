/*
 * Wraps the SQLite access DBManager uses: a statement, an insert that returns its row id, a row
 * reader and a scalar query, all bound through AddParameters from flat name-value argument lists.
 * Each runs its command on CreateConnection(true) and turns any exception into a debug log plus a
 * neutral result (0, -1, an empty or partial list, or null) instead of throwing. The two writers
 * hold dbLock and set isBusy while they run; the two readers take neither. NotInCondition builds a
 * parameterised filter whose arguments the caller passes on to these methods.
 */
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        // Runs one statement on the SQLite database; args are parameter names and values in turn ("@id", id, ...).
        private int ExecuteSql(string sql, params object[] args)
        {
            // isBusy is set and cleared inside the lock, so it reads true only while one writer is
            // running.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    SQLiteConnection connection = CreateConnection(true);
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        AddParameters(command, args);
                        // Returns the affected row count; since a failure also returns 0, a caller
                        // cannot tell it apart from a statement that matched no rows.
                        return command.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "ExecuteSql: " + e.Message + " " + e.StackTrace);
                    return 0;
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        // Inserts one row and returns its id, -1 when it fails.
        private long InsertSql(string sql, params object[] args)
        {
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    SQLiteConnection connection = CreateConnection(true);
                    using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    {
                        AddParameters(command, args);
                        command.ExecuteNonQuery();
                        // LastInsertRowId is read from the connection that just ran the insert,
                        // still inside the lock.
                        return connection.LastInsertRowId;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "InsertSql: " + e.Message + " " + e.StackTrace);
                    return -1;
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        // Reads the rows a query returns, each with read.
        private List<T> QuerySql<T>(string sql, Func<SQLiteDataReader, T> read, params object[] args)
        {
            List<T> list = new List<T>();
            try
            {
                SQLiteConnection connection = CreateConnection(true);
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    AddParameters(command, args);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows read before an exception stay in the list, so a failure part
                            // way through returns the rows gathered so far.
                            list.Add(read(reader));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "QuerySql: " + e.Message + " " + e.StackTrace);
            }
            return list;
        }

        // The first column of the first row a query returns, or null.
        private object ScalarSql(string sql, params object[] args)
        {
            try
            {
                SQLiteConnection connection = CreateConnection(true);
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                {
                    AddParameters(command, args);
                    object value = command.ExecuteScalar();
                    // ExecuteScalar gives null when there is no row and DBNull for a NULL column;
                    // both reach the caller as null.
                    return value is DBNull ? null : value;
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "ScalarSql: " + e.Message + " " + e.StackTrace);
                return null;
            }
        }

        // " WHERE column NOT IN (@p0, @p1, ...)" for the values (nothing when there are none); adds the parameters to args
        private static string NotInCondition<T>(string column, IList<T> values, List<object> args)
        {
            if (values == null || values.Count == 0)
            {
                return "";
            }
            List<string> names = new List<string>();
            for (int i = 0; i < values.Count; i++)
            {
                // For values [7, 9] this yields " WHERE col NOT IN (@p0,@p1)" and appends "@p0",
                // 7, "@p1", 9 to args; names always start at @p0, so other parameters in the same
                // statement need different names.
                names.Add("@p" + i);
                args.Add("@p" + i);
                args.Add(values[i]);
            }
            return " WHERE " + column + " NOT IN (" + string.Join(",", names) + ")";
        }

        private static void AddParameters(SQLiteCommand command, object[] args)
        {
            // Arguments are read in pairs; an odd trailing name has no value and is skipped, and a
            // null value is bound as DBNull.Value, so ("@id", 5, "@name", null) binds @id = 5 and
            // @name = NULL.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
            }
        }
    }
}
