/*
 * Writes delivery, status, text and visibility updates to rows of the Messages table, each keyed
 * by the row `id`. Every public pair works the same way: the plain method checks
 * `ConstantUtil.USE_TALLERA_STORE` and either hands off to its V2 twin or runs its own
 * `SQLiteCommand` on a connection from `CreateConnection(true)`. The V2 twins build a positional
 * `WelsaLin.Value` array and pass it to `GetDBInstance().Execute`. All paths set the shared
 * `isBusy` flag for the call and clear it in `finally`, and none return a result. Exceptions are
 * logged at debug level and swallowed, so callers cannot tell whether a row changed.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Windows;
using LorraRex.App.Ui;
using LorraRex.App.Utile;
using LorraRex.BL;
using LorraRex.Config;
using LorraRex.Model;
using LorraRex.Util;
using Microsoft.VisualBasic;
using static WelsaLin.Value;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Stores the server-assigned global id and server time for a local message and sets `send`
        /// and `isunread` to 3. With `checkGlobalId` true the row only changes when its stored
        /// `global_id` is lower than the new one, so the stored value never moves backwards.
        /// Example: stored 500, new 520 updates the row; new 480 leaves it untouched. With
        /// `checkGlobalId` false the update applies by `id` alone.
        /// </summary>
        public void UpdateMessageTimeAndGIDV2(long id, long global_id, long server_time, bool checkGlobalId = true)
        {
            try
            {
                isBusy = true;
                // The guard embeds `global_id` as a literal `long`, so only three `?` markers
                // remain and the three-value array below still lines up in both branches.
                var query =
                    @"UPDATE Messages
                      SET `global_id` = ?,
                          `send` = 3,
                          `server_time` = ?,
                          `isunread` = 3" +
                    (!checkGlobalId ? " WHERE `id` = ?;" : $" WHERE `id` = ? AND `global_id` < {global_id};");

                // Order must match the `?` markers: global_id, server_time, then id.
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(global_id),
                    new WelsaLin.Value.Integer(server_time),
                    new WelsaLin.Value.Integer(id)
                };
                
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, so a failed update leaves no other trace
                // and the call returns normally.
                Util.LogUtil.GetInstance()
                    .Debug(typeof(DBManager), "UpdateMessageTimeAndGIDV2 throws exception: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Replaces a message's text and its `hashtype` value together in one statement, so the two
        /// never disagree after a successful call.
        /// </summary>
        public void UpdateGroupMessageAndHashType(long id, string message, int hashtype)
        {
            // The store flag picks the backend for the whole call. When it is set, no connection
            // is created here and the V2 twin runs instead.
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateGroupMessageAndHashTypeV2(id, message, hashtype);
            }
            else
            {
                // Unlike some sibling methods, this branch does not take `dbLock`.
                var connection = CreateConnection(true);
                try
                {
                    isBusy = true;
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        // The statement uses anonymous `?` markers, so values bind in the order
                        // they are added below (message, hashtype, id) and not by their `@` names.
                        var addQuery =
                            @"UPDATE Messages
                            SET `message` = ?,
                              `hashtype` = ? WHERE `id` = ?";

                        cmd.CommandText = addQuery;
                        cmd.Parameters.AddWithValue("@message", message);
                        cmd.Parameters.AddWithValue("@hashtype", hashtype);
                        cmd.Parameters.AddWithValue("@id", id);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // The legacy branches log only the stack trace, without the exception message.
                    Util.LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Same update as the legacy branch, but through the shared database instance. The array
        /// order (text, hashtype, id) must match the `?` markers.
        /// </summary>
        public void UpdateGroupMessageAndHashTypeV2(long id, string message, int hashType)
        {
            try
            {
                isBusy = true;
                var query =
                    @"UPDATE Messages
                            SET `message` = ?,
                              `hashtype` = ? WHERE `id` = ?";

                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(message),
                    new WelsaLin.Value.Integer(hashType),
                    new WelsaLin.Value.Integer(id)
                };

                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                Util.LogUtil.GetInstance()
                    .Debug(typeof(DBManager), "UpdateGroupMessageAndHashTypeV2 throws exception: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Sets the `g_show` column for one message row. The V2 twin is used when the store flag is
        /// on.
        /// </summary>
        public void UpdateGroupMessageShowById(long id, int show)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateGroupMessageShowByIdV2(id, show);
            }
            else
            {
                var connection = CreateConnection(true);
                // The connection is obtained before the lock, and only the command itself runs
                // under `dbLock`.
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        using (var cmd = new SQLiteCommand(connection))
                        {
                            // The id is written into the SQL text as a number, while `g_show` goes
                            // through the named parameter.
                            var addQuery =
                                "UPDATE Messages SET `g_show`=@g_show WHERE `id`=" + id.ToString() + ";";

                            cmd.CommandText = addQuery;
                            cmd.Parameters.AddWithValue("@g_show", show);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Parameter order is show, then id, matching the two `?` markers.
        /// </summary>
        public void UpdateGroupMessageShowByIdV2(long id, int show)
        {
            try
            {
                isBusy = true;
                var query =
                    @"UPDATE Messages SET `g_show`= ? WHERE `id` = ?;";
            
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(show),
                    new WelsaLin.Value.Integer(id)
                };
            
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                Util.LogUtil.GetInstance()
                    .Debug(typeof(DBManager), "UpdateGroupMessageShowByIdV2 throws exception: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
        
        /// <summary>
        /// Overwrites the `status` column of one message row. The legacy branch takes `dbLock` and
        /// wraps the single update in a transaction.
        /// </summary>
        public void UpdateBroadcastMessageStatusById(long id, int status)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateBroadcastMessageStatusByIdV2(id, status);
            }
            else
            {
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        SQLiteConnection connection = CreateConnection(true);
                        using (SQLiteCommand command = new SQLiteCommand(connection))
                        {
                            // The transaction is committed only after `ExecuteNonQuery` returns.
                            // If it throws, disposing the uncommitted transaction at the end of
                            // the `using` rolls it back before the catch logs.
                            using (var transaction = connection.BeginTransaction())
                            {
                                // Both values are integers written into the SQL as decimal text,
                                // so no parameters are added to this command.
                                var query = "UPDATE Messages SET `status`=" + status.ToString() + " WHERE `id`=" +
                                            id.ToString() + ";";
                                command.CommandText = query;
                                command.ExecuteNonQuery();
                                transaction.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Status comes first and id second, matching the markers.
        /// </summary>
        public void UpdateBroadcastMessageStatusByIdV2(long id, int status)
        {
            try
            {
                isBusy = true;
                var query =
                    @"UPDATE Messages SET `status`= ? WHERE `id` = ?;";
            
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(status),
                    new WelsaLin.Value.Integer(id)
                };
            
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                Util.LogUtil.GetInstance()
                    .Debug(typeof(DBManager), "UpdateBroadcastMessageStatusByIdV2 throws exception: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
        
        /// <summary>
        /// Marks a message with status 3 and writes the same `trTime` into both `time` and
        /// `server_time`, so after the call the two columns are equal.
        /// </summary>
        public void UpdateBroadcastMessageTrTimeById(long id, long trTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateBroadcastMessageTrTimeByIdV2(id, trTime);
            }
            else
            {
                var connection = CreateConnection(true);
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        // All three values are numbers written into the SQL as text. Example: id
                        // 42 and trTime 1700 give `status`=3,`time`=1700,`server_time`=1700 WHERE
                        // `id`=42.
                        var addQuery =
                            "UPDATE Messages SET `status`=3,`time`=" + trTime.ToString() +
                            ",`server_time`=" + trTime.ToString() + " WHERE `id`=" + id.ToString() + ";";

                        SQLiteCommand cmd = new SQLiteCommand(connection);
                        cmd.CommandText = addQuery;
                        int affectedRows = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Util.LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// V2 form of the status-3 time update. The same value is bound twice because `time` and
        /// `server_time` each have their own marker.
        /// </summary>
        public void UpdateBroadcastMessageTrTimeByIdV2(long id, long trTime)
        {
            try
            {
                isBusy = true;
                var query =
                    @"UPDATE Messages SET `status`=3,`time`= ?,`server_time`= ? WHERE `id` = ?;";
            
                // Order: time, server_time, id. The first two entries both carry `trTime`.
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(trTime),
                    new WelsaLin.Value.Integer(trTime),
                    new WelsaLin.Value.Integer(id)
                };
            
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                Util.LogUtil.GetInstance()
                    .Debug(typeof(DBManager), "UpdateBroadcastMessageStatusByIdV2 throws exception: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
        
        /// <summary>
        /// Replaces only the `message` text of one row, leaving status and times as they are.
        /// </summary>
        public void UpdateBroadcastMessageById(long id, string message)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateBroadcastMessageByIdV2(id, message);
            }
            else
            {
                var connection = CreateConnection(true);
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        // Here both values go through named parameters that match the `@message`
                        // and `@id` names in the SQL.
                        using (var cmd = new SQLiteCommand(connection))
                        {
                            var query = "UPDATE Messages SET `message`=@message WHERE `id`=@id;";

                            cmd.CommandText = query;
                            cmd.Parameters.AddWithValue("@message", message);
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// Positional V2 form: text first, then id.
        /// </summary>
        public void UpdateBroadcastMessageByIdV2(long id, string message)
        {
            try
            {
                isBusy = true;
                var query =
                    @"UPDATE Messages SET `message`= ? WHERE `id` = ?;";
            
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(message),
                    new WelsaLin.Value.Integer(id)
                };
            
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                Util.LogUtil.GetInstance()
                    .Debug(typeof(DBManager), "UpdateBroadcastMessageByIdV2 throws exception: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
