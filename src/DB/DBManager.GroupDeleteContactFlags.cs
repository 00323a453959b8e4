/*
 * Stores and removes chat groups and updates contact status rows in a local database, with each
 * public operation choosing one of two back ends. When ConstantUtil.USE_TALLERA_STORE is set, the
 * call goes to its V2 variant. The V2 variants run SQL from DB_SQL, or inline SQL, through the
 * TalleraDb from GetDBInstance, and bind values by position in a Value array. Otherwise the method
 * opens an SQLiteConnection through CreateConnection(true) and runs its own command text. Each
 * database method raises the shared isBusy flag and clears it in finally. Every exception is
 * caught and logged, so callers get no failure signal.
 */
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Writes serverTime onto the group message row keyed by id, using only the TalleraDb
        /// store. The values are bound in the order serverTime then id, which must match the
        /// placeholders in the query from DB_SQL.
        /// </summary>
        public void UpdateGroupMessageServerTimeV2(long id, long serverTime)
        {
            try
            {
                isBusy = true;
                string updateQuery = DB_SQL.updateGroupMessageServerTimeV2();
                Value[] values = new Value[] {new Value.Integer(serverTime), new Value.Integer(id) };
                TalleraDb db = GetDBInstance();
                db.Execute(updateQuery, values);
            }
            catch (Exception e)
            {
                // The error is logged at debug level and swallowed, so a caller cannot tell
                // whether the time was stored.
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupMessageServerTime Error [" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Removes each listed group from three tables: the chat row by `id`, then rows in the
        /// groups table by `group_id`, then message rows by `group_id`.
        /// </summary>
        public void DeleteGroup(List<long> groupIdList)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteGroupV2(groupIdList);
                return;
            }

            // The connection is obtained before dbLock is taken, and only the statement loop runs
            // under the lock.
            SQLiteConnection conn = CreateConnection(true);
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    // One command object is reused for every statement; only CommandText changes
                    // between executions.
                    var command = new SQLiteCommand(conn);

                    // An exception in any delete leaves this loop at once, so ids later in the
                    // list are not processed.
                    for (int i = 0; i < groupIdList.Count; i++)
                    {
                        // The long id is appended as plain digits; for example, id 42 gives WHERE
                        // `id`=42;.
                        string deleteQuery = "DELETE FROM `" + DB_TABLE_NAMES.CHAT_DB_CHAT_TABLE_NAME + "` WHERE `id`=" + groupIdList[i] + ";";
                        command.CommandText = deleteQuery;
                        // The affected-row count is not checked, so an id with no matching row
                        // passes without notice.
                        int count = command.ExecuteNonQuery();

                        deleteQuery = "DELETE FROM `" + DB_TABLE_NAMES.CHAT_DB_GROUPS_TABLE_NAME + "` WHERE `group_id`=" + groupIdList[i] + ";";
                        command.CommandText = deleteQuery;
                        count = command.ExecuteNonQuery();

                        deleteQuery = "DELETE FROM `" + DB_TABLE_NAMES.CHAT_DB_MESSAGE_TABLE_NAME + "` WHERE `group_id`=" + groupIdList[i] + ";";
                        command.CommandText = deleteQuery;
                        count = command.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // Only the stack trace is logged, not the exception message.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Puts all ids into a single IN list per table, so three statements run whatever the list
        /// size; for example, [5, 9] becomes IN (5,9).
        /// </summary>
        public void DeleteGroupV2(List<long> groupIdList)
        {
            try
            {
                isBusy = true;
                string idsString = string.Join(",", groupIdList.Select(id => id.ToString()));
                string deleteQuery = $"DELETE FROM `{DB_TABLE_NAMES.CHAT_DB_CHAT_TABLE_NAME}` WHERE `id` IN ({idsString});";
                // The array is empty because the ids are written into the SQL text rather than
                // bound.
                Value[] values = new Value[] { };
                TalleraDb db = GetDBInstance();
                db.Execute(deleteQuery, values);

                // The tables are cleared in the same order as the SQLite path: chat, groups, then
                // messages.
                deleteQuery = $"DELETE FROM `{DB_TABLE_NAMES.CHAT_DB_GROUPS_TABLE_NAME}` WHERE `group_id` IN ({idsString});";
                db.Execute(deleteQuery, values);

                deleteQuery = $"DELETE FROM `{DB_TABLE_NAMES.CHAT_DB_MESSAGE_TABLE_NAME}` WHERE `group_id` IN ({idsString});";
                db.Execute(deleteQuery, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteGroup Error [" + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Wraps one id in a list. Ids of zero or below are ignored silently, and neither store is
        /// touched.
        /// </summary>
        public void DeleteGroup(long groupId)
        {
            if (groupId > 0)
            {
                DeleteGroup(new List<long> { groupId });
            }
        }

        /// <summary>
        /// Collects the linked group ids of the sub chatrooms that belong to the main group mainId.
        /// </summary>
        public List<long> GetSubChatroomIdByMainGroupId(long mainId)
        {
            if(ConstantUtil.USE_TALLERA_STORE)
            {
                return GetSubChatroomIdByMainGroupIdV2(mainId);
            }

            SQLiteConnection conn = CreateConnection(true);
            var list = new List<long> { };
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        // The only bound parameter is DB_TABLE_DEFINES.P_MAIN_GROUP_ID, so the
                        // filter string must use that name for mainId to take effect.
                        var command = "SELECT " + DB_GROUP_TABLE_COLUMN_NAMES.LINKED_GROUP_ID + " FROM " + DB_TABLE_NAMES.CHAT_DB_CHAT_TABLE_NAME + " WHERE " + DB_VIEW_QUERY_DEFINES.SUB_CHAT_GROUP_FILTER_STRING;
                        cmd.CommandText = command;
                        cmd.Parameters.AddWithValue(DB_TABLE_DEFINES.P_MAIN_GROUP_ID, mainId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each cell is turned into text and parsed. A value that does not
                                // parse throws, which stops reading; the method then returns the
                                // ids read so far.
                                list.Add(long.Parse(reader[DB_TABLE_COLUMN_NAMES.LINKED_GROUP_ID].ToString()));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // After this log entry the method still returns the list, which may be empty
                    // or partial.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace + " :: m_dbLock");
                }
                finally
                {
                    isBusy = false;
                }
            }

            return list;
        }

        /// <summary>
        /// Uses mainId as the sole bound value and reads the first column of each result row,
        /// converted with GetLongValue. On error the rows already added are kept.
        /// </summary>
        public List<long> GetSubChatroomIdByMainGroupIdV2(long mainId)
        {
            var list = new List<long> { };
            try
            {
                isBusy = true;
                string selectQuery = DB_SQL.getSubChatroomIdByMainGroupIdV2();
                Value[] values = new Value[] { new Value.Integer(mainId) };
                TalleraDb db = GetDBInstance();
                QueryResult results = db.Query(selectQuery, values);
                for (int i = 0; i < results.rows.Length; i++)
                {
                    list.Add(GetLongValue(results.rows[i].values[0]));
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "GetSubChatroomIdByMainGroupId Error: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }

            return list;
        }

        /// <summary>
        /// Sets the status, the is-friend flag and the blocked flag on the contact row whose
        /// account name equals accountName.
        /// </summary>
        public void UpdateContactStatusAndBlock(string accountName, int status, bool block)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateContactStatusAndBlockV2(accountName, status, block);
                return;
            }

            // The is-friend column comes from status: only status 1 gives 1. For example, status 2
            // stores status 2 with is-friend 0.
            int b_status = (status == 1) ? 1 : 0;
            int b_block = block ? 1 : 0;
            SQLiteConnection conn = CreateConnection(true);
            try
            {
                isBusy = true;
                var command = new SQLiteCommand(conn);
                var updateQuery = "UPDATE " + DB_TABLE_NAMES.CHAT_DB_CONTACT_STATUS_TABLE_NAME + " SET " +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.STATUS_COL + "=@statusCol" + "," +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.IS_FRIEND_COL + "=@isFriendCol" + "," +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.BLOCKED_COL + "=@blockCol" + " WHERE " +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.ACCOUNT_NAME + "=@accName;";

                command.CommandText = updateQuery;
                // The parameters are named, so the order of these AddWithValue calls does not
                // matter.
                command.Parameters.AddWithValue("@isFriendCol", b_status);
                command.Parameters.AddWithValue("@statusCol", status);
                command.Parameters.AddWithValue("@blockCol", b_block);
                command.Parameters.AddWithValue("@accName", accountName);

                // If no row matches accountName, nothing is updated and no error is raised.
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

        /// <summary>
        /// Binds values by position: the derived friend flag, the raw status, the block flag, then
        /// the account name. This order must match the placeholders in
        /// DB_SQL.updateContactStatusAndBlock.
        /// </summary>
        public void UpdateContactStatusAndBlockV2(string accountName, int status, bool block)
        {
            int b_status = (status == 1) ? 1 : 0;
            int b_block = block ? 1 : 0;
            try
            {
                isBusy = true;
                string updateQuery = DB_SQL.updateContactStatusAndBlock();
                Value[] values = new Value[] { 
                    new Value.Integer(b_status),
                    new Value.Integer(status),
                    new Value.Integer(b_block),
                    new Value.Text(accountName) };
                TalleraDb db = GetDBInstance();
                db.Execute(updateQuery, values);
            }
            catch (Exception e)
            {
                // Only the message is logged here, unlike the SQLite path, which logs the stack
                // trace.
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateContactStatusAndBlock Error [" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Writes illegal_alert into the client message alert level column of the contact matching
        /// accountName. The value is stored as given, with no range check.
        /// </summary>
        public void UpdateContactIllegalAlert(String accountName, int illegal_alert)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateContactIllegalAlertV2(accountName, illegal_alert);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            try
            {
                isBusy = true;
                // The command is created in a using block, so it is disposed when the update
                // finishes.
                using (var command = new SQLiteCommand(conn))
                {
                    var q1 = "UPDATE " + DB_TABLE_NAMES.CHAT_DB_CONTACT_STATUS_TABLE_NAME + " SET " +
                                      DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.CLIENT_MESSAGE_ALERT_LEVEL + "=@clientMessageLevel" + " WHERE " +
                                      DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.ACCOUNT_NAME + "=@accName;";
                    command.CommandText = q1;
                    command.Parameters.AddWithValue("@clientMessageLevel", illegal_alert);
                    command.Parameters.AddWithValue("@accName", accountName);
                    command.ExecuteNonQuery();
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
        /// Binds the alert level first and the account name second, matching the order of the
        /// SQLite statement's parameters.
        /// </summary>
        public void UpdateContactIllegalAlertV2(string accountName, int illegal_alert)
        {
            try
            {
                isBusy = true;
                string updateQuery = DB_SQL.updateContactIllegalAlert();
                Value[] values = new Value[] {
                    new Value.Integer(illegal_alert),
                    new Value.Text(accountName) };
                TalleraDb db = GetDBInstance();
                db.Execute(updateQuery, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateContactIllegalAlert Error [" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Writes the friend flag into both the mutual-friend column and the is-friend column of
        /// the matching contact.
        /// </summary>
        public void UpdateContactFriend(string accountName, bool friend)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateContactFriendV2(accountName, friend);
                return;
            }

            int n_friend = (friend) ? 1 : 0;
            // b_friend always equals n_friend: true stores 1 in both columns and false stores 0 in
            // both.
            int b_friend = (n_friend == 1) ? 1 : 0;
            SQLiteConnection conn = CreateConnection(true);
            try
            {
                isBusy = true;
                var command = new SQLiteCommand(conn);
                var updateQuery = "UPDATE " + DB_TABLE_NAMES.CHAT_DB_CONTACT_STATUS_TABLE_NAME + " SET " +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.MUTUAL_FRIEND_COL + "=@n_friendCol" + "," +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.IS_FRIEND_COL + "=@b_friendCol" + " WHERE " +
                                       DB_CONTACT_STATUS_TABLE_COLUMN_NAMES.ACCOUNT_NAME + "=@accName;";

                command.CommandText = updateQuery;
                command.Parameters.AddWithValue("@n_friendCol", n_friend);
                command.Parameters.AddWithValue("@accName", accountName);
                command.Parameters.AddWithValue("@b_friendCol", b_friend);
                // The count is not used; zero rows are affected when no contact matches, and this
                // raises no error.
                int count = command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // The log entry includes both the stack trace and the message, with a label that
                // does not name this method.
                LogUtil.GetInstance().Debug(typeof(DBManager), "RunQuery Error [" + e.StackTrace + "]" + " :: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
