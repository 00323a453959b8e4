/*
 * Handles incoming group kanban, post and plain chat payloads by reading fields from the parsed
 * JSON, storing them through DBManager and then raising UI events through MqttEvent. Each handler
 * saves the message and, when a row ID other than -1 comes back, reconciles read state against
 * DataManager's sync-read map before it loads the stored row and dispatches new-message and
 * message-arrived events. Some kanban payloads are saved as notification records instead, and
 * these raise no events. Post messages also clear the group's post cache and signal a refresh.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        /// <summary>
        /// Routes a kanban payload either to the notification table, for the 905 and 908 values, or
        /// to the group message table, and raises events only in the second case.
        /// </summary>
        private void handleGroupKanbanMsg(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, MqttMessage.MessageType msgType, string myUserName)
        {
            string mentionedUserString = CommonUtil.GetStringFromJson(messageJObject, "mentioned_users", "");
            long groupMessageId = -1;
            long remoteTime = CommonUtil.GetLongFromJson(messageJObject, "time", 0);
            // When the payload has no editTime, the edit time falls back to the send time, and the
            // send time itself defaults to 0 when absent.
            long remoteEditTime = CommonUtil.GetLongFromJson(messageJObject, "editTime", remoteTime);
            // Expire-soon and expired kanban messages are stored under the shared
            // ConstantUtil.KANBAN_MSG_OWNER sender rather than the user who sent the MQTT message.
            String dbMessageFrom = (msgType == MqttMessage.MessageType.KANBAN_EXPIRE_SOON || msgType == MqttMessage.MessageType.KANBAN_EXPIRED) ? ConstantUtil.KANBAN_MSG_OWNER : messageFrom;
            int notificationType = CommonUtil.GetIntFromJson(messageJObject, "time", -88);
            // Both notification branches leave groupMessageId at -1, so the read-sync and dispatch
            // block below is skipped for them.
            if (notificationType == 905)
            {
                // A 905 notification is kept only when someone else sent it and the current user
                // appears in the mentioned-users data; the current user's own 905 messages are
                // dropped.
                if (!messageFrom.Equals(myUserName) && CheckIsSelfDelegate(myUserName, mentionedUserString))
                {
                    DBManager.GetInstance().SaveNotificationMsg(messageFrom, groupInfo.ID, true, CommonUtil.GetLongFromJson(messageJObject, "originMessageID", 0), 905, remoteEditTime, 1, mentionedUserString, 0);
                }
            }
            else if (notificationType == 908)
            {
                // A 908 notification is kept for any sender except the current user, with no
                // mention check.
                if (!messageFrom.Equals(myUserName))
                {
                    DBManager.GetInstance().SaveNotificationMsg(messageFrom, groupInfo.ID, true, CommonUtil.GetLongFromJson(messageJObject, "originMessageID", 0), 908, remoteEditTime, 1, mentionedUserString, 0);
                }
            }
            else
            {
                // Any other value is saved as a group message, using dbMessageFrom as the stored
                // sender so that expiry messages get the kanban owner name.
                groupMessageId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, (int)GetDbMessageType(msgType), CommonUtil.GetLongFromJson(messageJObject, "custMsgID", 0), dbMessageFrom, "type", mentionedUserString, CommonUtil.GetIntFromJson(messageJObject, "originMessageID", 1), CommonUtil.GetLongFromJson(messageJObject, "refMsgIDs", 0), messageJObject["content"].ToString(), CommonUtil.GetLongFromJson(messageJObject, "time", 0), true, CommonUtil.GetIntFromJson(messageJObject, "time", 0), CommonUtil.GetLongFromJson(messageJObject, "originMessageID", -1), CommonUtil.GetLongFromJson(messageJObject, "originMessageID", 0), remoteEditTime, uuid, CommonUtil.GetLongFromJson(messageJObject, "refMsgIDs", -1), CommonUtil.GetLongFromJson(messageJObject, "repliedMessageID", 0), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "forwardedMessageID", 0), -1);
            }
            // -1 means no group message row is available, either from the notification branches or
            // from SaveGroupMessage returning -1.
            if (groupMessageId != -1)
            {
                // The check uses the stored sender, so expiry messages owned by the kanban owner
                // go through read sync even when the current user triggered them.
                if (dbMessageFrom != myUserName)
                {
                    String syncReadKey = String.Format(SyncReadDbData.CHAT_ROOM_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long lastReadMessageId = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        // Read state moves forward only if the synced value is strictly greater.
                        // For example, with a stored value of 500 and remoteEditTime 400 the
                        // user's messages are marked read up to 500, but a stored value of 400
                        // leaves them unchanged.
                        if (lastReadMessageId > remoteEditTime)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastReadMessageId, myUserName);
                        }
                    }
                }
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(groupMessageId);             
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                // The arrival event is flagged for alerting only when the group is not muted and
                // the MQTT sender is someone else; this uses messageFrom, not the stored sender.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);

            }
        }

        /// <summary>
        /// Returns true only when textMessage parses as a JSON object whose mentioned_users value,
        /// split on commas, contains an entry exactly equal to myUserName. For example, "a,b"
        /// matches "b", but "a, b" does not, because of the leading space.
        /// </summary>
        private bool CheckIsSelfDelegate(string myUserName, string textMessage)
        {
            bool isSelfDelegate = false;
            try
            {
                // A non-object root makes the cast yield null, so the next line throws and the
                // catch turns that into false, as it does for unparsable text or a missing key.
                JsonObject messageJObject = JsonNode.Parse(textMessage) as JsonObject;
                string[] mentionedUsers = messageJObject["mentioned_users"].ToString().Split(',');
                foreach (string mentionedUser in mentionedUsers)
                {
                    if (mentionedUser.Equals(myUserName))
                    {
                        isSelfDelegate = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            // False is returned for every failure path, so a malformed mention list never produces
            // a notification.
            return isSelfDelegate;
        }


        /// <summary>
        /// Unlike kanban messages, every post payload is stored as a group message under its real
        /// sender, with no notification branch.
        /// </summary>
        private void handleGroupPostMsg(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, MqttMessage.MessageType msgType, string myUserName)
        {
            string mentionedUserString = CommonUtil.GetStringFromJson(messageJObject, "mentioned_users", "");
            long groupMessageId = -1;
            long remoteTime = CommonUtil.GetLongFromJson(messageJObject, "time", 0);
            long remoteEditTime = CommonUtil.GetLongFromJson(messageJObject, "editTime", remoteTime);
            groupMessageId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, (int)GetDbMessageType(msgType), CommonUtil.GetLongFromJson(messageJObject, "custMsgID", 0), messageFrom, "type", mentionedUserString, CommonUtil.GetIntFromJson(messageJObject, "originMessageID", 1), CommonUtil.GetLongFromJson(messageJObject, "refMsgIDs", 0), messageJObject["content"].ToString(), remoteTime, true, CommonUtil.GetIntFromJson(messageJObject, "time", 0), CommonUtil.GetLongFromJson(messageJObject, "originMessageID", -1), CommonUtil.GetLongFromJson(messageJObject, "originMessageID", 0), remoteEditTime, uuid, CommonUtil.GetLongFromJson(messageJObject, "refMsgIDs", -1), CommonUtil.GetLongFromJson(messageJObject, "repliedMessageID", 0), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "forwardedMessageID", 0), -1);
            if (groupMessageId != -1)
            {
                if (messageFrom != myUserName)
                {
                    String syncReadKey = String.Format(SyncReadDbData.CHAT_ROOM_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long lastReadMessageId = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        if (lastReadMessageId > remoteEditTime)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastReadMessageId, myUserName);
                        }
                    }
                }
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(groupMessageId);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);

                // The post cache is keyed by the group ID as a string, and that same key is passed
                // to the refresh event.
                String groupPostCacheKey = groupInfo.ID.ToString();
                // The cache is reset before the refresh event is dispatched, so listeners that
                // reload on the event do not read stale cached posts.
                DataManager.GetInstance().ResetPostCache(groupPostCacheKey);
                MqttEvent.GetInstance().DispatchPostRefresh(groupPostCacheKey);
            }
        }


        /// <summary>
        /// Plain group messages are always stored with database message type 0 instead of mapping a
        /// message type through GetDbMessageType.
        /// </summary>
        private void handleGroupMSG(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            string mentionedUserString = CommonUtil.GetStringFromJson(messageJObject, "mentioned_users", "");
            long groupMessageId = -1;
            long remoteTime = CommonUtil.GetLongFromJson(messageJObject, "time", 0);
            long remoteEditTime = CommonUtil.GetLongFromJson(messageJObject, "editTime", remoteTime);
            groupMessageId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 0, CommonUtil.GetLongFromJson(messageJObject, "custMsgID", 0), messageFrom, "type", mentionedUserString, CommonUtil.GetIntFromJson(messageJObject, "originMessageID", 1), CommonUtil.GetLongFromJson(messageJObject, "refMsgIDs", 0), messageJObject["content"].ToString(), remoteTime, true, CommonUtil.GetIntFromJson(messageJObject, "time", 0), CommonUtil.GetLongFromJson(messageJObject, "originMessageID", -1), CommonUtil.GetLongFromJson(messageJObject, "originMessageID", 0), remoteEditTime, uuid, CommonUtil.GetLongFromJson(messageJObject, "refMsgIDs", -1), CommonUtil.GetLongFromJson(messageJObject, "repliedMessageID", 0), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "forwardedMessageID", 0), -1);

            if (groupMessageId != -1)
            {
                // Read sync is skipped for the user's own messages; other senders' messages can
                // advance the user's read marker when the synced value is newer than this
                // message's edit time.
                if (messageFrom != myUserName)
                {
                    String syncReadKey = String.Format(SyncReadDbData.CHAT_ROOM_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long lastReadMessageId = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        if (lastReadMessageId > remoteEditTime)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastReadMessageId, myUserName);
                        }
                    }
                }
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(groupMessageId);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                // The arrival event is flagged for alerting under the same rule as the other
                // handlers: the group is not muted and the sender is not the current user.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);


            }
        }
    }
}
