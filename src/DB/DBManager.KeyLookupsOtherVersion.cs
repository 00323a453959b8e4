/*
 * Reads, writes and deletes rows of group_key, contact_pq_key, contact_key and contact for
 * DBManager through two paths, chosen per call by ConstantUtil.USE_TALLERA_STORE. When the flag is
 * set, each method without the V2 suffix hands off to its V2 twin. The V2 twin binds positional ?
 * parameters as WelsaLin.Value objects and runs them through GetDBInstance with Query or Execute,
 * turning result rows into objects with RowToDictionary and the FromDictionary mappers. When the
 * flag is not set, the method opens a SQLiteConnection from CreateConnection(true) and uses named
 * parameters with a data reader. Several bodies set the shared isBusy field while their statement
 * runs and clear it in finally.
 */
using System;
using System.Data.SQLite;
using LorraRex.CRCyptography;
using LorraRex.DB.Data;
using LorraRex.DB.Data.Sort;
using LorraRex.Util;

namespace LorraRex.DB
{
    partial class DBManager
    {
        #region GroupKey

        /// <summary>
        /// Returns the row the database hands back through RETURNING *, mapped by
        /// GetGroupKeyFromDictionary. It returns null when the statement throws or yields no row; a
        /// failure is only logged, so callers must treat null as not saved.
        /// </summary>
        public GroupKey SaveGroupKeyV2(long groupId, int hashType, long hashId, string key)
        {
            GroupKey groupKey = null;
            try
            {
                isBusy = true;
                // INSERT OR REPLACE lets SQLite remove an existing group_key row that clashes with
                // this one on a uniqueness constraint before inserting, instead of failing. enable
                // starts at 0 and create_date is the current time in milliseconds.
                var insertGroupKey = @"INSERT OR REPLACE INTO group_key (hash_type ,key ,hash_id ,group_id ,enable ,create_date) VALUES (?,?,?,?,?,?) RETURNING *";
                // The values must follow the column list order: hash_type, key, hash_id, group_id,
                // enable, create_date. Only key is bound as Text.
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(hashType), new WelsaLin.Value.Text(key), new WelsaLin.Value.Integer(hashId), new WelsaLin.Value.Integer(groupId), new WelsaLin.Value.Integer(0), new WelsaLin.Value.Integer(TimeUtil.GetCurrentMilliseconds())
                };
                var db = GetDBInstance();
                var queryResult = db.Query(insertGroupKey, values);
                // The loop reads row 0 and breaks at once, so it acts as "take the first returned
                // row if there is one".
                for (int i = 0; i < queryResult.rows.Length; i++)
                {
                    var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                    groupKey = GetGroupKeyFromDictionary(map);
                    break;
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "InsertGroupKey Exception    :   " + e.Message);
            }
            finally
            {
                // Clearing isBusy in finally resets it whether the insert succeeded or threw.
                isBusy = false;
            }
            return groupKey;
        }

        /// <summary>
        /// Removes every group_key row for this group id and hash id, whatever its hash_type.
        /// </summary>
        public void DeleteGroupKey(long groupId, long hashId)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteGroupKeyV2(groupId, hashId);
                return;
            }
            var connection = CreateConnection(true);
            // The connection is created before dbLock is taken. The delete itself runs under the
            // lock, so it does not interleave with other SQLite-path statements that lock dbLock.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var deleteGroupKey = @"DELETE FROM group_key WHERE group_id=@group_id AND hash_id=@hash_id;";
                    var command = new SQLiteCommand(connection);
                    command.CommandText = deleteGroupKey;
                    command.Parameters.AddWithValue("@group_id", groupId);
                    command.Parameters.AddWithValue("@hash_id", hashId);
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // Only the stack trace is logged, so the caller gets no sign that the delete
                    // failed.
                    LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Same delete through GetDBInstance with positional values. No dbLock is taken on this
        /// path, and a failure is logged with its message.
        /// </summary>
        public void DeleteGroupKeyV2(long groupId, long hashId)
        {
            try
            {
                isBusy = true;
                var deleteGroupKey = @"DELETE FROM group_key WHERE group_id=? AND hash_id=?";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(groupId), new WelsaLin.Value.Integer(hashId)
                };
                var db = GetDBInstance();
                db.Execute(deleteGroupKey, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "DeleteGroupKey Exception     :   " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        #endregion

        /// <summary>
        /// There is no try block, so a failing query reaches the caller. With the flag set, the
        /// lookup goes entirely to GetContactPQKeyV2.
        /// </summary>
        public ContactPQKey GetContactPQKey(string contactName, long pqKeyVersion)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetContactPQKeyV2(contactName, pqKeyVersion);
            ContactPQKey contactPQKey = null;
            var connection = CreateConnection(true);
            var command = new SQLiteCommand(connection);
            command.CommandText = @"SELECT * FROM contact_pq_key WHERE contact_name = @contactName and pq_key_version = @pqKeyVersion";
            command.Parameters.AddWithValue("@contactName", contactName);
            command.Parameters.AddWithValue("pqKeyVersion", pqKeyVersion);
            var reader = command.ExecuteReader();
            // Every matching row is read and the last one mapped wins; with no match contactPQKey
            // stays null.
            while (reader.Read())
            {
                contactPQKey = GetContactPQKeyFromReader(reader);
            }
            reader.Close();
            return contactPQKey;
        }

        /// <summary>
        /// Returns the first row of contact_pq_key for the contact name and key version, or null;
        /// exceptions are not caught here.
        /// </summary>
        public ContactPQKey GetContactPQKeyV2(string contactName, long pqKeyVersion)
        {
            ContactPQKey contactPQKey = null;
            var getContactPQKeyQuery = @"SELECT * FROM contact_pq_key WHERE contact_name = ? AND pq_key_version = ?";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Text(contactName), new WelsaLin.Value.Integer(pqKeyVersion)
            };
            var db = GetDBInstance();
            var queryResult = db.Query(getContactPQKeyQuery, values);
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                contactPQKey = GetContactPQKeyFromDictionary(map);
                break;
            }
            return contactPQKey;
        }

        /// <summary>
        /// Looks up one key by contact id, hash type and hash id on a fresh connection, with no
        /// lock and no try, so errors reach the caller.
        /// </summary>
        public ContactKey GetContactKey(long contact_id, int hash_type, long hash_id)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetContactKeyV2(contact_id, hash_type, hash_id);
            ContactKey contactKey = null;
            var connection = CreateConnection(true);
            var selecctSql = @"SELECT * FROM contact_key WHERE contact_id=@contact_id AND hash_type=@hash_type AND hash_id=@hash_id;";
            var command = new SQLiteCommand(connection);
            command.CommandText = selecctSql;
            command.Parameters.AddWithValue("@contact_id", contact_id);
            command.Parameters.AddWithValue("@hash_type", hash_type);
            command.Parameters.AddWithValue("@hash_id", hash_id);
            var reader = command.ExecuteReader();
            // Reads all matches and keeps the last.
            while (reader.Read())
            {
                contactKey = GetContactKeyFromReader(reader);
            }
            reader.Close();
            // A stored create_date of -1 is replaced by the current time, both on the returned
            // object and in the table. For example, key id 12 read with -1 gets create_date = now,
            // and UpdateContactKeyDate(12, now) persists it, so the next lookup sees a real time.
            if (contactKey != null && contactKey.CreateDate == -1)
            {
                var time = TimeUtil.GetCurrentMilliseconds();
                contactKey.CreateDate = time;
                UpdateContactKeyDate(contactKey.ID, time);
            }
            return contactKey;
        }

        /// <summary>
        /// Keeps the first returned row instead of the last. It applies the same -1 create_date
        /// stamping before returning.
        /// </summary>
        public ContactKey GetContactKeyV2(long contactId, int hashType, long hashId)
        {
            ContactKey contactKey = null;
            var getContactKeyQuery = @"SELECT * FROM contact_key WHERE contact_id = ? AND hash_type = ? AND hash_id = ?;";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(contactId), new WelsaLin.Value.Integer(hashType), new WelsaLin.Value.Integer(hashId)
            };
            var db = GetDBInstance();
            var queryResult = db.Query(getContactKeyQuery, values);
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                contactKey = GetContactKeyFromDictionary(map);
                break;
            }
            if (contactKey != null && contactKey.CreateDate == -1)
            {
                var time = TimeUtil.GetCurrentMilliseconds();
                contactKey.CreateDate = time;
                UpdateContactKeyDate(contactKey.ID, time);
            }
            return contactKey;
        }

        /// <summary>
        /// Returns the contact_key row with contact_id -1 and hash_type 3, or null. Unlike
        /// GetContactKey, it never stamps a create date.
        /// </summary>
        public ContactKey GetSafeBoxKey()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetSafeBoxKeyV2();
            ContactKey contactKey = null;
            var connection = CreateConnection(true);
            // Concatenating the numeric literals yields the text "contact_id=-1 AND hash_type=3",
            // so no parameters are bound. Nothing in this text comes from a caller.
            var selecctSql = @"SELECT * FROM contact_key WHERE contact_id=" + -1 + " AND hash_type=" + 3 + ";";
            var command = new SQLiteCommand(connection);
            command.CommandText = selecctSql;
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                contactKey = GetContactKeyFromReader(reader);
            }
            reader.Close();
            return contactKey;
        }

        public ContactKey GetSafeBoxKeyV2()
        {
            ContactKey contactKey = null;
            var getContactKeyQuery = @"SELECT * FROM contact_key WHERE contact_id = ? AND hash_type = ?;";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(-1), new WelsaLin.Value.Integer(3)
            };
            var db = GetDBInstance();
            var queryResult = db.Query(getContactKeyQuery, values);
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                contactKey = GetContactKeyFromDictionary(map);
                break;
            }
            return contactKey;
        }

        /// <summary>
        /// Deletes every contact_key row with contact_id -1 and hash_type 3. There is no lock and
        /// no try, so failures propagate.
        /// </summary>
        public void DeleteSafeBoxKey()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteSafeBoxKeyV2();
                return;
            }
            var connection = CreateConnection(true);
            var deleteSql = @"DELETE FROM contact_key WHERE contact_id=" + -1 + " AND hash_type=" + 3 + ";";
            var command = new SQLiteCommand(connection);
            command.CommandText = deleteSql;
            command.ExecuteNonQuery();
        }

        public void DeleteSafeBoxKeyV2()
        {
            var deleteContactKeyQuery = @"DELETE FROM contact_key WHERE contact_id = ? AND hash_type = ?;";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(-1), new WelsaLin.Value.Integer(3)
            };
            var db = GetDBInstance();
            db.Execute(deleteContactKeyQuery, values);
        }

        /// <summary>
        /// Sets create_date on the contact_key row whose id equals key_id. When no row has that id
        /// nothing changes, and failures are only logged.
        /// </summary>
        void UpdateContactKeyDate(long key_id, long create_date)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateContactKeyDateV2(key_id, create_date);
                return;
            }
            var conn = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(conn);
                cmd.CommandText = @"UPDATE contact_key SET create_date=@create_date WHERE id=@id;";
                cmd.Parameters.AddWithValue("@create_date", create_date);
                cmd.Parameters.AddWithValue("@id", key_id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// The positional order is create date first, then id, matching the SET before the WHERE.
        /// </summary>
        private void UpdateContactKeyDateV2(long keyId, long createDate)
        {
            try
            {
                isBusy = true;
                var updateKeyDateQuery = @"UPDATE contact_key SET create_date = ? WHERE id = ?";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(createDate), new WelsaLin.Value.Integer(keyId)
                };
                var db = GetDBInstance();
                db.Execute(updateKeyDateQuery, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "UpdateContactKeyDate Exception   :   " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Several contact rows may share one user_id. This returns the first row, in read order,
        /// whose IsBotAccount() equals botAccount. For example, if user_id 7 has a bot row followed
        /// by a normal row, botAccount = false skips the bot row and returns the normal one. If no
        /// row matches, it returns null.
        /// </summary>
        public Contact GetContactByUserId(long userId, bool botAccount = false)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetContactByUserIdV2(userId, botAccount);
            var connection = CreateConnection(true);
            var selectContact = @"SELECT * FROM contact WHERE user_id=@user_id;";
            var command = new SQLiteCommand(connection);
            command.CommandText = selectContact;
            command.Parameters.AddWithValue("@user_id", userId);
            var reader = command.ExecuteReader();
            Contact contact = null;
            while (reader.Read())
            {
                try
                {
                    // A row that fails to map or to answer IsBotAccount is logged and skipped, and
                    // the loop goes on to the next row.
                    Contact ct = GetContactFromReader(reader);
                    if (botAccount && ct.IsBotAccount()) 
                    {
                        contact = ct;
                        break;
                    }
                    else if (!botAccount && !ct.IsBotAccount()) 
                    {
                        contact = ct;
                        break;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
                }
            }
            reader.Close();
            return contact;
        }

        /// <summary>
        /// Uses the same first-match selection on the queried rows. Rows that fail to map are
        /// skipped without any logging.
        /// </summary>
        public Contact GetContactByUserIdV2(long userId, bool botAccount = false)
        {
            Contact contact = null;
            var query = @"SELECT * FROM contact WHERE user_id = ?";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(userId)
            };
            var db = GetDBInstance();
            var queryResult = db.Query(query, values);
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                try
                {
                    var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                    var contactFromMap = GetContactFromDictionary(map);
                    if (botAccount && contactFromMap.IsBotAccount()) 
                    {
                        contact = contactFromMap;
                        break;
                    }
                    else if (!botAccount && !contactFromMap.IsBotAccount()) 
                    {
                        contact = contactFromMap;
                        break;
                    }
                }
                catch (Exception) { }
            }
            return contact;
        }

        /// <summary>
        /// Keeps the last row that maps successfully, or null when none does.
        /// </summary>
        public Contact GetContactByAccountName(string accountName)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetContactByAccountNameV2(accountName);
            var connection = CreateConnection(true);
            var selectContact = "SELECT * FROM contact WHERE account_name = @account_name;";
            var command = new SQLiteCommand(connection);
            command.CommandText = selectContact;
            command.Parameters.AddWithValue("@account_name", accountName);
            var reader = command.ExecuteReader();
            Contact retContact = null;
            while (reader.Read())
            {
                try
                {
                    retContact = GetContactFromReader(reader);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
                    // A row that fails to map triggers DeleteContactByAccountName for the same
                    // account name, and the loop continues. retContact keeps whatever row mapped
                    // before the failure.
                    DeleteContactByAccountName(accountName);
                }
            }
            reader.Close();
            return retContact;
        }
    }
}
