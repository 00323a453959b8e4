/*
 * Decrypts incoming chat messages and fetches from the server any per-conversation keys that are
 * not stored locally. DoDecodeMessage chooses a route from the message's hash type: it either
 * decrypts with a locally stored group, sender or contact key, or it parks the message in
 * needDecodeList under a composite key so that a server fetch can serve the whole batch.
 * DoGetChatKey performs that fetch for one batch. It unwraps the returned key with the account's
 * RSA private key, stores it as a contact key and decrypts the batch. It then sorts the messages
 * into handledList (deduplicated by hash id) or editedList, removes the batch entry and hands the
 * remaining map to DoAskKeys. Messages that cannot be decrypted are tagged with MQTT_HANDLED and
 * kept rather than dropped. CheckGetGroupKey throttles chatroom data requests per group, and the
 * two predicates classify message types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using AccountManager = LorraRex.Api.Account.AccountManager;
using GetMessageManager = LorraRex.Messages.GetMessageManager;

namespace LorraRex.Mqtt.Handler
{
    partial class MessageHandler
    {
        /// <summary>
        /// Resolves one pending batch: gettingKey is the needDecodeList entry that holds msgList,
        /// and the key is requested for messageFrom and hash_id. The result arrives through
        /// callbacks. The success, non-success and error paths all end by removing gettingKey and
        /// calling DoAskKeys with the shared lists. The exception path inside the success handler
        /// only logs, and it leaves the entry in the map.
        /// </summary>
        private void DoGetChatKey(Dictionary<string, List<JsonObject>> needDecodeList, string messageFrom, long hash_id, List<JsonObject> msgList, string gettingKey, Dictionary<long, JsonObject> handledList, List<JsonObject> deletedList, List<JsonObject> editedList, List<JsonObject> reminderMsgList, Contact receiverContact, ChatRoom chatRoom)
        {
            // Arguments after the two callbacks are the account id, the stored token, the sender
            // and the session hash id.
            AccountManager.GetInstance().GetChatKey(data =>
            {
                var jsonObject = data as JsonObject;
                int ret = (int)jsonObject[ApiContext.RES_RET];
                // Only a ret of 1 reads key data; any other value is handled like a missing key
                // further down.
                if(ret == 1)
                {
                    try
                    {
                        JsonObject key_data = CommonUtil.GetJsonObjectFromJson(jsonObject, ApiContext.RES_KEY_DATA);
                        string encodedMessageKey = key_data[ApiContext.RES_KEY_MESSAGE_KEY].ToString();
                        int key_version = (int)key_data[ApiContext.RES_KEY_VERSION];
                        long key_hash = (long)key_data[ApiContext.RES_KEY_KEY_HASH];
                        // The RSA key is rebuilt from the stored private key for each response,
                        // and the using block disposes it once the batch is done.
                        using (RSA privateKey = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey()))
                        {
                            string messageKey = SecureUtil.DecodeAESKey(encodedMessageKey, privateKey);
                            // An unwrap that yields an empty result takes this branch, so every
                            // message in the batch is kept undecrypted.
                            if(messageKey == "")
                            {
                                // could not decrypt key
                                foreach (JsonObject msgItem in msgList)
                                {
                                    // JsonObject.Add throws if the property already exists, so the
                                    // flag is added only when absent; a message seen twice keeps a
                                    // single flag.
                                    if (msgItem[ApiContext.MQTT_HANDLED] == null)
                                    {
                                        msgItem.Add(ApiContext.MQTT_HANDLED, 1);
                                    }
                                    MqttMessage.MessageType messageType = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(msgItem, ApiContext.MQTT_MESSAGE_TYPE, -88);
                                    // Edits are appended to editedList without deduplication,
                                    // while every other type is deduplicated by its message hash
                                    // id, and the first message with a given id wins.
                                    if(messageType == MqttMessage.MessageType.EDIT)
                                    {
                                        editedList.Add(msgItem);
                                    }
                                    else
                                    {
                                        long hash_id_ = CommonUtil.GetLongFromJson(msgItem, ApiContext.MQTT_HASH_ID);
                                        if (!handledList.ContainsKey(hash_id_))
                                        {
                                            // first save key of album, file file
                                            handleScheduleFileKeys(messageType, msgItem);
                                            // even though could not decode the message, put it in list to display
                                            handledList.Add(hash_id_, msgItem);
                                        }
                                    }
                                }
                                needDecodeList.Remove(gettingKey);
                                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                            } else
                            {
                                // Key type 1 marks keys for messages sent from this account and 2
                                // marks keys for messages received; DoDecodeMessage applies the
                                // same rule when it looks keys up.
                                int key_type = (messageFrom.Equals(DataManager.GetInstance().GetAccount()) ? 1 : 2);
                                // The key is stored under key_hash from the server response, not
                                // under the hash_id argument used for the request.
                                DBManager.GetInstance().SaveContactKey(receiverContact.ID, key_type, key_hash, messageKey);
                                // save keys to handle further mesages
                                foreach (var message in msgList)
                                {
                                    // A failed decrypt only tags the message; it still falls
                                    // through to the type classification below.
                                    if (!decodeMessage(messageKey, message))
                                    {
                                        if (message[ApiContext.MQTT_HANDLED] == null)
                                        {
                                            message.Add(ApiContext.MQTT_HANDLED, 1);
                                        }
                                    }
                                    MqttMessage.MessageType messageType = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, ApiContext.MQTT_MESSAGE_TYPE, -88);
                                    if (messageType == MqttMessage.MessageType.EDIT)
                                    {
                                        editedList.Add(message);
                                    }
                                    else if (messageType == MqttMessage.MessageType.CREATE_NOTE || messageType == MqttMessage.MessageType.ADD_ALBUM_PHOTO || messageType == MqttMessage.MessageType.DELETE_ALBUM_PHOTO || messageType == MqttMessage.MessageType.DELETE_ALBUM || messageType == MqttMessage.MessageType.CHANGE_ALBUM_NAME || messageType == MqttMessage.MessageType.CHANGE_ALBUM_COVER)
                                    {
                                        if (!DecodeNoteMsg(message))
                                        {
                                            LogUtil.GetInstance().Debug(typeof(MessageHandler), "schedule msg decode error: " + message.ToRelaxedJson());
                                            continue;
                                        }
                                        long hash_id_ = CommonUtil.GetLongFromJson(message, ApiContext.MQTT_HASH_ID);
                                        // These types bypass handleScheduleFileKeys, which only
                                        // the generic branch below calls.
                                        if (!handledList.ContainsKey(hash_id_))
                                        {
                                            handledList.Add(hash_id_, message);
                                        }
                                    } else
                                    {
                                        long hash_id_ = CommonUtil.GetLongFromJson(message, ApiContext.MQTT_HASH_ID);
                                        if (!handledList.ContainsKey(hash_id_))
                                        {
                                            // first save key of album, file file
                                            handleScheduleFileKeys(messageType, message);
                                            handledList.Add(hash_id_, message);
                                        }
                                    }
                                }
                                // Removing the entry before DoAskKeys keeps the continuation from
                                // seeing this batch as still pending.
                                needDecodeList.Remove(gettingKey);
                                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only logged: the batch stays in needDecodeList and DoAskKeys is not
                        // called from here.
                        LogUtil.GetInstance().Error(typeof(MessageHandler), "receiver key obtain: " + e.Message);
                    }
                } else
                {
                    // A non-success ret means no key was obtained, so the batch gets the same
                    // treatment as a failed unwrap.
                    foreach (JsonObject msgItem in msgList)
                    {
                        if (msgItem[ApiContext.MQTT_HANDLED] == null)
                        {
                            msgItem.Add(ApiContext.MQTT_HANDLED, 1);
                        }
                        MqttMessage.MessageType messageType = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(msgItem, ApiContext.MQTT_MESSAGE_TYPE, -88);
                        if (messageType == MqttMessage.MessageType.EDIT)
                        {
                            editedList.Add(msgItem);
                        }
                        else
                        {
                            long hash_id_ = CommonUtil.GetLongFromJson(msgItem, ApiContext.MQTT_HASH_ID);
                            if (!handledList.ContainsKey(hash_id_))
                            {
                                // first save key of album, file file
                                handleScheduleFileKeys(messageType, msgItem);
                                // could not obtain keys, give back the original as is
                                handledList.Add(hash_id_, msgItem);
                            }
                        }
                    }
                    needDecodeList.Remove(gettingKey);
                    DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                }
            }, e =>
            {
                // Error callback: the request itself failed, and the batch is again kept
                // undecrypted, classified and passed on.
                foreach (JsonObject msgItem in msgList)
                {
                    if (msgItem[ApiContext.MQTT_HANDLED] == null)
                    {
                        msgItem.Add(ApiContext.MQTT_HANDLED, 1);
                    }
                    MqttMessage.MessageType messageType = (MqttMessage.MessageType) CommonUtil.GetIntFromJson(msgItem, ApiContext.MQTT_MESSAGE_TYPE, -88);
                    if (messageType == MqttMessage.MessageType.EDIT)
                    {
                        editedList.Add(msgItem);
                    }
                    else {
                        long hash_id_ = CommonUtil.GetLongFromJson(msgItem, ApiContext.MQTT_HASH_ID);
                        if (!handledList.ContainsKey(hash_id_))
                        {
                            // first save key of album, file file
                            handleScheduleFileKeys(messageType, msgItem);
                            // could not obtain keys, give back the original as is
                            handledList.Add(hash_id_, msgItem);
                        }
                    }
                }
                needDecodeList.Remove(gettingKey);
                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            messageFrom, hash_id);
        }

        /// <summary>
        /// Unwraps a bot chat key with the account's RSA private key. Any exception is swallowed,
        /// and the initial value is returned.
        /// </summary>
        private string DecodeBotChatKey(string encodedBotChatKey)
        {
            string botChatKey = "";
            try
            {
                using (RSA privateKey = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey()))
                {
                    botChatKey = SecureUtil.DecodeAESKey(encodedBotChatKey, privateKey);
                }
            }
            catch (Exception e) { }
            return botChatKey;
        }

        /// <summary>
        /// Returns true when the message was fully processed here, whether it was decrypted, left
        /// as is or tagged with MQTT_HANDLED. It returns false when the message was queued in
        /// needDecodeList to wait for a server key, or when an exception was thrown, so callers
        /// cannot tell those two cases apart. receiver is expected to be a Contact or a GroupInfo.
        /// </summary>
        private bool DoDecodeMessage(JsonObject messageJObject, string messageFrom, object receiver, Dictionary<string,List<JsonObject>> needDecodeList, string myUserName)
        {
            bool decoded = true;
            try
            {
                MqttMessage.HashType hashType = (MqttMessage.HashType)CommonUtil.GetIntFromJson(messageJObject, ApiContext.MQTT_HASH_TYPE);
                // The session hash id, not the message's own hash id, selects the conversation key
                // and forms part of the queue key.
                long hash_id = CommonUtil.GetLongFromJson(messageJObject, ApiContext.MQTT_SESSION_HASH_ID);
                // Exactly one of contact or groupInfo is non-null when receiver is one of those
                // types. A case that dereferences the other one throws, and the catch below turns
                // that into false.
                Contact contact = receiver is Contact ? receiver as Contact : null;
                GroupInfo groupInfo = receiver is GroupInfo ? receiver as GroupInfo : null;
                switch (hashType)
                {
                    // Plain messages need no work and count as decoded.
                    case MqttMessage.HashType.NONE:
                        break;
                    case MqttMessage.HashType.BASE64:
                        decodeBase64Message(messageJObject);
                        break;
                    case MqttMessage.HashType.GROUP_AES: // decode group message
                        {
                            // For a group receiver the key is looked up by group ID. For a contact
                            // it is looked up by GetTxtNum of the other party's name, which is the
                            // contact's account name when this user sent the message and the
                            // sender otherwise.
                            string groupKey = contact == null ? DataManager.GetInstance().GetGroupAesKey(groupInfo.ID) : DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(messageFrom.Equals(myUserName) ? contact.AccountName : messageFrom));
                            // A decrypt failure only tags the message, and the method still
                            // returns true.
                            if (!decodeMessage(groupKey, messageJObject))
                            {
                                if (messageJObject[ApiContext.MQTT_HANDLED] == null)
                                {
                                    messageJObject.Add(ApiContext.MQTT_HANDLED, 1);
                                }
                            }
                        }
                        break;
                    case MqttMessage.HashType.SENDER_AES: // decode sender aes message
                        {
                            // Sender-keyed messages always use the sender's key, whoever the
                            // receiver is.
                            string senderKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(messageFrom));
                            if (!decodeMessage(senderKey, messageJObject))
                            {
                                if (messageJObject[ApiContext.MQTT_HANDLED] == null)
                                {
                                    messageJObject.Add(ApiContext.MQTT_HANDLED, 1);
                                }
                            }
                        }
                        break;
                    case MqttMessage.HashType.AES: // decode single chat aes message
                        {
                            // The queue key joins sender, contact account name and session hash
                            // id, for example "A|B|42", so both directions of a chat get separate
                            // entries.
                            string gettingKeyKey = messageFrom + "|" + contact.AccountName + "|" + hash_id;
                            // A fetch for this key is already pending, so the message joins that
                            // batch instead of causing another request.
                            if (needDecodeList.ContainsKey(gettingKeyKey))
                            {
                                needDecodeList[gettingKeyKey].Add(messageJObject);
                                decoded = false;
                            } else {
                                // Same key-type rule that DoGetChatKey uses when it saves the
                                // fetched key.
                                int key_type = (messageFrom.Equals(DataManager.GetInstance().GetAccount()) ? 1 : 2);
                                ContactKey contactKey = DataManager.GetInstance().GetContactKey(contact.ID, hash_id, key_type);
                                // No stored key: start a new batch, which the caller later
                                // resolves through DoGetChatKey.
                                if (contactKey == null)
                                {
                                    if(!needDecodeList.ContainsKey(gettingKeyKey))
                                    {
                                        needDecodeList.Add(gettingKeyKey, new List<JsonObject>());
                                    }
                                    needDecodeList[gettingKeyKey].Add(messageJObject);
                                    // need to obtain key fromm server
                                    decoded = false;
                                } else {
                                    if (!decodeMessage(contactKey.Key, messageJObject))
                                    {
                                        if (messageJObject[ApiContext.MQTT_HANDLED] == null)
                                        {
                                            messageJObject.Add(ApiContext.MQTT_HANDLED, 1);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    // Queued and keyed exactly like AES, but a stored key is applied with the bot
                    // decrypt routine.
                    case MqttMessage.HashType.BOT_AES:
                        {
                            string gettingKeyKey = messageFrom + "|" + contact.AccountName + "|" + hash_id;
                            if (needDecodeList.ContainsKey(gettingKeyKey))
                            {
                                needDecodeList[gettingKeyKey].Add(messageJObject);
                                decoded = false;
                            } else {
                                int key_type = (messageFrom.Equals(DataManager.GetInstance().GetAccount()) ? 1 : 2);
                                ContactKey contactKey = DataManager.GetInstance().GetContactKey(contact.ID, hash_id, key_type);
                                if (contactKey == null)
                                {
                                    if(!needDecodeList.ContainsKey(gettingKeyKey))
                                    {
                                        needDecodeList.Add(gettingKeyKey, new List<JsonObject>());
                                    }
                                    needDecodeList[gettingKeyKey].Add(messageJObject);
                                    // need to obtain key fromm server
                                    decoded = false;
                                } else {
                                    if (!decodeBotMessage(contactKey.Key, messageJObject))
                                    {
                                        if (messageJObject[ApiContext.MQTT_HANDLED] == null)
                                        {
                                            messageJObject.Add(ApiContext.MQTT_HANDLED, 1);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case MqttMessage.HashType.GROUP_ENCRYPT: //decode group encrypt message
                        {
                            // Group keys are never fetched from here: a missing key simply tags
                            // the message, and it still counts as decoded.
                            GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, hash_id);
                            if (groupKey == null || !decodeMessage(groupKey.Key, messageJObject))
                            {
                                if (messageJObject[ApiContext.MQTT_HANDLED] == null)
                                {
                                    messageJObject.Add(ApiContext.MQTT_HANDLED, 1);
                                }
                            }
                        }
                        break;
                    case MqttMessage.HashType.TALLERA_PQ:
                        {
                            // Unlike the AES keys, this queue key omits the sender, so messages in
                            // both directions of the session share one batch.
                            string gettingKeyKey = contact.AccountName + "|" + hash_id;
                            if (needDecodeList.ContainsKey(gettingKeyKey))
                            {
                                needDecodeList[gettingKeyKey].Add(messageJObject);
                                decoded = false;
                            }
                            else
                            {
                                ContactPQKey contactPqKey = DataManager.GetInstance().GetContactPQKey(contact.AccountName, hash_id);
                                if (contactPqKey == null)
                                {
                                    if (!needDecodeList.ContainsKey(gettingKeyKey))
                                    {
                                        needDecodeList.Add(gettingKeyKey, new List<JsonObject>());
                                    }
                                    needDecodeList[gettingKeyKey].Add(messageJObject);
                                    // need to obtain key from server
                                    decoded = false;
                                }
                                else
                                {
                                    // The usable key is derived from the stored PQ key together
                                    // with the public key carried in the message, so each message
                                    // can yield a different key.
                                    ContactKey contactKey = new ContactKey(contactPqKey, CommonUtil.GetStringFromJson(messageJObject, ApiContext.MQTT_PUBLIC_KEY), contact.ID);
                                    if (!decodeMessage(contactKey.Key, messageJObject))
                                    {
                                        if (messageJObject[ApiContext.MQTT_HANDLED] == null)
                                        {
                                            messageJObject.Add(ApiContext.MQTT_HANDLED, 1);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception e) {
                // Any failure, including a missing receiver of the expected kind, reports the
                // message as not decoded.
                decoded = false;
            }
            return decoded;

        }

        /// <summary>
        /// Requests chatroom data for a group at most about once per minute. GetGroupKeyMap holds
        /// the millisecond time of the last request for each group.
        /// </summary>
        private void CheckGetGroupKey(long groupId)
        {
            try
            {
                long now = TimeUtil.GetCurrentMilliseconds();
                if (GetGroupKeyMap.ContainsKey(groupId))
                {
                    long lastTime = GetGroupKeyMap[groupId];
                    // The request is skipped only if the last one lies within the past 60000 ms.
                    // For example, lastTime = now - 30000 returns early, while now - 61000 records
                    // now and requests again. A lastTime in the future is not skipped.
                    if (lastTime < now && lastTime > now - 60 * 1000)
                    {
                        return;
                    }
                    GetGroupKeyMap[groupId] = now;
                }
                else
                {
                    GetGroupKeyMap.Add(groupId, now);
                }
            }
            catch (Exception e) { }
            GetMessageManager.GetInstance().GetChatroomData(groupId.ToString());
        }

        /// <summary>
        /// True for every listed type, which covers chat content, edits, schedule, note and album,
        /// post, token and kanban messages; every other type gives false.
        /// </summary>
        private bool IsNormalMessageType(MqttMessage.MessageType type)
        {
            bool ret = false;
            switch (type)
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
                case MqttMessage.MessageType.BOT_MSG:
                case MqttMessage.MessageType.BOT_IMAGE:
                case MqttMessage.MessageType.EDIT:
                case MqttMessage.MessageType.FEEDBACK_MSG:
                case MqttMessage.MessageType.SCHEDULE_MSG:
                case MqttMessage.MessageType.SCHEDULE_IMAGE:
                case MqttMessage.MessageType.SCHEDULE_VOICE:
                case MqttMessage.MessageType.SCHEDULE_VIDEO:
                case MqttMessage.MessageType.SCHEDULE_FILE:
                case MqttMessage.MessageType.NEW_POST:
                case MqttMessage.MessageType.SHARE_POST:
                case MqttMessage.MessageType.NEW_COMMENT:
                // // new message types for schedule
                case MqttMessage.MessageType.CREATE_NOTE:
                case MqttMessage.MessageType.ADD_ALBUM_PHOTO:
                case MqttMessage.MessageType.DELETE_ALBUM_PHOTO:
                case MqttMessage.MessageType.DELETE_ALBUM:
                case MqttMessage.MessageType.CHANGE_ALBUM_NAME:
                case MqttMessage.MessageType.CHANGE_ALBUM_COVER:
                // // token message types
                case MqttMessage.MessageType.TRANSFER_POINT:
                case MqttMessage.MessageType.PAY_TRANSACTION:
                // // kanban messatge types
                case MqttMessage.MessageType.KANBAN_NEW_CARD:
                case MqttMessage.MessageType.KANBAN_MOVE_BOARD:
                case MqttMessage.MessageType.KANBAN_NEW_COMMENT:
                case MqttMessage.MessageType.KANBAN_EXPIRE_SOON:
                case MqttMessage.MessageType.KANBAN_EXPIRED:
                case MqttMessage.MessageType.KANBAN_DELEGATE:
                case MqttMessage.MessageType.KANBAN_SHARE_CARD:
                case MqttMessage.MessageType.KANBAN_MOVE_ALL_CARDS:
                case MqttMessage.MessageType.KANBAN_SHARE:
                case MqttMessage.MessageType.KANBAN_EDIT_EXPIRE_DATE:
                    ret = true;
                    break;
                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// True only for the four schedule media types; SCHEDULE_MSG itself is not included.
        /// </summary>
        private bool IsScheduleFileType(MqttMessage.MessageType type)
        {
            bool ret = false;
            switch (type)
            {
                case MqttMessage.MessageType.SCHEDULE_IMAGE:
                case MqttMessage.MessageType.SCHEDULE_VOICE:
                case MqttMessage.MessageType.SCHEDULE_VIDEO:
                case MqttMessage.MessageType.SCHEDULE_FILE:
                    ret = true;
                    break;
                default:
                    break;
            }
            return ret;
        }
    }
}
