/*
 * Reads and writes a settings key/value table, records processed message sequence ids, saves
 * contact decode keys and finds the caller's newest group message row. Most public methods check
 * ConstantUtil.USE_LETSTALK_STORE first and, when it is set, forward to a V2 twin that runs
 * positional "?" SQL through the LetstalkDb from GetDBInstance. Otherwise they use a
 * SQLiteConnection from CreateConnection(true) with named parameters. Writers set the shared
 * isBusy flag and clear it in finally. Some legacy writers also hold dbLock; the V2 methods do not
 * take it.
 */
using System;
using System.Data.SQLite;
using LorraRex.Api.Account.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using Task = System.Threading.Tasks.Task;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Looks up the newest undeleted, unrecalled message of a supported type that the current
        /// user sent in the group, and returns the first column of that row as a long.
        /// </summary>
        public long GetSelfLastGroupMessageTimeV2(long groupId)
        {
            // Stays 0 when no row matches or the query throws, so callers cannot tell an empty
            // result from a failure.
            long result = 0;
            try
            {
                string account = LorraRex.Data.DataManager.GetInstance().GetAccount();
                DB.Data.GroupInfo groupDt = LorraRex.Data.DataManager.GetInstance().GetGroupInfo(groupId);
                // When the group info reports GroupType 1, the sender id to match becomes the
                // group's AnonymousName instead of the account. A missing group info keeps the
                // account.
                if (groupDt != null && groupDt.GroupType == 1)
                {
                    account = groupDt.AnonymousName;
                }
                // Ordering by sequence_id descending with limit 1 picks the newest match by
                // sequence order rather than by any time column.
                string sql = "SELECT * FROM " + GROUP_MESSAGE_TABLE + " WHERE " + GROUP_MESSAGE_TABLE_GROUP_ID + "=? AND message_type IN (" + DBSchema.GetSupportMessageTypes() + ") AND " +
                    GROUP_MESSAGE_TABLE_SENDER_ID + "=? AND " + GROUP_MESSAGE_TABLE_DELETE_TIME + "=0 AND " + GROUP_MESSAGE_TABLE_RECALL_TIME + "=0 order by sequence_id desc limit 1;";
                Value[] parameters = { new Value.Integer(groupId), new Value.Text(account) };
                LetstalkDb db = GetDBInstance();
                QueryResult rs = db.Query(sql, parameters);
                // The loop reads the first row only and then breaks; with limit 1 there is at most
                // one row anyway.
                for (int i = 0; i < rs.rows.Length; i++)
                {
                    result = GetLongValue(rs.rows[i].values[0]);
                    break;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged. The method still returns the default 0.
                LogUtil.GetInstance().Debug(typeof(DBManager), "GetSelfLastGroupMessageTimeV2:" + e.Message);
            }
            return result;
        }
        /// <summary>
        /// Stores or overwrites the value for a key. With the store flag set it delegates to
        /// SetSettingV2 and returns early.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                SetSettingV2(key, value);
                return;
            }
            SQLiteConnection connection = CreateConnection(true);
            lock (dbLock)
            {
                try
                {
                    // isBusy is raised for the duration of the write and reset in finally, so it
                    // clears even when ExecuteNonQuery throws.
                    isBusy = true;
                    // REPLACE with no column list relies on the table's column order being key
                    // then value. It replaces a row that conflicts on a constrained column, which
                    // makes repeated calls for the same key act as an upsert.
                    string sql = $"REPLACE INTO {SETTING_TABLE} VALUES (@key, @value);";
                    SQLiteCommand command = new SQLiteCommand(connection);
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@value", value);
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Failures are logged with the stack trace and swallowed, so the caller gets
                    // no sign that the value was not stored.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "SetSetting:" + ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }
        /// <summary>
        /// Same upsert as SetSetting but bound positionally through LetstalkDb and run without
        /// taking dbLock.
        /// </summary>
        public void SetSettingV2(string key, string value)
        {
            try
            {
                isBusy = true;
                string sql = $"REPLACE INTO {SETTING_TABLE} VALUES (?, ?);";
                Value[] parameters = { new Value.Text(key), new Value.Text(value) };
                LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SetSettingV2:" + ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
        /// <summary>
        /// Returns the stored value for the key, or string.Empty when the key is absent or reading
        /// fails. Delegates to GetSettingV2 when the store flag is set.
        /// </summary>
        public string GetSetting(string key)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSettingV2(key);
            }
            {
                string value = string.Empty;
                try
                {
                    SQLiteConnection connection = CreateConnection(true);
                    string sql = $"SELECT value FROM {SETTING_TABLE} WHERE key=@key;";
                    SQLiteCommand command = new SQLiteCommand(connection);
                    command.CommandText = sql;
                    command.Parameters.AddWithValue("@key", key);
                    SQLiteDataReader reader = command.ExecuteReader();
                    // Each row overwrites value, so if several rows matched the last one read
                    // would win.
                    while (reader.Read())
                    {
                        value = reader["value"].ToString();
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                return value;
            }
        }
        /// <summary>
        /// LetstalkDb version of GetSetting. It takes the first row's first column through
        /// GetStringValue and returns string.Empty on no row or on error.
        /// </summary>
        public string GetSettingV2(string key)
        {
            string value = string.Empty;
            try
            {
                string sql = $"SELECT value FROM {SETTING_TABLE} WHERE key=?;";
                Value[] parameters = { new Value.Text(key) };
                LetstalkDb db = GetDBInstance();
                QueryResult rs = db.Query(sql, parameters);
                for (int i = 0; i < rs.rows.Length; i++)
                {
                    value = GetStringValue(rs.rows[i].values[0]);
                    break;
                }
                return value;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            return value;
        }
        /// <summary>
        /// Removes the row for the key. A key that is not present deletes nothing and raises no
        /// error.
        /// </summary>
        public void DeleteSetting(string key)
        {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                DeleteSettingV2(key);
                return;
            }
            SQLiteConnection connection = CreateConnection(true);
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    string sql = $"Delete From {SETTING_TABLE} WHERE key=@key;";
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = sql;
                        command.Parameters.AddWithValue("@key", key);
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteSetting:" + ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }
        /// <summary>
        /// Positional-parameter delete through LetstalkDb, again without dbLock. Errors are logged
        /// and swallowed.
        /// </summary>
        public void DeleteSettingV2(string key)
        {
            try
            {
                isBusy = true;
                string sql = $"Delete From {SETTING_TABLE} WHERE key=?;";
                Value[] parameters = { new Value.Text(key) };
                LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteSettingV2:" + ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
        /// <summary>
        /// Check and mark in one step: it inserts the (topic, sequence_id) pair with the current
        /// time. A successful insert returns false and leaves the pair recorded. A later call with
        /// the same pair returns true if the insert is rejected with the code checked below.
        /// </summary>
        public bool CheckIsProcessed(string topic, long sequence_id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                return CheckIsProcessedV2(topic, sequence_id);
            }
            bool result = false;
            SQLiteConnection connection = CreateConnection(true);
            try
            {
                // isBusy is set here without holding dbLock, unlike SetSetting and DeleteSetting.
                isBusy = true;
                SQLiteCommand command = new SQLiteCommand(connection);
                string sql = $"INSERT INTO {MESSAGE_PROCESS_TABLE} VALUES (@topic, @sequence_id, @create_time);";
                command.CommandText = sql;
                command.Parameters.AddWithValue("@topic", topic);
                command.Parameters.AddWithValue("@sequence_id", sequence_id);
                command.Parameters.AddWithValue("@create_time", TimeUtil.GetCurrentMilliseconds());
                command.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                // Only a SQLiteException with ErrorCode 19 counts as "already processed". Any
                // other failure, including non-SQLite exceptions, silently returns false.
                if (ex.ErrorCode == 19)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                isBusy = false;
            }
            return result;
        }
        /// <summary>
        /// LetstalkDb version of CheckIsProcessed. The error code is not a property here, so
        /// GetExceptionErrorCode pulls it from the exception message and 1555 is treated as the
        /// duplicate case.
        /// </summary>
        public bool CheckIsProcessedV2(string topic, long sequence_id)
        {
            bool result = false;
            try
            {
                isBusy = true;
                string sql = $"INSERT INTO {MESSAGE_PROCESS_TABLE} VALUES (?, ?, ?);";
                Value[] parameters = { new Value.Text(topic), new Value.Integer(sequence_id), new Value.Integer(TimeUtil.GetCurrentMilliseconds()) };
                LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (DbException.Database dbEx)
            {
                // UNIQUE 重复冲突
                if(GetExceptionErrorCode(dbEx.Message) == 1555)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Other errors are logged and yield false, the same answer as "not seen before".
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
            finally
            {
                isBusy = false;
            }
            return result;
        }
        /// <summary>
        /// Same insert-as-check as CheckIsProcessed, but with a fixed topic value, so rows differ
        /// only by sequence id and time. The first call for an id returns false and records it.
        /// </summary>
        public bool CheckSIDExists(long sequence_id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                return CheckSIDExistsV2(sequence_id);
            }
            bool result = false;
            SQLiteConnection connection = CreateConnection(true);
            try
            {
                isBusy = true;
                SQLiteCommand command = new SQLiteCommand(connection);
                // Both numbers are interpolated straight into the SQL text instead of being bound
                // as parameters.
                string sql = $"INSERT INTO {MESSAGE_PROCESS_TABLE} VALUES ('', {sequence_id}, {TimeUtil.GetCurrentMilliseconds()});";
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                if (ex.ErrorCode == 19)
                {
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                isBusy = false;
            }
            return result;
        }
        /// <summary>
        /// LetstalkDb version of CheckSIDExists, binding sequence id and time positionally and
        /// matching duplicates by error code 1555.
        /// </summary>
        public bool CheckSIDExistsV2(long sequence_id)
        {
            bool result = false;
            try
            {
                isBusy = true;
                string sql = $"INSERT INTO {MESSAGE_PROCESS_TABLE} VALUES ('', ?, ?);";
                Value[] parameters = { new Value.Integer(sequence_id), new Value.Integer(TimeUtil.GetCurrentMilliseconds()) };
                LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (DbException.Database dbEx)
            {
                // UNIQUE 重复冲突
                if (GetExceptionErrorCode(dbEx.Message) == 1555)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
            finally
            {
                isBusy = false;
            }
            return result;
        }
        /// <summary>
        /// For each incoming key, inserts a SHARE_CONTACT row for the contact unless a row with the
        /// same contact, hash_id and lock flag LatestANDNotRemoved already exists. An empty array
        /// inserts nothing. This path has no try/catch, so database errors propagate to the caller.
        /// </summary>
        public void SaveDecodeKeys(long contactId, SyncKey[] decode_keys)
        {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                SaveDecodeKeysV2(contactId, decode_keys);
                return;
            }
            SQLiteConnection connection = CreateConnection(true);
            lock (dbLock)
            {
                // One command is reused across all keys; its text and parameters are reset on each
                // pass.
                SQLiteCommand command = new SQLiteCommand(connection);
                string sql = "";
                // Taken once, so every key inserted in the same call shares the same create_time.
                long timeMilliseconds = TimeUtil.GetCurrentMilliseconds();
                foreach (var key in decode_keys)
                {
                    // contactId, hash_id and the lock flag are interpolated into the lookup text;
                    // only the insert uses bound parameters.
                    sql = $"Select * From {E2EE_KEYS_TABLE} WHERE account_id={contactId} AND hash_id={key.hash_id} AND lock={(int)LockFlags.LatestANDNotRemoved}";
                    command.CommandText = sql;
                    SQLiteDataReader reader = command.ExecuteReader();
                    // An existing matching row means the key is skipped. The reader must be closed
                    // on both branches before the command runs again.
                    if (reader.HasRows)
                    {
                        reader.Close();
                    }
                    else
                    {
                        reader.Close();
                        command.Cancel();
                        // Clearing parameters keeps values bound for an earlier key from carrying
                        // over into this insert.
                        command.Parameters.Clear();
                        // The lock column is not in the insert list, so new rows take whatever the
                        // table supplies for it. e2e_id is always written as E2E_ID.NONE and the
                        // key bytes go into ctrl_package.
                        sql = $"INSERT INTO {E2EE_KEYS_TABLE} (scene, ctrl_package, hash_id, account_id, e2e_id, create_time) VALUES (@scene, @ctrl_package, @hash_id, @account_id, @e2e_id, @create_time);";
                        command.CommandText = sql;
                        command.Parameters.AddWithValue("@scene", (int)SyncKey.SCENE.SHARE_CONTACT);
                        command.Parameters.AddWithValue("@ctrl_package", key.key);
                        command.Parameters.AddWithValue("@hash_id", key.hash_id);
                        command.Parameters.AddWithValue("@account_id", contactId);
                        command.Parameters.AddWithValue("@e2e_id", (int)SyncKey.E2E_ID.NONE);
                        command.Parameters.AddWithValue("@create_time", timeMilliseconds);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
