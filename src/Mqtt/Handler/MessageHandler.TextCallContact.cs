/*
 * Handles incoming single-chat records for point transfers, text, call records and contact cards.
 * The transfer, text and contact-card handlers each save one row with a fixed type and then follow
 * the same steps. A message sent by the current account to a bot account is marked read right
 * away. For messages from others, a stored read-sync timestamp newer than the server time marks
 * own messages read. Finally the saved row is reloaded and the new-message and message-arrived
 * events are raised. Call records are turned into a call status and routed through
 * SaveCallMessage, which keeps one row per call key under a lock. Contact cards first pass the
 * embedded contact to getContact and only then are saved.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Media3D;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        private void handleTransferPoint(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom? chatRoom, String uuid)
        {
            string bodyJson = CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_BODY, "");

            long messageID = -1;
            long created = CommonUtil.GetLongFromJson(messageJObject, "created", 0);
            // serverCreated falls back to the created time when the record has no server time. The
            // read-sync check below compares against serverCreated, not against created.
            long serverCreated = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, created);

            // Transfers are stored with type 800 and the receive direction, and the other fields
            // are read from literal keys. The others field must be present, because calling
            // ToString on a missing node throws before anything is saved.
            messageID = DBManager.GetInstance().SaveMessage(
                chatRoom.ID,
                800,
                ConstantUtil.MQTT_MSG_FROM_RECEIVE,
                CommonUtil.GetLongFromJson(messageJObject, "global_id", 0),
                messageFrom,
                bodyJson,
                created,
                CommonUtil.GetLongFromJson(messageJObject, "seq", 0),
                messageJObject["others"].ToString(),
                CommonUtil.GetIntFromJson(messageJObject, "created", 0),
                true,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, -1),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, 0),
                serverCreated,
                uuid,
                CommonUtil.GetLongFromJson(messageJObject, "mentép全", 0),
                CommonUtil.GetLongFromJson(messageJObject, "bồpo", -1),
                ConstantUtil.MQTT_MSG_CLIENT_TYPE_TEXT,
                CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                CommonUtil.GetLongFromJson(messageJObject, "topic_seq", 0),
                -1
            );
            if (messageID != -1)
            {
                // The current account's own message to a bot account is marked read at once. For
                // messages from others, the key is SYNC_FRIEND_READ_TYPE, an underscore and the
                // sender. A stored timestamp of 2000 against a serverCreated of 1800 triggers
                // UpdateSelfMessageRead, while 1800 or less does not.
                if (messageFrom == DataManager.GetInstance().GetAccount())
                {
                    if (receiverContact.IsBotAccount())
                    {
                        DBManager.GetInstance().UpdateMessageRead(messageID);
                    }
                }
                else
                {
                    string key = $"{ConstantUtil.SYNC_FRIEND_READ_TYPE}_{messageFrom}";
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long readTimestamp = DataManager.GetInstance().SyncReadMap()[key];
                        if (readTimestamp > serverCreated)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, readTimestamp);
                        }
                    }
                }

                // The row is reloaded so that listeners receive its stored form. An alert is
                // requested only when the contact is not muted and the sender is another account.
                Message? msg = DBManager.GetInstance().GetMessageByID(messageID);

                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, msg);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null),
                    !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }

        /// <summary>
        /// Text messages follow the same save and dispatch steps as transfers, but read their
        /// fields through named constants. The direction defaults to receive when the from field is
        /// missing.
        /// </summary>
        private void handleMSG(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom? chatRoom, String uuid)
        {
            string bodyJson = CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_BODY, "");
            long messageID = -1;
            long created = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_CREATED, 0);
            long serverCreated = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, created);

            messageID = DBManager.GetInstance().SaveMessage(
                chatRoom.ID,
                ConstantUtil.MQTT_MSG_TYPE_TEXT,
                CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_FROM, ConstantUtil.MQTT_MSG_FROM_RECEIVE),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_GLOBAL_ID, 0),
                messageFrom,
                bodyJson,
                created,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SEQUENCE_ID, 0),
                messageJObject["others"].ToString(),
                CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_CREATED, 0),
                true,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, -1),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, 0),
                serverCreated,
                uuid,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_TOPIC_SEQUENCE_ID, 0),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_TOPIC_JOIN_REPLY_ID, -1),
                ConstantUtil.MQTT_MSG_CLIENT_TYPE_TEXT,
                CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MQTT_MSG_VIA_SYSTEM, 0),
                -1
            );
            if (messageID != -1)
            {
                // Same read handling as for transfers: immediate read only in bot chats for the
                // current account's own messages, otherwise a read-sync timestamp newer than
                // serverCreated marks own messages read.
                if (messageFrom == DataManager.GetInstance().GetAccount())
                {
                    if (receiverContact.IsBotAccount())
                    {
                        DBManager.GetInstance().UpdateMessageRead(messageID);
                    }
                }
                else
                {
                    string key = $"{ConstantUtil.SYNC_FRIEND_READ_TYPE}_{messageFrom}";
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long readTimestamp = DataManager.GetInstance().SyncReadMap()[key];
                        if (readTimestamp > serverCreated)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, readTimestamp);
                        }
                    }
                }

                Message? msg = DBManager.GetInstance().GetMessageByID(messageID);

                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, msg);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null),
                    !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());

                //Refresh post
                if (msg != null && msg.Msg == ConstantUtil.POST_IDENTIFIER)
                {
                    string chatRoomID = "";
                    if (receiverContact.UserId > 0)
                    {
                        if (DataManager.GetInstance().GetAccountId() > receiverContact.UserId)
                        {
                            chatRoomID = receiverContact.UserId.ToString() + "_" + DataManager.GetInstance().GetAccountId().ToString();
                        }
                        else
                        {
                            chatRoomID = DataManager.GetInstance().GetAccountId().ToString() + "_" + receiverContact.UserId.ToString();
                        }
                    }

                    DataManager.GetInstance().ResetPostCache(chatRoomID);
                    MqttEvent.GetInstance().DispatchPostRefresh(chatRoomID);
                }
            }
        }

        private void handleCALL_RECORD(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom? chatRoom, String uuid)
        {
            long created = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_CREATED, 0);
            long globalID = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_GLOBAL_ID, 0);
            long topicSequenceID = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_TOPIC_SEQUENCE_ID, 0);
            // The call key joins the body's owner and user id, so owner "abc" with user id 12
            // gives "abc_12". SaveCallMessage uses this key to find an earlier row for the same
            // call.
            JsonObject bodyJObject = CommonUtil.GetJsonObjectFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_BODY);
            long user_id = CommonUtil.GetLongFromJson(bodyJObject, "user_id", 0);
            string owner = CommonUtil.GetStringFromJson(bodyJObject, "owner", "") + "_" + user_id.ToString();
            bool is_group = CommonUtil.GetBoolFromJson(bodyJObject, "is_group", false);
            long duration = CommonUtil.GetLongFromJson(bodyJObject, "duration", 0);
            bool isOwn = CommonUtil.GetStringFromJson(bodyJObject, "owner", "").Equals(DataManager.GetInstance().GetAccount());
            bool isFrom = messageFrom.Equals(DataManager.GetInstance().GetAccount());
            // Records from a non-friend contact are ignored unless the current account sent them.
            if (!receiverContact.Friend && !isFrom) return;
            // Group calls keep status 4. For one-to-one calls the status depends on two checks. A
            // record sent by the current account gives 0 when that account owns the call and 3
            // otherwise. A received record gives 1 when the current account owns the call and 2
            // otherwise.
            int type = 4;
            if (!is_group)
            {
                if (isFrom)
                {
                    if (isOwn)
                    {
                        type = 0;
                    }
                    else
                    {
                        type = 3;
                    }
                }
                else
                {

                    if (isOwn)
                    {
                        type = 1;
                    }
                    else
                    {
                        type = 2;
                    }
                }
            }
            SaveCallMessage(chatRoom, messageFrom, created, duration, owner, type, globalID, uuid, topicSequenceID, true);
        }

        /// <summary>
        /// The lock makes the lookup by call key and the following insert or update run as one
        /// step, so concurrent callers cannot create two rows for the same call. A new row stores
        /// the duration as its text and the call key in the extra slot. Its arrived event asks for
        /// an alert only when callStatus is 2. An existing row changes only when needUpdate is
        /// true. After such an update the row is reloaded and redispatched, and if it is the chat
        /// room's last message, the last message is reset and a refresh is raised.
        /// </summary>
        public void SaveCallMessage(ChatRoom chatRoom, string owner, long serverTime, long duration, string callKey, int callStatus, long globalId, string uuid, long topicSequenceId, bool needUpdate)
        {
            lock (callMessageLock)
            {
                Message existMessage = DBManager.GetInstance().GetCallMessage(callKey);
                if (existMessage == null)
                {
                    long _id = DBManager.GetInstance().SaveMessage(
                        chatRoom.ID,
                        ConstantUtil.MQTT_MSG_TYPE_CALL,
                        ConstantUtil.MQTT_MSG_FROM_RECEIVE,
                        -1,
                        owner,
                        duration.ToString(),
                        serverTime,
                        0,
                        callKey,
                        ConstantUtil.MQTT_MSG_CLIENT_TYPE_OUTGOING,
                        true,
                        serverTime,
                        globalId,
                        serverTime,
                        uuid,
                        0,
                        -1,
                        callStatus,
                        "",
                        topicSequenceId,
                        -1
                        );
                    existMessage = DBManager.GetInstance().GetMessageByID(_id);

                    MqttEvent.GetInstance().DispatchNewMessage(chatRoom.AccountName, existMessage);
                    MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), callStatus == 2);
                }
                else
                {
                    if (needUpdate)
                    {
                        DBManager.GetInstance().UpdateCallMessage(existMessage.ID, duration, callStatus, serverTime, globalId, uuid);
                        existMessage = DBManager.GetInstance().GetMessageByID(existMessage.ID);
                        MqttEvent.GetInstance().DispatchNewMessage(chatRoom.AccountName, existMessage);
                        if (chatRoom.LastMsgID == existMessage.ID)
                        {
                            DBManager.GetInstance().ResetLastMessage(chatRoom.AccountName);
                            MqttEvent.GetInstance().DipatchRefreshLastMessage(chatRoom.AccountName);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// checkContact runs before the save, so a malformed contact payload throws before any row
        /// of type 34 is stored. After that, the save, read handling and dispatch match the text
        /// handler.
        /// </summary>
        private void handleCONTACT_INFO(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom? chatRoom, String uuid)
        {
            checkContact(messageJObject);
            string bodyJson = CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_BODY, "");

            long messageID = -1;
            long created = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_CREATED, 0);
            long serverCreated = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, created);

            messageID = DBManager.GetInstance().SaveMessage(
                chatRoom.ID,
                34,
                CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_FROM, ConstantUtil.MQTT_MSG_FROM_RECEIVE),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_GLOBAL_ID, 0),
                messageFrom,
                bodyJson,
                created,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SEQUENCE_ID, 0),
                messageJObject["others"].ToString(),
                CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_CREATED, 0),
                true,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, -1),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_SERVER_TIME, 0),
                serverCreated,
                uuid,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MESSAGE_TOPIC_SEQUENCE_ID, 0),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_TOPIC_JOIN_REPLY_ID, -1),
                ConstantUtil.MQTT_MSG_CLIENT_TYPE_TEXT,
                CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MQTT_KEY_MQTT_MSG_VIA_SYSTEM, 0),
                -1
            );
            if (messageID != -1)
            {
                if (messageFrom == DataManager.GetInstance().GetAccount())
                {
                    if (receiverContact.IsBotAccount())
                    {
                        DBManager.GetInstance().UpdateMessageRead(messageID);
                    }
                }
                else
                {
                    string key = $"{ConstantUtil.SYNC_FRIEND_READ_TYPE}_{messageFrom}";
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long readTimestamp = DataManager.GetInstance().SyncReadMap()[key];
                        if (readTimestamp > serverCreated)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, readTimestamp);
                        }
                    }
                }

                Message? msg = DBManager.GetInstance().GetMessageByID(messageID);

                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, msg);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null),
                    !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }

        /// <summary>
        /// The data field is parsed as a JSON object and must contain an account member. An empty
        /// or invalid string, or a missing account, throws here. The account, the nested body text,
        /// the user id (default 0) and the status (default empty) are then passed to getContact.
        /// </summary>
        private void checkContact(JsonObject messageJObject)
        {
            string bodyJson = CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_DATA, "");
            JsonObject bodyJObject = (JsonNode.Parse(bodyJson, null, default) as JsonObject);
            string name = bodyJObject["account"].ToString();
            string contactInfoJson = CommonUtil.GetStringFromJson(bodyJObject, ConstantUtil.MQTT_KEY_MESSAGE_BODY, "");
            long user_id = CommonUtil.GetLongFromJson(bodyJObject, ConstantUtil.MQTT_KEY_USER_ID, 0);
            string status = CommonUtil.GetStringFromJson(bodyJObject, "status", "");
            getContact(name, contactInfoJson, user_id, status);
        }
    }
}
