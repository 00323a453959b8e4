/*
 * Sets deadline and burn-time columns on stored chat messages. UpdateDuedate and UpdateBurnTime
 * check ConstantUtil.USE_LETSTALK_STORE and, when it is set, hand off to their V2 variants, which
 * run bound-parameter SQL through GetDBInstance. Otherwise they open a SQLite connection and build
 * the SQL text directly. UpdateGroupMessageDuedateV2 runs a select, a delete and an update, in
 * that order, on one group's read messages. All three single-message update paths log exceptions
 * at debug level and swallow them, but the group method has no handler.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using DBValue = WelsaLin.Value;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns the first column of each selected row. The select runs before the delete, so any
        /// row matched by both filters is read before it is removed. The final update ignores
        /// creation_time and the existing flags, so it re-stamps every remaining read message of
        /// the group.
        /// </summary>
        public List<string> UpdateGroupMessageDuedateV2(long groupId, long duedate, long expireTime)
        {
            List<string> res = new List<string>();
            // A duedate outside the range 300000 (inclusive) to 1261440000000 (exclusive) returns
            // an empty list and leaves the database untouched.
            if (duedate < 300000L) return res;
            if (duedate >= 1261440000000L) {
                return res;
            }
            string sql = "SELECT " + Columns.ALL +
                         " FROM message" +
                         " WHERE group_id=? AND creation_time <= ?" +
                         " AND read_time > 0" +
                         " AND (flags & (2 + 3)) = 0 AND (text_data <> '' or (flags & (6 + 8)) <> 0) ";
            // The delete below reuses this pair of values, the group id and the creation-time
            // cutoff.
            DBValue[] args = new DBValue[] { new DBValue.Integer(groupId), new DBValue.Integer(expireTime) };

            var db = GetDBInstance();
            WelsaLin.QueryResult q = db.Query(sql, args);
            for (int i = 0; i < q.rows.Length; i++)
            {
                res.Add(GetStringValue(q.rows[i].values[0]));
            }
            sql = "DELETE FROM " + Tables.MESSAGE + 
                        " WHERE group_id=?" +
                        " AND creation_time <= ?" +
                        " AND read_time > 0" +
                        " AND (flags & 400) = 0 ";
            db.Execute(sql, args);
            // The duedate is spliced into the SQL text. For example, creation_time 1000 with
            // duedate 300000 gives both deadline and burn_time the value 301000.
            sql = "UPDATE " + Tables.MESSAGE +
                        " SET deadline=(creation_time+"+duedate+"), " +
                        "burn_time=(creation_time+" +
                        duedate + ")," +
                        "flags=flags|400" +
                        " WHERE group_id=? AND read_time > 0";
            args = new DBValue[]{ new DBValue.Integer(groupId) };
            
            db.Execute(sql, args);
            return res;
        }
        
        public void UpdateDuedate(long id, long duedate, bool isGroup)
        {
            if(ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateDuedateV2(id, duedate, isGroup);
                return;
            }
            // A duedate of zero or less is ignored. The value is written as a quoted literal
            // rather than a bound parameter.
            if (duedate <= 0) return;
            try
            {
                var connection = CreateConnection(true);
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "update " + (isGroup ? Tables.MESSAGE : Tables.MESSAGE_P2P) + " set " + MSGEntity.C_DEADLINE + "='" +
                                          duedate + "' where id = " + id + ";";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Failures only reach the debug log, so the caller cannot tell whether the row
                // changed.
                LogUtil.GetInstance().Debug(GetType(), "Exception:" + ex.Message);
            };
        }
        
        /// <summary>
        /// Same guard and column as the legacy path, but with duedate and id bound as parameters.
        /// </summary>
        public void UpdateDuedateV2(long id, long duedate, bool isGroup)
        {
            if (duedate <= 0) return;
            try
            {
                var sql = "update " + (isGroup ? Tables.MESSAGE : Tables.MESSAGE_P2P) + " set " + MSGEntity.C_DEADLINE +
                          "=? where id=?";
                DBValue[] args = new DBValue[]
                    { new DBValue.Integer(duedate), new DBValue.Integer(id)};
                var db = GetDBInstance();
                db.Execute(sql,args);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "Exception:" + ex.Message);
            };
        }

        /// <summary>
        /// Selects peer-to-peer messages of owner in the receiver's chat room whose read_time is
        /// greater than 0 and no later than readTime. It returns them with their in-memory fields
        /// adjusted.
        /// </summary>
        public List<Message> UpdateBurnTime(string owner, string receiver, long readTime) {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return UpdateBurnTimeV2(owner, receiver, readTime);
            }
            List<Message> res = new List<Message>();
            try
            {
                long chatRoomId = GetChatRoomIdByAccountName(receiver);
                var connection = CreateConnection(true);
                String sql = "select " + Columns.ALL + " from " + Tables.MESSAGE_P2P + " where " + Columns.OWNER + "=? AND " + MSGEntity.C_RECEIVER + "=" + chatRoomId
                                 + " AND " + MSGEntity.C_READ_TIME + " <= "+readTime
                                 + " AND "+MSGEntity.C_READ_TIME + ">0";
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = sql;
                    command.Parameters.AddWithValue(Columns.OWNER, owner);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // All rows are read before any update, because the same command object
                            // is reused for the update batch afterwards.
                            var msg = GetMessageFromReader(new SQLiteCommand(connection), reader);
                            res.Add(msg);
                        }
                    }
                    if(res.Count > 0)
                    {
                        sql = "";
                        foreach (var msg in res) {
                            // For example, readTime 5000 plus ReadToDeleteTime 30 gives burn 5030.
                            // An existing Duedate of 6000 is lowered to 5030, while a Duedate of
                            // 4000 keeps its deadline. In the second case only the burn_time
                            // column changes, and msg.BurnTime stays as loaded.
                            var burn = readTime + msg.ReadToDeleteTime;
                            sql += " UPDATE " + Tables.MESSAGE_P2P + " set " + MSGEntity.C_BURN_TIME + "=" + burn;
                            if(msg.Duedate <= 0 || burn < msg.Duedate) {
                                sql += (", " + MSGEntity.C_DEADLINE + "=" + burn);
                                msg.Duedate = burn;
                                msg.BurnTime = burn;
                            }
                            sql += " WHERE id=" + msg.ID + ";";
                        }
                        // Every per-message UPDATE is joined into one batch and run with a single
                        // ExecuteNonQuery.
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }
                
            }
            catch (Exception e) {
                // On an error, the messages collected so far are still returned, whether or not
                // their updates ran.
                LogUtil.GetInstance().Debug(GetType(), "[p2p] burntime error : " + e.Message);
            }
            return res;

        }
    }
}
