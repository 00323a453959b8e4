/*
 * Builds PostFileData objects from query results and updates call and edited-message rows in the
 * chatLog table. Each update method first checks ConstantUtil.USE_LETSTALK_STORE. When it is set,
 * the call is handed to a V2 method that binds positional "?" values through the handle returned
 * by GetDBInstance. Otherwise the method takes dbLock, opens a connection with
 * CreateConnection(true) and runs a SQLiteCommand with named parameters. Both paths raise the
 * shared isBusy flag and clear it in finally, and both log exceptions at debug level instead of
 * rethrowing, so a failed write gives the caller no signal.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {

        /// <summary>
        /// Every numeric column is read with ToString and then parsed, so a DBNull value (which
        /// prints as "") or a non-numeric value throws FormatException, and an unknown column name
        /// also throws; duration is passed on as text. Account id, account and the Nickname setting
        /// come from the DataManager singleton, not from the row.
        /// </summary>
        public PostFileData GetPostFileDataFromReader(SQLiteDataReader dataReader, string thumbPath)
        {
            var postFileData = new PostFileData(long.Parse(dataReader["id"].ToString()), long.Parse(dataReader["createdTime"].ToString()),
                dataReader["localPath"].ToString(), dataReader["mime"].ToString(),
                DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetAccount(),
                dataReader["nickname"].ToString(), long.Parse(dataReader["fileSize"].ToString()), thumbPath,
                DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                dataReader["fromUserNickname"].ToString(), (dataReader["duration"].ToString()),
                int.Parse(dataReader["thumbnailWidth"].ToString()), int.Parse(dataReader["thumbnailHeight"].ToString()));

            return postFileData;
        }

        /// <summary>
        /// Reads the row from a map of column name to Value through the GetLongValue,
        /// GetStringValue and GetIntValue helpers, so a key missing from rowMap throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        public PostFileData GetPostFileDataFromDictionary(Dictionary<string, Value> rowMap, string thumbPath)
        {
            var postFileData = new PostFileData(
                GetLongValue(rowMap["id"]),
                GetLongValue(rowMap["createdTime"]),
                GetStringValue(rowMap["nickname"]),
                GetStringValue(rowMap["mime"]),
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetAccount(),
                GetStringValue(rowMap["nickname"]),
                GetLongValue(rowMap["nickname"]),
                thumbPath,
                DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                GetStringValue(rowMap["nickname"]),
                GetStringValue(rowMap["duration"]),
                GetIntValue(rowMap["height"]),
                GetIntValue(rowMap["width"])
            );

            return postFileData;
        }

        /// <summary>
        /// Writes the call duration as text into hash_body, so 125 is stored as "125". The same
        /// statement stores status, server time and global id, and puts uuid into session_key, for
        /// the chatLog row with this id.
        /// </summary>
        public void UpdateCallMessage(long id, long duaration, int status, long serverTime, long globalId, string uuid)
        {
            // The early return means the locked path below runs only when the flag is off.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateCallMessageV2(id, duaration, status, serverTime, globalId, uuid);
                return;
            }
            // dbLock serializes this write with the other legacy writers that lock the same
            // object.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var dbWriteConnection = CreateConnection(true);
                    var query = "UPDATE chatLog SET hash_body = @hash_body, message_status = @message_status , server_time = @server_time, global_id = @global_id, session_key=@session_key " +
                        "WHERE id = @id";


                    var command = new SQLiteCommand(dbWriteConnection)
                    {
                        CommandText = query
                    };
                    command.Parameters.AddWithValue("@hash_body", duaration.ToString());
                    command.Parameters.AddWithValue("@message_status", status);
                    command.Parameters.AddWithValue("@server_time", serverTime);
                    command.Parameters.AddWithValue("@global_id", globalId);
                    command.Parameters.AddWithValue("@session_key", uuid);
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    // Only the stack trace is logged, not the exception message, and the method
                    // returns normally.
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally { isBusy = false; }
            }
        }

        /// <summary>
        /// Runs the same update as the legacy path without taking dbLock. The array order must
        /// follow the ? placeholders: duration text, status, server time, global id, uuid, then id.
        /// </summary>
        public void UpdateCallMessageV2(long id, long duration, int status, long serverTime, long globalId, string uuid)
        {
            try
            {
                isBusy = true;
                var query = "UPDATE chatLog SET hash_body = ?, message_status = ? , server_time = ?, global_id = ?, session_key=? " +
                    "WHERE id = ?";

                var parameters = new Value[]
                {
                    new Value.Text(duration.ToString()),
                    new Value.Integer(status),
                    new Value.Integer(serverTime),
                    new Value.Integer(globalId),
                    new Value.Text(uuid),
                    new Value.Integer(id),
                };

                var db = GetDBInstance();
                db.Execute(query, parameters);

            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), $"[updateCallMessageV2] Exception :: {exception.StackTrace}");
            }
            finally { isBusy = false; }
        }

        public void EditMessage(long id, int hash_type, int status, string msg, long serverTime, string hash_content_key = "", long hash_id = -1)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                EditMessageV2(id, hash_type, status, msg, serverTime, hash_content_key, hash_id);
                return;
            }
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var dbWriteConnection = CreateConnection(true);
                    var query = "UPDATE chatLog SET hash_type = @hash_type, message_status = @message_status , body = @body, server_time = @server_time ";
                    if (hash_id != -1)
                    {
                        query = query + "where id = " + hash_id.ToString();
                        query += " OR hash_content_key = @hash_content_key";
                    }
                    else if (hash_content_key != "")
                    {
                        query += " where hash_content_key = @hash_content_key";
                    }
                    else
                    {
                        query += " where id = @id";
                    }
                    query += ";";
                    var command = new SQLiteCommand(dbWriteConnection)
                    {
                        CommandText = query
                    };

                    command.Parameters.AddWithValue("@hash_type", hash_type);
                    command.Parameters.AddWithValue("@message_status", status);
                    command.Parameters.AddWithValue("@body", msg);
                    command.Parameters.AddWithValue("@server_time", serverTime);
                    // @hash_content_key is bound only in the two branches whose WHERE clause uses
                    // it, while @id is bound in every branch even though only the last branch
                    // refers to it.
                    if (hash_id != -1 || hash_content_key != "")
                    {
                        command.Parameters.AddWithValue("@hash_content_key", hash_content_key);
                    }
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();

                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally { isBusy = false; }
            }
        }

        /// <summary>
        /// Always targets WHERE id = ? and also overwrites the hash_content_key column, with ""
        /// when the argument is left out. A hash_id other than -1 adds "AND id &lt;&gt; hash_id".
        /// With id 7 and hash_id 7 no row changes; with id 7 and hash_id 9, row 7 is updated.
        /// </summary>
        public void EditMessageV2(long id, int hash_type, int status, string msg, long serverTime, string hash_content_key = "", long hash_id = -1)
        {
            try
            {
                isBusy = true;
                var sql = "UPDATE chatLog SET hash_type = ?, message_status = ? , body = ?, server_time = ?, hash_content_key = ?  WHERE id = ?";
                Value[] parameters;

                if (hash_id != -1)
                {
                    sql = $"{sql} AND id <> {hash_id}";
                }
                sql += ";";

                parameters = new Value[]
                {
                    new Value.Integer(hash_type),
                    new Value.Integer(status),
                    new Value.Text(msg),
                    new Value.Integer(serverTime),
                    new Value.Text(hash_content_key),
                    new Value.Integer(id),
                };

                var db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception exception)
            {
                // Logs the exception message here, where the legacy path logs the stack trace.
                LogUtil.GetInstance().Debug(typeof(DBManager), $"[editMessageV2] Exception :: {exception.Message}");
            }
            finally { isBusy = false; }
        }

        /// <summary>
        /// Uses the same three-way row selection on chatLog as EditMessage, and hands the call to
        /// EditGroupMessageV2 when USE_LETSTALK_STORE is set.
        /// </summary>
        public void EditGroupMessage(long id, int hash_type, int status, string msg, long serverTime,
            string hash_content_key = "", long hash_id = -1)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                EditGroupMessageV2(id, hash_type, status, msg, serverTime, hash_content_key, hash_id);
                return;
            }
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var dbWriteConnection = CreateConnection(true);
                    var query =
                        "UPDATE chatLog SET hash_type = @hash_type, message_status = @message_status , body = @body, server_time = @server_time ";
                    if (hash_id != -1)
                    {
                        query = query + "where id = " + hash_id.ToString();
                        query += " OR hash_content_key = @hash_content_key";
                    }
                    else if (hash_content_key != "")
                    {
                        query += " where hash_content_key = @hash_content_key";
                    }
                    else
                    {
                        query += " where id = @id";
                    }
                    query += ";";

                    var command = new SQLiteCommand(dbWriteConnection)
                    {
                        CommandText = query
                    };

                    command.Parameters.AddWithValue("@hash_type", hash_type);
                    command.Parameters.AddWithValue("@message_status", status);
                    command.Parameters.AddWithValue("@body", msg);
                    command.Parameters.AddWithValue("@server_time", serverTime);
                    if (hash_id != -1 || hash_content_key != "")
                    {
                        command.Parameters.AddWithValue("@hash_content_key", hash_content_key);
                    }

                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();

                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally { isBusy = false; }
            }
        }
    }
}
