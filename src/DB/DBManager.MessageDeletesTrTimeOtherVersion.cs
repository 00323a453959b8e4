/*
 * Deletes message, group message and announcement rows, clears or soft-deletes a message, and
 * updates transfer times in the `message` and `group_message` tables. Each public pair checks
 * `ConstantUtil.USE_LETSTALK_STORE` and either calls its V2 twin, which passes a `Value` array to
 * `GetDBInstance().Execute`, or runs a `SQLiteCommand` on a connection from
 * `CreateConnection(true)`. The soft delete also removes attachment rows and raises a `DeleteMsg`
 * notification through `WeakReferenceMessenger`. All methods set the shared `isBusy` flag and
 * clear it in `finally`. Errors are logged at debug level and not rethrown.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Data.SQLite;
using System.Text.Json.Nodes;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Marks a message as deleted rather than removing it: it sets `msg_show`, empties the
        /// `msg` text and records admin origin in `msg_option`. When `globalId` is above 1 it also
        /// deletes matching `AttachFile` rows and sends a `DeleteMsg` notification carrying
        /// `globalId`. For a `globalId` of 0, 1 or below, only the message row changes and nothing
        /// is sent.
        /// </summary>
        public void SetGroupMessageDeleteV2(long id, int msg_show, long globalId, bool isAdminDelete = false)
        {
            try
            {
                isBusy = true;

                // A non-admin delete stores an empty string in `msg_option`. An admin delete
                // stores JSON text with `is_admin` set to 1.
                var opt = "";
                if (isAdminDelete == true)
                {
                    var opt_json = new JsonObject()
                    {
                        ["is_admin"] = 1
                    };
                    opt = opt_json.ToString();
                }

                // The row is selected by `message_id` = `id`, while attachments below are matched
                // on `globalId`, so the caller must supply both ids for the same message.
                var sql_message = "UPDATE message SET msg_show = @msg_show, msg_option = @msg_option, msg = '' WHERE message_id = @id";
                // Values follow the order the placeholders appear in the SQL: msg_show,
                // msg_option, id.
                Value[] param_message = [
                    new Value.Integer(msg_show),
                    new Value.Text(opt),
                    new Value.Integer(id),
                ];


                // The same database instance is reused for the attachment delete so both
                // statements go to one store.
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(sql_message, param_message);

                // The message row is updated first. If that `Execute` throws, the attachment
                // delete and the notification are both skipped.
                if (globalId > 1)
                {
                    // Attachment rows are keyed by `localid` holding the message's global id.
                    var sql = "DELETE FROM AttachFile WHERE localid=@globalid";
                    Value[] param = [
                        new Value.Integer(globalId),
                    ];

                    _letstalkDb.Execute(sql, param);

                    // The notification is sent only after both statements succeed, so listeners
                    // see `DeleteMsg` with `Param` = `globalId` once the stored data is already
                    // gone.
                    WeakReferenceMessenger.Default.Send(new LorraRex.Util.MessengerUtil.NotificationAction
                    {
                        Type = LorraRex.Util.MessengerUtil.NotificationActionType.DeleteMsg,
                        Param = globalId
                    });
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by a message recipient during `Send`, is
                // logged here and ends the method without rethrowing.
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>
        /// Removes one row from `group_message` by `msg_id`. The V2 twin is used when the store
        /// flag is set.
        /// </summary>
        public void DeleteGroupMessage(long id)
        {
            // This file gates on `USE_LETSTALK_STORE`, a different flag from the one the
            // Messages-table methods use.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteGroupMessageV2(id);
            }
            else
            {
                // The legacy branch runs without `dbLock`, and the row count returned by
                // `ExecuteNonQuery` is not used.
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM group_message WHERE msg_id = @id";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@id", id);
                    int ret = sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }


        /// <summary>
        /// Single parameterised delete through the shared database instance. Deleting an id with no
        /// row is not an error.
        /// </summary>
        public void DeleteGroupMessageV2(long id)
        {
            try
            {
                isBusy = true;

                var query = "DELETE FROM group_message WHERE msg_id = @id";
                Value[] param = [new Value.Integer(id)];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>
        /// Deletes every `group_message` row of one group in a single statement. A group with no
        /// rows leaves the table unchanged.
        /// </summary>
        public void DeleteGroupMessagesByGroupId(long groupId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteGroupMessagesByGroupIdV2(groupId);
            }
            else
            {
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM group_message WHERE group_id = @groupId";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@groupId", groupId);
                    sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }


        /// <summary>
        /// V2 form of the per-group delete. One `Execute` removes all matching rows.
        /// </summary>
        public void DeleteGroupMessagesByGroupIdV2(long groupId)
        {
            try
            {
                isBusy = true;

                var query = "DELETE FROM group_message WHERE group_id = @groupId";
                Value[] param = [
                    new Value.Integer(groupId)
                ];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>
        /// Deletes one `Announce` row by its `id`, through the legacy connection or the V2 twin.
        /// </summary>
        public void DeleteAnnounce(long id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteAnnounceV2(id);
            }
            else
            {
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM Announce WHERE id = @id";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@id", id);
                    int ret = sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }


        /// <summary>
        /// The delete runs only through `GetDBInstance().Execute`, even though a connection is also
        /// created first.
        /// </summary>
        public void DeleteAnnounceV2(long id)
        {
            var conn = CreateConnection(true);
            try
            {
                isBusy = true;

                var query = "DELETE FROM Announce WHERE id = @id";
                Value[] param = [
                    new Value.Integer(id)
                ];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error : " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>
        /// Hard-deletes one row from `message` by `message_id`, with no attachment cleanup or
        /// notification, unlike the soft delete above.
        /// </summary>
        public void DeleteMessage(long id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteMessageV2(id);
            }
            else
            {

                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM message WHERE message_id = @id";
                    using (SQLiteCommand sqLiteCommand = new SQLiteCommand(conn))
                    {
                        // The parameter is added before `CommandText` is set. This is fine because
                        // parameters are bound only when the command executes.
                        sqLiteCommand.Parameters.AddWithValue("@id", id);

                        sqLiteCommand.CommandText = query;
                        int ret = sqLiteCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }


        /// <summary>
        /// V2 hard delete by `message_id` through the shared instance.
        /// </summary>
        public void DeleteMessageV2(long id)
        {
            try
            {
                isBusy = true;

                var query = $"DELETE FROM message WHERE message_id = @id";
                var param = new Value[]
                {
                    new Value.Integer(id)
                };
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>
        /// Stores a transfer time in `tr_time` for one row of `message`, leaving its other columns
        /// as they are.
        /// </summary>
        public void UpdateMessageTrTimeById(long id, long trTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateMessageTrTimeByIdV2(id, trTime);
            }
            else
            {
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "UPDATE message SET tr_time = @trTime Where message_id = @id";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@trTime", trTime);
                    sqLiteCommand.Parameters.AddWithValue("@id", id);
                    int ret = sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }


        /// <summary>
        /// Order: trTime, then id, matching the placeholders in the SQL.
        /// </summary>
        public void UpdateMessageTrTimeByIdV2(long id, long trTime)
        {
            try
            {
                isBusy = true;

                var query = $"UPDATE message SET tr_time = @trTime WHERE message_id = @id";
                Value[] param = [
                    new Value.Integer(trTime),
                    new Value.Integer(id)
                ];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }


        /// <summary>
        /// Same `tr_time` update for `group_message`, keyed by `msg_id`. In this file, only this
        /// legacy branch takes `dbLock`.
        /// </summary>
        public void UpdateGroupMessageTrTimeById(long id, long trTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupMessageTrTimeByIdV2(id, trTime);
            }
            else
            {
                SQLiteConnection conn = CreateConnection(true);
                // The connection is created before the lock is taken, so only the command runs
                // under `dbLock`.
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;

                        string query = "UPDATE group_message SET tr_time = @trTime Where msg_id = @id";
                        SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                        sqLiteCommand.CommandText = query;
                        sqLiteCommand.Parameters.AddWithValue("@trTime", trTime);
                        sqLiteCommand.Parameters.AddWithValue("@id", id);
                        int ret = sqLiteCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }


        /// <summary>
        /// V2 form of the group transfer-time update. The array order (trTime, id) follows the
        /// placeholders.
        /// </summary>
        public void UpdateGroupMessageTrTimeByIdV2(long id, long trTime)
        {
            try
            {
                isBusy = true;

                var query = $"UPDATE group_message SET tr_time=@trTime WHERE msg_id=@id";
                Value[] param = [
                    new Value.Integer(trTime),
                    new Value.Integer(id)
                ];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
