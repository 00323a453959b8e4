/*
 * Loads a page of a chat room's messages around a reference message from the local SQLite message
 * table, or hands the request to GetMessagesByTargetV2 when ConstantUtil.USE_LETSTALK_STORE is
 * set. The query keeps undeleted rows of the listed message types whose expire time is zero or
 * recent. It then keeps rows strictly before or after the target, comparing server time first and
 * TR time on ties. Rows are read in the order the query sorts them and arranged so the returned
 * list runs from oldest to newest.
 */
using LetCheckAuthentication.Util;
using LetsTalk.Client;
using LorraRex.ClientEx;
using LorraRex.Const;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using static LetCheckAuthentication.Util.Common;
using Exception = System.Exception;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        public List<BaseMessage> GetMessagesByTarget(long chatRoomId, BaseMessage target, int limits, bool newer)
        {
            if(ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMessagesByTargetV2(chatRoomId, target, limits, newer);
            }
            List<BaseMessage> messageList = new List<BaseMessage>();
            // A row passes the expiry check when its expire time is zero or greater than the
            // current milliseconds minus 300000. The subtraction is written into the SQL text, so
            // SQLite evaluates it.
            string sql = "SELECT * FROM " + DBSchema.TABLE_NAME_MESSAGE_LIST + " WHERE " + DBSchema.CHAT_ROOM_ID + "=@" + DBSchema.CHAT_ROOM_ID + " AND " + DBSchema.IS_DELETED + " = 0" + " AND " + DBSchema.MESSAGE_TYPE + " IN (" + 0 + "," + -2 + "," + 400 + "," + DBSchema.GetSupportMessageTypes() + ")" + " AND ( (" + DBSchema.MESSAGE_TYPE + "=" + 404 + " AND " + DBSchema.EXPIRE_TIME + " > " + 11 + ") OR (" + DBSchema.MESSAGE_TYPE + "=" + -2 + " AND " + DBSchema.EXPIRE_TIME + " > " + 400 + ")) " + " AND (" + DBSchema.EXPIRE_TIME + "=0" + " OR " + DBSchema.EXPIRE_TIME + "> " + TimeUtil.GetCurrentMilliseconds() + " - " + 300000 + ") ";
            // With no target, every row that passes the filters is returned, and the newest is
            // read first.
            if (target == null)
            {
                sql += " ORDER BY " + DBSchema.SERVER_TIME + " DESC, " + DBSchema.TR_TIME + " DESC";
            }
            else
            {
                if (newer)
                {
                    // Server time is compared first and TR time breaks ties. For a target at
                    // 100/5, rows at 100/6 or 101/0 qualify, but the target's own 100/5 does not.
                    sql += " AND (" + DBSchema.SERVER_TIME + " > " + target.ServerTime + " OR (" + DBSchema.SERVER_TIME + "=" + target.ServerTime + " AND " + DBSchema.TR_TIME + ">" + target.TrTime + "))";
                    sql += " ORDER BY " + DBSchema.SERVER_TIME + " ASC, " + DBSchema.TR_TIME + " ASC";
                }
                else
                {
                    // This mirrors the newer case. For a target at 100/5, rows at 100/4 or 99/9
                    // qualify.
                    sql += " AND (" + DBSchema.SERVER_TIME + " < " + target.ServerTime + " OR (" + DBSchema.SERVER_TIME + "=" + target.ServerTime + " AND " + DBSchema.TR_TIME + "<" + target.TrTime + "))";
                    sql += " ORDER BY " + DBSchema.SERVER_TIME + " DESC, " + DBSchema.TR_TIME + " DESC";
                }
            }
            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@" + DBSchema.CHAT_ROOM_ID, chatRoomId);
            cmd.Parameters.AddWithValue("@" + DBSchema.TR_STATE, 1);
            cmd.Parameters.AddWithValue("@" + DBSchema.MY_ACCOUNT, DataManager.GetInstance().GetAccount());
            cmd.Parameters.AddWithValue("@" + DBSchema.SEND_DEVICE, DataManager.GetInstance().GetSetting(SettingKeys.UUID));
            cmd.Parameters.AddWithValue("@expire_time", limits);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                Message message = GetMessageFromReader(new SQLiteCommand(conn), reader);
                // Only the newer branch is read in ascending order, so it appends. The other two
                // branches are read in descending order, and inserting each row at the front
                // reverses them: reads of 30, 20, 10 yield [10, 20, 30].
                if (((target != null)) && newer)
                {
                    messageList.Add(message);
                }
                else
                {
                    messageList.Insert(0, message);
                }
            }
            reader.Close();
            return messageList;
        }
    }
}
