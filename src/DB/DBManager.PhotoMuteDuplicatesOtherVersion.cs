/*
 * Updates contact and group-room fields (display name, profile image key, group image key, mute
 * flag, last read message) and looks up whether a message is already stored, returning the chat
 * room that holds it. Each method without a V2 suffix checks ConstantUtil.USE_LETSTALK_STORE. When
 * it is set, the call goes to the V2 method, which binds WelsaLin Value parameters by position on
 * the LetstalkDb from GetDBInstance. Otherwise it builds a SQLiteCommand on
 * CreateConnection(true). Writes set the static DBManager.isBusy flag and clear it in finally. The
 * SQLite paths of the last-message and mute updates also hold the static dbLock and run inside a
 * transaction. The duplicate lookups return -1 for no match and catch nothing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Data.SQLite;
using System.Windows.Threading;
using WelsaLin;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Stores nickname in edit_display_name of the contacts row whose id is contact.ID. The
        /// nickname is bound as a parameter, so quotes in it are stored as typed. A null contact
        /// fails inside the try on both paths, so the error is logged and nothing is written.
        /// </summary>
        public void UpdateEditDisplayName(Contact contact, String nickname)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateEditDisplayNameV2(contact, nickname);
            }
            else
            {
                // CreateConnection runs before the try, so a failure to open reaches the caller,
                // and in that case isBusy is never raised.
                SQLiteConnection db = CreateConnection(true);
                try
                {
                    DBManager.isBusy = true;

                    SQLiteCommand cmd = new SQLiteCommand(db);
                    string sql = "update contacts set edit_display_name = @nickname where id = " + contact.ID + ";";
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@nickname", nickname);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally
                {
                    DBManager.isBusy = false;
                }
            }
        }

        /// <summary>
        /// Binds nickname and then contact.ID, matching the placeholder order of edit_display_name
        /// and the where clause. Only the exception message is logged, not the stack trace.
        /// </summary>
        public void UpdateEditDisplayNameV2(Contact contact, String nickname) {
            try
            {
                DBManager.isBusy = true;

                string sql = "update contacts set edit_display_name = ? where id = ?;";
                Value[] args = {new Value.Text(nickname), new Value.Integer(contact.ID)};
                LetstalkDb db = this.GetDBInstance();
                db.Execute(sql, args);
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Fail to save display name: " + exception.Message);
            }
            finally
            {
                DBManager.isBusy = false;
            }
        }

        /// <summary>
        /// Same flow as UpdateEditDisplayName, but writes photoKey into profile_image_key of the
        /// contact's row.
        /// </summary>
        public void UpdatePhotoKey(Contact contact, String photoKey)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdatePhotoKeyV2(contact, photoKey);
            }
            else
            {
                SQLiteConnection db = CreateConnection(true);
                try
                {
                    DBManager.isBusy = true;

                    SQLiteCommand cmd = new SQLiteCommand(db);
                    string sql = "update contacts set profile_image_key = @photo_key where id = " + contact.ID + ";";
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@photo_key", photoKey);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally
                {
                    DBManager.isBusy = false;
                }
            }
        }

        public void UpdatePhotoKeyV2(Contact contact, String photoKey)
        {
            try
            {
                DBManager.isBusy = true;

                string sql = "update contacts set profile_image_key = ? where id = ?;";
                Value[] args = {new Value.Text(photoKey), new Value.Integer(contact.ID)};
                LetstalkDb db = this.GetDBInstance();
                db.Execute(sql, args);
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Fail to save profile image key: " + exception.Message);
            }
            finally
            {
                DBManager.isBusy = false;
            }
        }

        /// <summary>
        /// Writes photoKey into image_key of the chat_rooms row whose id equals groupID. That is
        /// the same numeric room key the group mute and last-message updates use.
        /// </summary>
        public void UpdateGroupPhotoKey(Int64 groupID, String photoKey)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupPhotoKeyV2(groupID, photoKey);
            }
            else
            {
                SQLiteConnection db = CreateConnection(true);
                try
                {
                    DBManager.isBusy = true;

                    SQLiteCommand cmd = new SQLiteCommand(db);
                    string sql = "update chat_rooms set image_key = @photo_key where id = " + groupID + ";";
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@photo_key", photoKey);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                }
                finally
                {
                    DBManager.isBusy = false;
                }
            }
        }

        public void UpdateGroupPhotoKeyV2(Int64 groupID, String photoKey)
        {
            try
            {
                DBManager.isBusy = true;

                string sql = "update chat_rooms set image_key = ? where id = ?;";
                Value[] args = {new Value.Text(photoKey), new Value.Integer(groupID)};
                LetstalkDb db = this.GetDBInstance();
                db.Execute(sql, args);
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Fail to save group profile image key: " + exception.Message);
            }
            finally
            {
                DBManager.isBusy = false;
            }
        }

        /// <summary>
        /// Looks for a stored message with the same created_at, message_id and from_a sender and
        /// returns its chat_room_id, or -1 when none matches. There is no try block, so connection
        /// and query errors reach the caller.
        /// </summary>
        public Int64 CheckGroupMessageDuplicate(string messageFrom, Int64 messageTime, Int64 messageId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return CheckGroupMessageDuplicateV2(messageFrom, messageTime, messageId);
            }
            else
            {
                Int64 duplicateChatRoomId = -1;

                SQLiteConnection db = CreateConnection(true);
                string sql = "SELECT messages.chat_room_id FROM messages WHERE messages.created_at = " + messageTime + " AND messages.message_id = " + messageId + " AND messages.from_a = @from_a;";

                SQLiteCommand cmd = new SQLiteCommand(db);
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@from_a", messageFrom);
                SQLiteDataReader data = cmd.ExecuteReader();
                // Each matching row overwrites the result, so with several matches the last row
                // read wins, while V2 takes the first row. Int64.Parse on the text form throws if
                // the column is NULL, because DBNull gives an empty string.
                while (data.Read())
                {
                    duplicateChatRoomId = Int64.Parse(data["chat_room_id"].ToString());
                }
                data.Close();

                return duplicateChatRoomId;
            }
        }

        /// <summary>
        /// Binds time, message id and sender in placeholder order. Example: a message from "u1"
        /// with created_at 1000 and message_id 5, stored in room 42, returns 42; without such a row
        /// the result stays -1.
        /// </summary>
        public Int64 CheckGroupMessageDuplicateV2(string messageFrom, Int64 messageTime, Int64 messageId)
        {
            Int64 duplicateChatRoomId = -1;

            string sql = "SELECT messages.chat_room_id FROM messages WHERE messages.created_at = ? AND messages.message_id = ? AND messages.from_a = ?;";
            Value[] args = {new Value.Integer(messageTime), new Value.Integer(messageId), new Value.Text(messageFrom)};
            LetstalkDb db = this.GetDBInstance();
            QueryResult result = db.Query(sql, args);
            if (result.rows.Length > 0)
            {
                duplicateChatRoomId = this.GetLongValue(result.rows[0].values[0]);
            }

            return duplicateChatRoomId;
        }

        /// <summary>
        /// Returns the chat_room_id of the first message with a matching global_id, or -1 if there
        /// is none. Like the other lookup, it lets exceptions through to the caller.
        /// </summary>
        public Int64 CheckMessageDuplicateByGlobalId(Int64 globalId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return CheckMessageDuplicateByGlobalIdV2(globalId);
            }
            else
            {
                Int64 duplicateChatRoomId = -1;

                SQLiteConnection db = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(db))
                {
                    string sql = "SELECT chat_room_id FROM messages WHERE global_id = @global_id;";
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@global_id", globalId);
                    using (SQLiteDataReader data = cmd.ExecuteReader())
                    {
                        if (data.Read())
                        {
                            duplicateChatRoomId = Int64.Parse(data["chat_room_id"].ToString());
                        }
                        return duplicateChatRoomId;
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup through the LetstalkDb; GetLongValue converts the first column of the first
        /// returned row.
        /// </summary>
        public Int64 CheckMessageDuplicateByGlobalIdV2(Int64 globalId)
        {
            Int64 duplicateChatRoomId = -1;

            string sql = "SELECT chat_room_id FROM messages WHERE global_id = ?;";
            Value[] args = {new Value.Integer(globalId)};
            LetstalkDb db = this.GetDBInstance();
            QueryResult result = db.Query(sql, args);
            if (result.rows.Length > 0)
            {
                duplicateChatRoomId = this.GetLongValue(result.rows[0].values[0]);
            }

            return duplicateChatRoomId;
        }

        /// <summary>
        /// Writes message_id into last_read_id of the chat_rooms row chat_room_id. On the SQLite
        /// path, messageTime goes into last_message_time unless it is -1. A -1 means only
        /// last_read_id changes and the stored time is left as it was.
        /// </summary>
        public void UpdateChatRoomLastMessage(long chat_room_id, long message_id, long messageTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateChatRoomLastMessageV2(chat_room_id, message_id, messageTime);
            }
            else
            {
                // Holding dbLock keeps this write apart from other code that takes the same lock.
                // The transaction is begun on the connection the command is attached to. If an
                // exception comes before Commit, the transaction is rolled back when it is
                // disposed, and the error is logged.
                lock (dbLock)
                {
                    try
                    {
                        DBManager.isBusy = true;

                        SQLiteConnection conn = CreateConnection(true);
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE chat_rooms SET last_read_id = @last_read_id, last_message_time = @last_message_time WHERE id = " + chat_room_id + ";"))
                        using (var tr = conn.BeginTransaction())
                        {
                            cmd.Connection = conn;
                            cmd.Parameters.AddWithValue("@last_read_id", message_id);

                            if (messageTime != -1)
                            {
                                cmd.Parameters.AddWithValue("@last_message_time", messageTime);
                            }
                            else
                            {
                                // The replacement text has no @last_message_time placeholder,
                                // which is why that parameter is added only in the other branch.
                                cmd.CommandText = "UPDATE chat_rooms SET last_read_id = @last_read_id WHERE id = " + chat_room_id + ";";
                            }

                            cmd.ExecuteNonQuery();
                            tr.Commit();
                        }
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                    }
                    finally
                    {
                        DBManager.isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes message_id and messageTime as given, including a messageTime of -1, to the
        /// chat_rooms row chat_room_id. This path takes no dbLock and opens no explicit
        /// transaction.
        /// </summary>
        public void UpdateChatRoomLastMessageV2(long chat_room_id, long message_id, long messageTime)
        {
            try
            {
                DBManager.isBusy = true;

                string sql = "UPDATE chat_rooms SET last_read_id = ?, last_message_time = ? WHERE id = ?";
                Value[] args = {new Value.Integer(message_id), new Value.Integer(messageTime), new Value.Integer(chat_room_id)};
                LetstalkDb db = this.GetDBInstance();
                db.Execute(sql, args);
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Fail to update last message: " + exception.Message);
            }
            finally
            {
                DBManager.isBusy = false;
            }
        }

        /// <summary>
        /// Sets notification_mute for the contacts row whose user_id equals accountID. That is a
        /// text match on user_id, not the numeric id that the name and photo updates use.
        /// </summary>
        public void UpdateContactMute(String accountID, bool mute)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateContactMuteV2(accountID, mute);
            }
            else
            {
                lock (DBManager.dbLock)
                {
                    try
                    {
                        DBManager.isBusy = true;

                        SQLiteConnection conn = CreateConnection(true);
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE contacts SET notification_mute = @notification_mute WHERE user_id = @user_id;"))
                        using (var tr = conn.BeginTransaction())
                        {
                            cmd.Connection = conn;
                            // The bool is stored as an integer, 1 for muted and 0 for not, the
                            // same mapping V2 uses.
                            cmd.Parameters.AddWithValue("@notification_mute", mute ? 1 : 0);
                            cmd.Parameters.AddWithValue("@user_id", accountID);

                            cmd.ExecuteNonQuery();
                            tr.Commit();
                        }
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                    }
                    finally
                    {
                        DBManager.isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// The parameter is named accountName here, but it is bound to user_id exactly as accountID
        /// is on the SQLite path. The positional order is the mute value, then the user id.
        /// </summary>
        public void UpdateContactMuteV2(String accountName, bool mute)
        {
            try
            {
                DBManager.isBusy = true;

                string sql = "UPDATE contacts SET notification_mute = ? WHERE user_id = ?;";
                Value[] args = {new Value.Integer(mute ? 1 : 0), new Value.Text(accountName)};
				LetstalkDb db = this.GetDBInstance();
                db.Execute(sql, args);
            }
            catch (Exception exception)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Fail to update contact mute: " + exception.Message);
            }
            finally
            {
                DBManager.isBusy = false;
            }
        }

        /// <summary>
        /// Same lock-and-transaction flow as UpdateContactMute, but keyed on the id column of
        /// chat_rooms. Failures are logged, and isBusy is cleared in finally either way.
        /// </summary>
        public void UpdateGroupMute(Int64 groupId, bool mute)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupMuteV2(groupId, mute);
            }
            else
            {
                lock (DBManager.dbLock)
                {
                    try
                    {
                        DBManager.isBusy = true;

                        SQLiteConnection conn = CreateConnection(true);
                        using (SQLiteCommand cmd = new SQLiteCommand("UPDATE chat_rooms SET notification_mute = @notification_mute WHERE id = " + groupId + ";"))
                        using (var tr = conn.BeginTransaction())
                        {
                            cmd.Connection = conn;
                            cmd.Parameters.AddWithValue("@notification_mute", mute ? 1 : 0);

                            cmd.ExecuteNonQuery();
                            tr.Commit();
                        }
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), exception.StackTrace);
                    }
                    finally
                    {
                        DBManager.isBusy = false;
                    }
                }
            }
        }
    }
}
