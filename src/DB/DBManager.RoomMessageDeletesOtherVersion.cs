/*
 * Deletes chat rooms and messages from the local store through one of two paths chosen by
 * ConstantUtil.USE_LETSTALK_STORE. When the flag is set, each public method hands off to its V2
 * twin, which runs SQL with positional "?" parameters on the LetstalkDb returned by GetDBInstance.
 * When it is not set, the method runs SQLite commands on a connection from CreateConnection. Room
 * deletes first remove the room's messages by group_id, then either drop the room row or reset its
 * summary columns. Message deletes mark a row hidden with status 400, and for a global id above 1
 * also delete the rows sharing that global id and broadcast a DeleteMsg notification. Every method
 * raises the shared isBusy flag while it works, clears it in finally, and logs exceptions instead
 * of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using LetsCalendar.Models;
using LorraRex.CEF.Model.GroupRelay;
using LorraRex.Definition;
using LorraRex.DB.Data;
using LorraRex.ModelView.Widget;
using LorraRex.Util;
using WelsaLin;
using Protocol.Message.Provide;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Text.Json;
using LorraRex.Mobile;
using LorraRex.Util.MessengerUtil;
using static LetsCalendar.Models.GoogleCalendarModel;
using Value = WelsaLin.Value;
using LetsCalendar.Service;
using CommunityToolkit.Mvvm.Messaging;
using Color = System.Windows.Media.Color;
using Microsoft.Win32;
using System.Reflection.Emit;
using static LorraRex.DB.DBManager;


namespace LorraRex.DB
{
    /// <summary>
    /// SQLite 데이터베이스 관리를 담당하는 클래스
    /// 데이터베이스 생성, 연결, 테이블 생성 및 쿼리 실행 기능 제공
    /// </summary>
    partial class DBManager
    {
        /// <summary>발표채널 방정보 및 채팅내용 삭제</summary>
        public void DeleteAnnounceChatRoom(List<long> idLiist)
        {
            // The flag is checked before any connection or lock is taken, so the V2 path never
            // enters dbLock.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteAnnounceChatRoomV2(idLiist);
                return;
            }

            // The connection is obtained before the lock, so this call itself is not serialized by
            // dbLock.
            SQLiteConnection connection = CreateConnection(true);
            // Holding dbLock keeps this delete from running at the same time as other DBManager
            // code that locks the same object.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    // One command and one transaction serve the whole list, so the deletes for all
                    // ids become visible together at Commit.
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        foreach (long id in idLiist)
                        {
                            // The per-id try means a failing id is only logged and the loop goes
                            // on, and the commit still keeps the deletes that succeeded for other
                            // ids.
                            try
                            {
                                // Messages are removed before the room row for the same id, and
                                // both statements use that id.
                                string query = $"DELETE FROM messages Where group_id = @GroupID";
                                command.Parameters.AddWithValue("@GroupID", id);
                                command.CommandText = query;
                                command.ExecuteNonQuery();
                                command.Cancel();

                                query = $"DELETE FROM group_chat_rooms Where id = @GroupID";
                                command.CommandText = query;
                                command.Parameters.AddWithValue("@GroupID", id);

                                command.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                LogUtil.GetInstance().Debug(this.GetType(), "[DeleteChatRoom] : " + ex.Message);
                            }
                        }
                        // 모든 값 변경 후 커밋
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // This outer catch covers failures in BeginTransaction or Commit; in that case
                    // nothing is committed.
                    LogUtil.GetInstance().Debug(this.GetType(), "[DeleteChatRoom] : " + ex.Message + "||" + ex.StackTrace);
                }
                finally
                {
                    // isBusy is cleared here even when an exception escapes, so a failure never
                    // leaves the flag stuck at true.
                    isBusy = false;
                }
            }
        }

        /// <summary>발표채널 방정보 및 채팅내용 삭제</summary>
        public void DeleteAnnounceChatRoomV2(List<long> idLiist)
        {
            // Unlike the SQLite path there is no transaction, lock or per-id try, so an exception
            // stops the loop and the ids already processed stay deleted.
            try
            {
                isBusy = true;
                foreach (long id in idLiist)
                {
                    string query = $"DELETE FROM messages Where group_id = ?";
                    // Both statements take a single "?" bound to the group id, so one args array
                    // serves the message delete and the room delete.
                    Value[] args = new Value[] { new Value.Integer(id) };

                    LetstalkDb dB = GetDBInstance();

                    dB.Execute(query, args);

                    query = $"DELETE FROM group_chat_rooms Where id = ?";
                    dB.Execute(query, args);
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "[DeleteAnnounceChatRoomV2] : " + ex.Message + "||" + ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>채팅방 정보 및 채팅내용 삭제</summary>
        public void DeleteChatRoom(List<GroupInfo> groups)
        {
            // Same dispatch as above: with the store flag set, the V2 version does all the work
            // and this method returns.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteChatRoomV2(groups);
                return;
            }

            // Here the connection is created inside the lock, so it is serialized with the rest of
            // the work.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    SQLiteConnection connection = CreateConnection(true);
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        foreach (GroupInfo group in groups)
                        {
                            try
                            {
                                // Each group runs three statements in order: delete its messages,
                                // zero last_time, then reset last_message and both counters.
                                string query = $"DELETE FROM messages Where group_id = @GroupID";
                                command.CommandText = query;
                                command.Parameters.AddWithValue("@GroupID", group.ID);
                                command.ExecuteNonQuery();
                                command.Cancel();

                                // The room row is kept, not deleted as with announce channels, so
                                // the room stays listed with its history cleared.
                                query = $"UPDATE group_chat_rooms SET last_time = @LastTime Where id = @GroupID";
                                command.CommandText = query;
                                command.Parameters.AddWithValue("@LastTime", 0);
                                command.Parameters.AddWithValue("@GroupID", group.ID);
                                command.ExecuteNonQuery();
                                command.Cancel();

                                // @UnreadCount appears twice in the SQL, so one bound value fills
                                // both read_count and unread_count.
                                query = $"UPDATE group_chat_rooms SET " +
                                        $"last_message = @LastMessage , " +
                                        $"read_count = @UnreadCount, unread_count = @UnreadCount " +
                                        $"where id = @ID";
                                command.CommandText = query;
                                // For example, group 42 keeps its row with last_time 0,
                                // last_message -1, read_count -1 and unread_count -1.
                                command.Parameters.AddWithValue("@LastMessage", -1);
                                command.Parameters.AddWithValue("@UnreadCount", -1);
                                command.Parameters.AddWithValue("@ID", group.ID);
                                command.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                // Failures here are logged at Error level, while the
                                // announce-channel delete logs at Debug.
                                LogUtil.GetInstance().Error(this.GetType(), "[DeleteChatRoom] : " + ex.StackTrace + "||" + ex.Message);
                            }
                        }
                    
                        // 모든 값 변경 후 커밋
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Error(this.GetType(), "채팅방 정보 및 채팅내용 삭제DeleteChatRoom : " + ex.StackTrace + "||" + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>채팅방 정보 및 채팅내용 삭제</summary>
        public void DeleteChatRoomV2(List<GroupInfo> groups)
        {
            try
            {
                isBusy = true;
                foreach (GroupInfo group in groups)
                {
                    // This per-group try lets the loop continue past a group whose statements
                    // throw, which DeleteAnnounceChatRoomV2 does not do.
                    try
                    {
                        string query = $"DELETE FROM messages Where group_id = ?";
                        Value[] args = new Value[] { new Value.Integer(group.ID) };

                        LetstalkDb dB = GetDBInstance();

                        dB.Execute(query, args);

                        query = $"update group_chat_rooms set last_time = ? where id = ?";
                        args = new Value[] { new Value.Integer(0), new Value.Integer(group.ID) };
                        dB.Execute(query, args);
                        
                        // The numbered placeholders let ?2 be reused, so three args fill four
                        // slots: -1 goes to last_message, -1 to both counters, and the group id to
                        // ?3.
                        query = $"update group_chat_rooms set "+
                                $"last_message = ?1 , read_count = ?2, unread_count = ?2 " +
                                $"where id = ?3";
                        args = new Value[] { new Value.Integer(-1), new Value.Integer(-1), new Value.Integer(group.ID) };
                        dB.Execute(query, args);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Error(this.GetType(), "[DeleteChatRoom] : " + ex.StackTrace + "||" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Error(this.GetType(), "채팅방 정보 및 채팅내용 삭제DeleteChatRoom : " + ex.StackTrace + "||" + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>메세지 삭제 (DBManager)</summary>
        public void SetMessageDelete(long id, int msg_show, long globalId)
        {
            // With the store flag set, the same arguments are passed to SetMessageDeleteV2.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SetMessageDeleteV2(id, msg_show, globalId);
                return;
            }
                
            SQLiteConnection connection = CreateConnection(true);
            try
            {
                isBusy = true;
                // show takes the caller's msg_show, status is fixed at 400 and content is emptied.
                // The values are written straight into the SQL text instead of being bound.
                string query = $"UPDATE messages SET show = {msg_show}, status = {400}, content = '' " + $"WHERE id = {id}";
                SQLiteCommand txn = new SQLiteCommand(connection);
                txn.CommandText = query;

                int value = txn.ExecuteNonQuery();
                
                // The second delete and the notification happen only for global ids above 1. For
                // example, globalId 0 or 1 leaves only the update on row id.
                if (globalId > 1)
                {
                    // This removes every row carrying that global id, which can include rows other
                    // than the one just updated.
                    query = $"DELETE FROM messages WHERE global_id = @globalID";
                    // The command object is reused, so its parameter list is cleared before
                    // @globalID is bound.
                    txn.Parameters.Clear();
                    txn.Parameters.AddWithValue("@globalID", globalId);
                    txn.CommandText = query;
                    txn.ExecuteNonQuery();
                    
                    // The notification is sent after the delete, so listeners that get DeleteMsg
                    // with this global id find the rows already gone.
                    WeakReferenceMessenger.Default.Send(new NotificationAction { Type = NotificationActionType.DeleteMsg, Param = globalId });
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged; the exception message is not included.
                LogUtil.GetInstance().Debug(this.GetType(), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>메세지 삭제 (DBManager)</summary>
        public void SetMessageDeleteV2(long id, int msg_show, long globalId)
        {
            try
            {
                isBusy = true;

                string query = $"UPDATE messages SET show = ?, status = ?, content = ? WHERE id = ?";
                // The args follow the placeholder order: show, status 400, empty text content,
                // then the row id.
                Value[] args = new Value[] { new Value.Integer(msg_show), new Value.Integer(400), new Value.Text(string.Empty), new Value.Integer(id) };

                LetstalkDb dB = GetDBInstance();
                dB.Execute(query, args);

                // The same greater-than-1 threshold as the SQLite path decides whether the
                // global-id delete and notification run.
                if (globalId > 1)
                {
                    query = $"DELETE FROM messages WHERE global_id = ?";
                    args = new Value[] { new Value.Integer(globalId) };
                    dB.Execute(query, args);

                    WeakReferenceMessenger.Default.Send(new NotificationAction { Type = NotificationActionType.DeleteMsg, Param = globalId });
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, without the stack trace.
                LogUtil.GetInstance().Debug(this.GetType(), $"[SetMessageDeleteV2] : {ex.Message}");
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>그룹 메세지 삭제 (DBManager)</summary>
        public void SetGroupMessageDelete(long id, int msg_show, long globalId,bool isAdminDelete = false)
        {
            // isAdminDelete is passed on, so the V2 path can apply the admin marker too.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SetGroupMessageDeleteV2(id, msg_show, globalId, isAdminDelete);
                return;
            }

            SQLiteConnection connection = CreateConnection(true);
            try
            {
                string contentValue = "";
                // An ordinary delete empties content, while an admin delete stores a small JSON
                // object with admin set to 1 in place of the text.
                if (isAdminDelete)
                {
                    var jsonObject = new JsonObject
                    {
                        ["admin"] = 1
                    };
                    contentValue = jsonObject.ToString();
                }

                isBusy = true;
                // Unlike SetMessageDelete, content and id are bound as parameters, so the JSON
                // text needs no quoting in the SQL.
                string updateQuery = $"UPDATE messages SET show = {msg_show}, status = {400}, content = @contentValue " + $"WHERE id = @id";
                SQLiteCommand txn = new SQLiteCommand(connection);
                txn.CommandText = updateQuery;
                txn.Parameters.AddWithValue("@contentValue", contentValue);
                txn.Parameters.AddWithValue("@id", id);
                int value = txn.ExecuteNonQuery();
                txn.Cancel();

                if (globalId > 1)
                {
                    updateQuery = $"DELETE FROM messages WHERE global_id = @globalID";
                    // This clears @contentValue and @id from the reused command before @globalID
                    // is bound for the delete.
                    txn.Parameters.Clear();
                    txn.Parameters.AddWithValue("@globalID", globalId);
                    txn.CommandText = updateQuery;
                    txn.ExecuteNonQuery();


                    // The DeleteMsg notification carries the global id, as in the one-to-one
                    // message delete.
                    WeakReferenceMessenger.Default.Send(new NotificationAction { Type = NotificationActionType.DeleteMsg, Param = globalId });

                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(this.GetType(), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
