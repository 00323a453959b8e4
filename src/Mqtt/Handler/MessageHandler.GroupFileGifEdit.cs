/*
 * Stores incoming group FILE, GIF and EDIT messages and notifies listeners. The file and GIF
 * handlers build a local body from the Data object and save a row of type 8 or 7. For messages
 * from other users, they apply the synced read position when it is later than the message's server
 * time. They then dispatch the stored row and a message-arrived event. The edit handler looks up
 * the message named by Promise. A missing target is saved as a new row and marked edited; a stored
 * target is edited in place only when the edit is newer than its SendTime.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using log4net;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Mqtt.Event;
using LorraRex.Data;
using System.Runtime.CompilerServices;
using Windows.System;


namespace LorraRex.Mqtt.Handler
{
    partial class MessageHandler
    {

        /// <summary>
        /// Saves a received group file as a row of type 8. SendTime becomes the global ID, and
        /// ServerTime falls back to it when absent. For example, SendTime 1500 with no ServerTime
        /// gives server_time 1500.
        /// </summary>
        private void handleGroupFILE(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            JsonObject dataJObject = CommonUtil.GetJsonObjectFromJson(messageJObject, "Data");
            long global_id = CommonUtil.GetLongFromJson(messageJObject, "SendTime", 0);
            long server_time = CommonUtil.GetLongFromJson(messageJObject, "ServerTime", global_id);

            // The inner Data field supplies the stored filename, and md5 is read alongside it. The
            // optional name field is passed as the suffix argument and stays null when absent.
            string filename = CommonUtil.GetStringFromJson(dataJObject, "Data", "");
            string md5 = CommonUtil.GetStringFromJson(dataJObject, "md5", "");
            string suffix = null;
            if (dataJObject["name"] != null)
            {
                suffix = dataJObject["name"].ToString();
            }

            long localid = -1;
            localid = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 8, CommonUtil.GetLongFromJson(messageJObject, "From", 0), messageFrom, "send", MqttMessage.CreateLocalFileMessage(CommonUtil.GetStringFromJson(dataJObject, AbstractMqttMessage.KeyMessageMsg, ""), "", "", dataJObject[GroupMessageTable.KeyName].ToString(), CommonUtil.GetLongFromJson(dataJObject, AbstractMqttMessage.KeyFileSize, 0), suffix, 0, filename, md5), CommonUtil.GetIntFromJson(messageJObject, "Status", 1), 0, "", global_id, true, CommonUtil.GetIntFromJson(messageJObject, "ServerTime", 0), CommonUtil.GetLongFromJson(messageJObject, "Action", -1), CommonUtil.GetLongFromJson(messageJObject, "Action", 0), server_time, uuid, CommonUtil.GetLongFromJson(messageJObject, "from_client_id", -1), CommonUtil.GetLongFromJson(messageJObject, "Index", 0), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "Input", 0), -1);
            // A return of -1 from SaveGroupMessage skips the read sync and both events.
            if (localid != -1)
            {

                // For another user's message, a synced read position later than this server time
                // marks this user's messages in the group as read up to it. For example, last_read
                // 2000 and server_time 1500 trigger the update; 1500 and 2000 do not.
                if (messageFrom != myUserName)
                {
                    String key = String.Format(SyncReadDbData.CHAT_ROOM_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long last_read = DataManager.GetInstance().SyncReadMap()[key];
                        if (last_read > server_time)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, last_read, myUserName);
                        }
                    }
                }

                // The row is read back by its local ID, so listeners get the stored form. The
                // arrival alert is raised only when the group is not muted and someone else sent
                // the message.
                GroupMessage msg = DBManager.GetInstance().GetGroupMessageByID(localid);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, msg);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
            }
        }

        /// <summary>
        /// Follows the file handler's flow for a GIF, saved as type 7. Its body is built only from
        /// Data.path, which must be present because ToString is called on it directly.
        /// </summary>
        private void handleGroupGIF(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            JsonObject dataJObject = CommonUtil.GetJsonObjectFromJson(messageJObject, "Data");
            long global_id = CommonUtil.GetLongFromJson(messageJObject, "SendTime", 0);
            long server_time = CommonUtil.GetLongFromJson(messageJObject, "ServerTime", global_id);

            long localid = -1;
            localid = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 7, CommonUtil.GetLongFromJson(messageJObject, "From", 0), messageFrom, "send",
                MqttMessage.CreateLocalGifMessage(dataJObject["path"].ToString(), "", "", ""), CommonUtil.GetIntFromJson(messageJObject, "Status", 1), 0, "", global_id, true, CommonUtil.GetIntFromJson(messageJObject, "ServerTime", 0),
                CommonUtil.GetLongFromJson(messageJObject, "Action", -1), CommonUtil.GetLongFromJson(messageJObject, "Action", 0), server_time, uuid, CommonUtil.GetLongFromJson(messageJObject, "from_client_id", -1), CommonUtil.GetLongFromJson(messageJObject, "Index", 0), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "Input", 0), -1);
            if (localid != -1)
            {
                if (messageFrom != myUserName)
                {
                    String key = String.Format(SyncReadDbData.CHAT_ROOM_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long last_read = DataManager.GetInstance().SyncReadMap()[key];
                        if (last_read > server_time)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, last_read, myUserName);
                        }
                    }
                }

                GroupMessage msg = DBManager.GetInstance().GetGroupMessageByID(localid);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, msg);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
            }
        }

        /// <summary>
        /// Applies an edit that points at an earlier message through Promise. An edit message
        /// without Promise changes nothing.
        /// </summary>
        private void handleGroupEDIT(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            if (messageJObject["Promise"] != null)
            {
                long promise_id = CommonUtil.GetLongFromJson(messageJObject, "Promise", 0);
                GroupMessage msg = DBManager.GetInstance().GetGroupMessageByGlobalID(promise_id);
                // When the target is not stored locally, the edit's content is saved as a new row.
                // That row is then marked edited with the Action value, so it exists with the
                // edited text.
                if (msg == null)
                {
                    String data = CommonUtil.GetStringFromJson(messageJObject, AbstractMqttMessage.KeyMessageMsg, "");
                    long global_id = CommonUtil.GetLongFromJson(messageJObject, "SendTime", 0);
                    long server_time = CommonUtil.GetLongFromJson(messageJObject, "ServerTime", global_id);
                    long localid = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 0, CommonUtil.GetLongFromJson(messageJObject, "From", 0),
                        messageFrom, "send", data, CommonUtil.GetIntFromJson(messageJObject, "Status", 1), CommonUtil.GetLongFromJson(messageJObject, "Action", 0), messageJObject["Showtime"].ToString(), global_id, true, CommonUtil.GetIntFromJson(messageJObject, "ServerTime", 0), CommonUtil.GetLongFromJson(messageJObject, "Action", -1), CommonUtil.GetLongFromJson(messageJObject, "Promise", CommonUtil.GetLongFromJson(messageJObject, "SendTime", 0)), server_time, uuid, CommonUtil.GetLongFromJson(messageJObject, "Action", -1), CommonUtil.GetLongFromJson(messageJObject, "Index", 0), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "Input", 0), -1);
                    if (localid != -1)
                    {
                        DBManager.GetInstance().EditGroupMessage(localid, 1, 11, data, (long)messageJObject["Action"], "", -1);
                        if (messageFrom != myUserName)
                        {
                            String key = String.Format(SyncReadDbData.CHAT_ROOM_FORMAT, groupInfo.ID);
                            if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                            {
                                long last_read = DataManager.GetInstance().SyncReadMap()[key];
                                if (last_read > server_time)
                                {
                                    DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, last_read, myUserName);
                                }
                            }
                        }

                        GroupMessage messages = DBManager.GetInstance().GetGroupMessageByID(localid);
                        MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, messages);
                        MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
                    }
                }
                else
                {
                    // Targets of type 400 or 401 are never edited.
                    if (msg.MsgType == 400 || msg.MsgType == 401)
                    {
                        return;
                    }

                    long global_id = CommonUtil.GetLongFromJson(messageJObject, "SendTime", 0);
                    long server_time = CommonUtil.GetLongFromJson(messageJObject, "ServerTime", global_id);
                    // An edit whose server time is not after the stored SendTime is dropped. It
                    // can only lower the stored ServerTime: for example, SendTime 1000 with stored
                    // ServerTime 1200 and edit time 900 sets ServerTime to 900.
                    if (msg.SendTime >= server_time)
                    {
                        if (msg.ServerTime > server_time)
                        {
                            DBManager.GetInstance().UpdateGroupMessageServerTime(msg.ID, server_time);
                        }
                        return;
                    }

                    String data = CommonUtil.GetStringFromJson(messageJObject, AbstractMqttMessage.KeyMessageMsg, "");
                    DBManager.GetInstance().EditGroupMessage(msg.ID, 1, 11, data, (long)messageJObject["Action"], "", -1);
                    GroupMessage messages = DBManager.GetInstance().GetGroupMessageByID(msg.ID);
                    MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, messages);
                    // When the edited message is the group's last message, the group's
                    // last-message record is reset and a refresh event is dispatched.
                    if (groupInfo.LastMsgID == msg.ID)
                    {
                        DBManager.GetInstance().ResetGroupLastMessage(groupInfo.ID);
                        MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupInfo.ID);
                    }
                }
            }
        }
    }
}
