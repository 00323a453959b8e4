/*
 * Records deletion and removal state for messages and chat rooms, and stores and removes pending
 * control tasks, in the FriendsMessage, FriendsChat and UnfinishedTask tables. Each public method
 * checks ConstantUtil.USE_TALLERA_STORE: when it is set, the call goes to a V2 twin that runs
 * positional "?" SQL through the TalleraDb returned by GetDBInstance; otherwise it builds an
 * SQLiteCommand on CreateConnection(true). The list and dictionary variants hold dbLock and run
 * every row update inside one transaction, so a batch becomes visible all at once. Several methods
 * raise the shared isBusy flag while they work. SaveUnfinishedTask returns the TaskId that
 * RemoveUnfinishedTask later takes.
 */
using LorraRex.Notification;
using LorraRex.Util;
using WelsaLin;
using WelsaLin.Network.Control.Message;
using Microsoft.Toolkit.Uwp.Notifications;
using Notification.Wpf;
using System.Data.SQLite;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Notifications.Wpf.Core.Controls;
using Application = System.Windows.Application;
using System.Windows;
using System.Diagnostics;
using System.Web;
using MdXaml;
using static MdXaml.Markup;
using WelsaLin.Network.Control;
using Image = System.Windows.Controls.Image;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Permissions;
using Google.Apis.Calendar.v3.Data;
using GiphyDotNet.Model;
using GiphyDotNet.Model.Parameters;
using GiphyDotNet.Manager;
using System.Dynamic;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Sets IsDeleted and LastUpdateTime on every FriendsMessage row whose GlobalId appears in
        /// globalIds. An empty array opens and commits a transaction that changes nothing.
        /// </summary>
        public void SaveDeletedMessages(JsonArray globalIds, long time, int isDeleted)
        {
            // The flag selects the storage path for the whole call, so the SQLite branch below
            // never runs when it is set.
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveDeletedMessagesV2(globalIds, time, isDeleted);
            }
            else
            {
                // Holding dbLock keeps this batch from interleaving with other dbLock holders that
                // write through the same connection source.
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        var conn = CreateConnection(true);

                        using (var command = new SQLiteCommand(conn))
                        {
                            // 트랜잭션을 사용하여 일괄 처리
                            using (var transaction = conn.BeginTransaction())
                            {
                                for (int i = 0; i < globalIds.Count; i++)
                                {
                                    // Each element is converted from a JsonNode to a long. An
                                    // element that is not a number throws here, and the exception
                                    // is caught below.
                                    long globalId = (long)globalIds[i];
                                    command.CommandText = "update FriendsMessage set IsDeleted = " + isDeleted.ToString() + ", LastUpdateTime = " + time.ToString() + " where GlobalId = " + globalId.ToString() + "";
                                    command.ExecuteNonQuery();
                                }

                                // None of the loop's updates become visible until this commit. If
                                // any update throws first, the using block disposes the
                                // uncommitted transaction, which rolls back the earlier updates in
                                // the batch.
                                transaction.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Runs the same batch through TalleraDb. The three values bind to the "?" placeholders in
        /// the order isDeleted, time, globalId.
        /// </summary>
        public void SaveDeletedMessagesV2(JsonArray globalIds, long time, int isDeleted)
        {
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    TalleraDb dbInstance = GetDBInstance();
                    // BeginTransaction and CommitTransaction bracket the loop, so all updates are
                    // committed together.
                    dbInstance.BeginTransaction();
                    {
                        for (int i = 0; i < globalIds.Count; i++)
                        {
                            long globalId = (long)globalIds[i];
                            var sql = "update FriendsMessage set IsDeleted = ?, LastUpdateTime = ? where GlobalId = ?";
                            // The order of this array must match the order of the "?" marks in
                            // sql. For example, swapping time and globalId would match rows by the
                            // timestamp instead of the id.
                            Value[] args = { new Value.Integer(isDeleted), new Value.Integer(time), new Value.Integer(globalId) };
                            dbInstance.Execute(sql, args);

                        }
                    }
                    dbInstance.CommitTransaction();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "SaveDeletedMessages error:" + ex.Message);
                }
                finally
                {
                    // Clearing isBusy in finally resets it on failure as well as on success.
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Updates one message by GlobalId. It takes no lock and opens no transaction. A GlobalId
        /// with no matching row changes nothing.
        /// </summary>
        public void SaveDeletedMessage(long globalId, long time, int isDeleted)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveDeletedMessageV2(globalId, time, isDeleted);
            }
            else
            {
                var conn = CreateConnection(true);
                var command = new SQLiteCommand(conn);
                // The parameters are bound by name, so the order of the AddWithValue calls below
                // does not affect which column receives which value.
                command.CommandText = "update FriendsMessage set IsDeleted = @isDeleted, LastUpdateTime = @time where GlobalId = @globalId";
                command.Parameters.AddWithValue("@globalId", globalId);
                command.Parameters.AddWithValue("@time", time);
                command.Parameters.AddWithValue("@isDeleted", isDeleted);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Single-row V2 update. An error is logged at debug level and swallowed, so the caller
        /// cannot tell whether the row was written.
        /// </summary>
        public void SaveDeletedMessageV2(long globalId, long time, int isDeleted)
        {
            try
            {
                isBusy = true;
                var sql = "update FriendsMessage set IsDeleted = ?, LastUpdateTime = ? where GlobalId = ?";
                Value[] args = { new Value.Integer((long)isDeleted), new Value.Integer(time), new Value.Integer(globalId) };
                TalleraDb dbInstance = GetDBInstance();
                dbInstance.Execute(sql, args);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SaveDeletedMessage error:" + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Marks one FriendsChat row, found by its Name, with IsRemoved and stores period as its
        /// LastUpdateTime.
        /// </summary>
        public void SaveDeletedChatroom(string chatroomName, long period, int isDeleted)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveDeletedChatroomV2(chatroomName, period, isDeleted);
            }
            else
            {
                var conn = CreateConnection(true);
                var command = new SQLiteCommand(conn);
                command.CommandText = "update FriendsChat set IsRemoved = @isDeleted, LastUpdateTime = @period where Name = @name";
                command.Parameters.AddWithValue("@name", chatroomName);
                command.Parameters.AddWithValue("@period", period);
                command.Parameters.AddWithValue("@isDeleted", isDeleted);
                command.ExecuteNonQuery();
            }
        }

        public void SaveDeletedChatroomV2(string chatroomName, long period, int isDeleted)
        {
            try
            {
                isBusy = true;
                var sql = "update FriendsChat set IsRemoved = ?, LastUpdateTime = ? where Name = ?";
                // The room name binds as Text and the two numbers bind as Integer, in the same
                // order as the "?" marks.
                Value[] args = { new Value.Integer((long)isDeleted), new Value.Integer(period), new Value.Text(chatroomName) };
                TalleraDb dbInstance = GetDBInstance();
                dbInstance.Execute(sql, args);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SaveDeletedMessage error:" + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Batch form of SaveDeletedChatroom. Every name in nameList receives the same IsRemoved
        /// value and period, inside one transaction.
        /// </summary>
        public void SaveDeletedChatroom(List<string> nameList, long period, int isDeleted)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveDeletedChatroomV2(nameList, period, isDeleted);
            }
            else
            {
                lock (dbLock)
                {
                    isBusy = true;
                    try
                    {
                        var conn = CreateConnection(true);
                        using (var command = new SQLiteCommand(conn))
                        {
                            // 트랜잭션을 사용하여 일괄 처리
                            using (var transaction = conn.BeginTransaction())
                            {
                                for (int i = 0; i < nameList.Count; i++)
                                {
                                    // The inner try lets a failing name be logged while the
                                    // remaining names still run and the transaction still commits.
                                    try
                                    {
                                        command.CommandText = "update FriendsChat set IsRemoved = @isDeleted, LastUpdateTime = @period where Name = @name";
                                        // The one command is reused for every name. Clearing its
                                        // parameters first keeps the values of the previous
                                        // iteration from staying bound.
                                        command.Parameters.Clear();
                                        command.Parameters.AddWithValue("@name", nameList[i]);
                                        command.Parameters.AddWithValue("@period", period);
                                        command.Parameters.AddWithValue("@isDeleted", isDeleted);
                                        command.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        LogUtil.GetInstance().Error(typeof(DBManager), "SaveDeletedChatroom error:" + ex.Message);
                                    }
                                }

                                transaction.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Error(typeof(DBManager), "SaveDeletedChatroom error:" + ex.Message);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// V2 batch form. It has no per-name catch, so the first failing name leaves the loop and
        /// CommitTransaction is not reached for the batch.
        /// </summary>
        public void SaveDeletedChatroomV2(List<string> nameList, long period, int isDeleted)
        {
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    TalleraDb dbInstance = GetDBInstance();
                    dbInstance.BeginTransaction();
                    {
                        for (int i = 0; i < nameList.Count; i++)
                        {
                            var sql = "update FriendsChat set IsRemoved = ?, LastUpdateTime = ? where Name = ?";
                            Value[] args = { new Value.Integer((long)isDeleted), new Value.Integer(period), new Value.Text(nameList[i]) };
                            dbInstance.Execute(sql, args);
                        }
                    }
                    dbInstance.CommitTransaction();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Error(typeof(DBManager), "SaveDeletedChatroom error:" + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Takes a map from chat room Name to a time. Each room's IsRemoved is set to 0 only when
        /// its stored LastUpdateTime is older than the mapped time. For example, a stored time of
        /// 100 with a mapped time of 150 updates the row, while a stored time of 200 leaves it
        /// unchanged. LastUpdateTime itself is not rewritten.
        /// </summary>
        public void SaveDeletedMultiChatrooms(Dictionary<string, long> removeChatrooms)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                SaveDeletedMultiChatroomsV2(removeChatrooms);
            }
            else
            {
                lock (dbLock)
                {
                    try
                    {
                        var conn = CreateConnection(true);
                        using (var command = new SQLiteCommand(conn))
                        {
                            // 트랜잭션을 사용하여 일괄 처리
                            using (var transaction = conn.BeginTransaction())
                            {
                                foreach (var kvp in removeChatrooms)
                                {
                                    // 저장하고 있는 "마지막 업데이트 시간"보다 최신의 데이터만 삭제마킹
                                    command.CommandText = "update FriendsChat set IsRemoved = @isDeleted where Name = @name and LastUpdateTime < @time";
                                    command.Parameters.AddWithValue("@name", kvp.Key);
                                    command.Parameters.AddWithValue("@time", kvp.Value);
                                    command.Parameters.AddWithValue("@isDeleted", 0);
                                    command.ExecuteNonQuery();
                                }
                                transaction.Commit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// The argument order (0, name, time) follows the three "?" marks: IsRemoved, then Name,
        /// then the LastUpdateTime bound.
        /// </summary>
        public void SaveDeletedMultiChatroomsV2(Dictionary<string, long> removeChatrooms)
        {
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    TalleraDb dbInstance = GetDBInstance();
                    dbInstance.BeginTransaction();
                    {
                        // 트랜잭션을 사용하여 일괄 처리
                        foreach (var kvp in removeChatrooms)
                        {
                            var sql = "update FriendsChat set IsRemoved = ? where Name = ? and LastUpdateTime < ? ";
                            Value[] args = { new Value.Integer(0), new Value.Text(kvp.Key), new Value.Integer(kvp.Value) };
                            dbInstance.Execute(sql, args);
                        }
                    }
                    dbInstance.CommitTransaction();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Error(typeof(DBManager), "SaveDeletedMultiChatrooms error:" + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Inserts a pending task and returns its generated TaskId. Pass that id to
        /// RemoveUnfinishedTask once the task is done.
        /// </summary>
        public long SaveUnfinishedTask(int controlType, String payload)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return SaveUnfinishedTaskV2(controlType, payload);
            }
            else
            {
                lock (dbLock)
                {
                    var conn = CreateConnection(true);
                    var command = new SQLiteCommand(conn);
                    var query = "";
                    // RETURNING makes the INSERT produce a one-row result. ExecuteScalar reads its
                    // first column, and the cast expects that column to be a 64-bit integer.
                    query += "insert into UnfinishedTask (ControlType, Payload) values (@controltype, @payload) returning TaskId";
                    command.Parameters.AddWithValue("@controltype", controlType);
                    command.Parameters.AddWithValue("@payload", payload);
                    command.CommandText = query;
                    return (long)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// V2 insert. It takes no lock and returns 0 when the query yields no row, so a 0 result
        /// means no id was read.
        /// </summary>
        public long SaveUnfinishedTaskV2(int controlType, String payload)
        {
            long taskId = 0;
            var sql = "insert into UnfinishedTask(ControlType, Payload) values(?,?) returning TaskId";
            Value[] args = { new Value.Integer(controlType), new Value.Text(payload) };
            TalleraDb dbInstance = GetDBInstance();
            QueryResult beforeSql = dbInstance.Query(sql,args);
            if (beforeSql.rows.Length > 0)
            {
                // The first column of the first returned row holds the TaskId, which GetLongValue
                // converts to a long.
                taskId = GetLongValue(beforeSql.rows[0].values[0]);
            }
            return taskId;
        }

        /// <summary>
        /// Deletes the UnfinishedTask row with this TaskId. An id that matches no row deletes
        /// nothing.
        /// </summary>
        public void RemoveUnfinishedTask(long taskId)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                RemoveUnfinishedTaskV2(taskId);
            }
            else
            {
                lock (dbLock)
                {
                    var conn = CreateConnection(true);
                    var command = new SQLiteCommand(conn);
                    command.CommandText = "delete from UnfinishedTask where TaskId = " + taskId.ToString();
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
