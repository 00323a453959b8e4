/*
 * Stores contact keys and the safe box key, and deletes chat rooms together with their messages.
 * Each call is split by ConstantUtil.USE_TALLERA_STORE between V2 methods, which run positional
 * WelsaLin.Value statements through GetDBInstance, and SQLite bodies, which open a connection with
 * CreateConnection(true) and hold dbLock while their statements run. Table and column names come
 * from DBManager constants such as DB_CONTACT_KEY_TABLE and DB_CHAT_ROOM_TABLE. Safe box saves
 * delete the earlier safe box rows before adding one. Chat room deletes find the room through
 * GetChatRoomByAccountName, then remove the room row and then its messages. Most failures are
 * logged rather than rethrown.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api;
using LorraRex.Api.Account.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Inserts each SyncKey as a contact_key row of type 2 for contactId. It skips the key when
        /// DB_CONTACT_KEY_QUERY, bound with contactId, the key's hash_id and 2, already returns a
        /// row. Existing keys are left as they are; they are never updated.
        /// </summary>
        public void SaveDecodeKeysV2(long contactId, SyncKey[] decode_keys)
        {
            try
            {
                isBusy = true;
                // Read once before the loop, so every key inserted by one call shares the same
                // created date.
                long currentMillis = TimeUtil.GetCurrentMilliseconds();

                foreach (SyncKey key in decode_keys)
                {
                    String query = DB_CONTACT_KEY_QUERY;
                    WelsaLin.Value[] values = new WelsaLin.Value[] {
                        new WelsaLin.Value.Integer(contactId),
                        new WelsaLin.Value.Integer(key.hash_id),
                        new WelsaLin.Value.Integer(2)
                    };

                    WelsaLin.TalleraDb db = GetDBInstance();
                    WelsaLin.QueryResult result = db.Query(query, values);

                    // For example, given keys with hash_id 10 and 11 where 10 is already stored,
                    // only 11 is inserted.
                    if (result.rows.Length == 0)
                    {
                        query = "INSERT INTO " + DB_CONTACT_KEY_TABLE + "( " + DB_CONTACT_KEY_TYPE + "," + DB_CONTACT_KEY_KEY +
                            "," + DB_CONTACT_KEY_HASH_ID + "," + DB_CONTACT_KEY_CONTACT_ID + "," + DB_CONTACT_KEY_READ + ","
                            + DB_CONTACT_KEY_CREATED_DATE +
                            ") VALUES(?,?,?,?,?,?)";
                        // The values follow the column list: type 2, key text, hash id, contact
                        // id, read 0, created date.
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
                // There is no transaction, so an exception ends the loop and keys inserted before
                // it stay. A null decode_keys array also lands here, because foreach over null
                // throws.
                LogUtil.GetInstance().Debug(typeof(DBManager), "" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Adds a key row without first looking for an existing one. read starts at 0 and the
        /// created date is the current time in milliseconds.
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

                // The connection is made before the lock; only the insert runs under dbLock.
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
                        // SQLite matches these by parameter name, so the order of AddWithValue
                        // calls need not follow the VALUES clause.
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
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same insert through GetDBInstance. Positional values must follow the column list: type,
        /// key, hash id, contact id, read, created date.
        /// </summary>
        public void SaveContactKeyV2(Int64 contact_id, int hash_type, Int64 hash_id, String key)
        {
            try
            {
                isBusy = true;

                String query = "INSERT INTO " + DB_CONTACT_KEY_TABLE + "( " + DB_CONTACT_KEY_TYPE + "," + DB_CONTACT_KEY_KEY +
                    "," + DB_CONTACT_KEY_HASH_ID + "," + DB_CONTACT_KEY_CONTACT_ID + "," + DB_CONTACT_KEY_READ + ","
                    + DB_CONTACT_KEY_CREATED_DATE +
                    ") VALUES(?,?,?,?,?,?)";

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

        /// <summary>
        /// With the flag unset, replaces the safe box row by clearing the old rows and adding a new
        /// row through a DataTable and data adapter.
        /// </summary>
        public void SaveSafeBoxKey(Int64 hash_id, String key)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveSafeBoxKeyV2(hash_id, key);
            }
            else
            {
                // The delete runs first, so the GetSafeBoxKey call just after it normally finds
                // nothing. Both calls sit outside the try, so their exceptions reach the caller.
                DeleteSafeBoxKey();
                Data.ContactKey safeBoxKey = GetSafeBoxKey();

                SQLiteConnection con = CreateConnection(true);

                String query = "SELECT * FROM DB_CONTACT_KEY_TABLE";
                if (safeBoxKey == null)
                {
                    // WHERE 0 = 1 matches no row, so Fill loads only the column layout. NewRow
                    // then gets the right shape without reading data.
                    query += " WHERE 0 = 1";
                }
                else
                {
                    query = query + " where ID  = @id";
                }
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        SQLiteCommand selectCommand = new SQLiteCommand(query, con);
                        if (safeBoxKey != null)
                        {
                            selectCommand.Parameters.AddWithValue("@id", safeBoxKey.Key);
                        }
                        SQLiteDataAdapter adapter = new SQLiteDataAdapter(selectCommand);
                        // The SQLiteCommandBuilder attached to the adapter supplies the INSERT
                        // that adapter.Update uses for rows added to the table.
                        SQLiteCommandBuilder builder = new SQLiteCommandBuilder(adapter);
                        DataTable table = new DataTable();
                        adapter.Fill(table); //fillers the data table with data from tables
                        if (table.Columns.Contains("key_version"))
                        {
                            // key_version is flagged read-only in the DataTable and is never
                            // assigned, so the new row leaves it at its default.
                            table.Columns["key_version"].ReadOnly = true;
                        }

                        long currentMillis = TimeUtil.GetCurrentMilliseconds();
                        DataRow row;
                        row = table.NewRow();
                        // The new row carries ID -1, the hash id, type 3, the key in decrypt_key,
                        // read 0 and the current time.
                        row["ID"] = -1;
                        row["hash"] = hash_id;
                        row["type"] = 3;
                        row["decrypt_key"] = key;
                        row["read"] = 0;
                        row["created_date"] = currentMillis;
                        table.Rows.Add(row);

                        // Update writes only rows in the Added state, which here is just the new
                        // row; any rows loaded by Fill are unchanged and not written.
                        adapter.Update(table);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }
        /// <summary>
        /// DeleteSafeBoxKey sits outside the try, so if it throws, the exception reaches the caller
        /// and no insert is made. It dispatches on the same flag, so when this method is reached
        /// through SaveSafeBoxKey the delete also takes the V2 path.
        /// </summary>
        public void SaveSafeBoxKeyV2(Int64 hash_id, String key)
        {
            DeleteSafeBoxKey();
            try
            {
                isBusy = true;
                String query = "INSERT INTO " + DB_CONTACT_KEY_TABLE
                        + "(" + DB_CONTACT_KEY_ID + "," + DB_CONTACT_KEY_HASH_ID + "," + DB_CONTACT_KEY_TYPE + "," + DB_CONTACT_KEY_KEY + "," + DB_CONTACT_KEY_READ + "," + DB_CONTACT_KEY_CREATED_DATE + ") " +
                        "VALUES(?,?,?,?,?,?)";

                // The values follow the column list: id -1, hash id, type 3, key text, read 0,
                // created date.
                WelsaLin.Value[] values = new WelsaLin.Value[] {
                    new WelsaLin.Value.Integer(-1),
                    new WelsaLin.Value.Integer(hash_id),
                    new WelsaLin.Value.Integer(3),
                    new WelsaLin.Value.Text(key),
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


        /// <summary>
        /// For each contact, finds its chat room by account name and deletes the room row, then
        /// every message with that room id. Contacts with no room are skipped.
        /// </summary>
        public void DeleteChatRoom(List<Data.Contact> contacts)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteChatRoomV2(contacts);
            }
            else
            {
                lock (dbLock)
                {
                    isBusy = true;
                    try
                    {
                        SQLiteConnection con = CreateConnection(true);
                        // All deletes share one transaction that is committed after the loop. If
                        // any statement throws, Commit is skipped, and disposing the uncommitted
                        // transaction at the end of the using block rolls it back, so either every
                        // listed room goes or none does.
                        using (var dbTrans = con.BeginTransaction())
                        {
                            foreach (Data.Contact contactItem in contacts)
                            {
                                Data.ChatRoom chatRoomItem = GetChatRoomByAccountName(contactItem.AccountName);
                                if (chatRoomItem != null)
                                {
                                    {
                                        String query_room = "DELETE FROM " + DB_CHAT_ROOM_TABLE + " WHERE " + DB_CHAT_ROOM_ID + "=@id";
                                        SQLiteCommand command_room = new SQLiteCommand(con);
                                        command_room.CommandText = query_room;
                                        command_room.Parameters.AddWithValue("@id", chatRoomItem.ID);
                                        int val_room = command_room.ExecuteNonQuery();
                                        command_room.Cancel();
                                    }

                                    {
                                        String query_message = "DELETE FROM " + DB_CHAT_MESSAGE_TABLE + " WHERE " + DB_CHAT_MESSAGE_CHAT_ROOM_ID + "=@id";
                                        SQLiteCommand command_message = new SQLiteCommand(con);
                                        command_message.CommandText = query_message;
                                        command_message.Parameters.AddWithValue("@id", chatRoomItem.ID);
                                        int val_message = command_message.ExecuteNonQuery();
                                    }

                                }
                            }
                            // An empty contact list still reaches Commit, with nothing to write.
                            dbTrans.Commit();
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }
        /// <summary>
        /// There is no transaction here: each Execute takes effect at once. An exception partway
        /// leaves the rooms of earlier contacts deleted and stops at the failing one.
        /// </summary>
        public void DeleteChatRoomV2(List<Data.Contact> contacts)
        {
            try
            {
                isBusy = true;
                foreach (Data.Contact contactItem in contacts)
                {
                    Data.ChatRoom chatRoomItem = GetChatRoomByAccountName(contactItem.AccountName);
                    if (chatRoomItem != null)
                    {
                        String query = "DELETE FROM " + DB_CHAT_ROOM_TABLE + " WHERE " + DB_CHAT_ROOM_ID + "=?";
                        WelsaLin.Value[] values = new WelsaLin.Value[] {
                            new WelsaLin.Value.Integer(chatRoomItem.ID)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(query, values);

                        query = "DELETE FROM " + DB_CHAT_MESSAGE_TABLE + " WHERE " + DB_CHAT_MESSAGE_CHAT_ROOM_ID + "=?";
                        // The same values array, holding the room id, is reused for the message
                        // delete.
                        db.Execute(query, values);
                    }
                }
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

        /// <summary>
        /// Deletes by room id directly, with no lookup: first the room row, then its messages. The
        /// two statements are not in a transaction, so if the second fails the room row is already
        /// gone.
        /// </summary>
        public void DeleteAnnounceChatRoom(long id)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteAnnounceChatRoomV2(id);
            }
            else
            {
                SQLiteConnection con = CreateConnection(true);

                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        String query_room = "DELETE FROM " + DB_CHAT_ROOM_TABLE + " WHERE " + DB_CHAT_ROOM_ID + "=@id";
                        SQLiteCommand command_room = new SQLiteCommand(con);
                        command_room.CommandText = query_room;
                        command_room.Parameters.AddWithValue("@id", id);
                        int val_room = command_room.ExecuteNonQuery();
                        command_room.Cancel();

                        String query_message = "DELETE FROM " + DB_CHAT_MESSAGE_TABLE + " WHERE " + DB_CHAT_MESSAGE_CHAT_ROOM_ID + "=@id";
                        SQLiteCommand command_message = new SQLiteCommand(con);
                        command_message.CommandText = query_message;
                        command_message.Parameters.AddWithValue("@id", id);
                        int val_message = command_message.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same two deletes through GetDBInstance, reusing one values array. Failures log the stack
        /// trace instead of the message.
        /// </summary>
        public void DeleteAnnounceChatRoomV2(long id)
        {
            try
            {
                isBusy = true;

                String query = "DELETE FROM " + DB_CHAT_ROOM_TABLE + " WHERE " + DB_CHAT_ROOM_ID + "=?";
                WelsaLin.Value[] values = new WelsaLin.Value[] {
                    new WelsaLin.Value.Integer(id)
                };
                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(query, values);

                query = "DELETE FROM " + DB_CHAT_MESSAGE_TABLE + " WHERE " + DB_CHAT_MESSAGE_CHAT_ROOM_ID + "=?";
                db.Execute(query, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
