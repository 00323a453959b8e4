/*
 * Holds two message-state routines. UpdateSelfGroupMessageReadV2 marks other users' messages in a
 * group as read up to a given time and rebuilds that group's summary columns, always through the
 * instance from GetDBInstance. GetUnsentMessage gathers outgoing messages and album media still in
 * a sending state within the last five minutes and groups them by the contact's account name. When
 * ConstantUtil.USE_TALLERA_STORE is set, GetUnsentMessage hands off to GetUnsentMessageV2 instead.
 */
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Value = WelsaLin.Value;


namespace LorraRex.DB
{

    internal partial class DBManager
    {

        /// <summary>
        /// Every path returns 0, including the early return and the error path, because
        /// unread_count is never changed. Database errors are logged and not rethrown.
        /// </summary>
        public int UpdateSelfGroupMessageReadV2(long groupId, long readTime, string myUserName)
        {
            // An empty name stops here before any SQL runs. A null name throws from Equals, which
            // is outside the try.
            if (myUserName.Equals(""))
            {
                return 0;
            }

            int unread_count = 0;


            try
            {
                //@ 내 메시지만 업데이트해주자

                {
                    // This relation update selects message_ids that still have is_read=0, so it
                    // has to run before the UPDATE of message later in the batch. Once those
                    // messages are marked read, the subquery would find nothing.
                    string group_message_sql =
                        $"UPDATE ngmr_message_relation SET read_time=?, is_read=1 WHERE group_id=? AND send_time<=? AND send_user_name!=? AND message_id IN (SELECT message_id FROM message WHERE is_read=0);";

                    // The four statements are joined into one string, and their ? placeholders are
                    // numbered in sequence across the whole batch. In order they take 4, 9, 3 and
                    // 1 arguments, 17 in all.
                    group_message_sql = string.Concat(group_message_sql,
                        $"REPLACE INTO mini_messages (group_id, send_time, send_user_name, sender, target) VALUES (?, IFNULL((SELECT m.mm_type FROM message m WHERE m.group_id=? AND m.send_time<=? ORDER BY m.send_time DESC LIMIT 1), -1), IFNULL((SELECT m.contents FROM message m WHERE m.group_id=? AND m.send_time<=? ORDER BY m.send_time DESC LIMIT 1), -1), IFNULL((SELECT m.rid FROM message m WHERE m.group_id=? AND m.send_time<=? ORDER BY m.send_time DESC LIMIT 1), -1), IFNULL((SELECT m.target FROM message m WHERE m.group_id=? AND m.send_time<=? ORDER BY m.send_time DESC LIMIT 1), -1));",
                        $"UPDATE message SET is_read=1 WHERE group_id=? AND send_time<=? AND send_user_name!=? AND is_read=0;",
                        $"DELETE FROM mini_messages WHERE group_id=?");
                    // Shared by relation_sql and message_sql. Its third value, 0, is the
                    // unread_count that relation_sql writes.
                    var parameters = new WelsaLin.Value[]
                    { new Value.Integer(groupId), new Value.Integer(readTime), new Value.Integer(0), new Value.Text(myUserName)
                    };
                    var dbInstance = GetDBInstance();
                    // Order of the 17 values: read time, group, read time and name for the
                    // relation update; group, then four group and time pairs for the mini_messages
                    // subqueries; group, time and name for the message update; group for the
                    // DELETE.
                    dbInstance.Execute(group_message_sql, new WelsaLin.Value[]
                    { new Value.Integer(readTime), new Value.Integer(groupId), new Value.Integer(readTime), new Value.Text(myUserName),
                      new Value.Integer(groupId), new Value.Integer(groupId), new Value.Integer(readTime), new Value.Integer(groupId), new Value.Integer(readTime),
                      new Value.Integer(groupId), new Value.Integer(readTime), new Value.Integer(groupId), new Value.Integer(readTime),
                      new Value.Integer(groupId), new Value.Integer(readTime), new Value.Text(myUserName), new Value.Integer(groupId)
                    });


                    // 디비 업데이트
                    string group_sql = $"UPDATE group_info SET unread_count = ?, last_send_time = ifnull((SELECT send_time FROM message WHERE group_id = ?2 AND valid !=0 ORDER BY send_time DESC LIMIT 1),0), last_message = ifnull((SELECT contents FROM message WHERE group_id = ?2 AND valid !=0 ORDER BY send_time DESC LIMIT 1),''), last_message_rid = ifnull((SELECT rid FROM message WHERE group_id = ?2 AND valid !=0 ORDER BY send_time DESC LIMIT 1),0) where group_id = ?2";
                    // In group_sql the bare ? is number 1 and takes 0, and every ?2 reuses
                    // groupId. The last_* columns come from the newest message with valid != 0, or
                    // 0, '' and 0 when the group has none.
                    var parameters_v2 = new WelsaLin.Value[]
                    { new Value.Integer(0), new Value.Integer(groupId)
                    };
                    dbInstance.Execute(group_sql, parameters_v2);

                    //@ @250302 Insert 사용으로 여러번 Sync 되거나 지연으로 여러번 실행될 상황을 고려하여 Replace로 변경함
                    string relation_sql =
                        $"REPLACE INTO group_message_relation (group_id, read_time, unread_count, account_name, is_read) VALUES (?, ?, ?, ?, 1);";
                    // Binds group, read time, 0 and name to the four placeholders, and the fifth
                    // column, is_read, is always the literal 1.
                    dbInstance.Execute(relation_sql, parameters);

                    // ?1 and ?2 bind to groupId and readTime, and ?4 skips the third value, 0, so
                    // that send_user_name is compared with myUserName.
                    string message_sql =
                        $"UPDATE message SET is_read=1 WHERE group_id=? AND send_time<=? AND send_user_name!=?4 AND is_read=0;";
                    dbInstance.Execute(message_sql, parameters);
                }

            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the method goes on to return 0.
                LogUtil.GetInstance().Debug(typeof(DBManager), "DBManager ReadGroup error " + e.Message);
            }

            return unread_count;

        }
        /// <summary>
        /// Returns a map from contact account name to that contact's pending items. Each list holds
        /// message rows in ascending send time, followed by album media rows in ascending send
        /// time, so the two kinds are not interleaved. A row whose chat room or contact cannot be
        /// found is dropped.
        /// </summary>
        public Dictionary<string, List<BaseMessage>> GetUnsentMessage()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetUnsentMessageV2();
            }

            // State 11 counts as finished. Only rows with a positive state other than 11 are
            // treated as still sending.
            const int COMPLETE_STATE = 11;
            // The window is 300000 ms, which is five minutes. With a clock of 1,000,000 the SQL
            // reads "send_time > 1000000 - 300000", so only rows sent after 700,000 qualify.
            const int SENDING_STATE_CLEAR_CHECK_TIME = 300000;

            var con = CreateConnection(true);

            var unsentMessageByContact = new Dictionary<string, List<BaseMessage>>();

            // Only the account name is bound. The message types and the time limits are
            // concatenated into the text.
            var strSelect = @"SELECT * FROM message WHERE account=@accountName AND mm_type in (" + DBSchema.GetSupportMessageTypes() + ") AND (state>0 AND state!=" + COMPLETE_STATE +
                            ") AND send_time > " + TimeUtil.GetCurrentMilliseconds() + " - " + SENDING_STATE_CLEAR_CHECK_TIME +
                            " ORDER BY send_time ASC;";

            var cmdSelect = new SQLiteCommand(con);
            cmdSelect.CommandText = strSelect;
            cmdSelect.Parameters.AddWithValue("@accountName", DataManager.GetInstance().GetAccount());
            cmdSelect.Parameters.AddWithValue("@udid", DataManager.GetInstance().GetSetting(SettingKeys.UUID));

            var readerMsg = cmdSelect.ExecuteReader();

            while (readerMsg.Read())
            {
                // Each message row is mapped with its own new SQLiteCommand on the same connection
                // while the reader is still open.
                var msg = GetMessageFromReader(new SQLiteCommand(con), readerMsg);
                var chatRoom = GetChatRoomByID(msg.ChatRoomID);
                if (chatRoom != null)
                {
                    var contact = chatRoom.Contact;
                    if (contact != null)
                    {
                        List<BaseMessage> messageList = null;
                        // The first item for an account creates its list. Storing the list back is
                        // harmless when the key already exists.
                        if (unsentMessageByContact.ContainsKey(contact.AccountName))
                        {
                            messageList = unsentMessageByContact[contact.AccountName];
                        }
                        else
                        {
                            messageList = new List<BaseMessage>();
                        }
                        messageList.Add(msg);
                        unsentMessageByContact[contact.AccountName] = messageList;
                    }
                }
            }
            readerMsg.Close();

            // The second query reuses cmdSelect with new text. It selects outgoing album media,
            // is_out=1, filtered by sending_state under the same complete state and five-minute
            // window.
            strSelect = @"SELECT * FROM album_media WHERE account=@accountName AND is_out=1 AND (sending_state>0 AND sending_state!=" +
                        COMPLETE_STATE + ") AND mm_type in (" + DBSchema.GetSupportMessageTypes() + ") " +
                        " AND send_time > " + TimeUtil.GetCurrentMilliseconds() + " - " + SENDING_STATE_CLEAR_CHECK_TIME +
                        " ORDER BY send_time ASC;";
            cmdSelect.CommandText = strSelect;
            cmdSelect.Parameters.AddWithValue("@accountName", DataManager.GetInstance().GetAccount());

            readerMsg = cmdSelect.ExecuteReader();

            while (readerMsg.Read())
            {
                var albumMediaData = GetAlbumMediaFromReader(readerMsg, 1);
                var chatRoom = GetChatRoomByID(albumMediaData.ChatRoomID);
                if (chatRoom != null)
                {
                    var contact = chatRoom.Contact;
                    if (contact != null)
                    {
                        List<BaseMessage> messageList = null;
                        if (unsentMessageByContact.ContainsKey(contact.AccountName))
                        {
                            messageList = unsentMessageByContact[contact.AccountName];
                        }
                        else
                        {
                            messageList = new List<BaseMessage>();
                        }
                        messageList.Add(albumMediaData);
                        unsentMessageByContact[contact.AccountName] = messageList;
                    }
                }
            }
            readerMsg.Close();

            // When nothing is pending the result is an empty dictionary, not null.
            return unsentMessageByContact;
        }
    }
}
