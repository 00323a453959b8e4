/*
 * Stores and reads DBManager's key tables by building SQL from DBSchema constants and running it
 * through ExecuteSql and QuerySql. In both helpers the arguments after the statement alternate a
 * parameter name and its value. Null key texts are stored as empty strings. SaveGroupKey inserts
 * and then reads its row back through GetGroupKey, SavePQKey writes with REPLACE INTO, and the two
 * Update methods set version columns on one contact row by id. The remaining methods pick their
 * path per call by ConstantUtil.USE_TALLERA_STORE: positional WelsaLin.Value bindings through
 * GetDBInstance when it is set, otherwise a SQLiteConnection from CreateConnection(true).
 */
using LorraRex.Api.Account.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace LorraRex.DB
{
    /// <summary>
    /// The keys messages are encoded with: the contacts' keys and the safe box's (table contact_key), the groups' (table group_key)
    /// and the post-quantum keys (table ContactPQKey), on the SQLite database.
    /// </summary>
    internal partial class DBManager
    {
        // the safe box's key: a key of no contact (-1) with hash type 3, as GetSafeBoxKey reads it
        public void SaveSafeBoxKey(long hash_id, string key)
        {
            // Clears earlier rows with contact_id -1 and hash_type 3 first, so the single row
            // inserted next is the one GetSafeBoxKey finds. The delete follows the
            // USE_TALLERA_STORE flag, while the insert always goes through ExecuteSql.
            DeleteSafeBoxKey();
            // The send count starts at 0 and create_date is the current time in milliseconds; a
            // null key is kept as an empty string.
            ExecuteSql("INSERT INTO " + DBSchema.CONTACT_KEY_TABLE_NAME + " (" + DBSchema.CONTACT_KEY_CONTACT_ID + ", " + DBSchema.CONTACT_KEY_HASH_ID + ", "
                + DBSchema.CONTACT_KEY_HASH_TYPE + ", " + DBSchema.CONTACT_KEY_KEY + ", " + DBSchema.CONTACT_KEY_SEND_COUNT + ", " + DBSchema.CONTACT_KEY_CREATE_DATE
                + ") VALUES (-1, @hash_id, 3, @key, 0, @time);", "@hash_id", hash_id, "@key", key ?? "", "@time", TimeUtil.GetCurrentMilliseconds());
        }

        /// <summary>
        /// Returns null when nothing matches, otherwise the last row QuerySql returned, mapped by
        /// GetGroupKeyFromReader. For example, with two matching rows it returns keys[1].
        /// </summary>
        public GroupKey GetGroupKey(long group_id, int hash_type, long hash_id)
        {
            List<GroupKey> keys = QuerySql("SELECT * FROM " + DBSchema.GROUP_KEY_TABLE_NAME + " WHERE " + DBSchema.GROUP_KEY_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_KEY_HASH_TYPE + " = @hash_type AND " + DBSchema.GROUP_KEY_HASH_ID + " = @hash_id;", GetGroupKeyFromReader,
                "@group_id", group_id, "@hash_type", hash_type, "@hash_id", hash_id);
            return keys.Count == 0 ? null : keys[keys.Count - 1];
        }

        // keeps a group's key and returns it as kept
        public GroupKey SaveGroupKey(long group_id, int hash_type, long hash_id, string key)
        {
            // A plain INSERT with no prior lookup, so saving the same group, hash type and hash id
            // twice adds a second row unless a table constraint rejects it.
            ExecuteSql("INSERT INTO " + DBSchema.GROUP_KEY_TABLE_NAME + " (" + DBSchema.GROUP_KEY_HASH_TYPE + ", " + DBSchema.GROUP_KEY_KEY + ", " + DBSchema.GROUP_KEY_HASH_ID + ", "
                + DBSchema.GROUP_KEY_GROUP_ID + ", " + DBSchema.GROUP_KEY_SEND_COUNT + ", " + DBSchema.GROUP_KEY_CREATE_DATE + ") VALUES (@hash_type, @key, @hash_id, @group_id, 0, @time);",
                "@hash_type", hash_type, "@key", key ?? "", "@hash_id", hash_id, "@group_id", group_id, "@time", TimeUtil.GetCurrentMilliseconds());
            // Reads the row back by its three lookup values, so the caller gets the stored id and
            // create_date. If several rows match, the last returned one is used; if none match,
            // the result is null.
            return GetGroupKey(group_id, hash_type, hash_id);
        }

        public ContactPQKey GetContactPQKey(string contactName, long pqKeyVersion)
        {
            List<ContactPQKey> keys = QuerySql("SELECT * FROM " + DBSchema.PQ_KEY_TABLE_NAME + " WHERE " + DBSchema.PQ_KEY_CONTACT_NAME + " = @contact_name AND "
                + DBSchema.PQ_KEY_VERSION + " = @version;", GetContactPQKeyFromReader, "@contact_name", contactName, "@version", pqKeyVersion);
            // Returns the first matching row or null. Unlike GetGroupKey, the earliest returned
            // row wins.
            return keys.Count == 0 ? null : keys[0];
        }

        // keeps the post-quantum key of a contact's key version (the one kept before for that version is replaced)
        public void SavePQKey(string contactName, long pqKeyVersion, string kemSecret, string ecdhSecret, long selfVersion, long contactVersion)
        {
            // Null secrets are stored as empty strings; the self and contact versions go in as
            // given.
            ExecuteSql("REPLACE INTO " + DBSchema.PQ_KEY_TABLE_NAME + " (" + DBSchema.PQ_KEY_CONTACT_NAME + ", " + DBSchema.PQ_KEY_VERSION + ", " + DBSchema.PQ_KEY_KEM_SECRET + ", "
                + DBSchema.PQ_KEY_ECDH_SECRET + ", " + DBSchema.PQ_KEY_SELF_VERSION + ", " + DBSchema.PQ_KEY_CONTACT_VERSION + ") VALUES (@contact_name, @version, @kem_secret, "
                + "@ecdh_secret, @self_version, @contact_version);", "@contact_name", contactName, "@version", pqKeyVersion, "@kem_secret", kemSecret ?? "",
                "@ecdh_secret", ecdhSecret ?? "", "@self_version", selfVersion, "@contact_version", contactVersion);
        }

        // the post-quantum protocol version and key version the contact uses
        public void UpdateContactPQVersion(long accountID, long pqVersion)
        {
            // Updates only the contact row whose COMMON_ID column equals accountID; with no match
            // the table is unchanged.
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_PQ_VERSION + " = @version WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@version", pqVersion, "@id", accountID);
        }

        public void UpdateContactPQKeyVersion(long accountID, long pqKeyVersion)
        {
            // Same shape as the update above, but writes CONTACT_PQ_KEY_VERSION.
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_PQ_KEY_VERSION + " = @version WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@version", pqKeyVersion, "@id", accountID);
        }

        // from DBManager.KeySavesRoomDeletesOtherVersion, as it stood
        public void SaveDecodeKeysV2(long contactId, SyncKey[] decode_keys)
        {
            try
            {
                isBusy = true;
                // The timestamp is taken once, so all keys inserted in one call get the same
                // created date.
                long currentMillis = TimeUtil.GetCurrentMilliseconds();

                foreach (SyncKey key in decode_keys)
                {
                    // Bound with contactId, the key's hash_id and 2. A non-empty result means the
                    // key is already stored, and it is skipped.
                    String query = DB_CONTACT_KEY_QUERY;
                    WelsaLin.Value[] values = new WelsaLin.Value[] {
                        new WelsaLin.Value.Integer(contactId),
                        new WelsaLin.Value.Integer(key.hash_id),
                        new WelsaLin.Value.Integer(2)
                    };

                    WelsaLin.TalleraDb db = GetDBInstance();
                    WelsaLin.QueryResult result = db.Query(query, values);

                    if (result.rows.Length == 0)
                    {
                        // For example, given keys with hash_id 5 and 6 where only 5 is stored, one
                        // row for 6 is inserted with type 2 and read 0.
                        query = "INSERT INTO " + DB_CONTACT_KEY_TABLE + "( " + DB_CONTACT_KEY_TYPE + "," + DB_CONTACT_KEY_KEY +
                            "," + DB_CONTACT_KEY_HASH_ID + "," + DB_CONTACT_KEY_CONTACT_ID + "," + DB_CONTACT_KEY_READ + ","
                            + DB_CONTACT_KEY_CREATED_DATE +
                            ") VALUES(?,?,?,?,?,?)";
                        values = new WelsaLin.Value[] {
                            new WelsaLin.Value.Integer(2),
                            new WelsaLin.Value.Text(key.key),
                            new WelsaLin.Value.Integer(key.hash_id),
                            new WelsaLin.Value.Integer(contactId),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(currentMillis)
                        };
                        db.Execute(query, values);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a null decode_keys array, ends the loop here. Earlier
                // inserts remain, since there is no transaction.
                LogUtil.GetInstance().Debug(typeof(DBManager), "" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Dispatches on ConstantUtil.USE_TALLERA_STORE. Neither path checks for an existing row
        /// before inserting.
        /// </summary>
        public void SaveContactKey(Int64 contact_id, int hash_type, Int64 hash_id, String key)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveContactKeyV2(contact_id, hash_type, hash_id, key);
            }
            else
            {
                SQLiteConnection con = CreateConnection(true);

                // The SQLite insert runs under dbLock; the connection is created before the lock
                // is taken.
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        String query = "INSERT INTO " + DB_CONTACT_KEY_TABLE + "( " + DB_CONTACT_KEY_TYPE + "," + DB_CONTACT_KEY_KEY +
                            "," + DB_CONTACT_KEY_HASH_ID + "," + DB_CONTACT_KEY_CONTACT_ID + "," + DB_CONTACT_KEY_READ + ","
                            + DB_CONTACT_KEY_CREATED_DATE +
                            ") VALUES(@type,@key,@hashid,@contactid,@read,@created)";

                        SQLiteCommand command = new SQLiteCommand(con);
                        command.CommandText = query;
                        // Parameters are bound by name, so their order here does not have to match
                        // the VALUES clause.
                        command.Parameters.AddWithValue("@contactid", contact_id);
                        command.Parameters.AddWithValue("@hashid", hash_id);
                        command.Parameters.AddWithValue("@type", hash_type);
                        command.Parameters.AddWithValue("@key", key);
                        command.Parameters.AddWithValue("@read", 0);
                        command.Parameters.AddWithValue("@created", TimeUtil.GetCurrentMilliseconds());
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        // Only the stack trace is logged; the caller gets neither a result nor an
                        // exception.
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        public void SaveContactKeyV2(Int64 contact_id, int hash_type, Int64 hash_id, String key)
        {
            try
            {
                isBusy = true;

                String query = "INSERT INTO " + DB_CONTACT_KEY_TABLE + "( " + DB_CONTACT_KEY_TYPE + "," + DB_CONTACT_KEY_KEY +
                    "," + DB_CONTACT_KEY_HASH_ID + "," + DB_CONTACT_KEY_CONTACT_ID + "," + DB_CONTACT_KEY_READ + ","
                    + DB_CONTACT_KEY_CREATED_DATE +
                    ") VALUES(?,?,?,?,?,?)";

                // The positional values must follow the column list: type, key, hash id, contact
                // id, read, created date.
                WelsaLin.Value[] values = new WelsaLin.Value[] {
                    new WelsaLin.Value.Integer(hash_type),
                    new WelsaLin.Value.Text(key),
                    new WelsaLin.Value.Integer(hash_id),
                    new WelsaLin.Value.Integer(contact_id),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(TimeUtil.GetCurrentMilliseconds())
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        // from DBManager.KeyLookupsOtherVersion, as it stood
        public ContactKey GetContactKey(long contact_id, int hash_type, long hash_id)
        {
            // With the flag set, the whole lookup goes to GetContactKeyV2, including its
            // create-date stamping.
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
            // Reads every match and keeps the last; with no match contactKey stays null.
            while (reader.Read())
            {
                contactKey = GetContactKeyFromReader(reader);
            }
            reader.Close();
            // A stored create_date of -1 is replaced by the current time on the returned object
            // and written back through UpdateContactKeyDate. For example, key id 12 holding -1
            // gets now, and the next lookup reads that time.
            if (contactKey != null && contactKey.CreateDate == -1)
            {
                var time = TimeUtil.GetCurrentMilliseconds();
                contactKey.CreateDate = time;
                UpdateContactKeyDate(contactKey.ID, time);
            }
            return contactKey;
        }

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
            // Maps only the first row and then breaks out of the loop.
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                contactKey = GetContactKeyFromDictionary(map);
                break;
            }
            // Stamps a -1 create_date in the same way as the SQLite path.
            if (contactKey != null && contactKey.CreateDate == -1)
            {
                var time = TimeUtil.GetCurrentMilliseconds();
                contactKey.CreateDate = time;
                UpdateContactKeyDate(contactKey.ID, time);
            }
            return contactKey;
        }

        public ContactKey GetSafeBoxKey()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetSafeBoxKeyV2();
            ContactKey contactKey = null;
            var connection = CreateConnection(true);
            // The literals -1 and 3 concatenate into "contact_id=-1 AND hash_type=3", so no
            // parameters are bound.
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
            // Only the first returned row is mapped; no create date is stamped for this row.
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                contactKey = GetContactKeyFromDictionary(map);
                break;
            }
            return contactKey;
        }

        /// <summary>
        /// Removes every row with contact_id -1 and hash_type 3. There is no try block, so errors
        /// reach the caller.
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

        /// <summary>
        /// Runs through GetDBInstance without setting isBusy and without a try block.
        /// </summary>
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
        /// Sets create_date on the row whose id is key_id. Nothing happens when no such row exists,
        /// and failures are only logged.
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
        /// The positional order is create date, then id, matching the SET before the WHERE.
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
    }
}
