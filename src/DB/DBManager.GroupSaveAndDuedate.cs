/*
 * Stores group messages and works out when each one should be deleted. SaveGroupMessageV2 picks a
 * visibility flag and a due date through GetSaveDuedate, then inserts the row through the store
 * returned by GetDBInstance. After the insert it updates read marks, mention and notification
 * state, the group's last-message pointer and DataManager's due-date queue. CheckGroupUpdateLast
 * and the group-wide due-date update each choose between SQLite and the store by
 * ConstantUtil.USE_LETSTALK_STORE. SaveGroupMessageV2 and the due-date updates set the shared
 * isBusy flag during their database work and clear it in a finally block.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using LorraRex.DB.Data;
using LorraRex.Util;
using System.Linq;
using LorraRex.Data;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Data.SQLite;
using System.Text.Json;
using System.Net.Http.Headers;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Saves one group message and returns the new row's ID. It returns -1 when DataManager
        /// knows no such group or the insert hands back no row. The show argument overrides the
        /// computed visibility when it is 0 or above. updateLast only permits, and does not force,
        /// moving the group's last-message pointer.
        /// </summary>
        public long SaveGroupMessageV2(long groupID, int msg_type, long tr_id, string owner, string receiver, string msg, int hash_type, long hash_id, string hash_content_key, long tr_time, 
            bool updateLast, int fromDevice, long sendTime, long global_id, long server_time, string uuid, long duedate, long read_to_delete_millisecond, int status, string unique_id, long topicSequenceId, int show = -1)
        {
            // The group info is needed before any write, because it supplies the current user
            // name, group type, mention names and last-message ID, and some of its fields are
            // changed in memory further down.
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupID);
            if (groupInfo == null)
            {
                return -1;
            }
            // _show is the value of the show column: an explicit show argument wins, types 400 and
            // 200 are hidden, and any other type is shown only when status is not negative; for
            // example msg_type 0 with status -1 gives 0 and with status 3 gives 1.
            int _show;
            if (show > -1)
            {
                _show = show;
            }
            else
            {
                switch (msg_type)
                {
                    case 400:
                    case 200:
                        _show = 0;
                        break;
                    default:
                        _show = (status >= 0) ? 1 : 0;
                        break;
                }
            }

            // Send-out message types with status 0 to 10 get a due date of 0; every other message
            // takes the result of GetSaveDuedate, which can also be the incoming duedate
            // unchanged.
            long finalDueDate = (CommonUtil.IsSendOutMessageType(msg_type) && status >= 0 && status < 11) ? 0 : GetSaveDuedate(groupID, server_time, duedate, true);
            if (msg_type == 130)
            {
                // Type 130 is capped at 600000 after server_time: with server_time 1000 and
                // finalDueDate 0 the result is 601000, while a finalDueDate of 500000 stays
                // because it is the smaller.
                long endTime = server_time + 10 * 60 * 1000;
                finalDueDate = (finalDueDate > 0) ? Math.Min(endTime, finalDueDate) : endTime;
            }
            GroupMessage groupMessage = null;

            try
            {
                // isBusy is shared state on DBManager; the finally block below resets it even when
                // the insert throws.
                isBusy = true;
                // The RETURNING clause makes the insert hand back the stored row, so the new ID
                // comes from the same statement without a second query.
                string query = $"insert INTO `{StoreMigration.USAGE_TABLE_GROUP_MESSAGE}` (status, checked, owner, receiver, msg, msg_raw, group_id, created_time, updated_time, " +
                    $" msg_type, duedate, show, tr_id, hash_type, hash_id, type, hash_content_key, from_device, send_time, global_id, server_time, uuid, read_to_delete_millisecond, unique_id, topic_sequence_id) " +
                    $" values (@status, @checked, @owner, @receiver, @msg, @msg_raw, @group_id, @created_time, @updated_time, @msg_type, @duedate, @show, @tr_id, @hash_type, @hash_id, @type, @hash_content_key, @from_device, @send_time, @global_id, @server_time, " +
                    $" @uuid, @read_to_delete_millisecond, @unique_id, @topic_sequence_id) RETURNING {StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE};";
                // Values bind by position, so this array must follow the column list exactly: msg
                // gets an empty text and msg_raw the message, created_time and updated_time both
                // take tr_time, checked starts at 0 and type is empty.
                var execParams = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(status),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Text(owner),
                    new WelsaLin.Value.Text(receiver),
                    new WelsaLin.Value.Text(string.Empty),
                    new WelsaLin.Value.Text(msg),
                    new WelsaLin.Value.Integer(groupID),
                    new WelsaLin.Value.Integer(tr_time),
                    new WelsaLin.Value.Integer(tr_time),
                    new WelsaLin.Value.Integer(msg_type),
                    new WelsaLin.Value.Integer(finalDueDate),
                    new WelsaLin.Value.Integer(_show),
                    new WelsaLin.Value.Integer(tr_id),
                    new WelsaLin.Value.Integer(hash_type),
                    new WelsaLin.Value.Integer(hash_id),
                    new WelsaLin.Value.Text(string.Empty),
                    new WelsaLin.Value.Text(hash_content_key),
                    new WelsaLin.Value.Integer(fromDevice), // from_device
                    new WelsaLin.Value.Integer(sendTime), // send_time
                    new WelsaLin.Value.Integer(global_id), // global_id
                    new WelsaLin.Value.Integer(server_time), // server_time
                    new WelsaLin.Value.Text(uuid), // uuid
                    new WelsaLin.Value.Integer(read_to_delete_millisecond), // read_to_delete
                    new WelsaLin.Value.Text(unique_id), // unique_id
                    new WelsaLin.Value.Integer(topicSequenceId), // topic_sequence_id
                };
                var db = GetDBInstance();
                var queryResult = db.Query(query, execParams);
                // With no returned row groupMessage stays null, and the check after the try turns
                // that into -1.
                if (queryResult.rows.Length > 0)
                {
                    var dbValues = RowToDictionary(queryResult.columns, queryResult.rows[0]);
                    groupMessage = GetGroupMessageFromDictionary(dbValues);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller only sees -1.
                LogUtil.GetInstance().Debug(typeof(DBManager), "SaveGroupMessageV2 failed: " + ex.Message);
            }
            finally 
            {
                isBusy = false;
            }

            if (groupMessage == null)
            {
                return -1;
            }

            // Messages from other members, except type 100, count as proof that the sender has
            // read the group up to server_time, and they are scanned for mentions.
            if (owner != CommonUtil.GetMyUserName(groupInfo) && msg_type != 100)
            {
                Dictionary<string, long> groupRead = DBManager.GetInstance().GetGroupRead(groupID);
                // The read mark only moves forward: a missing entry or an older time is replaced,
                // and an equal or newer one is left. The burn time update and the read event sent
                // through MqttEvent follow only a successful SaveGroupRead.
                if (!groupRead.ContainsKey(owner) || groupRead[owner] < server_time)
                {
                    if (SaveGroupRead(groupID, owner, server_time))
                    {
                        UpdateGroupBurnTime(groupID, server_time);
                        Mqtt.Event.MqttEvent.GetInstance().DispatchGroupMessageRead(owner, groupID, server_time);
                    }
                }

                // JsonNode.Parse throws on text that is not JSON, and the empty catch makes any
                // such failure skip mention handling without stopping the save.
                try
                {
                    // 멘션 체크
                    if (msg_type == 0)
                    {
                        // Only type 0 is scanned. The searched text is read from the message JSON
                        // under the USAGE_COLUMNS_GROUP_MESSAGE_MSG key and defaults to empty.
                        string content = CommonUtil.GetStringFromJson(JsonNode.Parse(msg) as JsonObject, StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_MSG, "");
                        // Groups with GroupType 1 match against the user's anonymous display name
                        // and other groups against the Nickname setting. Either a match or an @all
                        // marker recognised by ConstantUtil.HasAtAll saves a mention notification
                        // and sets IsMentioned both in memory and in the database.
                        if (groupInfo.GroupType == 1)
                        {
                            if (content.Contains("@" + groupInfo.AnonymousDisplayName) || ConstantUtil.HasAtAll(content))
                            {
                                SaveNotificationMsg(owner, groupID, true, global_id, 0, server_time, 1, content);
                                groupInfo.IsMentioned = true;
                                UpdateGroupIsMentioned(groupID, 1);
                            }
                        }
                        else
                        {
                            if (content.Contains("@" + DataManager.GetInstance().GetSetting(SettingKeys.Nickname)) || ConstantUtil.HasAtAll(content))
                            {
                                SaveNotificationMsg(owner, groupID, true, global_id, 0, server_time, 1, content);
                                groupInfo.IsMentioned = true;
                                UpdateGroupIsMentioned(groupID, 1);
                            }
                        }
                    }
                }
                catch {
                }
            }

            // Type 100 messages map status to a notification type: 91 gives 6. Status 11 gives 0,
            // which fails the type > 0 test, so no notification is saved for it or for any other
            // status.
            if (msg_type == 100)
            {
                int type = -1;
                switch (status)
                {
                    case 11:
                        type = 0;
                        break;
                    case 91:
                        type = 6;
                        break;
                }
                if (type > 0)
                {
                    GetInstance().SaveNotificationMsg(owner, groupID, true, global_id, type, server_time);
                }
            }
            
            // CheckGroupUpdateLast runs before updateLast is tested, so its query happens even
            // when updateLast is false. The pointer moves only when both agree, and the in-memory
            // LastMsgID is kept in step with the database.
            bool checkGroupLastMsg = CheckGroupUpdateLast(groupInfo, server_time, tr_time);
            if (checkGroupLastMsg && updateLast)
            {
                UpdateGroupLastMessageID(groupID, groupMessage.ID, server_time);
                groupInfo.LastMsgID = groupMessage.ID;
            }

            // Any positive due date, including the type 130 cap, puts the saved message in
            // DataManager's due-date queue.
            if (finalDueDate > 0)
            {
                DataManager.GetInstance().AddToDuedateQueue(groupMessage);
            }

            return groupMessage.ID;
        }

        /// <summary>
        /// Returns true when a message with these times should become the group's last message.
        /// With no last-message ID it is true at once. Otherwise a later server time wins, and so
        /// does an equal server time with a later trTime: against a stored pair of (1000, 50), the
        /// pair (1000, 60) is true and (1000, 50) is false. A stored time of 0, which includes a
        /// last ID with no row, also counts as older.
        /// </summary>
        private bool CheckGroupUpdateLast(GroupInfo groupInfo, long serverTime, long trTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return CheckGroupUpdateLastV2(groupInfo, serverTime, trTime);    
            }
            bool result = true;
            if (groupInfo.LastMsgID > 0)
            {
                long time = 0;
                long networkTime = 0;
                string query = $"SELECT {StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_SERVER_TIME}, {StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_UPDATED_TIME} FROM `{StoreMigration.USAGE_TABLE_GROUP_MESSAGE}` WHERE ID = @lastMsgId";
                var sqlConn = CreateConnection();
                using (SQLiteCommand command = new SQLiteCommand(sqlConn))
                {
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@lastMsgId", groupInfo.LastMsgID);
                    SQLiteDataReader reader = command.ExecuteReader();
                    // The loop stops after the first row, so only one row's times are compared.
                    while (reader.Read())
                    {
                        time = long.Parse(reader[StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_SERVER_TIME].ToString());
                        networkTime = long.Parse(reader[StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_UPDATED_TIME].ToString());
                        break;
                    }
                }

                result = time == 0 || ((serverTime > time) || (serverTime == time && trTime > networkTime));
            }
            return result;
        }

        /// <summary>
        /// Applies the same rule as CheckGroupUpdateLast, read through the store. Values come by
        /// position, with server time first and updated time second, matching the SELECT list.
        /// </summary>
        private bool CheckGroupUpdateLastV2(GroupInfo groupInfo, long serverTime, long trTime)
        {
            bool result = true;
            if (groupInfo.LastMsgID > 0)
            {
                long time = 0;
                long networkTime = 0;
                string query = $"SELECT {StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_SERVER_TIME}, {StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_UPDATED_TIME}" +
                    $" FROM `{StoreMigration.USAGE_TABLE_GROUP_MESSAGE}` WHERE ID = @lastMsgId";
                var execParams = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(groupInfo.LastMsgID)
                };
                var db = GetDBInstance();
                var queryResult = db.Query(query, execParams);
                if (queryResult.rows.Length > 0)
                {
                    time = GetLongValue(queryResult.rows[0].values[0]);
                    networkTime = GetLongValue(queryResult.rows[0].values[1]);
                }
                result = time == 0 || ((serverTime > time) || (serverTime == time && trTime > networkTime));
            }
            return result;
        }

        /// <summary>
        /// 메시지저장간 파괴이적용시간을 검사
        /// </summary>
        /// <param name="id"></param> <param name="serverTime"> 서버시간</param> <param name="duedate"> 메시지도착시간</param>
        /// <param name="isGroup"> 그룹 여부</param>
        /// <returns></returns>
        private long GetSaveDuedate(long id, long serverTime, long duedate, bool isGroup)
        {
            // The incoming duedate is the fallback, returned as it is when no valid deletion
            // period applies.
            long tmpDueDate = duedate;
            // 그룹 여부를 검사하고서 파괴이 적용시간을 설정한다.
            if (isGroup)
            {
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(id);
                if (groupInfo != null)
                {
                    long secDeleteTime = 0;
                    // A period counts only inside the range [300000, 1261440000000), so 0,
                    // negative values and larger values are ignored. When both group periods are
                    // valid, the smaller one wins.
                    if (groupInfo.SendDueDate >= 300000L && groupInfo.SendDueDate < 1261440000000L)
                    {
                        secDeleteTime = groupInfo.SendDueDate;
                    }
                    if (groupInfo.MsgDeleteSec >= 300000L && groupInfo.MsgDeleteSec < 1261440000000L)
                    {
                        secDeleteTime = secDeleteTime > 0 ? Math.Min(secDeleteTime, groupInfo.MsgDeleteSec) : groupInfo.MsgDeleteSec;
                    }

                    if (secDeleteTime > 0)
                    {
                        // Example: serverTime 1000000 with periods 600000 and 400000 gives
                        // 1400000. An incoming duedate of 1200000 lowers that to 1200000, and a
                        // duedate of 0 leaves 1400000.
                        tmpDueDate = serverTime + secDeleteTime;
                        if (duedate > 0)
                        {
                            tmpDueDate = Math.Min(tmpDueDate, duedate);
                        }
                    }
                }
            }
            else
            {
                // One-to-one chats use only the contact's MsgDeleteSec, with the same range and
                // the same minimum against duedate. A missing room or contact keeps duedate.
                ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(id);
                Contact contact = chatRoom == null ? null : chatRoom.Contact;

                if (contact != null && (contact.MsgDeleteSec >= 300000L && contact.MsgDeleteSec < 1261440000000L))
                {
                    tmpDueDate = serverTime + contact.MsgDeleteSec;
                    if (duedate > 0)
                    {
                        tmpDueDate = Math.Min(tmpDueDate, duedate);
                    }
                }
            }
            return tmpDueDate;
        }

        /// <summary>
        /// Pulls the messages of one group forward to deleteTime. Rows whose due date is later than
        /// deleteTime, or 0, are set to deleteTime; earlier ones stay, and type 401 rows are never
        /// touched. A deleteTime of 0 or -1 means there is nothing to apply.
        /// </summary>
        public void UpdateGroupMessageDuedateWithgroupId(long groupId, long deleteTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupMessageDuedateWithgroupIdV2(groupId, deleteTime);
                return;
            }
            var sqlConn = CreateConnection();

            try
            {
                isBusy = true;
                using (SQLiteCommand command = new SQLiteCommand(sqlConn))
                {
                    // This early return sits inside the try, so the finally block still clears
                    // isBusy.
                    if (deleteTime == 0 || deleteTime == -1)
                    {
                        return;
                    }
                    string query = $"UPDATE OR IGNORE `{StoreMigration.USAGE_TABLE_GROUP_MESSAGE}` SET `{StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE}` = @deleteTime WHERE `" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_GROUP_ID + "` = @groupId AND `" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_MSG_TYPE + "` <> 401 AND (`" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE + "` > @deleteTime OR `" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE + "` = 0);";
                    command.CommandText = query;
                    command.Parameters.AddWithValue("@deleteTime", deleteTime);
                    command.Parameters.AddWithValue("@groupId", groupId);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged.
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Store version of the same update. deleteTime is written into the SET clause as text,
        /// while the other values bind in the order GROUP_ID, XXXX, YYYY, so the array order must
        /// follow their order in the query.
        /// </summary>
        public void UpdateGroupMessageDuedateWithgroupIdV2(long groupId, long deleteTime)
        {
            try
            {
                isBusy = true;
                if (deleteTime == 0 || deleteTime == -1)
                {
                    return;
                }
                string query = $"UPDATE OR IGNORE `{StoreMigration.USAGE_TABLE_GROUP_MESSAGE}` SET `{StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE}` = " + deleteTime.ToString() + " WHERE `" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_GROUP_ID + "` = @GROUP_ID AND `" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_MSG_TYPE + "` <> @XXXX AND (`" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE + "` > @YYYY OR " +
                    "`" + StoreMigration.USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE + "` = 0);";
                var execParams = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(groupId), // @GROUP_ID
                    new WelsaLin.Value.Integer(401), // @XXXX
                    new WelsaLin.Value.Integer(deleteTime) // @YYYY
                };
                var db = GetDBInstance();
                db.Execute(query, execParams);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupMessageDuedateWithgroupIdV2 failed: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

    }
}
