/*
 * Writes single chatroom settings for one group_id in the chatrooms table and reads the list of
 * groups with unread messages. Most updaters check ConstantUtil.USE_LETSTALK_STORE first. When it
 * is set they hand off to their V2 twin, which binds positional Value parameters on the store from
 * GetDBInstance; otherwise they run a SQLiteCommand on a connection from CreateConnection.
 * UpdateGroupMemberCount and UpdateGroupRelation only build statement text. That text is then
 * passed, alone or concatenated, to UpdateGroupData for execution.
 */
using LorraRex.DB.Data;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows;
using LorraRex.Util;
using System.Security.Cryptography;
using LorraRex.Setting;
using LorraRex.ConfigReader;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /*
         * 获取未读消息组
         */
        public List<Int64> GetNoReadGroupListV2()
        {
            List<Int64> list = new List<long>();
            // Selects chatrooms with a positive no_read count that are not marked deleted; the 0
            // is bound as a parameter. No matching rows give an empty list, not null.
            string sql = $@"
                                SELECT group_id FROM chatrooms WHERE no_read > ? and deleted = 0
                           ";

            var queryParams = new Value[]
            {
                        new Value.Integer(0),
            };
            var db = GetDBInstance();
            var dbResult = db.Query(sql, queryParams);
            for (int index = 0; index < dbResult.rows.Length; index++)
            {
                list.Add(GetLongValue(dbResult.rows[index].values[0]));
            }
            return list;
        }
        /// <summary>
        /// Returns whether at least one chatrooms row matched groupId; in this path that is the row
        /// count from ExecuteNonQuery, which is 0 when no such group exists.
        /// </summary>
        public bool UpdateGroupNoRead(Int64 groupId, int no_read)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return UpdateGroupNoReadV2(groupId, no_read);
            }
            SQLiteConnection conn = CreateConnection(true);

            // Both values are numbers, so concatenation yields plain SQL; e.g. groupId 42 and
            // no_read 3 give "update chatrooms set no_read = 3 where group_id = 42;".
            string sqlCom = "update chatrooms set no_read = " + no_read + " where group_id = " + groupId + ";";

            SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
            sqLiteCommand.CommandText = sqlCom;
            int result = sqLiteCommand.ExecuteNonQuery();
            return result > 0;
        }
        /// <summary>
        /// RETURNING group_id yields one row per updated chatroom, so running it through Query
        /// instead of Execute lets the method report whether any row matched.
        /// </summary>
        public bool UpdateGroupNoReadV2(Int64 groupId, int noRead)
        {
            string sql = $@"
                                UPDATE chatrooms set no_read = ? WHERE group_id = ? RETURNING group_id;
                           ";

            var queryParams = new Value[]
            {
                        new Value.Integer(noRead),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            var dbResult = db.Query(sql, queryParams);
            return dbResult.rows.Length != 0;
        }
        /// <summary>
        /// Updates the admin level without reporting whether the group existed; the row count from
        /// ExecuteNonQuery is ignored.
        /// </summary>
        public void UpdateGroupAdminLevel(Int64 groupId, Int64 adminLevel)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                this.UpdateGroupAdminLevelV2(groupId, adminLevel);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);

            string sqlCom = "update chatrooms set admin_level = " + adminLevel + " where group_id = " + groupId + ";";

            SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
            sqLiteCommand.CommandText = sqlCom;
            sqLiteCommand.ExecuteNonQuery();
        }

        public void UpdateGroupAdminLevelV2(Int64 groupId, Int64 adminLevel)
        {
            string sql = $@"
                                UPDATE chatrooms set admin_level = ? WHERE group_id = ?;
                           ";
            var queryParams = new Value[]
            {
                        new Value.Integer(adminLevel),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// Same dispatch as the other setters; the value is stored unchanged in
        /// chatroom_function_control.
        /// </summary>
        public void UpdateGroupFunctionControl(Int64 groupId, Int64 chatroomGunctionControl)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                this.UpdateGroupFunctionControlV2(groupId, chatroomGunctionControl);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);
            string sqlCom = "update chatrooms set chatroom_function_control = " + chatroomGunctionControl + " where group_id = " + groupId + ";";
            SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
            sqLiteCommand.CommandText = sqlCom;
            sqLiteCommand.ExecuteNonQuery();
        }

        public void UpdateGroupFunctionControlV2(Int64 groupId, Int64 chatroomGunctionControl)
        {
            string sql = $@"
                                UPDATE chatrooms set chatroom_function_control = ? WHERE group_id = ?;
                           ";
            var queryParams = new Value[]
            {
                        new Value.Integer(chatroomGunctionControl),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// The background key is a string, so unlike the numeric setters above it is bound as a
        /// named parameter instead of being concatenated into the SQL.
        /// </summary>
        public void UpdateGroupBackgroundKey(Int64 groupId, String backgroundImg)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                this.UpdateGroupBackgroundKeyV2(groupId, backgroundImg);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);
            string sqlCom = $@"update chatrooms set background_img = @BACKGROUND_IMG where group_id = @GROUP_ID";
            var command = new SQLiteCommand(conn);
            command.CommandText = sqlCom;
            command.Parameters.AddWithValue("@BACKGROUND_IMG", backgroundImg);
            command.Parameters.AddWithValue("@GROUP_ID", groupId);
            command.ExecuteNonQuery();
        }
        public void UpdateGroupBackgroundKeyV2(Int64 groupId, String backgroundImg)
        {
            string sql = $@"
                                UPDATE chatrooms set background_img = ? WHERE group_id = ?;
                           ";
            var queryParams = new Value[]
            {
                        new Value.Text(backgroundImg),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// Only builds an UPDATE ending in ';' and returns it; nothing is executed until the text
        /// is passed to UpdateGroupData.
        /// </summary>
        public String UpdateGroupMemberCount(Int64 groupId, int memberCoount)
        {
            String sqlCom = "";
            sqlCom = "update chatrooms set member_count = " + memberCoount + " where group_id = " + groupId + ";";
            return sqlCom;
        }
        /// <summary>
        /// Builds, without running, an UPDATE of relation; e.g. groupId 7 and relation 1 give
        /// "update chatrooms set relation = 1, last_login_time = &lt;current ms&gt; where group_id
        /// = 7 and relation != 1;".
        /// </summary>
        public String UpdateGroupRelation(Int64 groupId, int relation)
        {
            String sqlCom = "update chatrooms set relation = " + relation;
            if (relation == 1)
            {
                // Only relation 1 also stamps last_login_time with the current milliseconds.
                sqlCom += ", last_login_time = " + TimeUtil.GetCurrentMilliseconds() + "";
            }
            // The relation != guard leaves the row untouched when the stored relation already
            // equals the new one, so repeating the call does not refresh last_login_time.
            sqlCom = sqlCom + " where group_id = " + groupId + " and relation != " + relation + ";";
            return sqlCom;
        }
        /// <summary>
        /// Runs statement text built by the builders above; errors are logged and swallowed, so the
        /// caller cannot tell whether the update happened.
        /// </summary>
        public void UpdateGroupData(String sqlCom)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupDataV2(sqlCom);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);
            try
            {
                // isBusy is raised while the statement runs and lowered in finally, so it is false
                // again even after an exception.
                isBusy = true;
                SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                sqLiteCommand.CommandText = sqlCom;
                sqLiteCommand.ExecuteNonQuery();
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
        public void UpdateGroupDataV2(String sqlCom)
        {
            // dbLock serialises this with other code taking the same lock, and the transaction
            // applies all statements in sqlCom together.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var queryParams = new Value[]
                {
                };
                    var db = GetDBInstance();
                    db.BeginTransaction();
                    // Splitting on ';' turns concatenated builder output into separate statements
                    // for separate Execute calls. RemoveEmptyEntries drops the empty piece after
                    // the final ';'; e.g. "a;b;" yields "a" and "b".
                    List<String> arrayChoice = new List<String>();
                    //分割字符串成数组
                    arrayChoice.AddRange(sqlCom.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    foreach (String curran in arrayChoice)
                    {
                        // No statement has placeholders, so the same empty parameter array serves
                        // every one.
                        db.Execute(curran, queryParams);
                    }
                    // Reached only when every statement ran without throwing; an exception skips
                    // the commit and goes to the log below.
                    db.CommitTransaction();
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(GetType(), "UpdateGroupDataV2 error: " + e.Message);
                }
                finally
                {
                    // Lowered in finally so the flag is cleared whether the batch succeeded or
                    // failed.
                    isBusy = false;
                }
            }
        }
        /// <summary>
        /// 更新敏感信息提示
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="illegal_alert"></param>
        public void UpdateGroupIllegalAlert(Int64 groupId, int illegal_alert)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupIllegalAlertV2(groupId, illegal_alert);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);

            string sqlCom = $@"
                            UPDATE chatrooms set illegal_alert = @ILLEGAL_ALERT 
                            WHERE
                                group_id = @GROUP_ID;
                        ";

            // using var disposes the command when the method returns.
            using var command = new SQLiteCommand(conn);
            command.CommandText = sqlCom;
            command.Parameters.AddWithValue("@ILLEGAL_ALERT", illegal_alert);
            command.Parameters.AddWithValue("@GROUP_ID", groupId);
            command.ExecuteNonQuery();
        }

        public void UpdateGroupIllegalAlertV2(Int64 groupId, int illegalAlert)
        {
            string sql = $@"
                                UPDATE chatrooms set illegal_alert = ? WHERE group_id = ?;
                           ";

            // Arguments follow placeholder order: the alert value first, then the group id.
            var queryParams = new Value[]
            {
                        new Value.Integer(illegalAlert),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// 更新主房间
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="mainChatroomId"></param>
        public void UpdateGroupMainChatroomId(Int64 groupId, Int64 mainChatroomId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupMainChatroomIdV2(groupId, mainChatroomId);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);

            string sqlCom = $@"
                            UPDATE chatrooms set main_chatroom_id = @MAIN_CHATROOM_ID 
                            WHERE
                                group_id = @GROUP_ID;
                        ";

            // Same named-parameter pattern as the illegal alert update, here writing
            // main_chatroom_id.
            using var command = new SQLiteCommand(conn);
            command.CommandText = sqlCom;
            command.Parameters.AddWithValue("@MAIN_CHATROOM_ID", mainChatroomId);
            command.Parameters.AddWithValue("@GROUP_ID", groupId);
            command.ExecuteNonQuery();
        }
        public void UpdateGroupMainChatroomIdV2(Int64 groupId, Int64 mainChatroomId)
        {
            string sql = $@"
                                UPDATE chatrooms set main_chatroom_id = ? WHERE group_id = ?;
                           ";

            var queryParams = new Value[]
            {
                        new Value.Integer(mainChatroomId),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// 更新是否私密
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="isPrivate"></param>
        public void UpdateGroupIsPrivate(Int64 groupId, int isPrivate)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupIsPrivateV2(groupId, isPrivate);
                return;
            }
            SQLiteConnection conn = CreateConnection(true);

            string sqlCom = $@"
                            UPDATE chatrooms set is_private = @IS_PRIVATE 
                            WHERE
                                group_id = @GROUP_ID;
                        ";

            using var command = new SQLiteCommand(conn);
            command.CommandText = sqlCom;
            command.Parameters.AddWithValue("@IS_PRIVATE", isPrivate);
            command.Parameters.AddWithValue("@GROUP_ID", groupId);
            command.ExecuteNonQuery();
        }

        public void UpdateGroupIsPrivateV2(Int64 groupId, int isPrivate)
        {
            string sql = $@"
                                UPDATE chatrooms set is_private = ? WHERE group_id = ?;
                           ";

            // The flag is stored as the given int; no range check is made here.
            var queryParams = new Value[]
            {
                        new Value.Integer(isPrivate),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// 更新是否全局提及
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="isMentioned"></param>
        public void UpdateGroupIsMentioned(Int64 groupId, int isMentioned)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupIsMentionedV2(groupId, isMentioned);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);

            string sqlCom = $@"
                            UPDATE chatrooms set is_mentioned = @IS_MENTIONED 
                            WHERE
                                group_id = @GROUP_ID;
                        ";

            using var command = new SQLiteCommand(conn);
            command.CommandText = sqlCom;
            command.Parameters.AddWithValue("@IS_MENTIONED", isMentioned);
            command.Parameters.AddWithValue("@GROUP_ID", groupId);
            command.ExecuteNonQuery();
        }

        public void UpdateGroupIsMentionedV2(Int64 groupId, int isMentioned)
        {
            string sql = $@"
                                UPDATE chatrooms set is_mentioned = ? WHERE group_id = ?;
                           ";

            var queryParams = new Value[]
            {
                        new Value.Integer(isMentioned),
                        new Value.Integer(groupId),
             };
            var db = GetDBInstance();
            db.Execute(sql, queryParams);
        }
        /// <summary>
        /// Looks the room up through the two-argument overload with 0 as its second argument. When
        /// a room is found, SetLastMessage is called on it before it is returned; otherwise the
        /// result is null.
        /// </summary>
        public ChatRoom GetChatRoomByAccountName(string account_name)
        {
            ChatRoom room = GetChatRoomByAccountName(account_name, 0);
            if (room != null)
            {
                room.SetLastMessage();
                return room;
            }
            return null;
        }
    }
}
