/*
 * Deletes and reads safe box messages along two storage paths, chosen per call by
 * ConstantUtil.USE_LETSTALK_STORE; when the flag is set, each public method forwards to its V2
 * twin and returns. The first path builds SQLiteCommand text with named @ parameters on a
 * connection from CreateConnection, and its delete methods run under dbLock. The V2 path builds
 * positional ? placeholders with a WelsaLin.Value array, runs them on GetDBInstance, and turns
 * query rows into dictionaries for GetSafeBoxMessageFromDictionary. Deletes raise the shared
 * isBusy flag while working, clear it in finally, and log errors instead of rethrowing, so callers
 * get no signal that a delete failed.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text.Json.Nodes;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Deletes every row whose object_id appears in keys, binding one named parameter per key.
        /// </summary>
        public void DeleteSafeBoxMessageByObjectId(JsonArray keys)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteSafeBoxMessageByObjectIdV2(keys);
                return;
            }

            SQLiteConnection connection = CreateConnection(true);
            // isBusy is set before waiting on dbLock, so it already reads true while this call is
            // blocked behind another holder of the lock.
            isBusy = true;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        string sqlQueryCommandString = "delete from safe_box_message where object_id in (";
                        // With three keys, the loop produces "in (@objectId0, @objectId1,
                        // @objectId2)" and binds each name to its key; the closing parenthesis is
                        // added after the last name.
                        if (keys.Count > 1)
                        {
                            for (int i = 0; i < keys.Count; i++)
                            {
                                sqlQueryCommandString = sqlQueryCommandString + "@objectId" + i.ToString();
                                if(i == keys.Count - 1)
                                {
                                    sqlQueryCommandString += ")";
                                }
                                else
                                {
                                    sqlQueryCommandString += ", ";
                                }
                                command.Parameters.AddWithValue("@objectId" + i.ToString(), keys[i]);
                            }
                        }
                        else
                        {
                            // A single key uses the one name @objectId. An empty array also lands
                            // here, and keys[0] throws; the catch below logs it, so nothing is
                            // deleted.
                            sqlQueryCommandString += "@objectId)";
                            command.Parameters.AddWithValue("@objectId", keys[0]);
                        }
                        command.CommandText = sqlQueryCommandString;
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged, not the exception message.
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Positional form of the same delete: for keys a and b, the SQL ends in "(?, ?)", with
        /// each key converted to text by ToString.
        /// </summary>
        public void DeleteSafeBoxMessageByObjectIdV2(JsonArray keys)
        {
            try
            {
                isBusy = true;

                // Build parameters array
                var parameters = new WelsaLin.Value[keys.Count];
                string placeholders = "";
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0) placeholders += ", ";
                    placeholders += "?";
                    parameters[i] = new WelsaLin.Value.Text(keys[i].ToString());
                }

                // Table and column names come from ConstantUtil rather than the literal names used
                // by the SQLite path.
                string sql = $"delete from {ConstantUtil.SAFE_BOX_MESSAGE_TABLE} where {ConstantUtil.OBJECT_ID} in ({placeholders})";
                var db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteSafeBoxMessageByObjectIdV2 error: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Removes every safe box row, with no condition.
        /// </summary>
        public void DeleteAllSafeBoxMessage()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteAllSafeBoxMessageV2();
                return;
            }

            SQLiteConnection connection = CreateConnection(true);
            isBusy = true;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        string sqlQueryCommandString = "delete from safe_box_message";
                        command.CommandText = sqlQueryCommandString;
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void DeleteAllSafeBoxMessageV2()
        {
            try
            {
                isBusy = true;
                string sql = $"delete from {ConstantUtil.SAFE_BOX_MESSAGE_TABLE}";
                // An empty Value array is passed because the statement has no placeholders.
                var parameters = new WelsaLin.Value[0];
                var db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteAllSafeBoxMessageV2 error: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Deletes rows whose create_time is greater than lastCreateTime and whose download_status
        /// is not 0; a row at exactly lastCreateTime stays.
        /// </summary>
        public void DeleteSafeBoxMessageBeforeLastCreateTime(long lastCreateTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteSafeBoxMessageBeforeLastCreateTimeV2(lastCreateTime);
                return;
            }

            SQLiteConnection connection = CreateConnection(true);
            isBusy = true;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    string sqlQueryCommandString = "delete from safe_box_message where create_time > @lastCreateTime and download_status != 0";
                    SQLiteCommand command = new SQLiteCommand(connection);
                    command.CommandText = sqlQueryCommandString;
                    command.Parameters.AddWithValue("@lastCreateTime", lastCreateTime);
                    int affectedRows = command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void DeleteSafeBoxMessageBeforeLastCreateTimeV2(long lastCreateTime)
        {
            try
            {
                isBusy = true;
                // lastCreateTime and the literal 0 fill the two placeholders, compared against the
                // columns named by ConstantUtil.LAST_CREATE_TIME and ConstantUtil.SEND_STATE.
                string sql = $"delete from {ConstantUtil.SAFE_BOX_MESSAGE_TABLE} where {ConstantUtil.LAST_CREATE_TIME} > ? and {ConstantUtil.SEND_STATE} != ?";
                var parameters = new WelsaLin.Value[] {
                    new WelsaLin.Value.Integer(lastCreateTime),
                    new WelsaLin.Value.Integer(0L)
                };
                var db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteSafeBoxMessageBeforeLastCreateTimeV2 error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Deletes rows whose server time is strictly less than serverTime; for serverTime 1000, a
        /// row at 999 is removed and a row at 1000 stays.
        /// </summary>
        public void DeleteSafeBoxMessageBeforeServerTime(long serverTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteSafeBoxMessageBeforeServerTimeV2(serverTime);
                return;
            }

            SQLiteConnection connection = CreateConnection(true);
            isBusy = true;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        string sqlQueryCommandString = "delete from safe_box_message where " + ConstantUtil.SERVER_TIME + " < @serverTime";
                        command.CommandText = sqlQueryCommandString;
                        command.Parameters.AddWithValue("@serverTime", serverTime);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void DeleteSafeBoxMessageBeforeServerTimeV2(long serverTime)
        {
            try
            {
                isBusy = true;
                // Same strict less-than comparison as the SQLite path, so rows equal to serverTime
                // also survive here.
                string sql = $"delete from {ConstantUtil.SAFE_BOX_MESSAGE_TABLE} where {ConstantUtil.SERVER_TIME} < ?";
                var parameters = new WelsaLin.Value[] { new WelsaLin.Value.Integer(serverTime) };
                var db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteSafeBoxMessageBeforeServerTimeV2 error: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Returns the row with this row id, or null when none exists; SaveSafeBoxMessage uses it
        /// to read back a freshly inserted row.
        /// </summary>
        public SafeBoxMessage GetSafeBoxMessageById(long id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSafeBoxMessageByIdV2(id);
            }

            SafeBoxMessage message = null;
            SQLiteConnection connection = CreateConnection(true);
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "select * from safe_box_message where id = @id";
                command.Parameters.AddWithValue("@id", id);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    // If several rows matched, the last one read is kept.
                    while (reader.Read())
                    {
                        message = GetSafeBoxMessageFromReader(reader);
                    }
                }
            }
            return message;
        }

        public SafeBoxMessage GetSafeBoxMessageByIdV2(long id)
        {
            SafeBoxMessage message = null;
            string sql = $"select * from {ConstantUtil.SAFE_BOX_MESSAGE_TABLE} where {ConstantUtil.ID} = ?";
            var parameters = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var db = GetDBInstance();
            var result = db.Query(sql, parameters);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = RowToDictionary(result.columns, result.rows[i]);
                message = GetSafeBoxMessageFromDictionary(row);
                // Unlike the SQLite path, which keeps the last match, this keeps the first row and
                // stops.
                break; // Get first result only
            }
            return message;
        }

        /// <summary>
        /// Returns up to count messages of one type, newest server_time first.
        /// </summary>
        public ObservableCollection<SafeBoxMessage> GetSafeBoxMessagesByType(int count, int messageType)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSafeBoxMessagesByTypeV2(count, messageType);
            }

            ObservableCollection<SafeBoxMessage> result = new ObservableCollection<SafeBoxMessage>();
            SQLiteConnection connection = CreateConnection(true);
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // The id <> -1 condition, bound below, drops any row whose id is -1.
                    command.CommandText = "select * from safe_box_message where message_type = @messageType and id <> @id order by server_time desc limit @count";
                    command.Parameters.AddWithValue("@messageType", messageType);
                    command.Parameters.AddWithValue("@id", -1);
                    command.Parameters.AddWithValue("@count", count);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SafeBoxMessage safeBoxMessage = GetSafeBoxMessageFromReader(reader);
                            result.Add(safeBoxMessage);
                        }
                    }
                }
            }
            catch
            {
            }
            // Errors inside the try are swallowed, so the rows gathered before a failure, possibly
            // none, are returned.
            return result;
        }

        public ObservableCollection<SafeBoxMessage> GetSafeBoxMessagesByTypeV2(int count, int messageType)
        {
            ObservableCollection<SafeBoxMessage> result = new ObservableCollection<SafeBoxMessage>();
            string sql = $"select * from {ConstantUtil.SAFE_BOX_MESSAGE_TABLE} where {ConstantUtil.MESSAGE_TYPE} = ? and {ConstantUtil.ID} <> ? order by {ConstantUtil.SERVER_TIME} desc limit ?";
            // Values follow placeholder order: the type, the excluded id -1, then the limit.
            var parameters = new WelsaLin.Value[] {
                new WelsaLin.Value.Integer((long)messageType),
                new WelsaLin.Value.Integer(-1L),
                new WelsaLin.Value.Integer(count)
            };
            var db = GetDBInstance();
            var queryResult = db.Query(sql, parameters);
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                var row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                SafeBoxMessage safeBoxMessage = GetSafeBoxMessageFromDictionary(row);
                result.Add(safeBoxMessage);
            }
            return result;
        }

        /// <summary>
        /// Returns up to count messages whose type is either value, newest first; unlike the
        /// single-type query, it has no id filter.
        /// </summary>
        public ObservableCollection<SafeBoxMessage> GetSafeBoxMessagesByTwoTypes(int count, int messageType1, int messageType2)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSafeBoxMessagesByTwoTypesV2(count, messageType1, messageType2);
            }

            ObservableCollection<SafeBoxMessage> result = new ObservableCollection<SafeBoxMessage>();
            SQLiteConnection connection = CreateConnection(true);
            SQLiteCommand command = new SQLiteCommand(connection);
            
            command.CommandText = "select * from safe_box_message where (message_type = @messageType1 or message_type = @messageType2) order by server_time desc limit @count";
            command.Parameters.AddWithValue("@messageType1", messageType1);
            command.Parameters.AddWithValue("@messageType2", messageType2);
            command.Parameters.AddWithValue("@count", count);
            // This method has no try or catch, so a query failure propagates to the caller instead
            // of returning an empty list.
            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                SafeBoxMessage safeBoxMessage = GetSafeBoxMessageFromReader(reader);
                result.Add(safeBoxMessage);
            }
            reader.Close();
            return result;
        }
    }
}
