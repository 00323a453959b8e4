/*
 * Marks messages as read, stores read-to-delete intervals for contacts and groups, and loads the
 * current account's own messages in a contact's chat room. Each public entry point checks
 * ConstantUtil.USE_TALLERA_STORE and, when it is set, hands off to its V2 twin. The V2 twin sends
 * the statement with WelsaLin.Value parameters through GetDBInstance(). Otherwise the entry point
 * builds a SQLiteCommand on a connection from CreateConnection(true). Every update method sets the
 * shared isBusy flag inside try and resets it in finally, and logs and swallows errors instead of
 * rethrowing them.
 */
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using System.Security.Cryptography;
using System.Security;
using System.Data.Common;
using System.Runtime.CompilerServices;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns up to 50 messages of supported types in the contact's chat room, oldest server
        /// time first. Only messages whose sender account and sender UUID equal this account and
        /// the stored SettingKeys.UUID setting are included. The chat room comes from
        /// GetOrCreateChatRoom with the contact's account name.
        /// </summary>
        public List<Message> GetUncryptMessages(Contact contact)
        {
            // When the store flag is on, the legacy query below never runs and the V2 list is
            // returned as is.
            if (ConstantUtil.USE_TALLERA_STORE) return GetUncryptMessagesV2(contact);

            var chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
            var messages = new List<Message>();
            var connection = CreateConnection(true);
            // The supported message types are spliced in as a literal IN list, while chat room,
            // account and UUID are bound as named parameters. With ASC and LIMIT 50, 120 matching
            // rows give back only the 50 with the earliest server time.
            var sql = DBSchema.UNCRYPT_MESSAGE_SELECT  +
                DBSchema.Message.MESSAGE_TYPE + " IN (" + DBSchema.GetSupportMessageTypes() + ") AND " +
                DBSchema.Message.CHATROOM_ID + " =  @cid AND " +
                DBSchema.Message.SENDER_ACCOUNT_NAME + " =  @acc AND " +
                DBSchema.Message.SENDER_UUID + " =  @uuid " +
                "ORDER BY " + DBSchema.Message.SERVER_TIME + " ASC LIMIT 50";
            var command = new SQLiteCommand(connection);
            command.CommandText = sql;
            command.Parameters.AddWithValue("@cid", chatRoom.ID);
            command.Parameters.AddWithValue("@acc", DataManager.GetInstance().GetAccount());
            command.Parameters.AddWithValue("@uuid", DataManager.GetInstance().GetSetting(SettingKeys.UUID));
            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // GetMessageFromReader is handed a new SQLiteCommand on the same connection along
                // with the current reader row.
                messages.Add(GetMessageFromReader(new SQLiteCommand(connection), reader));
            }
            // Errors are not caught here; with no matching rows the result is an empty list rather
            // than null.
            reader.Close();

            return messages;
        }

        public List<Message> GetUncryptMessagesV2(Contact contact)
        {
            var chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
            var messages = new List<Message>();

            string query = DBSchema.UNCRYPT_MESSAGE_SELECT +
                DBSchema.Message.MESSAGE_TYPE + " IN (" + DBSchema.GetSupportMessageTypes() + ") AND " +
                DBSchema.Message.CHATROOM_ID + " =  @cid AND " +
                DBSchema.Message.SENDER_ACCOUNT_NAME + " =  @acc AND " +
                DBSchema.Message.SENDER_UUID + " =  @uuid " +
                "ORDER BY " + DBSchema.Message.SERVER_TIME + " ASC LIMIT 50";

            WelsaLin.Value[] parameters = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(chatRoom.ID),
                new WelsaLin.Value.Text(DataManager.GetInstance().GetAccount()),
                new WelsaLin.Value.Text(DataManager.GetInstance().GetSetting(SettingKeys.UUID))
            };

            WelsaLin.TalleraDb client = GetDBInstance();
            // Query errors are not caught here and reach the caller.
            WelsaLin.QueryResult result = client.Query(query, parameters);

            for (int i = 0; i < result.rows.Length; i++)
            {
                var message = result.rows[i];
                // RowToDictionary pairs each column name with its value, so
                // GetMessageFromDictionary can read the fields by name.
                var info = RowToDictionary(result.columns, message);
                messages.Add(GetMessageFromDictionary(info));
            }

            return messages;
        }


        /// <summary>
        /// Stores the read-to-delete interval on one contact row, chosen by its id. Nothing is
        /// returned and failures are only logged, so the caller cannot tell whether a row was
        /// updated.
        /// </summary>
        public void UpdateContactReadToDeleteMillescond(long contactId, long readToDeleteMillescond)
        {
            if (ConstantUtil.USE_TALLERA_STORE) UpdateContactReadToDeleteMillescondV2(contactId, readToDeleteMillescond);
            else
            {
                SQLiteConnection connection = null;
                connection = CreateConnection(true);
                try
                {
                    // isBusy is raised inside try so that the finally block lowers it again even
                    // when the UPDATE throws.
                    isBusy = true;

                    // Both longs are written straight into the SQL text without quotes. For
                    // example, contact 7 with interval 86400000 produces SET ... = 86400000 Where
                    // ... = 7.
                    var sql = "UPDATE " + DBSchema.Contact.TABLE_NAME +
                        " SET " + DBSchema.Contact.READ_TO_DELETE_MILLESCOND + " = " + readToDeleteMillescond +
                        " Where " + DBSchema.Contact.ID + " =  " + contactId;
                    var command = new SQLiteCommand(connection);
                    command.CommandText = sql;
                    int row = command.ExecuteNonQuery();

                }
                catch (Exception exception)
                {
                    // Only the exception's stack trace is logged, not its message.
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);

                }
                finally
                {
                    isBusy = false;
                }
            }

        }

        /// <summary>
        /// Binds the interval first and the contact id second, matching the SET placeholder before
        /// the WHERE placeholder.
        /// </summary>
        public void UpdateContactReadToDeleteMillescondV2(long contactId, long readToDeleteMillescond)
        {
            SQLiteConnection connection = null;
            connection = CreateConnection(true);
            try
            {
                isBusy = true;

                var sql = "UPDATE " + DBSchema.Contact.TABLE_NAME +
                    " SET " + DBSchema.Contact.READ_TO_DELETE_MILLESCOND + " = ? " +
                    " Where " + DBSchema.Contact.ID + " =  ?";
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(readToDeleteMillescond),
                    new WelsaLin.Value.Integer(contactId)
                };

                WelsaLin.TalleraDb client = GetDBInstance();
                client.Execute(sql, parameters);

            }
            catch (Exception exception)
            {
                // This path logs the exception message rather than the stack trace.
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateContactReadToDeleteMillescondV2 error: " + exception.Message);

            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Group counterpart of UpdateContactReadToDeleteMillescond: it writes the group table's
        /// read-to-delete column for one group id, with the same busy-flag and logging behaviour.
        /// </summary>
        public void UpdateGroupReadToDeleteMillescond(long groupId, long readToDeleteMillescond)
        {
            if (ConstantUtil.USE_TALLERA_STORE) UpdateGroupReadToDeleteMillescondV2(groupId, readToDeleteMillescond);
            else
            {
                SQLiteConnection connection = null;
                connection = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var sql = "UPDATE " + DBSchema.Group.TABLE_NAME +
                        " SET " + DBSchema.Group.READ_TO_DELETE_MILLESCOND + " = " + readToDeleteMillescond +
                        " Where " + DBSchema.Group.ID + " =  " + groupId;
                    var command = new SQLiteCommand(connection);
                    command.CommandText = sql;
                    int row = command.ExecuteNonQuery();

                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);

                }
                finally
                {
                    isBusy = false;
                }
            }

        }

        /// <summary>
        /// The parameter order is interval first, then group id, to match the SET and WHERE
        /// placeholders.
        /// </summary>
        public void UpdateGroupReadToDeleteMillescondV2(long groupId, long readToDeleteMillescond)
        {
            SQLiteConnection connection = null;
            connection = CreateConnection(true);
            try
            {
                isBusy = true;
                var sql = "UPDATE " + DBSchema.Group.TABLE_NAME +
                        " SET " + DBSchema.Group.READ_TO_DELETE_MILLESCOND + " = ? " +
                        " Where " + DBSchema.Group.ID + " =  ?";
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(readToDeleteMillescond),
                    new WelsaLin.Value.Integer(groupId)
                };

                WelsaLin.TalleraDb client = GetDBInstance();
                client.Execute(sql, parameters);

            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupReadToDeleteMillescondV2" + exception.Message);

            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Marks one message, identified by its row id, as MessageReadStatus.READ, which is stored
        /// as the enum's integer value.
        /// </summary>
        internal void UpdateMessageRead(long msgId)
        {
            if (ConstantUtil.USE_TALLERA_STORE) UpdateMessageReadV2(msgId);
            else
            {
                SQLiteConnection connection = null;
                connection = CreateConnection(true);
                try
                {
                    isBusy = true;
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        string query = "UPDATE " + DBSchema.Message.TABLE_NAME +
                            " SET " + DBSchema.Message.READ + " = " + (int)MessageReadStatus.READ +
                            " Where " + DBSchema.Message.ID + " = " + msgId;

                        command.CommandText = query;
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }

        }

        /// <summary>
        /// The V2 single-message update goes only through the TalleraDb client. Its two Integer
        /// values are the READ status and the message id, in placeholder order.
        /// </summary>
        public void UpdateMessageReadV2(long msgId)
        {
            try
            {
                isBusy = true;
                string sql = "UPDATE " + DBSchema.Message.TABLE_NAME +
                    " SET " + DBSchema.Message.READ + " = ? " +
                    " Where " + DBSchema.Message.ID + " = ?";
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(((int)MessageReadStatus.READ)),
                    new WelsaLin.Value.Integer(msgId)
                };

                WelsaLin.TalleraDb client = GetDBInstance();
                client.Execute(sql, parameters);
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateMessageReadV2" + exception.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Marks as read the messages this account sent in messageFrom's chat room whose server
        /// time equals readTime exactly. Failed sends, rows whose NO_CHECK is not 0, and REPLY
        /// messages are skipped. Returns the number of rows changed, which is 0 when nothing
        /// matched or the update threw.
        /// </summary>
        internal int UpdateMessageRead(string messageFrom, long readTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE) return UpdateMessageReadV2(messageFrom, readTime);
            else
            {
                int row = 0;
                SQLiteConnection connection = null;
                connection = CreateConnection(true);
                try
                {
                    isBusy = true;

                    // update
                    var chatRoomId = DataManager.GetInstance().GetOrCreateChatRoom(messageFrom).ID;
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {

                        // Only the account is bound as a parameter; the chat room id, time and
                        // enum values are inlined as integers. readTime 1700 updates rows with
                        // SERVER_TIME exactly 1700, not earlier ones.
                        string query = "UPDATE " + DBSchema.Message.TABLE_NAME +
                            " SET " + DBSchema.Message.READ + " = " + (int)MessageReadStatus.READ +
                            " WHERE " + DBSchema.Message.CHATROOM_ID + " = " + chatRoomId + " AND " +
                            DBSchema.Message.SERVER_TIME + " = " + readTime + " AND " +
                            DBSchema.Message.STATE + " != " + (int)SendState.FAIL + " AND " +
                            DBSchema.Message.NO_CHECK + " = " + 0 + " AND " +
                            DBSchema.Message.SENDER_ACCOUNT_NAME + " = @acc AND " +
                            DBSchema.Message.MESSAGE_TYPE + " != " + (int)MessageType.REPLY;

                        command.CommandText = query;
                        command.Parameters.AddWithValue("@acc", DataManager.GetInstance().GetAccount());
                        row = command.ExecuteNonQuery();

                    }
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
                // row is still 0 if an exception was caught before ExecuteNonQuery returned.
                return row;
            }
        }

        /// <summary>
        /// Counts the changed rows through RETURNING: the UPDATE is sent with Query, each updated
        /// message id comes back as one result row, and rows.Length is the changed count.
        /// </summary>
        public int UpdateMessageReadV2(string messageFrom, long readTime)
        {
            int row = 0;
            try
            {
                isBusy = true;

                // update
                var chatRoomId = DataManager.GetInstance().GetOrCreateChatRoom(messageFrom).ID;

                string query = "UPDATE " + DBSchema.Message.TABLE_NAME +
                    " SET " + DBSchema.Message.READ + " = ? " +
                    " WHERE " + DBSchema.Message.CHATROOM_ID + " = ? AND " +
                    DBSchema.Message.SERVER_TIME + " = ? AND " +
                    DBSchema.Message.STATE + $" != {(int)SendState.FAIL} AND " +
                    DBSchema.Message.NO_CHECK + " = ? AND " +
                    DBSchema.Message.SENDER_ACCOUNT_NAME + " = ? AND " +
                    DBSchema.Message.MESSAGE_TYPE + " != ? RETURNING " + DBSchema.Message.ID;

                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(((int)MessageReadStatus.READ)),
                    new WelsaLin.Value.Integer(chatRoomId),
                    new WelsaLin.Value.Integer(readTime),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Text(DataManager.GetInstance().GetAccount()),
                    new WelsaLin.Value.Integer(((int)MessageType.REPLY))
                };

                WelsaLin.TalleraDb client = GetDBInstance();
                WelsaLin.QueryResult result = client.Query(query, parameters);
                row = result.rows.Length;
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateMessageReadV2" + exception.Message);

            }
            finally
            {
                isBusy = false;
            }

            return row;
        }
    
    }
}
