/*
 * Reads the messages and group messages whose rows have onscreen -1 and a status other than 400,
 * and updates columns on contact and gmessages rows. Each public method checks
 * ConstantUtil.USE_LETSTALK_STORE. When it is set, the method hands off to its V2 counterpart,
 * which runs positional-parameter SQL through GetDBInstance with WelsaLin.Value arguments;
 * otherwise it works on a System.Data.SQLite connection from CreateConnection(true). The update
 * code raises the shared isBusy flag while it runs and clears it in finally. Failures are logged
 * through LogUtil and swallowed, so callers get no signal that a write failed.
 */
namespace LorraRex.DB
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using LorraRex.DB.Data;
    using LorraRex.Util;

    partial class DBManager
    {

        /// <summary>
        /// 이전에 활성 화면에서 종료된 메시지목록을 가져옴
        /// </summary>
        public List<Message> GetUnfinishedMessages() {
            // When the flag is set, the V2 store path is taken and no SQLite connection is opened
            // here.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetUnfinishedMessagesV2();
            }
            else
            {
                var conn = CreateConnection(true);

                var messages = new List<Message>();

                // The integers are concatenated into the text, giving "select * from messages
                // where onscreen = -1 and status <> 400;", so no parameters are bound.
                var query = "select * from messages where onscreen = "+
                (-1)+
                " and status <> "+400+";";

                var sqlcmd = new SQLiteCommand(conn);
                sqlcmd.CommandText = query;

                var rs = sqlcmd.ExecuteReader();

                while (rs.Read())
                {
                    // The mapper gets a new SQLiteCommand on the same connection rather than
                    // sqlcmd, because sqlcmd still backs the open reader.
                    var msg = GetMessageFromReader(new SQLiteCommand(conn), rs);
                    messages.Add(msg);
                }
                // The reader is closed only after every row is mapped. A query with no matching
                // rows returns an empty list, not null.
                rs.Close();

                return messages;
            }
        }

        /// <summary>
        /// Applies the same filter through the store returned by GetDBInstance; the argument array
        /// is empty because the values are already inlined in the text.
        /// </summary>
        public List<Message> GetUnfinishedMessagesV2() {
            var messages = new List<Message>();

            var query = "select * from messages where onscreen = " +
            (-1) +
            " and status <> " + 400 + ";";
            var args = new WelsaLin.Value[] {};
            var conn = GetDBInstance();
            var rs = conn.Query(query, args);
            // Each row is paired with rs.columns by RowToDictionary and then mapped by name, so an
            // empty result yields an empty list.
            for (var i = 0; i < rs.rows.Length; i++) {
                var d = RowToDictionary(rs.columns,rs.rows[i]);
                var msg = GetMessageFromDictionary(d);
                messages.Add(msg);
            }
            return messages;

        }

        /// <summary>
        /// 이전에 활성 화면에서 종료된 그룹 메시지목록을 가져옴
        /// </summary>
        public List<GroupMessage> GetUnfinishedGroupMessages() {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetUnfinishedGroupMessagesV2();
            }
            else
            {
                var conn = CreateConnection(true);

                var messages = new List<GroupMessage>();

                // This is the same onscreen -1 and status <> 400 filter as for messages, applied
                // to the gmessages table.
                var query = "select * from gmessages where onscreen = "+
                (-1)+
                " and status <> "+400+";";

                var sqlcmd = new SQLiteCommand(conn);
                sqlcmd.CommandText = query;

                var rs = sqlcmd.ExecuteReader();

                while (rs.Read())
                {
                    // As with plain messages, each row is mapped with its own new command, because
                    // the reader holds sqlcmd.
                    var msg = GetGroupMessageFromReader(new SQLiteCommand(conn), rs);

                    messages.Add(msg);
                }
                rs.Close();

                return messages;
            }
        }
        public List<GroupMessage> GetUnfinishedGroupMessagesV2() {
            var messages = new List<GroupMessage>();

            // This is the store-backed twin of the legacy group query, with the filter values
            // inlined and no arguments.
            var query = "select * from gmessages where onscreen = "+
                (-1)+
                " and status <> "+400+";";
            var args = new WelsaLin.Value[] {};
            var conn = GetDBInstance();
            var rs = conn.Query(query, args);
            for (var i = 0; i < rs.rows.Length; i++) {
                var d = RowToDictionary(rs.columns,rs.rows[i]);
                var gmsg = GetGroupMessageFromDictionary(d);
                messages.Add(gmsg);
            }
            return messages;

        }

        /// <summary>
        /// Writes hash_id onto the contact row or rows whose id equals accountID.
        /// </summary>
        public void UpdateContactEncodeHashID(long accountID, long hash_id) {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                UpdateContactEncodeHashIDV2(accountID,hash_id);
            } else {
                var conn = CreateConnection(true);

                // For example, accountID 42 gives "SELECT * FROM contact WHERE id = 42;".
                var query = "SELECT * FROM contact WHERE id = " + accountID + ";";

                try {
                    // Unlike the other legacy update paths in this class, this one sets isBusy
                    // without taking dbLock.
                    isBusy = true;

                    var dataadapter = new SQLiteDataAdapter(query, conn);
                    // The builder is never read afterward, but it must exist: attached to the
                    // adapter, it supplies the UPDATE command that dataadapter.Update needs for
                    // modified rows.
                    var commandBuilder = new SQLiteCommandBuilder(dataadapter);
                    DataTable result = new DataTable();
                    dataadapter.Fill(result);


                    // The Contains check avoids dereferencing a missing column. Making id
                    // read-only keeps the key from being changed in the in-memory table before the
                    // write-back.
                    if (result.Columns.Contains("id"))
                    {
                        result.Columns["id"].ReadOnly = true;
                    }

                    // Every loaded row gets the new hash_id. If no contact matched, the loop does
                    // nothing and Update has nothing to send.
                    for (int i = 0; i < result.Rows.Count; i++)
                    {
                        DataRow row = result.Rows[i];
                        row["hash_id"] = hash_id;
                    }

                    // Only rows changed in the DataTable are written back, using the
                    // builder-generated command.
                    dataadapter.Update(result);

                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged, not the message, and the exception goes no
                    // further.
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }
        /// <summary>
        /// The positional placeholders are bound in array order, hash_id first and contactId
        /// second, matching "set hash_id = ? where id = ?"; swapping them would write the id into
        /// hash_id.
        /// </summary>
        public void UpdateContactEncodeHashIDV2(long contactId, long hash_id) {
            try
            {
                isBusy = true;

                var sql = "update contact set hash_id = ? where id = ?;";

                var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(hash_id), new WelsaLin.Value.Integer(contactId) };

                var conn = GetDBInstance();

                conn.Execute(sql, args);

            }
            catch (Exception ex)
            {
                // The V2 paths log ex.Message rather than the stack trace.
                LogUtil.GetInstance().Debug(typeof(DBManager), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
        public void UpdateUserId(string accountName, long userId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateUserIdV2(accountName,userId);
            } else {
                var conn = CreateConnection(true);

                // Both values travel as named parameters instead of being spliced into the SQL
                // text.
                var updateSQL = "update contact set userid = @userid where account = @account;";

                // dbLock serializes this write with the other DBManager code that locks it; isBusy
                // is set inside the lock.
                lock(dbLock)
                {
                    try
                    {
                        isBusy = true;

                        // The using block disposes the command after it runs. Every contact row
                        // with that account gets the userid, whether that is several rows or none.
                        using (SQLiteCommand sqlcmd = new SQLiteCommand(updateSQL, conn))
                        {
                            sqlcmd.Parameters.AddWithValue("userid", userId);
                            sqlcmd.Parameters.AddWithValue("account", accountName);
                            sqlcmd.ExecuteNonQuery();
                        }


                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }

        }

        public void UpdateUserIdV2(string accountName, long userId) {
            try
            {
                isBusy = true;

                var sql = "update contact set userid = ? where account = ?;";

                // Integer comes before Text here to match "userid = ?" and then "account = ?".
                var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(userId), new WelsaLin.Value.Text(accountName) };

                var conn = GetDBInstance();

                conn.Execute(sql, args);

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Rewrites chat_room_title on every gmessages row of the room, because the title is stored
        /// on each message row.
        /// </summary>
        public void UpdateGroupTitle(
        long chat_room_id,
        String groupName) {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                UpdateGroupTitleV2(chat_room_id,groupName);
            } else {
                var conn = CreateConnection(true);

                // For example, chat_room_id 7 gives "SELECT * FROM gmessages WHERE chat_room_id =
                // 7;", which loads the whole room's messages into memory.
                var query = "SELECT * FROM gmessages WHERE chat_room_id = "+chat_room_id.ToString() + ";";
                lock(dbLock)
                {
                    try
                    {

                        isBusy = true;

                        var dataadapter = new SQLiteDataAdapter(query, conn);
                        // As in UpdateContactEncodeHashID, the builder must exist for Update to
                        // get an UPDATE command.
                        var commandBuilder = new SQLiteCommandBuilder(dataadapter);

                        DataTable result = new DataTable();
                        dataadapter.Fill(result);

                        if (result.Columns.Contains("id"))
                        {
                            result.Columns["id"].ReadOnly = true;
                        }

                        for (int i = 0; i < result.Rows.Count; i++)
                        {
                            DataRow row = result.Rows[i];
                            // Each row is changed in memory and then written back by Update. The
                            // V2 method reaches the same result with a single UPDATE statement.
                            row["chat_room_title"] = groupName;
                        }

                        dataadapter.Update(result);

                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }
        public void UpdateGroupTitleV2(long groupId, string groupName) {
            try
            {
                isBusy = true;

                // The parameter named groupId is bound to chat_room_id, so the value is a room id,
                // just as in the legacy method.
                var sql = "update gmessages set chat_room_title = ? where chat_room_id = ?;";

                // Text comes before Integer here to follow the order of the two placeholders.
                var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(groupName), new WelsaLin.Value.Integer(groupId) };

                var conn = GetDBInstance();

                conn.Execute(sql, args);

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }

        }

        /// <summary>
        /// 그룹 메시지 anonymous_name 변경
        /// </summary>
        public void UpdateAnonymousName(
        long chat_room_id,
        String anonymousName) {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                UpdateAnonymousNameV2(chat_room_id,anonymousName);
            } else {
                var conn = CreateConnection(true);

                // The name is bound as a parameter, while chat_room_id is concatenated into the
                // text; for example, 7 ends the statement with "chat_room_id = 7;".
                var updateSQL = "update gmessages set anonymous_name = @anonymous_name where chat_room_id = "+chat_room_id.ToString()+";";

                lock(dbLock)
                {
                    try
                    {
                        isBusy = true;

                        using (var sqlcmd = new SQLiteCommand(updateSQL, conn))
                        {
                            sqlcmd.Parameters.AddWithValue("anonymous_name", anonymousName);
                            // A single statement updates every message row in the room, with no
                            // preceding select.
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// This is the store-backed twin of UpdateAnonymousName. The name is bound first and the
        /// room id second, as the placeholders require.
        /// </summary>
        public void UpdateAnonymousNameV2(long groupId, string anonymousName) {
            try
            {
                isBusy = true;
                var sql = "update gmessages set anonymous_name = ? where chat_room_id = ?;";

                var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(anonymousName), new WelsaLin.Value.Integer(groupId) };

                var conn = GetDBInstance();

                conn.Execute(sql, args);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// 그룹 메시지 anonymous_introduction 변경
        /// </summary>
        public void UpdateAnonymousIntroduction(
        long chat_room_id,
        String intro) {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                 UpdateAnonymousIntroductionV2(chat_room_id,intro);
            } else {
              var conn = CreateConnection(true);

              // This has the same shape as UpdateAnonymousName: only the introduction text is a
              // parameter, and the room id is inlined.
              var updateSQL = "update gmessages set anonymous_introduction = @anonymous_introduction where chat_room_id = "+chat_room_id.ToString()+";";

              lock(dbLock)
              {
                  try
                  {
                        isBusy = true;

                      using (var  sqlcmd = new SQLiteCommand(updateSQL, conn))
                      {
                          sqlcmd.Parameters.AddWithValue("anonymous_introduction", intro );
                          sqlcmd.ExecuteNonQuery();
                      }
                  }
                  catch (Exception ex)
                  {
                      LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                  }
                  finally
                  {
                      isBusy = false;
                  }
               }
            }
        }
         /// <summary>
         /// Binds intro and then groupId to the two placeholders, and updates every gmessages row
         /// of the room.
         /// </summary>
         public void UpdateAnonymousIntroductionV2(long groupId, string intro) {

            try
            {
                isBusy = true;

                var sql = "update gmessages set anonymous_introduction = ? where chat_room_id = ?;";

                var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(intro), new WelsaLin.Value.Integer(groupId) };

                var conn = GetDBInstance();

                conn.Execute(sql, args);

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }

        }


        /// <summary>
        /// 그룹 메시지 anonymous_classification 변경
        /// </summary>
        public void UpdateAnonymousClassification(
        long chat_room_id,
        int classification) {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                UpdateAnonymousClassificationV2(chat_room_id,classification);
            } else {
                var conn = CreateConnection(true);

                // The classification is an int bound as a parameter, and the room id is
                // concatenated into the statement.
                var updateSQL = "update gmessages set anonymous_classification = @anonymous_classification where chat_room_id = "+chat_room_id.ToString()+";";

                lock(dbLock)
                {
                    try
                    {
                        isBusy = true;

                        using (var sqlcmd = new SQLiteCommand(updateSQL, conn))
                        {
                            sqlcmd.Parameters.AddWithValue("anonymous_classification", classification );
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // As in the other legacy paths, the failure is logged by stack trace and
                        // isBusy is cleared in finally.
                        LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

    }
}
