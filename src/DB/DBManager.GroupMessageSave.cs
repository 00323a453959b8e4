/*
 * Stores one incoming or outgoing group chat message in SQLite and updates the state that depends
 * on it. SaveGroupMessage works out the visibility flag and expiry time, inserts the row under the
 * shared database lock, and gets the new rowid back. Outside the lock it moves the sender's read
 * mark forward, records mention and status notifications, and may set the group's last message.
 * Messages with a positive expiry are then put on the in-memory expiry queue. The method returns
 * the rowid, or -1 if the insert failed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text.Json.Nodes;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns the new row's id, or -1 when the insert throws; later steps still run and use
        /// that value.
        /// </summary>
        public long SaveGroupMessage(
            long groupID,
            int msg_type,
            long tr_id,
            string owner,
            string receiver,
            string msg,
            int hash_type,
            long hash_id,
            string hash_content_key,
            long tr_time,
            bool updateLast,
            int fromDevice,
            long sendTime,
            long global_id,
            long server_time,
            string uuid,
            long duedate,
            long read_to_delete_millisecond,
            int status = 0,
            string unique_id = "",
            long topicSequenceId = 0,
            int show = -1)
        {
            // When the flag is set, SaveGroupMessageV2 handles the whole save and none of the code
            // below runs.
            if (LorraRex.Util.ConstantUtil.USE_TALLERA_STORE) 
            {
                return SaveGroupMessageV2(groupID, msg_type, tr_id, owner, receiver, msg, hash_type, hash_id, hash_content_key, tr_time, updateLast, fromDevice, sendTime, global_id, server_time, uuid, duedate, read_to_delete_millisecond, status, unique_id, topicSequenceId, show);
            }

            // An explicit show of 0 or more wins; otherwise types 400 and 200 and negative
            // statuses are hidden. Example: show -1, type 0, status 0 gives 1; type 200 gives 0.
            int action_show = (show > -1) ? show : (msg_type != 400 && msg_type != 200 && status >= 0 ? 1 : 0);
            // Send-out types with status 0 to 10 get no expiry (0); all others take the value from
            // GetSaveDuedate.
            long duedateValue = (LorraRex.Util.CommonUtil.IsSendOutMessageType(msg_type) && status >= 0 && status < 11) ? 0 : GetSaveDuedate(groupID, server_time, duedate, true);
            
            if (msg_type == 130)
            {
                long timeout = server_time + 600000; // 10min
                // Type 130 is held to at most ten minutes after server_time. Example: server_time
                // 1,000,000 and duedateValue 2,000,000 give min(1,600,000, 2,000,000) = 1,600,000;
                // a duedateValue of 0 also gives 1,600,000.
                duedateValue = duedateValue > 0 ? Math.Min(timeout, duedateValue) : timeout;
            }

            SQLiteConnection conn = CreateConnection(true);
            long rowid = -1;
            // dbLock keeps this insert from running at the same time as other writers using the
            // same lock, and isBusy is true for as long as the insert runs.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    string strsql = "INSERT INTO " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " (group_id, msg_type, tr_id, owner, receiver, msg, hash_type, hash_id, hash_content_key, tr_time, time, from_device, send_time, global_id, server_time, from_uuid, duedate, read_to_delete_millisecond, status, unique_id, topic_sequence_id, show";
                    // tr_time is bound to both the tr_time and time columns. The trailing SELECT
                    // makes ExecuteScalar return the id of the row just inserted.
                    strsql += ") VALUES (@gid, @type, @tr_id, @sender, @receiver, @msg, @hash_type, @hash_id, @hash_content_key, @tr_time, @tr_time, @fromDevice, @sendTime, @global_id, @server_time, @uuid, @duedate, @read_to_delete_millisecond, @status, @unique_id, @topicSequenceId, @show); SELECT last_insert_rowid();";
                    using (SQLiteCommand cmd = new SQLiteCommand(strsql))
                    {
                        cmd.Connection = conn;
                        cmd.Parameters.AddWithValue("@status", status);
                        cmd.Parameters.AddWithValue("@del", 0);
                        cmd.Parameters.AddWithValue("@sender", owner);
                        cmd.Parameters.AddWithValue("@receiver", receiver);
                        cmd.Parameters.AddWithValue("@reply_msg", "");
                        cmd.Parameters.AddWithValue("@msg", msg);
                        cmd.Parameters.AddWithValue("@gid", groupID);
                        cmd.Parameters.AddWithValue("@tr_time", tr_time);
                        cmd.Parameters.AddWithValue("@update_time", tr_time);
                        cmd.Parameters.AddWithValue("@type", msg_type);
                        cmd.Parameters.AddWithValue("@duedate", duedateValue);
                        cmd.Parameters.AddWithValue("@show", action_show);
                        cmd.Parameters.AddWithValue("@tr_id", tr_id);
                        cmd.Parameters.AddWithValue("@hash_type", hash_type);
                        cmd.Parameters.AddWithValue("@hash_id", hash_id);
                        cmd.Parameters.AddWithValue("@extra", "");
                        cmd.Parameters.AddWithValue("@hash_content_key", hash_content_key);
                        cmd.Parameters.AddWithValue("@fromDevice", fromDevice);
                        cmd.Parameters.AddWithValue("@sendTime", sendTime);
                        cmd.Parameters.AddWithValue("@global_id", global_id);
                        cmd.Parameters.AddWithValue("@server_time", server_time);
                        cmd.Parameters.AddWithValue("@uuid", uuid);
                        cmd.Parameters.AddWithValue("@read_to_delete_millisecond", read_to_delete_millisecond);
                        cmd.Parameters.AddWithValue("@unique_id", unique_id);
                        cmd.Parameters.AddWithValue("@topicSequenceId", topicSequenceId);
                        rowid = (long)cmd.ExecuteScalar();
                    }
                }
                catch (Exception e)
                {
                    LorraRex.Util.LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }

            LorraRex.DB.Data.GroupInfo groupInfo = LorraRex.Data.DataManager.GetInstance().GetGroupInfo(groupID);
            // Read-mark and mention handling apply only to messages from other members and not to
            // type 100.
            if (owner != LorraRex.Util.CommonUtil.GetMyUserName(groupInfo, true) && msg_type != 100)
            {
                Dictionary<string, long> groupRead = GetInstance().GetGroupRead(groupID, 0);
                // The read mark moves only forward: a missing entry, or one older than
                // server_time, is replaced.
                if (!groupRead.ContainsKey(owner) || groupRead[owner] < server_time)
                {
                    // The burn time is updated and the read event dispatched only if saving the
                    // read mark succeeds.
                    if (SaveGroupRead(groupID, owner, server_time))
                    {
                        UpdateGroupBurnTime(groupID, server_time, false);
                        LorraRex.Mqtt.Event.MqttEvent.GetInstance().DispatchGroupMessageRead(owner, groupID, server_time);
                    }
                }
                // Any exception while parsing the JSON body or checking for mentions is discarded,
                // so the save carries on.
                try
                {
                    if (msg_type == 0)
                    {
                        string content = LorraRex.Util.CommonUtil.GetStringFromJson(JsonNode.Parse(msg) as JsonObject, LorraRex.Mqtt.MessageKeyConstant.MESSAGE, "");
                        // Group type 1 is matched against the anonymous display name; other groups
                        // use the user's nickname setting.
                        string mentionName = groupInfo.GroupType == 1
                            ? groupInfo.AnonymousDisplayName
                            : LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                        // A mention of the user or an at-all mention adds a notification and sets
                        // the mention flag both in memory and in the database.
                        if (content.Contains("@" + mentionName) || LorraRex.Util.ConstantUtil.HasAtAll(content))
                        {
                            GetInstance().SaveNotificationMsg(owner, groupID, true, global_id, 0, server_time, 1, content, 0);
                            groupInfo.IsMentioned = true;
                            UpdateGroupIsMentioned(groupID, 1);
                        }
                    }
                }
                catch
                {
                }
            }

            if (msg_type == 100)
            {
                int notificationType = -1;
                // Only status 11 (notification type 0) and status 91 (type 6) create a
                // notification; other statuses leave notificationType at -1.
                switch (status)
                {
                    case 11:
                        notificationType = 0;
                        break;
                    case 91:
                        notificationType = 6;
                        break;
                }
                if (notificationType > -1)
                {
                    GetInstance().SaveNotificationMsg(owner, groupID, true, global_id, notificationType, server_time, 1, "", 0);
                }
            }

            // CheckGroupUpdateLast reuses the insert's connection and must agree with the caller's
            // updateLast flag before the last message id changes.
            bool isUpdateLast = CheckGroupUpdateLast(conn, groupID, server_time, tr_time);
            if (isUpdateLast && updateLast)
            {
                UpdateGroupLastMessageID(groupID, rowid, server_time);
                LorraRex.DB.Data.GroupInfo lastGroupInfo = LorraRex.Data.DataManager.GetInstance().GetGroupInfo(groupID);
                // Sets the cached GroupInfo to the new id as well, so in-memory data matches the
                // stored row.
                lastGroupInfo.LastMsgID = rowid;
            }

            // The row is read back to build the full message object before it is queued for
            // expiry; it is queued only if the insert succeeded and an expiry time was set.
            if (rowid != -1 && duedateValue > 0)
            {
                LorraRex.DB.Data.GroupMessage groupMessage = GetGroupMessageByID(rowid);
                if (groupMessage != null)
                {
                    LorraRex.Data.DataManager.GetInstance().AddToDuedateQueue(groupMessage);
                }
            }

            return rowid;
        }
    }
}
