/*
 * Builds MQTT delete-request payloads and writes outgoing messages into the local database. The
 * three private builders (album, group, one-to-one) each put one record naming the target message
 * into a JSON array. They serialize that array to a string and embed it in an outer MESSAGE_DELETE
 * envelope with sender account, nickname, UUID, a current-millisecond ID, version and key creation
 * date. The save methods insert a broadcast, group or private row stamped with the current time
 * and return its ID. The group and private saves also read the row back and dispatch it through
 * MqttEvent unless its type is hidden from the UI.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt;
using MessageType = LorraRex.Mqtt.MqttMessage.MessageType;
using LorraRex.Util;
using LorraRex.Data;
using static LorraRex.DB.DBConstants;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.Messages
{
    partial class SendMessageManager
    {
        /// <summary>
        /// The inner record always carries tid -1 and uses the media's TrTime as its hash id, with
        /// the album id as data id. Sender defaults to the account and the nickname setting, and
        /// recipient defaults to the anonymous user name.
        /// </summary>
        private static string CreateAlbumDeleteMsg(AlbumMediaData albumMedia, bool isAdminDelete)
        {
            var sendMsg = new JsonObject { [MqttMessage.PROP_TID] = -1, [MqttMessage.PROP_HASH_ID] = albumMedia.TrTime, [MqttMessage.PROP_FROM_UUID] = albumMedia.FromUUID, [MqttMessage.PROP_ID] = albumMedia.GlobalID, [MqttMessage.PROP_FROM_DEVICE] = albumMedia.FromDevice, [MqttMessage.PROP_SERVER_TIME] = albumMedia.ServerTime, [MqttMessage.PROP_DATA_ID] = albumMedia.AlbumId };
            var sendArray = new JsonArray
                {
                    sendMsg
                };

            var nickname = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
            var toUserName = DBConstants.ANONYMOUS_USER_NAME;
            var device = DataManager.GetInstance().GetAccount();

            // Only mapping-type groups swap in the group-specific display name and user name;
            // other groups keep the account defaults. For group media the recipient stays
            // anonymous.
            if (albumMedia.IsGroup)
            {
                var groupInfo = DataManager.GetInstance().GetGroupInfo(albumMedia.ChatRoomID);
                if (groupInfo != null && groupInfo.GroupType == GROUB_TYPE_MAPPING)
                {
                    nickname = CommonUtil.GetMyDisplayName(groupInfo);
                    device = CommonUtil.GetMyUserName(groupInfo);
                }
            }
            else
            {
                // For a one-to-one album the recipient becomes the chat room's account name. If no
                // room is found for the ID, the anonymous name is kept.
                var chatRoom = DataManager.GetInstance().GetChatRoomByID(albumMedia.ChatRoomID);
                if (chatRoom != null)
                {
                    toUserName = chatRoom.AccountName;
                }
            }

            // PROP_MSGS holds a string containing the serialized array rather than a nested JSON
            // array. PROP_ID is the send moment in milliseconds, not the deleted message's ID.
            var json = new JsonObject
            {
                [MqttMessage.PROP_MSG_TYPE] = (int)MqttMessage.MessageType.MESSAGE_DELETE,
                [MessageKeyConstant.ACCOUNT] = device,
                [MqttMessage.PROP_FROM_USER_NICK_NAME] = nickname,
                [MqttMessage.PROP_MSGS] = sendArray.ToRelaxedJson(),
                [MqttMessage.PROP_RES_CODE] = 1,
                [MqttMessage.PROP_TO_USER_NAME] = toUserName,
                [MqttMessage.PROP_ID] = TimeUtil.GetCurrentMilliseconds(),
                [MqttMessage.PROP_FROM_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                [MqttMessage.PROP_VERSION] = MqttMessage.CURRENT_VERSION,
                [MqttMessage.PROP_CREATE_DATE] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
            };
            // The key-delete flag is added with value 1 only for admin deletes; otherwise the
            // property is absent rather than 0.
            if (isAdminDelete)
            {
                json.Add(MqttMessage.PROP_KEY_DELETE, 1);
            }

            return json.ToRelaxedJson();
        }

        private static string CreateGroupDeleteMsg(long msgID, GroupInfo groupInfo, string messageToSend = "")
        {
            // The target is loaded from the group message table by local row ID, and its stored
            // identifiers fill the inner record.
            var groupMsg = DBManager.GetInstance().GetGroupMessageByID(msgID);
            var sendMsg = new JsonObject { [MqttMessage.PROP_FROM_UUID] = groupMsg.FromUUID, [MqttMessage.PROP_ID] = groupMsg.GlobalID, [MqttMessage.PROP_FROM_DEVICE] = groupMsg.FromDevice, [MqttMessage.PROP_SERVER_TIME] = groupMsg.ServerTime };
            // Messages sent from this device are identified by their local ID and Time. Received
            // ones use the TrId and TrTime stored with them.
            if (groupMsg.FromDevice == FROM_DEVICE_SELF)
            {
                sendMsg.Add(MqttMessage.PROP_TID, groupMsg.ID);
                sendMsg.Add(MqttMessage.PROP_HASH_ID, groupMsg.Time);
            }
            else
            {
                sendMsg.Add(MqttMessage.PROP_TID, groupMsg.TrId);
                sendMsg.Add(MqttMessage.PROP_HASH_ID, groupMsg.TrTime);
            }
            var sendArray = new JsonArray
                {
                    sendMsg
                };

            // Account and nickname always come from the group-specific helpers whatever the group
            // type, unlike the album builder, which uses them only for mapping groups. Recipient
            // is always the anonymous name.
            var json = new JsonObject
            {
                [MqttMessage.PROP_MSG_TYPE] = (int)MqttMessage.MessageType.MESSAGE_DELETE,
                [MessageKeyConstant.ACCOUNT] = CommonUtil.GetMyUserName(groupInfo),
                [MqttMessage.PROP_FROM_USER_NICK_NAME] = CommonUtil.GetMyDisplayName(groupInfo),
                [MqttMessage.PROP_MSGS] = sendArray.ToRelaxedJson(),
                [MqttMessage.PROP_RES_CODE] = 1,
                [MqttMessage.PROP_TO_USER_NAME] = DBConstants.ANONYMOUS_USER_NAME,
                [MqttMessage.PROP_ID] = TimeUtil.GetCurrentMilliseconds(),
                [MqttMessage.PROP_FROM_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                [MqttMessage.PROP_VERSION] = MqttMessage.CURRENT_VERSION,
                [MqttMessage.PROP_CREATE_DATE] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
            };

            // The flag is set only when the caller passes RECALL_DELETE_KEY; the default empty
            // string never matches, so a plain call sends no key-delete property.
            if (messageToSend.Equals(MqttMessage.RECALL_DELETE_KEY))
            {
                json.Add(MqttMessage.PROP_KEY_DELETE, 1);
            }

            return json.ToRelaxedJson();
        }

        /// <summary>
        /// Builds the one-to-one variant: same tid/hash choice as the group builder, sender taken
        /// from the account and nickname setting, recipient the contact's account name, and no
        /// key-delete flag.
        /// </summary>
        private static string CreateDeleteMsg(long msgID, Contact contact)
        {
            var message = DBManager.GetInstance().GetMessageByID(msgID);
            var sendMsg = new JsonObject();
            if (message.FromDevice == FROM_DEVICE_SELF)
            {
                sendMsg.Add(MqttMessage.PROP_TID, message.ID);
                sendMsg.Add(MqttMessage.PROP_HASH_ID, message.Time);
            }
            else
            {
                sendMsg.Add(MqttMessage.PROP_TID, message.TrId);
                sendMsg.Add(MqttMessage.PROP_HASH_ID, message.TrTime);
            }
            sendMsg.Add(MqttMessage.PROP_FROM_UUID, message.FromUUID);
            sendMsg.Add(MqttMessage.PROP_ID, message.GlobalID);
            sendMsg.Add(MqttMessage.PROP_FROM_DEVICE, message.FromDevice);
            sendMsg.Add(MqttMessage.PROP_SERVER_TIME, message.ServerTime);
            var sendArray = new JsonArray
                {
                    sendMsg
                };

            var json = new JsonObject
            {
                [MqttMessage.PROP_MSG_TYPE] = (int)MqttMessage.MessageType.MESSAGE_DELETE,
                [MessageKeyConstant.ACCOUNT] = DataManager.GetInstance().GetAccount(),
                [MqttMessage.PROP_FROM_USER_NICK_NAME] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                [MqttMessage.PROP_MSGS] = sendArray.ToRelaxedJson(),
                [MqttMessage.PROP_RES_CODE] = 1,
                [MqttMessage.PROP_TO_USER_NAME] = contact.AccountName,
                [MqttMessage.PROP_ID] = TimeUtil.GetCurrentMilliseconds(),
                [MqttMessage.PROP_FROM_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                [MqttMessage.PROP_VERSION] = MqttMessage.CURRENT_VERSION,
                [MqttMessage.PROP_CREATE_DATE] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
            };

            return json.ToRelaxedJson();
        }

        /// <summary>
        /// Stores a broadcast under the tag ID as a self-sent message already marked SEEN. Every
        /// time argument gets the same current millisecond. It returns the new row ID and raises no
        /// UI event.
        /// </summary>
        public static long SaveBroadcastMessage(string msg, TagData tagData, MessageType messageType)
        {
            long msgId = 0;

            long currentTime = TimeUtil.GetCurrentMilliseconds();
            msgId = DBManager.GetInstance().SaveBroadcastMessage(tagData.TagId, (int)messageType, 0, DataManager.GetInstance().GetAccount(), "", msg, Constants.FROM_SELF, 0,
                "", currentTime, false, (int)MessageStatus.SEEN, currentTime, 0, currentTime, "", 0, 0, 0);
            
            return msgId;
        }

        private static long SaveGroupTextMessage(string messageToSend, GroupInfo groupInfo, MessageType type, long readToDeleteMillisecond)
        {
            var encoding = new System.Text.UTF8Encoding();
            // Mapping groups use the random-key template and other groups the group-key template,
            // both formatted with the group ID. The result is hashed with the account to give the
            // per-message delete key.
            var hashKey = groupInfo.GroupType == GROUB_TYPE_MAPPING ? string.Format(Common.TEMPLATE_GROUP_RANDOM_KEY_NAME, groupInfo.ID) : string.Format(Common.TEMPLATE_GROUP_KEY_NAME, groupInfo.ID);
            var hashEncodeKey = SecureUtil.CreateHashContentKey(hashKey, DataManager.GetInstance().GetAccount());

            long currentTime = TimeUtil.GetCurrentMilliseconds();

            // PIN and FEEDBACK_MSG rows are saved but flagged not to upload a notification and are
            // not dispatched to the UI.
            bool isShowToUI = type != MessageType.PIN && type != MessageType.FEEDBACK_MSG;

            long trId;
            string fromUserName;
            string toUserName;
            int isNew;
            long hashID;
            string hashKeyDelete;
            long inputTimeMs;
            bool isUploadNoty;
            int status;
            long createTime;
            long trTime;
            long serverTime;
            string fromUUID;
            long serverMsgId;
            long adminDeleteTime;
            int isKeyboard;
            string iv;
            long giftAmount;
            int msgPersonal;

            // trId and serverMsgId start at -1 and trTime at 0. The input, create and server times
            // share one current-millisecond value.
            trId = -1;
            fromUserName = CommonUtil.GetMyUserName(groupInfo.ID);
            toUserName = string.Empty;
            isNew = 1;
            hashID = groupInfo.HashID;
            hashKeyDelete = hashEncodeKey;
            inputTimeMs = currentTime;
            isUploadNoty = isShowToUI;
            status = (int)MessageStatus.UN_SEEN;
            createTime = currentTime;
            trTime = 0;
            serverTime = currentTime;
            fromUUID = DataManager.GetInstance().GetSetting(SettingKeys.UUID);
            serverMsgId = -1;
            // PIN and NEW_COMMENT never get a read-to-delete timer. For example, passing 30000
            // with PIN stores 0, while any other type stores 30000.
            switch (type)
            {
                case MessageType.PIN:
                case MessageType.NEW_COMMENT:
                    adminDeleteTime = 0;
                    break;
                default:
                    adminDeleteTime = readToDeleteMillisecond;
                    break;
            }
            isKeyboard = 0;
            iv = string.Empty;
            giftAmount = 0;
            msgPersonal = -1;

            // GetDbType maps the MQTT message type to the stored type, and the positional
            // arguments must stay in SaveGroupMessage's parameter order. The row is then read back
            // so the saved form is what gets published.
            var msgID = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, GetDbType(type), trId, fromUserName, toUserName, messageToSend, isNew, hashID, hashKeyDelete, inputTimeMs,
                isUploadNoty, status, createTime, trTime, serverTime, fromUUID, serverMsgId, adminDeleteTime, isKeyboard, iv, giftAmount, msgPersonal);
            var message = DBManager.GetInstance().GetGroupMessageByID(msgID);

            // The group's last message is updated for every type, including PIN and feedback rows
            // that are not dispatched.
            DataManager.GetInstance().SetGroupLastMessage(groupInfo.ID, message);

            if(isShowToUI)
            {
                MqttEvent.GetInstance().DispatchNewGroupMessageImmediately(groupInfo.ID, message);
            }

            return msgID;
        }

        /// <summary>
        /// Returns -1 without touching the database or creating a chat room when the text is null
        /// or empty.
        /// </summary>
        private static long SaveTextMessage(string messageToSend, Contact contact, MessageType type, long readToDeleteMillisecond)
        {
            long msgID = -1;
            if(messageToSend != null && messageToSend.Length > 0)
            {
                // The chat room is created on the first message to a contact, so its ID is always
                // available for the insert.
                var chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
                long currentTime = TimeUtil.GetCurrentMilliseconds();
                var encoding = new System.Text.UTF8Encoding();
                // For secret-base contacts the account name, minus its first
                // CHARACTER_OF_HIDDEN_BASE characters, fills the hidden random-key template. Other
                // contacts use the full name in the normal template.
                var hashKey = contact.IsSecretBase() ? string.Format(Common.TEMPLATE_HIDDEN_RANDOM_KEY_NAME, contact.AccountName.Substring(Constants.CHARACTER_OF_HIDDEN_BASE)) : string.Format(Common.TEMPLATE_RANDOM_KEY_NAME, contact.AccountName);
                var hashEncodeKey = SecureUtil.CreateHashContentKey(hashKey, DataManager.GetInstance().GetAccount());

                var dbType = GetDbType(type);
                // Visibility is decided from the stored DB type here (private-chat invites and
                // flip texts are hidden). The group save checks the MQTT type instead.
                var isShowToUI = dbType != MsgType.TYPE_INVITE_PRIVATECHAT && dbType != MsgType.TYPE_TXT_FLIP;

                long trId;
                long trTime;
                int isKeyboard;
                string iv;
                long readToDeleteTime;
                long globalID;
                string fromUUID;
                long serverMsgId;
                int status;
                int msgPersonal;

                trId = -1;
                trTime = 0;
                isKeyboard = 0;
                iv = string.Empty;
                // Same timer rule as the group save: PIN and NEW_COMMENT force 0, and other types
                // keep the caller's value.
                switch (type)
                {
                    case MessageType.PIN:
                    case MessageType.NEW_COMMENT:
                        readToDeleteTime = 0;
                        break;
                    default:
                        readToDeleteTime = readToDeleteMillisecond;
                        break;
                }
                // globalID is -1 and serverMsgId is 0 here, whereas the group save stores -1 as
                // its server message ID.
                globalID = -1;
                fromUUID = DataManager.GetInstance().GetSetting(SettingKeys.UUID);
                serverMsgId = 0;
                status = (int)MessageStatus.UN_SEEN;
                msgPersonal = -1;

                // Saved as UN_SEEN and IS_NEW_YES, with isShowToUI passed through as the notify
                // flag. The contact's encoded hash ID and the derived delete key go alongside the
                // text.
                msgID = DBManager.GetInstance().SaveMessage(chatRoom.ID, dbType, status, trId, DataManager.GetInstance().GetAccount(), messageToSend, currentTime,
                        contact.EncodeHashID, hashEncodeKey, MqttMessage.IS_NEW_YES, isShowToUI, currentTime, trTime, currentTime, fromUUID, readToDeleteTime,
                        globalID, isKeyboard, iv, serverMsgId, msgPersonal);
                var message = DBManager.GetInstance().GetMessageByID(msgID);

                if (isShowToUI)
                {
                    // Dispatch is keyed by the contact's account name. Unlike the group path, no
                    // last-message update is made here.
                    MqttEvent.GetInstance().DispatchNewMessageImmediately(contact.AccountName, message);
                }
            }

            return msgID;
        }
    }
}
