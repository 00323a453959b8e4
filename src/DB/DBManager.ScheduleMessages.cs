/*
 * Reads and writes scheduled messages and turns database rows into ScheduleMessage, TagData and
 * TagContactData objects. The three public methods without a V2 suffix check
 * ConstantUtil.USE_TALLERA_STORE. When it is set they hand off to their V2 twin, which binds every
 * value as a positional ? argument on the instance from GetDBInstance. Otherwise they open a
 * SQLite connection with CreateConnection(true) and run a command. Most row mappers come in pairs,
 * a FromReader version for SQLiteDataReader rows and a FromDictionary version for rows keyed by
 * column name, so a column change has to be made in both.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Windows.Controls;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    internal partial class DBManager
    {

        /// <summary>
        /// Returns the scheduled messages of one group whose task time is strictly later than the
        /// current millisecond clock, so a task due at exactly the current millisecond is left out.
        /// Every row is mapped as a group message, and no matching rows gives an empty collection,
        /// never null.
        /// </summary>
        public ObservableCollection<ScheduleMessage> GetGroupScheduleMessagesList(long groupId)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetGroupScheduleMessagesListV2(groupId);
            }
            ObservableCollection<ScheduleMessage> messageList = new ObservableCollection<ScheduleMessage>();
            long currentTimestamp = TimeUtil.GetCurrentMilliseconds();
            SQLiteConnection dbConnection = CreateConnection(true);
            SQLiteCommand dbCommand = new SQLiteCommand(dbConnection);
            // Only numeric values are concatenated into this SQL text. For groupId 42 and a clock
            // of 1700 the filter reads "group_id = 42 AND task_time > 1700", with the column names
            // taken from DBSchema.
            dbCommand.CommandText = "SELECT * FROM " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID + " = " + groupId + " AND " + DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME + " > " + currentTimestamp + " ;";
            SQLiteDataReader dataReader = dbCommand.ExecuteReader();
            while (dataReader.Read())
            {
                messageList.Add(GetGroupScheduleMessageFromReader(dataReader));
            }
            // The reader is closed once all rows are read, after the loop has already copied each
            // row into a ScheduleMessage.
            dataReader.Close();
            return messageList;
        }

        /// <summary>
        /// Applies the same group and future-time filter as the legacy query, but passes both
        /// values as bound arguments.
        /// </summary>
        public ObservableCollection<ScheduleMessage> GetGroupScheduleMessagesListV2(long groupId)
        {
            var messageList = new ObservableCollection<ScheduleMessage>();
            var query = $"SELECT * FROM {DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME} WHERE {DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID} = ? AND {DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME} > ?";
            // Argument order follows the ? order in the query: the group id first, then the
            // current time in milliseconds.
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(groupId), new WelsaLin.Value.Integer(TimeUtil.GetCurrentMilliseconds()) };
            var db = GetDBInstance();
            var result = db.Query(query, args);
            for (int i = 0; i < result.rows.Length; i++)
            {
                // RowToDictionary pairs the result's column names with this row's values, so the
                // mapper looks fields up by DBSchema name and does not depend on column order.
                var rowMap = RowToDictionary(result.columns, result.rows[i]);
                messageList.Add(GetGroupScheduleMessageFromDictionary(rowMap));
            }
            return messageList;
        }

        /// <summary>
        /// Writes to the same table and columns as SaveGroupScheduleMessage, with chatroomId stored
        /// in the group-id column.
        /// </summary>
        public void SaveScheduleMessage(string taskId, long chatroomId, int msgType, string oriMsg, long createTime, long taskTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveScheduleMessageV2(taskId, chatroomId, msgType, oriMsg, createTime, taskTime);
                return;
            }
            SQLiteConnection dbConnection = CreateConnection(true);
            SQLiteCommand dbCommand = new SQLiteCommand(dbConnection);
            // The two strings are bound as @taskId and @oriMsg, and the numbers are concatenated
            // into the text. REPLACE deletes any row that clashes on a unique or primary key
            // before inserting, so saving twice with the same key leaves one row.
            dbCommand.CommandText = "REPLACE INTO " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME + "(" + DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_ID + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_TYPE + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_MSG + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_CREATE_TIME + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME + ")" +
                                         " VALUES (@taskId," + chatroomId + "," + msgType + ",@oriMsg," + createTime + "," + taskTime + ");";
            dbCommand.Parameters.AddWithValue("@taskId", taskId);
            dbCommand.Parameters.AddWithValue("@oriMsg", oriMsg);
            int result = dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Same REPLACE as the legacy path, with all six values bound positionally in the column
        /// order listed in the statement.
        /// </summary>
        public void SaveScheduleMessageV2(string taskId, long chatroomId, int msgType, string oriMsg, long createTime, long taskTime)
        {
            var query = $"REPLACE INTO {DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME}({DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_ID},{DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID},{DBSchema.SCHEDULE_GROUP_MESSAGE_TYPE},{DBSchema.SCHEDULE_GROUP_MESSAGE_MSG},{DBSchema.SCHEDULE_GROUP_MESSAGE_CREATE_TIME},{DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME})" +
                                         " VALUES (?,?,?,?,?,?)";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(taskId), new WelsaLin.Value.Integer(chatroomId), new WelsaLin.Value.Integer(msgType), new WelsaLin.Value.Text(oriMsg), new WelsaLin.Value.Integer(createTime), new WelsaLin.Value.Integer(taskTime) };
            var db = GetDBInstance();
            db.Execute(query, args);
        }

        /// <summary>
        /// Same statement and binding as SaveScheduleMessage. The id here is named groupId and goes
        /// into the same group-id column.
        /// </summary>
        public void SaveGroupScheduleMessage(string taskId, long groupId, int msgType, string oriMsg, long createTime, long taskTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveGroupScheduleMessageV2(taskId, groupId, msgType, oriMsg, createTime, taskTime);
                return;
            }
            SQLiteConnection dbConnection = CreateConnection(true);
            SQLiteCommand dbCommand = new SQLiteCommand(dbConnection);
            dbCommand.CommandText = "REPLACE INTO " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME + "(" + DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_ID + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_TYPE + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_MSG + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_CREATE_TIME + "," + DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME + ")" +
                                         " VALUES (@taskId," + groupId + "," + msgType + ",@oriMsg," + createTime + "," + taskTime + ");";
            dbCommand.Parameters.AddWithValue("@taskId", taskId);
            dbCommand.Parameters.AddWithValue("@oriMsg", oriMsg);
            int result = dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// The argument array must keep the column order of the INSERT list: task id, group id,
        /// type, message, create time, task time.
        /// </summary>
        public void SaveGroupScheduleMessageV2(string taskId, long groupId, int msgType, string oriMsg, long createTime, long taskTime)
        {
            var query = $"REPLACE INTO {DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME}({DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_ID},{DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID},{DBSchema.SCHEDULE_GROUP_MESSAGE_TYPE},{DBSchema.SCHEDULE_GROUP_MESSAGE_MSG},{DBSchema.SCHEDULE_GROUP_MESSAGE_CREATE_TIME},{DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME})" +
                                         " VALUES (?,?,?,?,?,?)";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(taskId), new WelsaLin.Value.Integer(groupId), new WelsaLin.Value.Integer(msgType), new WelsaLin.Value.Text(oriMsg), new WelsaLin.Value.Integer(createTime), new WelsaLin.Value.Integer(taskTime) };
            var db = GetDBInstance();
            db.Execute(query, args);
        }

        /// <summary>
        /// Mixes the literal column names task_id, msg and create_time with
        /// DBSchema.SCHEDULE_MESSAGE_* names, and passes false as the last argument where the group
        /// mappers pass true. A NULL numeric column turns into an empty string through
        /// DBNull.ToString(), and the Parse call then throws a FormatException.
        /// </summary>
        private ScheduleMessage GetScheduleMessageFromReader(SQLiteDataReader dataReader)
        {
            return new ScheduleMessage(dataReader["task_id"].ToString(), long.Parse(dataReader[DBSchema.SCHEDULE_MESSAGE_CHATROOM_ID].ToString()), int.Parse(dataReader[DBSchema.SCHEDULE_MESSAGE_TYPE].ToString()),
                dataReader["msg"].ToString(), long.Parse(dataReader["create_time"].ToString()), long.Parse(dataReader[DBSchema.SCHEDULE_MESSAGE_TASK_TIME].ToString()), false);
        }

        /// <summary>
        /// Dictionary twin of GetScheduleMessageFromReader using the same keys. A key missing from
        /// rowMap throws a KeyNotFoundException from the Dictionary indexer.
        /// </summary>
        private ScheduleMessage GetScheduleMessageFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
        {
            return new ScheduleMessage(
                GetStringValue(rowMap["task_id"]), GetLongValue(rowMap[DBSchema.SCHEDULE_MESSAGE_CHATROOM_ID]), GetIntValue(rowMap[DBSchema.SCHEDULE_MESSAGE_TYPE]),
                GetStringValue(rowMap["msg"]), GetLongValue(rowMap["create_time"]), GetLongValue(rowMap[DBSchema.SCHEDULE_MESSAGE_TASK_TIME]), false);
        }

        /// <summary>
        /// Reads every field through the DBSchema.SCHEDULE_GROUP_MESSAGE_* names that
        /// GetGroupScheduleMessagesList selects on, and flags the result with true.
        /// </summary>
        private ScheduleMessage GetGroupScheduleMessageFromReader(SQLiteDataReader dataReader)
        {
            return new ScheduleMessage(dataReader[DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_ID].ToString(), long.Parse(dataReader[DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID].ToString()), int.Parse(dataReader[DBSchema.SCHEDULE_GROUP_MESSAGE_TYPE].ToString()),
                dataReader[DBSchema.SCHEDULE_GROUP_MESSAGE_MSG].ToString(), long.Parse(dataReader[DBSchema.SCHEDULE_GROUP_MESSAGE_CREATE_TIME].ToString()), long.Parse(dataReader[DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME].ToString()), true);
        }

        /// <summary>
        /// This is the mapper used by GetGroupScheduleMessagesListV2, so its keys must match the
        /// column names that the store returns.
        /// </summary>
        private ScheduleMessage GetGroupScheduleMessageFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
        {
            return new ScheduleMessage(
                GetStringValue(rowMap[DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_ID]), GetLongValue(rowMap[DBSchema.SCHEDULE_GROUP_MESSAGE_GROUP_ID]), GetIntValue(rowMap[DBSchema.SCHEDULE_GROUP_MESSAGE_TYPE]),
                GetStringValue(rowMap[DBSchema.SCHEDULE_GROUP_MESSAGE_MSG]), GetLongValue(rowMap[DBSchema.SCHEDULE_GROUP_MESSAGE_CREATE_TIME]), GetLongValue(rowMap[DBSchema.SCHEDULE_GROUP_MESSAGE_TASK_TIME]), true);
        }

        /// <summary>
        /// Builds a TagData from id, name, member count and status, in that constructor order. Each
        /// numeric field goes through ToString() and Parse, so a NULL numeric column throws.
        /// </summary>
        private TagData GetTagDataFromReader(SQLiteDataReader dataReader)
        {
            return new TagData(long.Parse(dataReader[DBSchema.TAG_ID].ToString()), dataReader[DBSchema.TAG_NAME].ToString(), int.Parse(dataReader[DBSchema.TAG_MEMBER_COUNT].ToString()), int.Parse(dataReader[DBSchema.TAG_STATUS].ToString()));
        }

        private TagData GetTagDataFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
        {
            return new TagData(GetLongValue(rowMap[DBSchema.TAG_ID]), GetStringValue(rowMap[DBSchema.TAG_NAME]), GetIntValue(rowMap[DBSchema.TAG_MEMBER_COUNT]), GetIntValue(rowMap[DBSchema.TAG_STATUS]));
        }

        /// <summary>
        /// The two optional fields come from different columns depending on the contact type. With
        /// type 1 they come from chatroom_id and favorite_status; with any other type they come
        /// from contact_id and group_id.
        /// </summary>
        private TagContactData GetTagContactDataFromReader(SQLiteDataReader dataReader)
        {
            int contactType = int.Parse(dataReader[DBSchema.TAG_CONTACT_TYPE].ToString());
            int groupId = 0;
            int favoriteId = 0;
            // Any failure here is swallowed: a missing column, a non-numeric value, or an id above
            // int.MaxValue. A field that did not parse stays 0, but if only the second parse
            // fails, groupId keeps the value already read.
            try
            {
                groupId = contactType == 1 ? int.Parse(dataReader["chatroom_id"].ToString()) : int.Parse(dataReader["contact_id"].ToString());
                favoriteId = (contactType == 1 ? int.Parse(dataReader["favorite_status"].ToString()) : int.Parse(dataReader["group_id"].ToString()));
            }
            catch { }

            // The last argument is true for any nonzero favoriteId. For example, type 1 with
            // favorite_status "2" gives true, and a failed parse gives false.
            return new TagContactData(long.Parse(dataReader[DBSchema.TAG_CONTACT_ID].ToString()), dataReader[DBSchema.TAG_CONTACT_USER_NAME].ToString(), long.Parse(dataReader[DBSchema.TAG_CONTACT_USER_ID].ToString()), contactType, int.Parse(dataReader[DBSchema.TAG_STATUS].ToString()), groupId, favoriteId == 0 ? false : true);
        }



    }
}
