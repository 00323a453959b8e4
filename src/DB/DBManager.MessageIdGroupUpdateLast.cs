/*
 * Looks up a stored message id by sender, time and per-message id, and decides whether an incoming
 * group update is newer than the one already recorded. The group check reads the group's update id
 * from the group table, then that update's server and transfer times, and compares them with the
 * caller's pair.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using WelsaLin;
using LorraRex.Util;

namespace LorraRex.DB
{
    partial class DBManager
    {
        //V2
        public long GetMessageIDV2(string messageFrom, long messageTime, long messageId, bool fromMe = false)
        {
            long messageIDV2 = -1;
            // SQLite numbers each bare ? in order, so these three become parameters 1, 2 and 3 and
            // match the args array. The ?1 and ?2 below reuse the first two, so with fromMe set,
            // SendTo is also compared with messageFrom and ReadTime with messageTime.
            string sql = "SELECT  " + DBConst.MessageId + " from " + DBConst.messageTb + " Where "
            + " (( " + DBConst.ReceiveFrom + "= ?  and  " + DBConst.MessageTime + "= ? and  " + DBConst.MessageRealId + "= ?)";
            // The opening "((" is closed by "))" when fromMe is true and by the single ")"
            // otherwise, keeping the parentheses balanced in both branches.
            if (fromMe)
                sql += " or ( " + DBConst.SendTo + "= ?1  and  " + DBConst.ReadTime + "= ?2)) ";
            else
                sql += " )";
            Value[] args = new Value[3] {
                    new Value.Text(messageFrom),
                    new Value.Integer(messageTime),
                    new Value.Integer(messageId)
                };
            TalleraDb db = GetDBInstance();
            var vResult = db.Query(sql, args);
            // Returns -1 when nothing matches, and the first row's id when several do.
            if (vResult.rows.Length > 0)
                messageIDV2 = GetLongValue(vResult.rows[0].values[0]);
            return messageIDV2;
        }

        /// <summary>
        /// Returns true when the incoming (serverTime, trTime) pair is newer than the stored pair,
        /// or when nothing is stored to compare with.
        /// </summary>
        private bool CheckGroupUpdateLast(SQLiteConnection connection, long groupID, long serverTime, long trTime)
        {
            bool result = true;
            string sql = "select " + DBConst.GroupUpdateTime
                + " from " + DBConst.groupTb
                + " where " + DBConst.groupID + " = " + groupID + ";";
            SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = sql;
            SQLiteDataReader sqlData = command.ExecuteReader();
            string updateTime = "";
            // With several rows the last value wins; no row, or a NULL value, leaves the empty
            // string, which yields true.
            while (sqlData.Read())
            {
                updateTime = sqlData[DBConst.GroupUpdateTime].ToString();
            }
            // The reader is closed before the command is rebuilt on the same connection for the
            // second query.
            sqlData.Close();
            if (updateTime != "")
            {
                long updateServerTime = 0;
                long updateTransferTime = 0;
                sql = "select " + DBConst.GroupUpdateServerTime + ", " + DBConst.GroupUpdateTransferTime +
                   " from " + DBConst.updateGroupTb
                   + " where " + DBConst.UpdateId + " = @updateId ;";
                command = new SQLiteCommand(connection);
                command.CommandText = sql;
                command.Parameters.AddWithValue("@updateId", updateTime);
                sqlData = command.ExecuteReader();
                while (sqlData.Read())
                {
                    // Int64.Parse throws on an empty or non-numeric value. If no update row
                    // matches, both times stay 0 and the result is true.
                    updateServerTime = Int64.Parse(sqlData[DBConst.GroupUpdateServerTime].ToString());
                    updateTransferTime = Int64.Parse(sqlData[DBConst.GroupUpdateTransferTime].ToString());
                }
                sqlData.Close();
                // Server time decides first, and transfer time only breaks ties. Against a stored
                // (1000, 5): (1001, 0) gives true, (1000, 6) true, (1000, 5) false and (999, 9)
                // false.
                result = updateServerTime == 0 || serverTime > updateServerTime || (serverTime == updateServerTime && trTime > updateTransferTime);
            }
            return result;
        }
    }
}
