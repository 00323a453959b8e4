/*
 * Looks up and inserts safe box messages, choosing per call between the SQLite path and a V2 path
 * on the WelsaLin store through ConstantUtil.USE_TALLERA_STORE. The lookups select the same nine
 * columns, so either GetSafeBoxMessageFromReader or, after RowToDictionary,
 * GetSafeBoxMessageFromDictionary can build each result. Single-object lookups return null when
 * nothing matches, and list lookups return an empty collection. Saving inserts a row with complete
 * and display status 0 and then reads it back, so the caller receives the stored object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Data.SQLite;


using Google.Apis.Util;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Pages backwards through completed messages of the current account: up to count rows of
        /// either type with server_time at or before time, newest first.
        /// </summary>
        public ObservableCollection<Data.SafeBoxMessage> GetOlderSafeBoxMessagesByTwoTypesV2(int count, long time, int messageType1, int messageType2)
        {
            ObservableCollection<Data.SafeBoxMessage> list = new();

            // count is written into the SQL text as the LIMIT rather than bound; with time 5000, a
            // row whose server_time is exactly 5000 is included.
            string sql = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} WHERE account_id = ? AND complete_status = 1 AND " +
                $"(message_type = ? or message_type = ?) AND " +
                $"server_time <= ? ORDER BY server_time DESC LIMIT {count}";
            // Value order matches the placeholders: account from DataManager, first type, second
            // type, then time.
            var data = new WelsaLin.Value[]
            {
                        new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetAccount()),
                        new WelsaLin.Value.Integer(Convert.ToInt64(messageType1)),
                        new WelsaLin.Value.Integer(Convert.ToInt64(messageType2)),
                        new WelsaLin.Value.Integer(time)
            };
            var db = GetDBInstance();
            var result = db.Query(sql, data);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = result.rows[i];
                var record = RowToDictionary(result.columns, row);
                var fileMessage = GetSafeBoxMessageFromDictionary(record);
                list.Add(fileMessage);
            }

            return list;
        }

        /// <summary>
        /// Lists messages that have not been given an object id yet.
        /// </summary>
        public List<Data.SafeBoxMessage> GetUnSyncSafeBoxMessagesByObjectId()
        {
            if (Util.ConstantUtil.USE_TALLERA_STORE)
            {
                return GetUnSyncSafeBoxMessagesByObjectIdV2();
            }

            List<Data.SafeBoxMessage> list = new();
            SQLiteConnection conn = CreateConnection(true);

            using (SQLiteCommand command = new SQLiteCommand(conn))
            {
                // The SQLite path matches rows whose object_id is NULL.
                command.CommandText = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, " +
                $"time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} where object_id isnull;";

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Data.SafeBoxMessage fileMessage = GetSafeBoxMessageFromReader(reader);
                        list.Add(fileMessage);
                    }
                }
            }

            return list;
        }
        public List<Data.SafeBoxMessage> GetUnSyncSafeBoxMessagesByObjectIdV2()
        {
            List<Data.SafeBoxMessage> list = new();

            // The V2 path instead binds an empty text value, so it matches rows whose object_id
            // equals that value, not rows where it is NULL.
            string sql = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} where object_id = ?";
            var data = new WelsaLin.Value[]
            {
                        new WelsaLin.Value.Text(string.Empty)
            };
            var db = GetDBInstance();
            var result = db.Query(sql, data);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = result.rows[i];
                var record = RowToDictionary(result.columns, row);
                var fileMessage = GetSafeBoxMessageFromDictionary(record);
                list.Add(fileMessage);
            }

            return list;
        }

        /// <summary>
        /// Finds a message by its _id column, which holds the keepId written at save time, not by
        /// its row id.
        /// </summary>
        public Data.SafeBoxMessage GetSafeBoxMessagesByKeepId(long keepId)
        {
            if (Util.ConstantUtil.USE_TALLERA_STORE)
            {
                return GetSafeBoxMessagesByKeepIdV2(keepId);
            }
            Data.SafeBoxMessage message = null;
            SQLiteConnection conn = CreateConnection(true);

            using (SQLiteCommand command = new SQLiteCommand(conn))
            {
                command.CommandText = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, " +
                $"time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} where _id=@id;";
                command.Parameters.AddWithValue("@id", keepId);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // When several rows share the _id, the last one read wins; the V2 version
                    // below keeps the first.
                    while (reader.Read())
                    {
                        message = GetSafeBoxMessageFromReader(reader);
                    }
                }
            }

            return message;
        }

        public Data.SafeBoxMessage GetSafeBoxMessagesByKeepIdV2(long keepId)
        {
            Data.SafeBoxMessage message = null;

            string sql = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} where _id=?";
            var data = new WelsaLin.Value[]
            {
                        new WelsaLin.Value.Integer(keepId)
            };
            var db = GetDBInstance();
            var result = db.Query(sql, data);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = result.rows[i];
                var record = RowToDictionary(result.columns, row);
                message = GetSafeBoxMessageFromDictionary(record);
                break;
            }

            return message;
        }

        /// <summary>
        /// Finds a message by object_id; returns null when no row has it.
        /// </summary>
        public Data.SafeBoxMessage GetSafeBoxMessagesByObjectId(string objectId)
        {
            if (Util.ConstantUtil.USE_TALLERA_STORE)
            {
                return GetSafeBoxMessagesByObjectIdV2(objectId);
            }

            Data.SafeBoxMessage message = null;
            SQLiteConnection conn = CreateConnection(true);

            using (SQLiteCommand command = new SQLiteCommand(conn))
            {
                command.CommandText = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, " +
                $"time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} where object_id=@objectId;";
                command.Parameters.AddWithValue("@objectId", objectId);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        message = GetSafeBoxMessageFromReader(reader);
                    }
                }
            }

            return message;
        }

        public Data.SafeBoxMessage GetSafeBoxMessagesByObjectIdV2(string objectId)
        {
            Data.SafeBoxMessage message = null;

            string sql = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} where object_id=?";
            var data = new WelsaLin.Value[]
            {
                        new WelsaLin.Value.Text(objectId)
            };
            var db = GetDBInstance();
            var result = db.Query(sql, data);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = result.rows[i];
                var record = RowToDictionary(result.columns, row);
                message = GetSafeBoxMessageFromDictionary(record);
                break;
            }

            return message;
        }

        /// <summary>
        /// Lists rows with complete_status 0 and a non-empty object_id.
        /// </summary>
        public ObservableCollection<Data.SafeBoxMessage> GetSafeBoxMessagesUnfinished()
        {
            if (Util.ConstantUtil.USE_TALLERA_STORE)
            {
                return GetSafeBoxMessagesUnfinishedV2();
            }
            ObservableCollection<Data.SafeBoxMessage> list = new();
            SQLiteConnection conn = CreateConnection(true);

            using (SQLiteCommand command = new SQLiteCommand(conn))
            {
                // A NULL object_id makes the != '' test yield NULL, so those rows are excluded as
                // well.
                command.CommandText = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, " +
                $"time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} " +
                $"where complete_status=0 AND object_id!='' ;";

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Data.SafeBoxMessage fileMessage = GetSafeBoxMessageFromReader(reader);
                        list.Add(fileMessage);
                    }
                }
            }

            return list;
        }

        public ObservableCollection<Data.SafeBoxMessage> GetSafeBoxMessagesUnfinishedV2()
        {
            ObservableCollection<Data.SafeBoxMessage> list = new();

            // V2 adds ordering and keeps only the 100 newest rows by server_time; the SQLite path
            // returns every match in no set order.
            string sql = $"SELECT id, _id, message, message_type, download_status, time_of_server_recv, " +
                $"time_of_creation, server_time, object_id " +
                $"FROM {Data.SafeBoxMessage.TABLE} " +
                $"where complete_status = ? AND object_id != ? ORDER BY server_time DESC LIMIT ?";
            var data = new WelsaLin.Value[]
            {
                        new WelsaLin.Value.Integer(0),
                        new WelsaLin.Value.Text(string.Empty),
                        new WelsaLin.Value.Integer(100)
            };
            var db = GetDBInstance();
            var result = db.Query(sql, data);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = result.rows[i];
                var record = RowToDictionary(result.columns, row);
                var fileMessage = GetSafeBoxMessageFromDictionary(record);
                list.Add(fileMessage);
            }

            return list;
        }
        /// <summary>
        /// Inserts a new, incomplete message for the current account and returns it as stored, or
        /// null.
        /// </summary>
        public Data.SafeBoxMessage SaveSafeBoxMessage(long keepId, long serverTime, 
            int messageType, string msg, long time, int downloadStatus, string objectId, long createTime)
        {
            if (Util.ConstantUtil.USE_TALLERA_STORE)
            {
                return SaveSafeBoxMessageV2(keepId, serverTime, messageType, msg, time, downloadStatus, objectId, createTime);
            }

            long inserted_id = -1;
            SQLiteConnection conn = CreateConnection(true);

            using (SQLiteCommand command = new SQLiteCommand(conn))
            {
                string sql = $"INSERT INTO {Data.SafeBoxMessage.TABLE} " +
                    $"(_id, time_of_creation, server_time, message_type, " +
                    $"message, complete_status, time_of_server_recv, account_id," +
                    $" download_status, display_status, object_id, create_time ) VALUES ";
                // time_of_creation and server_time both receive serverTime; time goes to
                // time_of_server_recv and createTime to create_time, while complete_status and
                // display_status start at 0.
                sql += $"(@_id, @server_time, @server_time, @message_type, " +
                    $"@message, 0, @time_of_server_recv, @account_id, " +
                    $"@download_status, 0, @object_id, @create_time); SELECT last_insert_rowid();";
                command.CommandText = sql;

                command.Parameters.AddWithValue("@_id", keepId);
                command.Parameters.AddWithValue("@server_time", serverTime);
                command.Parameters.AddWithValue("@message_type", messageType);
                command.Parameters.AddWithValue("@message", msg);
                command.Parameters.AddWithValue("@time_of_server_recv", time);
                command.Parameters.AddWithValue("@account_id", LorraRex.Data.DataManager.GetInstance().GetAccount());
                command.Parameters.AddWithValue("@download_status", downloadStatus);
                command.Parameters.AddWithValue("@object_id", objectId);
                command.Parameters.AddWithValue("@create_time", createTime);

                // The trailing last_insert_rowid() makes ExecuteScalar return the new row's id as
                // a long.
                inserted_id = (long)command.ExecuteScalar();
            }

            if (inserted_id >= 0)
            {
                // The read-back goes through GetSafeBoxMessageById, which chooses its path by
                // USE_LETSTALK_STORE, a different flag from the one tested at the top of this
                // method.
                return GetSafeBoxMessageById(inserted_id);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The insert and the read-back are sent as one SQL string; the read-back matches on
        /// message_type and server_time rather than on the new row id, and returns the first
        /// matching row.
        /// </summary>
        public Data.SafeBoxMessage SaveSafeBoxMessageV2(long keepId, long serverTime,
            int messageType, string msg, long time, int downloadStatus, string objectId, long createTime)
        {
            Data.SafeBoxMessage message = null;

            string sql = $"INSERT INTO {Data.SafeBoxMessage.TABLE} " +
                       $"(_id, time_of_creation, server_time, message_type, " +
                       $"message, complete_status, time_of_server_recv, account_id," +
                       $" download_status, display_status, object_id, create_time) VALUES " +
                       $"(?, ?, ?, ?, " +
                       $"?, ?, ?, ?, " +
                       $"?, ?, ?, ?); SELECT id, _id, message, message_type, download_status, time_of_server_recv, time_of_creation, server_time, object_id " +
                       $"FROM {Data.SafeBoxMessage.TABLE} where message_type=? AND server_time=? LIMIT 1;";

            // Fourteen values: twelve for the INSERT columns in order, then messageType and
            // serverTime for the two placeholders of the SELECT.
            var data = new WelsaLin.Value[]
            {
                        new WelsaLin.Value.Integer(keepId),
                        new WelsaLin.Value.Integer(serverTime),
                        new WelsaLin.Value.Integer(serverTime),
                        new WelsaLin.Value.Integer(messageType),
                        new WelsaLin.Value.Text(msg),
                        new WelsaLin.Value.Integer(0),
                        new WelsaLin.Value.Integer(time),
                        new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetAccount()),
                        new WelsaLin.Value.Integer(downloadStatus),
                        new WelsaLin.Value.Integer(0),
                        new WelsaLin.Value.Text(objectId),
                        new WelsaLin.Value.Integer(createTime),
                        new WelsaLin.Value.Integer(messageType),
                        new WelsaLin.Value.Integer(serverTime)
            };

            var db = GetDBInstance();
            var result = db.Query(sql, data);
            // null is returned when the query yields no row.
            if (result.rows.Length > 0)
            {
                var row = result.rows[0];
                var record = RowToDictionary(result.columns, row);
                message = GetSafeBoxMessageFromDictionary(record);
            }
            
            return message;
        }
    }
}
