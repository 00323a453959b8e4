/*
 * Stamps read times on unread disappearing messages and works out when they burn. UpdateBurnTimeV2
 * does this for a one-to-one room in a single UPDATE … RETURNING and returns the changed rows as
 * Message objects. The group methods first select matching group messages and compute a due date
 * from the read time plus each message's delete delay. They write that date back and push changed
 * messages to DataManager's due-date queue and to an MqttEvent group-message change.
 * ConstantUtil.USE_LETSTALK_STORE picks the store path. Exceptions are logged and become an empty
 * list or false.
 */
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace LorraRex.DB
{
    // 데이터베이스 핸들링 메니저
    partial class DBManager
    {
        /// <summary>
        /// 1:1 채팅방 메시지 リード時間設定
        /// </summary>
        /// <param name="owner">メッセージ作成者</param>
        /// <param name="receiver">메시지 받을 수 있는 사 람</param>
        /// <param name="readTime">읽은 시간</param>
        public List<Message> UpdateBurnTimeV2(string owner, string receiver, long readTime)
        {
            List<Message> messageList = new List<Message>();
            try
            {
                // The room is looked up from receiver, while owner filters on the sender column.
                long chatRoomId = GetChatRoomIdByAccountName(receiver);
                // Only rows by owner in that room with a read time of 0 change, so repeating the
                // call with the same pair updates nothing. Burn time becomes 1 minus the delete
                // delay, with a delay of 0 treated as -1: a delay of 0 gives 2, and a delay of
                // 5000 gives -4999.
                var sql = $"UPDATE {ConstantUtil.MESSAGE_TABLE} SET " +
                    $"{ConstantUtil.MESSAGE_TABLE_BURN_TIME}=1 - IIF({ConstantUtil.MESSAGE_TABLE_READ_TO_DELETE_TIME}=0," +
                    $"-1,{ConstantUtil.MESSAGE_TABLE_READ_TO_DELETE_TIME}),{ConstantUtil.MESSAGE_TABLE_READTIME}=? " +
                    $"WHERE {ConstantUtil.MESSAGE_TABLE_READTIME}=0 AND {ConstantUtil.MESSAGE_TABLE_OWNER}=? AND " +
                    $"{ConstantUtil.MESSAGE_TABLE_CHATROOM_ID}=? RETURNING *";

                // Markers bind in text order: readTime to the read-time column, then owner, then
                // the room id.
                var vParams = new Value[]
                {
                    new Value.Integer(readTime),
                    new Value.Text(owner),
                    new Value.Integer(chatRoomId)
                };

                LetstalkDb dbi = GetDBInstance();
                QueryResult qResult = dbi.Query(sql, vParams);

                // RETURNING * yields each updated row, so the list holds exactly the messages this
                // call changed.
                for (int i = 0; i < qResult.rows.Length; i++)
                {
                    Dictionary<string, Value> row = RowToDictionary(qResult.columns, qResult.rows[i]);
                    messageList.Add(GetMessageFromDictionary(row));
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the loop returns only the messages mapped so far.
                LogUtil.GetInstance().Debug(typeof(DBManager), "[Exception] " + ex.Message);
            }

            return messageList;
        }

        // 그룹채팅 메시지 버닝 타임 업데이트
        public bool UpdateGroupBurnTime(long groupId, long readTime, bool fromSelf = false)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return UpdateGroupBurnTimeV2(groupId, readTime, fromSelf);
            }

            try
            {
                // An empty user name for this group stops the update and returns false.
                string myUserName = CommonUtil.GetMyUserName(groupId);
                if (myUserName.Equals(""))
                {
                    return false;
                }

                bool result = false;
                // fromSelf widens the comparison for the user's own messages from < to <=, so a
                // read count equal to readTime also matches.
                string readStr = fromSelf ? "<=" : " <";

                SQLiteConnection connection = CreateConnection(true);
                List<GroupMessage> messageList = new List<GroupMessage>();

                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Picks type 1 messages in the group that still have a read time of 0 and a
                    // positive read-to-delete time. It takes those from other members, plus the
                    // user's own messages whose read count is below readTime (or at most readTime
                    // with fromSelf); readTime is bound as @count.
                    var sql = $"SELECT * FROM {ConstantUtil.MESSAGE_TABLE} WHERE {ConstantUtil.MESSAGE_TABLE_READTIME}=0 AND " +
                            $"{ConstantUtil.MESSAGE_TABLE_TYPE}=1 AND {ConstantUtil.MESSAGE_TABLE_READ_TO_DELETE_TIME}>0 AND " +
                            $"{ConstantUtil.MESSAGE_TABLE_CHATROOM_ID}=@chatroomId AND (({ConstantUtil.MESSAGE_TABLE_MEMBERID}!=@mid AND {ConstantUtil.MESSAGE_TABLE_READTIME}=0) " +
                            $"OR ({ConstantUtil.MESSAGE_TABLE_MEMBERID}=@mid AND {ConstantUtil.MESSAGE_TABLE_READCOUNT} {readStr} @count))";
                    cmd.CommandText = sql;

                    cmd.Parameters.AddWithValue("@chatroomId", groupId);
                    cmd.Parameters.AddWithValue("@count", readTime);
                    cmd.Parameters.AddWithValue("@mid", myUserName);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            GroupMessage message = GetGroupMessageFromReader(new SQLiteCommand(connection), reader);
                            messageList.Add(message);
                        }
                    }
                    cmd.Cancel();

                    if (messageList.Count > 0)
                    {
                        sql = "";
                        result = true;
                        foreach (GroupMessage message in messageList)
                        {
                            // Example: readTime 1000 and ReadToDeleteTime 30000 give 31000. Burn
                            // time is always written with this value.
                            long duedate = readTime + message.ReadToDeleteTime;
                            sql += "UPDATE " + ConstantUtil.MESSAGE_TABLE + " SET " +
                                    ConstantUtil.MESSAGE_TABLE_BURN_TIME + "=" + duedate.ToString();

                            // The due date changes only when none was set (0 or less) or the new
                            // one is earlier. Only then are the in-memory message, the due-date
                            // queue and listeners updated. An existing due date of 20000 would be
                            // kept, and the object's BurnTime left as it is.
                            if (message.Duedate <= 0 || duedate < message.Duedate)
                            {
                                sql += "," + ConstantUtil.MESSAGE_TABLE_DUEDATE + "=" + duedate.ToString();
                                message.Duedate = duedate;
                                message.BurnTime = duedate;

                                // The queue entry and the event are raised before the batched
                                // UPDATE runs.
                                DataManager.GetInstance().AddToDuedateQueue(message);
                                MqttEvent.GetInstance().DispatchGroupMessageChange(groupId, message);
                            }

                            sql += " WHERE " + ConstantUtil.MESSAGE_TABLE_ID + "=" + message.ID.ToString() + ";";
                        }
                        // All per-message UPDATE statements are joined with ; and run in one
                        // ExecuteNonQuery call.
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                // true means at least one message matched, not that any due date changed.
                return result;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "[Exception] " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Uses the same selection and update rules as the SQLite path, but goes through the store
        /// with ? markers and one Execute per message.
        /// </summary>
        public bool UpdateGroupBurnTimeV2(long groupId, long readTime, bool fromSelf)
        {
            try
            {
                string myUserName = CommonUtil.GetMyUserName(groupId);
                if (myUserName.Equals(""))
                {
                    return false;
                }

                bool result = false;
                string readStr = fromSelf ? "<=" : " <";
                List<GroupMessage> messageList = new List<GroupMessage>();

                string sql = $"SELECT * FROM {ConstantUtil.MESSAGE_TABLE} " +
                            $"WHERE {ConstantUtil.MESSAGE_TABLE_READTIME}=0 " +
                            $"AND {ConstantUtil.MESSAGE_TABLE_TYPE}=1 " +
                            $"AND {ConstantUtil.MESSAGE_TABLE_READ_TO_DELETE_TIME}>0 " +
                            $"AND {ConstantUtil.MESSAGE_TABLE_CHATROOM_ID}=? " +
                            $"AND (({ConstantUtil.MESSAGE_TABLE_MEMBERID}!=? AND {ConstantUtil.MESSAGE_TABLE_READTIME}=0) " +
                            $"OR ({ConstantUtil.MESSAGE_TABLE_MEMBERID}=? AND {ConstantUtil.MESSAGE_TABLE_READCOUNT} {readStr} ?))";

                // The member name is passed twice because it fills two markers.
                var vParams = new Value[]
                {
                    new Value.Integer(groupId),
                    new Value.Text(myUserName),
                    new Value.Text(myUserName),
                    new Value.Integer(readTime)
                };

                LetstalkDb dbi = GetDBInstance();
                QueryResult qResult = dbi.Query(sql, vParams);

                for (int i = 0; i < qResult.rows.Length; i++)
                {
                    Dictionary<string, Value> row = RowToDictionary(qResult.columns, qResult.rows[i]);
                    messageList.Add(GetGroupMessageFromDictionary(row));
                }

                if (messageList.Count > 0)
                {
                    result = true;
                    foreach (GroupMessage message in messageList)
                    {
                        long duedate = readTime + message.ReadToDeleteTime;
                        // Burn time is written as literal text. The due date (when it changes) and
                        // the id are bound, so updateParams is built in marker order.
                        sql = $"UPDATE {ConstantUtil.MESSAGE_TABLE} SET {ConstantUtil.MESSAGE_TABLE_BURN_TIME}=" + duedate.ToString();
                        List<Value> updateParams = new List<Value>();
                        if (message.Duedate <= 0 || duedate < message.Duedate)
                        {
                            sql += $",{ConstantUtil.MESSAGE_TABLE_DUEDATE}=?";
                            updateParams.Add(new Value.Integer(duedate));
                            message.Duedate = duedate;
                            message.BurnTime = duedate;
                            DataManager.GetInstance().AddToDuedateQueue(message);
                            MqttEvent.GetInstance().DispatchGroupMessageChange(groupId, message);
                        }

                        sql += $" WHERE {ConstantUtil.MESSAGE_TABLE_ID}=?";

                        updateParams.Add(new Value.Integer(message.ID));
                        vParams = updateParams.ToArray();

                        dbi.Execute(sql, vParams);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "[Exception] " + ex.Message);
                return false;
            }
        }
    }
}
