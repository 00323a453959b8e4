/*
 * Brings the local SQLite schema from version 81 up to 84 by adding columns, and provides helpers
 * that turn `Value` objects from query results into plain .NET values. Each migration step checks
 * for one column before running a pair of ALTER TABLE statements. The 82→83 and 83→84 steps branch
 * on ConstantUtil.USE_LETSTALK_STORE and run the same SQL either through a LetstalkDb instance or
 * through a direct SQLiteCommand. The string, long and int readers all build on GetValueData.
 * GetSelfLastGroupMessageTime looks up the caller's newest message time in a group and hands off
 * to a V2 method when the store flag is set.
 */
using log4net.Appender;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Controls;
using System.Security.Cryptography;
using JWT.Builder;
using JWT;
using JWT.Serializers;
using JWT.Algorithms;
using System.Net.NetworkInformation;
using System.Diagnostics;
using WelsaLin;
using System.Text.RegularExpressions;
using GroupType = LorraRex.Util.ConstantUtil.GroupType;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Adds two pairs of columns to message_history. Each pair is guarded by a check on its
        /// first column only, so the companion column is added only together with that column.
        /// Every exception is logged at debug level and swallowed, so a failing ALTER skips the
        /// rest of the try block and the caller is not told.
        /// </summary>
        private void From_81_To_82()
        {
            try
            {
                SQLiteConnection connection = CreateConnection();
                SQLiteCommand command = new SQLiteCommand(connection);
                if (!CheckColumnExists(command, DB.DBSchema.MESSAGE_HISTORY_TABLE, "need_translation"))
                {
                    // The NOT NULL columns carry a DEFAULT because SQLite rejects ADD COLUMN with
                    // NOT NULL on an existing table unless a non-null default is given.
                    command.CommandText = "ALTER TABLE message_history ADD need_translation integer DEFAULT 0 NOT NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE message_history ADD need_translation_subject text NOT NULL DEFAULT '' ";
                    command.ExecuteNonQuery();
                }
                if (!CheckColumnExists(command, DB.DBSchema.MESSAGE_HISTORY_TABLE, "need_translation_message"))
                {
                    command.CommandText = "ALTER TABLE message_history ADD need_translation_message integer DEFAULT 0 NOT NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE message_history ADD need_translation_message_subject text NOT NULL DEFAULT '' ";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is written to the log; the exception message is not.
                LogUtil.GetInstance().Debug(typeof(DB.DBManager), "Exception " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Adds update_time and update_time_subject to both group_members and group_info. One try
        /// block covers both tables in each branch, so a failure on group_members also skips
        /// group_info.
        /// </summary>
        private void From_82_To_83()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                try
                {
                    LetstalkDb db = GetDBInstance();
                    // These statements bind no parameters, so an empty array is passed to Execute.
                    Value[] values = new Value[0];

                    if (!CheckColumnExists(db, DB.DBSchema.GROUP_MEMBERS_TABLE, "update_time"))
                    {
                        string sql = "ALTER TABLE group_members ADD update_time integer DEFAULT 0 NOT NULL";
                        db.Execute(sql, values);
                        sql = "ALTER TABLE group_members ADD update_time_subject text NOT NULL DEFAULT ''";
                        db.Execute(sql, values);
                    }

                    if (!CheckColumnExists(db, DB.DBSchema.GROUP_INFO_TABLE, "update_time"))
                    {
                        string sql = "ALTER TABLE group_info ADD update_time integer DEFAULT 0 NOT NULL";
                        db.Execute(sql, values);
                        sql = "ALTER TABLE group_info ADD update_time_subject text NOT NULL DEFAULT ''";
                        db.Execute(sql, values);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DB.DBManager), "Exception " + ex.StackTrace);
                }

                // Returning here keeps the direct SQLite path below from also running when the
                // LetstalkDb store is in use.
                return;
            }

            try
            {

                SQLiteConnection connection = CreateConnection();
                SQLiteCommand command = new SQLiteCommand(connection);
                if (!CheckColumnExists(command, DB.DBSchema.GROUP_MEMBERS_TABLE, "update_time"))
                {
                    command.CommandText = "ALTER TABLE group_members ADD update_time integer DEFAULT 0 NOT NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE group_members ADD update_time_subject text NOT NULL DEFAULT ''";
                    command.ExecuteNonQuery();
                }
                if (!CheckColumnExists(command, DB.DBSchema.GROUP_INFO_TABLE, "update_time"))
                {
                    command.CommandText = "ALTER TABLE group_info ADD update_time integer DEFAULT 0 NOT NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE group_info ADD update_time_subject text NOT NULL DEFAULT ''";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DB.DBManager), "Exception " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Adds the two text subject columns to message_history, gated only on whether
        /// need_translation_subject is missing.
        /// </summary>
        private void From_83_To_84()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                try
                {
                    LetstalkDb db = GetDBInstance();
                    Value[] values = new Value[0];

                    if (!CheckColumnExists(db, DB.DBSchema.MESSAGE_HISTORY_TABLE, "need_translation_subject"))
                    {
                        string sql = "ALTER TABLE message_history ADD need_translation_subject text NOT NULL DEFAULT ''";
                        db.Execute(sql, values);
                        sql = "ALTER TABLE message_history ADD need_translation_message_subject text NOT NULL DEFAULT ''";
                        db.Execute(sql, values);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DB.DBManager), "Exception " + ex.StackTrace);
                }
                return;
            }

            try
            {
                SQLiteConnection connection = CreateConnection();
                SQLiteCommand command = new SQLiteCommand(connection);
                if (!CheckColumnExists(command, DB.DBSchema.MESSAGE_HISTORY_TABLE, "need_translation_subject"))
                {
                    command.CommandText = "ALTER TABLE message_history ADD need_translation_subject text NOT NULL DEFAULT ''";
                    command.ExecuteNonQuery();
                    command.CommandText = "ALTER TABLE message_history ADD need_translation_message_subject text NOT NULL DEFAULT ''";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DB.DBManager), "Exception " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Unwraps a Value into its payload by type pattern matching. Value.Null, any unlisted
        /// subclass and a null reference all yield null, since type patterns never match null and
        /// control falls to default.
        /// </summary>
        private object GetValueData(Value value)
        {
            object val = null;
            switch (value)
            {
                case Value.Null _:
                    val = null;
                    break;
                case Value.Integer integer:
                    val = integer.value;
                    break;
                case Value.Real real:
                    val = real.value;
                    break;
                case Value.Text text:
                    val = text.value;
                    break;
                case Value.Blob blob:
                    val = blob.value;
                    break;
                default:
                    val = null;
                    break;
            }

            return val;
        }

        private string GetStringValue(Value value)
        {
            // A null payload gives an empty string; any other payload gives its ToString, for
            // example an Integer holding 42 becomes "42".
            return GetValueData(value)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Casting object to long is an unboxing cast, so it works only when the payload is boxed
        /// as a long. Any other boxed type throws, the exception is swallowed and 0 is returned,
        /// which cannot be told apart from a stored 0.
        /// </summary>
        private long GetLongValue(Value value)
        {
            long val = 0;
            try
            {
                var data = GetValueData(value);
                if (data != null)
                {
                    val = (long)data;
                }
            }
            catch (Exception)
            {

            }

            return val;
        }

        private int GetIntValue(Value value)
        {
            int val = default;
            try
            {
                var data = GetValueData(value);
                if (data != null)
                {
                    // Convert.ToInt32 throws OverflowException for values outside the int range.
                    // For example, 3000000000 is caught and the method returns the default 0.
                    val = Convert.ToInt32((long)data);
                }
            }
            catch (Exception)
            {

            }

            return val;
        }

        /// <summary>
        /// Pulls an error code out of an exception message. The regex captures the first run of
        /// digits that directly follows "(" and is followed by whitespace, so "error (19
        /// constraint)" gives 19. The method returns -1 when nothing matches, when the digits
        /// overflow int, or when message is null, because Regex.Match then throws and the exception
        /// is caught.
        /// </summary>
        private int GetExceptionErrorCode(string message)
        {
            int val = -1;
            try
            {
                var match = Regex.Match(message, "\\((\\d+)\\s+");
                if (match.Success && int.TryParse(match.Groups[1].Value, out int code))
                {
                    val = code;
                }
            }
            catch (Exception)
            {

            }

            return val;
        }

        /// <summary>
        /// Scans columns in order for the first exact, case-sensitive name match and returns the
        /// row value at that position. It returns null if any input is null or empty, if the name
        /// is not found, or if the row has fewer values than that index.
        /// </summary>
        private Value GetValueByColumnName(QueryResult? result, Row? row, string? columnName)
        {
            if (result == null || row == null || string.IsNullOrEmpty(columnName))
            {
                return null;
            }

            for (int i = 0; i < result.columns.Length; i++)
            {
                if (result.columns[i].name == columnName)
                {
                    if (i < row.values.Length)
                    {
                        return row.values[i];
                    }
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Keys each row value by its column name. When names repeat, the first occurrence wins.
        /// Unlike GetValueByColumnName there is no bounds check, so a row with fewer values than
        /// columns throws IndexOutOfRangeException.
        /// </summary>
        private Dictionary<string, Value> RowToDictionary(ColumnMeta[] columns, Row row)
        {
            var dict = new Dictionary<string, Value>();
            for (int i = 0; i < columns.Length; i++)
            {
                if (!dict.ContainsKey(columns[i].name))
                {
                    dict.Add(columns[i].name, row.values[i]);
                }
            }
            return dict;
        }

        /// <summary>
        ///  그룹방에 마지막으로 발송된 메세지 시간을 가져온다.
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns>그룹방에 마지막으로 발송된 메세지 시간</returns>
        public long GetSelfLastGroupMessageTime(long groupId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSelfLastGroupMessageTimeV2(groupId);
            }

            long lastTime = 0;
            string selfAccount = DataManager.GetInstance().GetAccount();

            // 그룹 익명체크
            GroupInfo? groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
            // In anonymous groups the sender is matched against the group's AnonymousName instead
            // of the account, so the query finds messages posted under that alias.
            if (groupInfo != null)
            {
                if (groupInfo.GroupType == (int)GroupType.ANONYMOUS)
                {
                    selfAccount = groupInfo.AnonymousName;
                }
            }

            // The query keeps only supported message types and drops rows whose delete type is
            // EXIT_READER or ALL. Group id and sender are bound as parameters, while the type list
            // and delete values are concatenated into the text. DESC with LIMIT 1 returns at most
            // the newest row.
            string sql = "SELECT " + DBSchema.MessageTable.MESSAGE_TIME + " FROM "
                        + DBSchema.MESSAGE_HISTORY_TABLE + " WHERE "
                        + DBSchema.MessageTable.GROUP_ID + " = @" + DBSchema.MessageTable.GROUP_ID + " AND "
                        + DBSchema.MessageTable.MESSAGE_TYPE + " IN (" + DBSchema.GetSupportMessageTypes() + ") AND "
                        + DBSchema.MessageTable.DELETE_TYPE + " != " + (int)Message.DeleteType.EXIT_READER + " AND "
                        + DBSchema.MessageTable.DELETE_TYPE + " != " + (int)Message.DeleteType.ALL + " AND "
                        + DBSchema.MessageTable.FROM + " = @from "
                        + " ORDER BY " + DBSchema.MessageTable.MESSAGE_TIME + " DESC LIMIT 1;";

            var connection = CreateConnection();
            SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = sql;
            command.Parameters.AddWithValue("@" + DBSchema.MessageTable.GROUP_ID, groupId);
            command.Parameters.AddWithValue("@from", selfAccount);

            var reader = command.ExecuteReader();
            // The loop runs at most once, so no matching row leaves lastTime at 0. No try
            // surrounds this read, so a parse or database exception reaches the caller.
            while (reader.Read())
            {
                lastTime = long.Parse(reader[DBSchema.MessageTable.MESSAGE_TIME].ToString());
            }
            reader.Close();

            return lastTime;
        }
    }
}
