/*
 * Updates chat-room state held in group_list, contact and group_chat_read: the switch flag,
 * visibility with its last_show_time stamp, the official flag, the last send time and each
 * account's read time in a group. Most public methods check ConstantUtil.USE_TALLERA_STORE and
 * hand the call to a V2 method that binds Value arrays through GetDBInstance. Otherwise they run a
 * SQLiteCommand on CreateConnection(true). Every method raises the shared isBusy flag and clears
 * it in finally, and exceptions raised inside the try blocks are logged at debug level rather than
 * rethrown. The show methods return the millisecond time they wrote, which lets the caller keep
 * its copy in step with the row.
 */
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model.Parameters;
using LetsCalendar.Util;
using LorraRex.Constant;
using LorraRex.Control.FavoriteControl;
using LorraRex.Function.RestoreData;
using LorraRex.Manager;
using LorraRex.Model;
using LorraRex.Model.CalendarModel;
using LorraRex.Util;
using WelsaLin;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Security.Policy;
using System.Text.Json.Serialization;
using System.Windows.Documents;
using static LorraRex.Constant.ConstantField;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        #region [G|Chatroom] - UPDATE 채팅방 switch open 여부 

        /// <summary>
        /// 그룹의 switch open 여부를 업데이트
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="switchChat"></param>
        public void UpdateGroupSwitchChatV2(long groupId, bool switchChat)
        {
            try
            {
                isBusy = true;
                var updateSql = "UPDATE group_list SET switch_chat = ? WHERE group_id = ?";

                // SQLite has no boolean type, so the flag is stored as 1 or 0.
                var parameters = new Value[] {
                new Value.Integer(switchChat ? 1 : 0),
                new Value.Integer(groupId)
            };

                var db = GetDBInstance();
                db.Execute(updateSql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupSwitchChatV2 : " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        #endregion

        #region [G|Chatroom] - UPDATE 채팅방 show 여부

        /// <summary>
        /// 그룹의 show 여부를 업데이트
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="show"></param>
        public long UpdateGroupShow(long groupId, bool show)
        {
            // Returns the last_show_time that was written. The result stays 0 only if the failure
            // happens before the clock is read, because a failing ExecuteNonQuery still returns
            // the time already taken.
            if(ConstantUtil.USE_TALLERA_STORE == true)
            {
                return UpdateGroupShowV2(groupId, show);
            }

            long time = 0;
            // The connection is opened before the try block, so an exception here reaches the
            // caller instead of being logged, and isBusy is never raised.
            var conn = CreateConnection(true);
            try
            {
                isBusy = true;
                using (var cmd = new SQLiteCommand(conn))
                {
                    time = TimeUtil.GetCurrentMilliseconds();

                    String sql = "";
                    // The ? placeholders are filled in the order the parameters are added, so the
                    // AddWithValue calls must stay in the order show, last_show_time, group_id.
                    sql += "UPDATE group_list SET show = ?, last_show_time = ?";
                    sql += " WHERE group_id = ?";
                    cmd.CommandText = sql;

                    cmd.Parameters.AddWithValue("show", show ? 1 : 0);
                    cmd.Parameters.AddWithValue("last_show_time", time);
                    cmd.Parameters.AddWithValue("group_id", groupId);

                    cmd.ExecuteNonQuery();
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
            return time;
        }

        /// <summary>
        /// Reads the clock inside try, so an exception from the clock call itself returns 0, while
        /// a failing Execute still returns the time that was read.
        /// </summary>
        public long UpdateGroupShowV2(long groupId, bool show)
        {
            long time = 0;
            try
            {
                isBusy = true;
                time = TimeUtil.GetCurrentMilliseconds();

                var userSql = "UPDATE group_list SET show = ?, last_show_time = ? WHERE group_id = ?";

                var parameters = new Value[] {
                new Value.Integer(show ? 1 : 0),
                new Value.Integer(time),
                new Value.Integer(groupId)
            };

                var db = GetDBInstance();
                db.Execute(userSql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupShowV2: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }

            return time;
        }

        /// <summary>
        /// 1:1채팅방의 show여부를 업데이트
        /// </summary>
        /// <param name="id"></param>
        /// <param name="show"></param>
        public long UpdateChatroomShow(long id, bool show)
        {
            if (ConstantUtil.USE_TALLERA_STORE == true)
            {
                return UpdateChatroomShowV2(id, show);
            }

            long time = 0;
            var conn = CreateConnection(true);
            try
            {
                isBusy = true;
                using (var cmd = new SQLiteCommand(conn))
                {
                    time = TimeUtil.GetCurrentMilliseconds();

                    String sql = "";
                    sql += "UPDATE contact SET show = ?, last_show_time = ?";
                    sql += " WHERE id = ?";
                    cmd.CommandText = sql;

                    cmd.Parameters.AddWithValue("show", show ? 1 : 0);
                    cmd.Parameters.AddWithValue("last_show_time", time);
                    cmd.Parameters.AddWithValue("id", id);

                    cmd.ExecuteNonQuery();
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
            return time;
        }

        /// <summary>
        /// UpdateChatroomShowV2
        /// </summary>
        public long UpdateChatroomShowV2(long contactId, bool show)
        {
            long time = 0;
            try
            {
                isBusy = true;
                time = TimeUtil.GetCurrentMilliseconds();

                string updateSql = @"UPDATE contact
                            SET show = ?, last_show_time = ? WHERE id = ?";

                var parameters = new Value[]
                {
                    new Value.Integer(show ? 1 : 0),
                    new Value.Integer(time),
                    new Value.Integer(contactId)
                };

                var db = GetDBInstance();
                db.Execute(updateSql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
            finally
            {
                isBusy = false;
            }

            return time;
        }

        /// <summary>
        /// 1:1채팅방의 show여부를 업데이트
        /// </summary>
        /// <param name="dataList"></param>
        /// <param name="show"></param>
        /// <returns></returns>
        public long UpdateChatroomShow(List<long> dataList, bool show)
        {
            // Applies the show flag to several contacts inside one transaction. If any statement
            // throws, Commit is skipped and disposing the transaction rolls back every row. The
            // return value is the time of the last contact written, so an empty list commits
            // nothing and returns 0.
            if (ConstantUtil.USE_TALLERA_STORE == true)
            {
                return UpdateChatroomShowV2(dataList, show);
            }

            long time = 0;
            var conn = CreateConnection(true);
            try
            {
                isBusy = true;
                using (var cmd = new SQLiteCommand(conn))
                {
                    String sql = "";
                    sql += "UPDATE contact SET show = ?, last_show_time = ?";
                    sql += " WHERE id = ?";
                    cmd.CommandText = sql;

                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        for (int i = 0; i < dataList.Count; i++)
                        {
                            // The clock is read again for each contact, so rows written in one
                            // call can get slightly different last_show_time values.
                            time = TimeUtil.GetCurrentMilliseconds();
                            cmd.Parameters.AddWithValue("show", show ? 1 : 0);
                            cmd.Parameters.AddWithValue("last_show_time", time);
                            cmd.Parameters.AddWithValue("id", dataList[i]);

                            cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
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
            return time;
        }

        /// <summary>
        /// UpdateChatroomShowV2
        /// </summary>
        public long UpdateChatroomShowV2(List<long> dataList, bool show)
        {
            long time = 0;

            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    time = TimeUtil.GetCurrentMilliseconds();

                    string sql = @"UPDATE contact SET show = ?, last_show_time = ? 
                            WHERE id = ?";

                    var db = GetDBInstance();
                    // Every Execute in the loop runs inside this transaction, and nothing is
                    // committed until CommitTransaction is reached after the last contact.
                    db.BeginTransaction();

                    foreach (var id in dataList)
                    {
                        int contactId = (int)id;

                        var parameters = new Value[]
                        {
                        new Value.Integer(show ? 1 : 0),
                        new Value.Integer(time),
                        new Value.Integer(contactId)
                        };
                        db.Execute(sql, parameters);
                    }

                    db.CommitTransaction();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateChatroomShowV2: " + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }

            }

            return time;
        }

        #endregion 

        #region [G] - UPDATE 공식그룹여부

        /// <summary>
        /// 그룹 공식 여부를 업데이트
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="isOfficial"></param>
        public void UpdateGroupIsOfficial(long groupId, int isOfficial)
        {
            // isOfficial is stored exactly as given, with no mapping to 0 or 1.
            if(ConstantUtil.USE_TALLERA_STORE == true)
            {
                UpdateGroupIsOfficialV2(groupId, isOfficial);
                return;
            }

            var conn = CreateConnection(true);
            try
            {
                isBusy = true;
                using (var cmd = new SQLiteCommand(conn))
                {
                    String sql = "";
                    sql += "UPDATE group_list SET is_official = ?";
                    sql += " WHERE group_id = ?";
                    cmd.CommandText = sql;

                    cmd.Parameters.AddWithValue("is_official", isOfficial);
                    cmd.Parameters.AddWithValue("group_id", groupId);

                    cmd.ExecuteNonQuery();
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

        public void UpdateGroupIsOfficialV2(long groupId, int isOfficial)
        {
            try
            {
                isBusy = true;

                var updateSql = "UPDATE group_list SET is_official = ? WHERE group_id = ?";

                var parameters = new Value[] {
                new Value.Integer(isOfficial),
                new Value.Integer(groupId)
            };

                var db = GetDBInstance();
                db.Execute(updateSql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupIsOfficialV2: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        #endregion

        #region [G|Chatroom] - UPDATE 그룹의 최근 메시지 보낸 시간

        /// <summary>
        /// Stores the time supplied by the caller rather than reading the clock, and returns
        /// nothing, so a failed write is visible only in the debug log.
        /// </summary>
        public void UpdateGroupLastSendTime(long groupId, long time)
        {
            if (ConstantUtil.USE_TALLERA_STORE == true)
            {
                UpdateGroupLastSendTimeV2(groupId, time);
                return;
            }

            var conn = CreateConnection(true);
            try
            {
                isBusy = true;

                using (var cmd = new SQLiteCommand(conn))
                {
                    String sql;

                    sql = "UPDATE group_list SET last_send_time = @last_send_time"
                            + " WHERE group_id = @group_id";

                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("last_send_time", time);
                    cmd.Parameters.AddWithValue("group_id", groupId);
                    cmd.ExecuteNonQuery();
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

        /// <summary>
        /// Takes no lock, and the array order must match the placeholders: time, then groupId.
        /// </summary>
        public void UpdateGroupLastSendTimeV2(long groupId, long time)
        {
            try
            {
                isBusy = true;

                var updateSql = "UPDATE group_list SET last_send_time = ? WHERE group_id = ?";

                var parameters = new Value[] {
                new Value.Integer(time),
                new Value.Integer(groupId)
            };

                var db = GetDBInstance();
                db.Execute(updateSql, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupLastSendTimeV2: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
        #endregion

        #region [G|Chat] - SAVE 그룹 읽음 시간

        /// <summary>
        /// 그룹 채팅의 읽음 시간을 저장
        /// </summary>
        /// <param name="account"></param>
        /// <param name="readTime"></param>
        /// <returns></returns>
        public bool SaveGroupRead(long groupId, string account, long readTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE == true)
            {
                return SaveGroupReadV2(groupId, account, readTime);
            }

            // Reads the stored last_read_time first and writes readTime only when it is strictly
            // newer. The result is true only when that UPDATE ran. With 1000 stored, a readTime of
            // 900 returns false and a readTime of 1500 updates the row and returns true.
            bool success = false;
            var conn = CreateConnection(true);
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    long resRead = 0;
                    string sql = "SELECT last_read_time FROM group_chat_read WHERE group_id = @group_id AND account = @account";
                    var cmd = new SQLiteCommand(conn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("group_id", groupId);
                    cmd.Parameters.AddWithValue("account", account);

                    // If no row matches, resRead stays 0, so any positive readTime runs an UPDATE
                    // that changes no row yet still returns true.
                    var result = cmd.ExecuteReader();
                    while (result.Read())
                    {
                        resRead = long.Parse(result["last_read_time"].ToString());
                        break;
                    }

                    // The reader is closed before the same connection is used for the UPDATE.
                    result.Close();
                    cmd.Cancel();

                    // The strict comparison means an equal readTime is not written and the method
                    // returns false.
                    if (readTime > resRead)
                    {
                        sql = @"UPDATE group_chat_read SET last_read_time = @last_read_time WHERE account = @account 
                           AND group_id = @group_id";

                        cmd = new SQLiteCommand(conn);
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("group_id", groupId);
                        cmd.Parameters.AddWithValue("account", account);
                        cmd.Parameters.AddWithValue("last_read_time", readTime);

                        cmd.ExecuteNonQuery();

                        success = true;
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

            return success;
        }

        #endregion
    }
}
