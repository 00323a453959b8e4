/*
 * Favorite and mute flags are written to a chat store, and one check decides whether an incoming
 * message is newer than a room's oldest stored message. Each public favorite setter checks
 * ConstantUtil.USE_TALLERA_STORE first. When it is set, the call goes to a V2 method that runs a
 * positional-parameter UPDATE on ROOM_INFO through GetDBInstance. Otherwise the setter updates the
 * legacy SQLite tables under dbLock inside a transaction. The isBusy flag is cleared in a finally
 * block on every path.
 */
using LorraRex.Svc;
using LorraRex.Thrift.Client;
using LorraRex.UI.Control;
using LorraRex.UI.View;
using LorraRex.Util;
using LorraRex.View.Template;
using System;
using System.Data.SQLite;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Stores mute as 1 or 0 in the GROUP_INFO row whose ID equals groupId. It does not take
        /// dbLock, and any exception is logged by message and swallowed, so the caller cannot tell
        /// whether the update succeeded.
        /// </summary>
        public void UpdateGroupMuteV2(Int64 groupId, bool mute)
        {
            try
            {
                isBusy = true;
                String sql = "UPDATE GROUP_INFO SET MUTE = ? WHERE ID = ?";
                WelsaLin.Value[] values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(mute ? 1 : 0),
                    new WelsaLin.Value.Integer(groupId)
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "UpdateGroupMuteV2 : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// When the store flag is set, the account ID is passed unchanged to
        /// UpdateContactFavoriteV2, where it is matched against ROOM_NAME instead of ACCOUNT_ID.
        /// </summary>
        public void UpdateContactFavorite(string accountID, bool favorite)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateContactFavoriteV2(accountID, favorite);
                return;
            }

            // dbLock serializes this write with other legacy SQLite work on the same manager.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;

                    SQLiteConnection connection = CreateConnection(true);
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE CONTACT_ROOM_INFO SET FAVORATE = @FAVORATE WHERE ACCOUNT_ID = @ACCOUNT_ID"))
                    {
                        // Commit is reached only if ExecuteNonQuery returns. If it throws,
                        // disposing the uncommitted transaction rolls it back.
                        using (SQLiteTransaction tran = connection.BeginTransaction())
                        {
                            cmd.Connection = connection;

                            cmd.Parameters.AddWithValue("@FAVORATE", favorite ? 1 : 0);
                            cmd.Parameters.AddWithValue("@ACCOUNT_ID", accountID);
                            cmd.ExecuteNonQuery();

                            tran.Commit();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the stack trace is logged, not the exception message.
                    LogUtil.GetInstance().Debug(this.GetType(), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Matches only ROOM_INFO rows of type 'private' whose ROOM_NAME equals accountName. If no
        /// row matches, nothing changes and no error is raised.
        /// </summary>
        public void UpdateContactFavoriteV2(string accountName, bool favorite)
        {
            try
            {
                isBusy = true;
                String sql = "UPDATE ROOM_INFO SET FAVORITE = ? WHERE TYPE = 'private' AND ROOM_NAME = ?";
                WelsaLin.Value[] values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(favorite ? 1 : 0),
                    new WelsaLin.Value.Text(accountName)
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "UpdateContactFavoriteV2 : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// The legacy branch keys on GROUP_INFO.GROUP_ID, whereas UpdateGroupMuteV2 keys on
        /// GROUP_INFO.ID.
        /// </summary>
        public void UpdateGroupFavorite(long groupId, bool favorite)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateGroupFavoriteV2(groupId, favorite);
                return;
            }

            lock (dbLock)
            {
                SQLiteConnection connection = CreateConnection(true);

                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE GROUP_INFO SET FAVORATE = @FAVORATE WHERE GROUP_ID = @GROUP_ID;"))
                    {
                        using (SQLiteTransaction tran = connection.BeginTransaction())
                        {
                            cmd.Connection = connection;
                            cmd.Parameters.AddWithValue("@FAVORATE", favorite ? 1 : 0);
                            cmd.Parameters.AddWithValue("@GROUP_ID", groupId);
                            cmd.ExecuteNonQuery();

                            tran.Commit();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(this.GetType(), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void UpdateGroupFavoriteV2(long groupId, bool favorite)
        {
            try
            {
                isBusy = true;
                // The group ID is bound as an integer and compared with ROOM_NAME for rows of type
                // 'group'.
                String sql = "UPDATE ROOM_INFO SET FAVORITE = ? WHERE TYPE = 'group' AND ROOM_NAME = ?";
                WelsaLin.Value[] values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(favorite ? 1 : 0),
                    new WelsaLin.Value.Integer(groupId)
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, values);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "UpdateGroupFavoriteV2 : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Returns true when a message with serverTime and trTime sorts after the room's
        /// lowest-MESSAGE_ID message: later server time, or equal server time with a later TIME.
        /// The caller supplies the open connection. No exceptions are caught here.
        /// </summary>
        private bool CheckUpdateLast(SQLiteConnection connection, Int64 chat_room_id, Int64 serverTime, Int64 trTime)
        {
            Boolean ret = true;

            String sql = "SELECT MIN(MESSAGE_ID) FROM CHAT_MESSAGE_INFO WHERE CHAT_ROOM_ID = @CHAT_ROOM_ID;";
            SQLiteCommand cmd = new SQLiteCommand(connection);
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@CHAT_ROOM_ID", chat_room_id);
            SQLiteDataReader dataReader = cmd.ExecuteReader();
            // The value "0" means no minimum ID was read, and the second lookup is skipped, so the
            // result stays true.
            String minMessageId = "0";

            while (dataReader.Read())
            {
                // The result column is read by its expression text, because the query gives it no
                // alias.
                minMessageId = dataReader["MIN(MESSAGE_ID)"].ToString();
            }

            dataReader.Close();
            if (minMessageId != "0")
            {
                Int64 minServerTime = 0;
                Int64 minTime = 0;
                sql = "SELECT SERVER_TIME, TIME FROM CHAT_MESSAGE_INFO WHERE MESSAGE_ID = @MESSAGE_ID;";
                cmd = new SQLiteCommand(connection);
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@MESSAGE_ID", minMessageId);
                dataReader = cmd.ExecuteReader();

                while (dataReader.Read())
                {
                    // If no row matches, both times stay 0 and the check returns true. Int64.Parse
                    // throws on text that is not numeric, and the exception reaches the caller.
                    minServerTime = Int64.Parse(dataReader["SERVER_TIME"].ToString());
                    minTime = Int64.Parse(dataReader["TIME"].ToString());
                }
                dataReader.Close();

                // For example, if the oldest message has server time 100 and TIME 5, then (100, 6)
                // returns true, (100, 5) returns false and (99, 9) returns false. A stored server
                // time of 0 always returns true.
                ret = (minServerTime == 0) || (serverTime > minServerTime || ((serverTime == minServerTime) && (trTime > minTime)));
            }

            return ret;
        }
    }
}
