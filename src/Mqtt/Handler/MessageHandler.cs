/*
 * Processes three kinds of incoming MQTT traffic. The first kind is unread-reminder notices aimed
 * at the signed-in account, which are stored and may raise a balloon. The second is fetching a
 * contact's chat key: the key is unwrapped with the account's RSA private key, and messages that
 * failed to decode earlier are decoded again. The third is anonymous group messages, which are
 * sorted by type into group handlers. The key fetch uses DataManager's getting-key map as an
 * in-flight guard. An entry is added before the request goes out and removed on each failure path,
 * so a retry is possible.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        /// <summary>
        /// Acts only when messageFrom is the current account. It takes the reminder's parent
        /// message from the local reminder store, builds a small JSON object of time and text,
        /// saves a notification for type 401, and shows a balloon unless the notice is older than
        /// one day.
        /// </summary>
        private void handleUnReadRemindAnnouncement(JsonObject messageBoxTemp, string messageFrom)
        {
            try
            {
                if (!messageFrom.Equals(DataManager.GetInstance().GetAccount()))
                {
                    return;
                }
                // The TEXT field holds Base64 text whose decoded form is JSON with a DATA object
                // inside. The variable name key does not mean a cryptographic key here.
                string key = CommonUtil.GetStringFromJson(messageBoxTemp, MnemonicList.TEXT, "");
                string plain = SecureUtil.DecodeBase64(key);
                JsonObject content = CommonUtil.GetJsonObjectFromJson(JsonNode.Parse(plain) as JsonObject, MnemonicList.DATA);
                // Indexing a missing field gives null, and ToString then throws. The catch at the
                // end of the method logs that exception.
                string topic = content[MnemonicList.__CONTACT_TYPE__].ToString();
                long chatRoomID = CommonUtil.GetIDFromTopic(topic);
                // The chat counts as a user chat unless the topic starts with the GROUP prefix.
                bool isUser = !topic.StartsWith(MnemonicList.GROUP) ? true : false;
                // TIME in the payload is used as the parent message id. It is -1 when the field is
                // absent.
                long parentMessageId = CommonUtil.GetLongFromJson(content, MnemonicList.TIME, -1);
                string[] reminderMsg = DBManager.GetInstance().GetReminderMsg(parentMessageId);
                string parentMessageText = "";
                JsonObject msgObject = new JsonObject();

                // When a stored reminder is found, its fields are read by position. Index 0 is the
                // message JSON, index 2 is the room id and index 3 is the message type.
                if (reminderMsg != null)
                {
                    // The stored room id takes the place of the id derived from the topic.
                    chatRoomID = long.Parse(reminderMsg[2]);
                    int type = -1;
                    // If index 3 is not numeric, TryParse sets type to 0, not -1, so such a row
                    // takes the first branch below.
                    int.TryParse(reminderMsg[3], out type);
                    // Only the listed types keep the parent message's text. Type 400 keeps an
                    // empty text, and any other type ends the method with nothing saved or shown.
                    if (type == 0 || type == 2 || type == 3 || type == 6 || type == 8 || type == 34)
                    {
                        msgObject.Add(MnemonicList.TIME, parentMessageId);
                        parentMessageText = CommonUtil.GetStringFromJson(JsonNode.Parse(reminderMsg[0]) as JsonObject, MnemonicList.TEXT, "");
                        string contentType = CommonUtil.GetStringFromJson(JsonNode.Parse(reminderMsg[0]) as JsonObject, MnemonicList.__MESSAGE_CONTENT__, "");
                        if (contentType == MessageContentType.LINEIMAGESTICKER)
                        {
                            // For LINE image stickers, text matching the LINE_IMAGE_STICKER
                            // pattern is stripped before the text is stored.
                            parentMessageText = Regex.Replace(parentMessageText, CommonUtil.LINE_IMAGE_STICKER, string.Empty);
                            msgObject.Add(MnemonicList.TEXT, parentMessageText);
                        }
                        else
                        {
                            msgObject.Add(MnemonicList.TEXT, parentMessageText);
                        }
                    }
                    else if (type == 400)
                    {
                        msgObject.Add(MnemonicList.TIME, parentMessageId);
                        msgObject.Add(MnemonicList.TEXT, "");
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // When no stored reminder exists, the room id and parent id are both set to
                    // -1. The notification still proceeds, with an empty parent.
                    chatRoomID = -1;
                    parentMessageId = -1;
                    msgObject.Add(MnemonicList.TIME, -1);
                    msgObject.Add(MnemonicList.TEXT, "");
                }

                // Only notification type 401 is written to the database. Any other type skips the
                // save, but it can still reach the balloon below.
                int notiType = CommonUtil.GetIntFromJson(messageBoxTemp, MnemonicList.TYPE, 0);
                switch (notiType)
                {
                    case 401:
                        DBManager.GetInstance().SaveNotificationMsg(DataManager.GetInstance().GetAccount(), chatRoomID, isUser, CommonUtil.GetLongFromJson(messageBoxTemp, MnemonicList.TIME, 0l), CommonUtil.GetIntFromJson(messageBoxTemp, MnemonicList.TYPE, 0), CommonUtil.GetLongFromJson(messageBoxTemp, MnemonicList.RECEIVE_TIME, 0l), 1, msgObject.ToString(), 0);
                        break;
                    default:
                        break;
                }
                // The age check runs after the save, so an old notice is still stored. Example: if
                // RECEIVE_TIME is missing it defaults to 0, the gap becomes the full current epoch
                // time, which is far above 86,400,000 ms, and no balloon is shown.
                if ((DateTimeOffset.Now.ToUnixTimeMilliseconds() - CommonUtil.GetLongFromJson(messageBoxTemp, MnemonicList.RECEIVE_TIME, 0l)) > (long)TimeSpan.FromDays(1).TotalMilliseconds)
                {
                    return;
                }
                // The balloon always passes 401 as its type, whatever notiType was.
                CommonUtil.ReminderShowBolloonMsg(DataManager.GetInstance().GetAccount(), isUser, parentMessageId == -1 ? -1 : parentMessageId, chatRoomID, parentMessageText, 401);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Error(GetType(), MnemonicList.EXECEPTION_MARK + e.Message);
            }
        }
        /// <summary>
        /// Requests the AES chat key for one contact and key version, then decodes again any
        /// messages stored as undecodable under that key. The composite string key,
        /// sender|contact|keyId, stops repeat requests while one is still in flight.
        /// </summary>
        public void GetContactChatKey(string messageFrom, Contact contact, long keyId)
        {
            string gettingKey = messageFrom + MnemonicList.GROUP_ID_SPERATOR + contact.AccountName + MnemonicList.GROUP_ID_SPERATOR + keyId.ToString();
            if (DataManager.GetInstance().GetGettingKeyMap().ContainsKey(gettingKey))
            {
                LogUtil.GetInstance().Debug(GetType(), MnemonicList.GET_CHAT_KEY_REPEAT + contact.AccountName + MnemonicList.GROUP_ID_SPERATOR + keyId.ToString());
                return;
            }
            // The guard entry is added before the asynchronous call. The failure paths below
            // remove it, but the success path does not.
            DataManager.GetInstance().GetGettingKeyMap().Add(gettingKey, 0);
            AccountManager.GetInstance().GetChatKey((data) =>
            {
                var json = data as JsonObject;
                // RESULT must be 1 for the success path. Any other value drops the guard and asks
                // for the key again through DoAskKey.
                var resultCode = (int)(json)[MnemonicList.RESULT];
                if (resultCode == 1)
                {
                    try
                    {
                        var content = CommonUtil.GetJsonObjectFromJson(json, MnemonicList.DATA);
                        var key = content[MnemonicList.KEY].ToString();
                        int version = (int)content[MnemonicList.VERSION];
                        // The RSA object is rebuilt from the account's private key on each
                        // response. The using block disposes of it once the key is unwrapped.
                        using (RSA rsa = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey()))
                        {
                            string out_aesKey = SecureUtil.DecodeAESKey(key, rsa);
                            // An empty unwrapped key is treated like a failure. The guard is
                            // cleared and the key is requested again.
                            if (out_aesKey == "")
                            {
                                DataManager.GetInstance().GetGettingKeyMap().Remove(gettingKey);
                                DataManager.GetInstance().DoAskKey(keyId, messageFrom, contact.AccountName);
                                LogUtil.GetInstance().Debug(GetType(), MnemonicList.CHAT_KEY_ALREADY_DELETE_PART1 + messageFrom + MnemonicList.GROUP_ID_SPERATOR + contact.AccountName + MnemonicList.GROUP_ID_SPERATOR + keyId.ToString());
                                return;
                            }
                            // Owner 1 marks a key for messages sent by this account, and owner 2
                            // marks a key for messages from the contact. The same value is used
                            // both to save the key and to read it back.
                            var localOwner = messageFrom.Equals(DataManager.GetInstance().GetAccount()) ? 1 : 2;
                            // The key is saved first so that GetContactKey on the next line can
                            // return it.
                            DBManager.GetInstance().SaveContactKey(contact.ID, localOwner, keyId, out_aesKey);
                            var chatroomKey = DataManager.GetInstance().GetContactKey(contact.ID, keyId, localOwner);
                            var chatroom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
                            // Stored messages that failed to decode under this keyId are decoded
                            // with the new key. Each result then goes to RedoHandler to be
                            // processed as usual.
                            var messages = DBManager.GetInstance().DecodeDecodeFailMessage(keyId, chatroomKey, 2
                    , chatroom, (messageFrom.Equals(DataManager.GetInstance().GetAccount())));
                            for (int i = 0; i < messages.Count; i++)
                            {
                                RedoHandler.GetInstance().handleDecodeMessage(messages[i], contact.AccountName, chatroom);
                            }
                            // Sends one arrival event for the single chat room. Its alert flag is
                            // true only when the contact is not muted and the sender is not this
                            // account.
                            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatroom), !chatroom.Contact.Mute && messageFrom !=  DataManager.GetInstance().GetAccount());
                        }


                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Error(GetType(), MnemonicList.EXECEPTION_MARK + e.Message);
                    }
                }
                else
                {
                    DataManager.GetInstance().GetGettingKeyMap().Remove(gettingKey);
                    DataManager.GetInstance().DoAskKey(keyId, messageFrom, contact.AccountName);
                    LogUtil.GetInstance().Debug(GetType(), MnemonicList.GET_FRIEND_CHAT_KEY_FAIL_PART1 + resultCode.ToString() + MnemonicList.GROUP_ID_SPERATOR + messageFrom + MnemonicList.GROUP_ID_SPERATOR + contact.AccountName + MnemonicList.GROUP_ID_SPERATOR + keyId.ToString());
                }
            },
            (e) =>
            {
                // A transport error clears the guard so that a later call can try again. Unlike a
                // bad RESULT, it does not call DoAskKey.
                DataManager.GetInstance().GetGettingKeyMap().Remove(gettingKey);
                LogUtil.GetInstance().Debug(GetType(), MnemonicList.GET_FRIEND_CHAT_KEY_FAIL_PART2 + e.StackTrace + MnemonicList.GROUP_ID_SPERATOR + messageFrom + MnemonicList.GROUP_ID_SPERATOR + contact.AccountName + MnemonicList.GROUP_ID_SPERATOR + keyId.ToString());
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            messageFrom,
            keyId);
        }

        /// <summary>
        /// Routes one message from an anonymous group topic. The group id is the second path
        /// segment of the topic, so a topic like a/123/b gives 123. long.Parse throws if that
        /// segment is not numeric, and nothing in this method catches it.
        /// </summary>
        private void HandleAnonymous(TempMessage tMessage)
        {
            LogUtil.GetInstance().Debug(GetType(), MnemonicList.ON_MESSAGE_ARRIVED + tMessage.Topic + MnemonicList.ANY_SERACH_DELIMITER + tMessage.Message);
            string topic = tMessage.Topic;
            string msg = tMessage.Message;
            JsonObject jsonMsg = JsonNode.Parse(msg) as JsonObject;
            string sender = CommonUtil.GetStringFromJson(jsonMsg, MnemonicList.SENDER, "");
            // A missing TYPE defaults to -88. If that value matches no enum member, the message
            // falls through both switches and is dropped.
            MqttMessage.MessageType msgType = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(jsonMsg, MnemonicList.TYPE, -88);
            string topicRoomId = topic.Split('/')[1];
            long groupId = long.Parse(topicRoomId);
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
            // Messages for unknown groups, or for groups whose Status is not 1, are skipped.
            if (groupInfo == null || groupInfo.Status != 1)
            {
                LogUtil.GetInstance().Debug(GetType(), MnemonicList.ANONYMOUS_ID_NOT_EXIST_SKIP);
                return;
            }
            string anonymous_id = groupInfo.AnonymousName;
            switch (msgType)
            {
                // Reminder and announcement types go to HandleSpecialType. This happens before the
                // duplicate and deleted checks.
                case MqttMessage.MessageType.REMINDER_MSG:
                case MqttMessage.MessageType.REMINDER_ME_MSG:
                case MqttMessage.MessageType.GROUP_ANNOUNCE:
                    HandleSpecialType(msgType, sender, jsonMsg, groupId, anonymous_id);
                    break;
                default:
                    string senderUUID = string.Empty;
                    if ((jsonMsg[MessageKeyConstant.USER_CODE]) != null)
                    {
                        senderUUID = jsonMsg[MessageKeyConstant.USER_CODE].ToString();
                    }
                    // A message counts as this device's own echo when the sender is the group's
                    // anonymous name and USER_CODE matches the local UUID setting. The echo goes
                    // to CheckIsSendingGroupMessage, with each numeric field defaulting to 0.
                    // Schedule messages are excluded.
                    if (sender == anonymous_id && senderUUID == DataManager.GetInstance().GetSetting(SettingKeys.UUID) && msgType != MqttMessage.MessageType.SCHEDULE_MSG)
                    {
                        CheckIsSendingGroupMessage(CommonUtil.GetLongFromJson(jsonMsg, MnemonicList.ID, 0), CommonUtil.GetLongFromJson(jsonMsg, MnemonicList.TYPE, 0), CommonUtil.GetLongFromJson(jsonMsg, MnemonicList.TIME, 0), CommonUtil.GetLongFromJson(jsonMsg, MnemonicList.RECEIVE_TIME, 0));
                    }
                    //判断通讯群组消息是否重复
                    if (CheckGroupMessageDuplicate(msgType, sender, jsonMsg, groupId, false))
                    {
                        LogUtil.GetInstance().Debug(GetType(), MnemonicList.MESSAGE_DUPLICATED);
                        return;
                    }
                    //判断是否是删除群聊天信息 拦截
                    if (IsSyncDeletedGroupMessage(groupId, jsonMsg, true))
                    {
                        LogUtil.GetInstance().Debug(GetType(), MnemonicList.MESSAGE_HAS_BEEN_DELETED);
                        return;
                    }
                    // Content and Kanban types go to checkGroupMessageKey together with the
                    // transport message ID. Types not listed here are ignored.
                    switch (msgType)
                    {
                        case MqttMessage.MessageType.MSG:
                        case MqttMessage.MessageType.IMAGE:
                        case MqttMessage.MessageType.VOICE:
                        case MqttMessage.MessageType.VIDEO:
                        case MqttMessage.MessageType.GIF:
                        case MqttMessage.MessageType.FILE:
                        case MqttMessage.MessageType.PIN:
                        case MqttMessage.MessageType.STICKER:
                        case MqttMessage.MessageType.CONTACT_INFO:
                        case MqttMessage.MessageType.EDIT:
                        case MqttMessage.MessageType.GROUP_CALL:
                        case MqttMessage.MessageType.FEEDBACK_MSG:
                        case MqttMessage.MessageType.SCHEDULE_MSG:
                        case MqttMessage.MessageType.NEW_POST:
                        case MqttMessage.MessageType.SHARE_POST:
                        case MqttMessage.MessageType.NEW_COMMENT:
                        case MqttMessage.MessageType.KANBAN_NEW_CARD:
                        case MqttMessage.MessageType.KANBAN_MOVE_BOARD:
                        case MqttMessage.MessageType.KANBAN_NEW_COMMENT:
                        case MqttMessage.MessageType.KANBAN_EXPIRE_SOON:
                        case MqttMessage.MessageType.KANBAN_EXPIRED:
                        case MqttMessage.MessageType.KANBAN_SHARE_CARD:
                        case MqttMessage.MessageType.KANBAN_MOVE_ALL_CARDS:
                            checkGroupMessageKey(jsonMsg, sender, groupInfo, tMessage.ID, msgType, senderUUID, anonymous_id);
                            break;
                        case MqttMessage.MessageType.KANBAN_DELEGATE:
                            // A delegate message is processed only when it came from another
                            // account.
                            if (sender != DataManager.GetInstance().GetAccount())
                            {
                                checkGroupMessageKey(jsonMsg, sender, groupInfo, tMessage.ID, msgType, senderUUID, anonymous_id);
                            }
                            break;
                        // Deletion requests go to handleGroupDELETE with the group's anonymous
                        // name.
                        case MqttMessage.MessageType.DELETE:
                            handleGroupDELETE(jsonMsg, sender, groupInfo, anonymous_id);
                            break;
                    }
                    break;
            }
        }
    }
}
