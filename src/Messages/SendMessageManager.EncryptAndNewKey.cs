/*
 * Turns a contact's or group's stored messages into encrypted JSON payloads and sends the
 * one-to-one ones. SendUncryptMessages loads each unencrypted message for a contact, maps its
 * stored integer type to an MqttMessage.MessageType, and builds an encrypted body with
 * CreateEncryptMessage. It sends only when the body is non-empty. Group and broadcast builders
 * derive a shuffle hash from a seed and the account, split the AES key with KeyShuffle, and
 * encrypt the text. CreateNewKey starts a key refresh and uses the shared updateKeyMap flag to
 * keep one refresh per account at a time.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.Messages {
    internal partial class SendMessageManager {
        public static void SendUncryptMessages(Contact contact) {
            var messages = DBManager.GetInstance().GetUncryptMessages(contact);
            foreach(var msg in messages) {
                var msgType = GetMessageType(msg.MsgType);
                var encryptMsg = CreateEncryptMessage(msg, contact, msgType);
                // An empty string is how a builder reports failure, so that message is left unsent
                // and is not passed to SendMsg.
                if (encryptMsg.Length > 0) {
                    SendMsg(msg.ID, encryptMsg, contact.AccountName, msgType);
                }
            }

        }
        /// <summary>
        /// Only the listed stored codes are renamed; for example 34 becomes CONTACT_INFO. Any other
        /// code, such as 5, is cast straight to the enum, so the enum member with that numeric
        /// value is used. The UNKOWN starting value is therefore always replaced.
        /// </summary>
        private static MqttMessage.MessageType GetMessageType(int msgType) {
            MqttMessage.MessageType type = MqttMessage.MessageType.UNKOWN;
            switch (msgType) {
                case 0:
                    type = MqttMessage.MessageType.MSG;
                    break;
                case 2:
                    type = MqttMessage.MessageType.IMAGE;
                    break;
                case 3:
                    type = MqttMessage.MessageType.VOICE;
                    break;
                case 6:
                    type = MqttMessage.MessageType.VIDEO;
                    break;
                case 7:
                    type = MqttMessage.MessageType.GIF;
                    break;
                case 8:
                    type = MqttMessage.MessageType.FILE;
                    break;
                case 33:
                    type = MqttMessage.MessageType.STICKER;
                    break;
                case 34:
                    type = MqttMessage.MessageType.CONTACT_INFO;
                    break;
                case 700:
                    type = MqttMessage.MessageType.NEW_POST;
                    break;
                default:
                    type = (MqttMessage.MessageType)msgType;
                    break;
            }
            return type;
        }
        private static string CreateEncryptMessage(Message msg, Contact contact, MqttMessage.MessageType type) {
            string sendMsg = string.Empty;
            // One contact key is looked up per message and passed to whichever builder the type
            // selects.
            ContactKey key = DataManager.GetInstance().GetContactKey(contact.ID, contact.EncodeHashID, 1);
            switch (type) {
                // MSG and EDIT go to CreateMsg, just like the default case, and carry the
                // message's read-to-delete time. Only IMAGE/VIDEO and FILE get their own builders.
                case MqttMessage.MessageType.MSG:
                case MqttMessage.MessageType.EDIT:
                    sendMsg = CreateMsg(msg, contact, key, type, msg.ReadToDeleteTime);
                    break;
                case MqttMessage.MessageType.IMAGE:
                case MqttMessage.MessageType.VIDEO:
                    // Image and video share one JSON builder, which is told the numeric type so it
                    // can tell the two apart.
                    sendMsg = CreateJsonMsg(msg, contact, key, (int)type);
                    break;
                case MqttMessage.MessageType.FILE:
                    sendMsg = CreateFileMsg(msg, contact, key);
                    break;
                default:
                    sendMsg = CreateMsg(msg, contact, key, type, msg.ReadToDeleteTime);
                    break;
            }
            return sendMsg;
        }

        static string CreateEncryptGroupMsg(long id, GroupInfo groupInfo, MqttMessage.MessageType type, long readToDeleteMillisecond = 0, string owner = "") {
            // The defaults are the plain group AES key, key version 6 and hash id 0. They are
            // replaced only when the group is in encrypt mode, has a positive HashID, and a stored
            // GroupKey is found for that hash. In that case the message uses that key, version 9
            // and the key's own HashID.
            string hashGroupKey = DataManager.GetInstance().GetGroupAesKey(groupInfo.ID);
            int keyVersion = 6;
            long hashID = 0;
            if (groupInfo.EncryptMode == Define.GROUP_ENCRYPT && groupInfo.HashID > 0) {
                GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, groupInfo.HashID);
                if (groupKey != null) {
                    hashGroupKey = groupKey.Key;
                    keyVersion = 9;
                    hashID = groupKey.HashID;
                }
            }
            string sendMsg = string.Empty;
            GroupMessage groupMsg = DBManager.GetInstance().GetGroupMessageByID(id);
            try {
                JsonArray mentionArray = CommonUtil.GetMentionArray(groupMsg.OriMsg);
                // GroupType 1 takes the temporary-group seed format and every other type takes the
                // regular one. The seed then feeds the shuffle hash, so both types must use the
                // same format on the receiving side.
                string groupSeed = (groupInfo.GroupType == 1) ? string.Format(Define.TEMP_GROUP_SEED_FORMAT, groupInfo.ID) : string.Format(Define.REGULAR_GROUP_SEED_FORMAT, groupInfo.ID);
                string keyHash = SecureUtil.CreateHashContentKey(groupSeed, DataManager.GetInstance().GetAccount());
                // The first two shuffled hex strings are decoded to bytes and passed to
                // EncryptAESMessage. The shuffle hash itself is sent in the payload as
                // PROPERTY_SHUFFLE.
                string[] shuffles = SecureUtil.KeyShuffle(hashGroupKey, keyHash);
                JsonObject sendMsgInfo = null;
                // An edit is sent as sub type 71, and its PROPERTY_TYPE is the original message's
                // FromDevice value rather than a fixed 1. It also carries the original UUID and
                // global id so the edited message can be matched.
                if (type == MqttMessage.MessageType.EDIT) {
                    sendMsgInfo = new JsonObject {
                        [Define.PROPERTY_FROM] = CommonUtil.GetMyUserName(groupInfo, true),
                        [Define.PROPERTY_DISPLAY_NAME] = CommonUtil.GetMyDisplayName(groupInfo),
                        [Define.PROPERTY_SUB_TYPE] = 71,
                        [Define.PROPERTY_KEY_VERSION] = keyVersion,
                        [Define.PROPERTY_MESSAGE] = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(shuffles[0]), SecureUtil.ConvertHexStringToByte(shuffles[1]), groupMsg.OriMsg),
                        [Define.PROPERTY_SHUFFLE] = keyHash,
                        [Define.PROPERTY_HASH_ID] = hashID,
                        [Define.PROPERTY_VERSION] = 1,
                        [Define.PROPERTY_TYPE] = groupMsg.FromDevice,
                        [Define.PROPERTY_RECEIVER] = groupMsg.Receiver,
                        [Define.PROPERTY_SEND_TIME] = TimeUtil.GetCurrentMilliseconds(),
                        [Define.PROPERTY_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                        [Define.PROPERTY_ORI_UUID] = groupMsg.FromUUID,
                        [Define.PROPERTY_GLOBAL_ID] = groupMsg.GlobalID,
                        [Define.PROPERTY_SECURITY_VERSION] = 2,
                        [Define.PROPERTY_KEY_CREATE_DATE] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
                    };
                    // When FromDevice is 1, the local id and time are used. Otherwise the
                    // message's TrId and TrTime are used.
                    if (groupMsg.FromDevice == 1) {
                        sendMsgInfo.Add(Define.PROPERTY_ID, id);
                        sendMsgInfo.Add(Define.PROPERTY_TIME, groupMsg.Time);
                    }
                    else {
                        sendMsgInfo.Add(Define.PROPERTY_ID, groupMsg.TrId);
                        sendMsgInfo.Add(Define.PROPERTY_TIME, groupMsg.TrTime);
                    }
                }
                else {
                    // A non-edit message always uses the local id with TrTime, type 1, and the
                    // enum value as sub type.
                    sendMsgInfo = new JsonObject {
                        [Define.PROPERTY_ID] = id,
                        [Define.PROPERTY_TIME] = groupMsg.TrTime,
                        [Define.PROPERTY_FROM] = CommonUtil.GetMyUserName(groupInfo, true),
                        [Define.PROPERTY_DISPLAY_NAME] = CommonUtil.GetMyDisplayName(groupInfo),
                        [Define.PROPERTY_TYPE] = 1,
                        [Define.PROPERTY_SUB_TYPE] = (int)type,
                        [Define.PROPERTY_RECEIVER] = groupMsg.Receiver,
                        [Define.PROPERTY_SECURE_KEY] = keyVersion,
                        [Define.PROPERTY_HASH_ID] = hashID,
                        [Define.PROPERTY_MESSAGE] = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(shuffles[0]), SecureUtil.ConvertHexStringToByte(shuffles[1]), groupMsg.OriMsg),
                        [Define.PROPERTY_SHUFFLE] = keyHash,
                        [Define.PROPERTY_SEND_TIME] = TimeUtil.GetCurrentMilliseconds(),
                        [Define.PROPERTY_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                        [Define.PROPERTY_B_TIME] = (type == MqttMessage.MessageType.PIN || type == MqttMessage.MessageType.NEW_COMMENT) ? 0 : readToDeleteMillisecond,
                        [Define.PROPERTY_VERSION] = 1,
                        [Define.PROPERTY_KEY_CREATE_DATE] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
                    };
                    // The owner is added only for FEEDBACK_MSG, only when an owner was given, and
                    // only when it differs from this account.
                    if (type == MqttMessage.MessageType.FEEDBACK_MSG && owner != "" && owner != DataManager.GetInstance().GetAccount()) {
                        sendMsgInfo.Add(Define.PROPERTY_OWNER, owner);
                    }
                }
                if (mentionArray != null && mentionArray.Count > 0) {
                    // The mention array is deep-cloned so the node attached here has no parent.
                    // System.Text.Json does not allow a node that already has a parent to be added
                    // to another object.
                    sendMsgInfo.Add(MessageKeyConstant.MENTION, mentionArray.DeepClone());
                }
                sendMsg = sendMsgInfo.ToRelaxedJson();
            }
            catch (Exception e) {
                // Any exception, including one from a missing group message, is only logged, and
                // the method then returns an empty string.
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), e.StackTrace);
            }
            return sendMsg;
        }
        static string CreateBroadcastMsg(BroadcastMessage broadcastMessage, MqttMessage.MessageType type) {
            string sendMsg = "";
            // GetSendOutMsg runs on the text before encryption, so the encrypted content is the
            // converted text, not the raw OriMsg.
            string oriMsg = GetSendOutMsg(broadcastMessage.OriMsg);
            try {
                var keyHash = SecureUtil.CreateHashContentKey(Define.BROADCAST_SEED, DataManager.GetInstance().GetAccount());
                // The broadcast AES key is looked up through GetGroupAesKey, using the number from
                // GetTxtNum applied to this account. The shuffle hash comes from the fixed
                // broadcast seed and the account.
                string aesKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(DataManager.GetInstance().GetAccount()));
                string[] shuffles = SecureUtil.KeyShuffle(aesKey, keyHash);
                oriMsg = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(shuffles[0]), SecureUtil.ConvertHexStringToByte(shuffles[1]), oriMsg);
                int keyVersion = 8;
                // A broadcast has type 4, chat type 0, key version 8, and an empty receiver and
                // UUID. PROPERTY_TIME and PROPERTY_SEND_TIME come from two separate clock reads,
                // so they can differ by a millisecond.
                var sendMsgInfo = new JsonObject {
                    [Define.PROPERTY_ID] = broadcastMessage.ID,
                    [Define.PROPERTY_TIME] = TimeUtil.GetCurrentMilliseconds(),
                    [Define.PROPERTY_FROM] = DataManager.GetInstance().GetAccount(),
                    [Define.PROPERTY_DISPLAY_NAME] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                    [Define.PROPERTY_TYPE] = 4,
                    [Define.PROPERTY_CHAT_TYPE] = 0,
                    [Define.PROPERTY_SUB_TYPE] = (int)type,
                    [Define.PROPERTY_RECEIVER] = "",
                    [Define.PROPERTY_SECURE_KEY] = keyVersion,
                    [Define.PROPERTY_HASH_ID] = broadcastMessage.HashID,
                    [Define.PROPERTY_MESSAGE] = oriMsg,
                    [Define.PROPERTY_SHUFFLE] = keyHash,
                    [Define.PROPERTY_SEND_TIME] = TimeUtil.GetCurrentMilliseconds(),
                    [Define.PROPERTY_UUID] = "",
                    [Define.PROPERTY_BTIME] = 0,
                    [Define.PROPERTY_VERSION] = 1,
                    [Define.PROPERTY_KEY_CREATE_DATE] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
                };
                sendMsg = sendMsgInfo.ToRelaxedJson();
            }
            catch (Exception e) {
                // As with group messages, a failure is logged and the method returns an empty
                // string.
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), e.StackTrace);
            }
            return sendMsg;
        }
        static void CreateNewKey(Contact contact) {
            // Secret-base contacts get no new key. Bot accounts only have their bot info fetched,
            // and no key is created for them either.
            if (contact.IsSecretBase()) {
                return;
            }
            if (contact.IsBotAccount()) {
                GetMessageManager.GetInstance().GetBotInfo(contact.AccountName);
                return;
            }

            // updateKeyMap is set before the asynchronous public-key request, so later calls for
            // the same account do nothing while that request is running. A missing entry counts as
            // false.
            if (!updateKeyMap.ContainsKey(contact.AccountName) || !updateKeyMap[contact.AccountName]) {
                updateKeyMap[contact.AccountName] = true;
                // The current time in milliseconds becomes the key id.
                long keyID = TimeUtil.GetCurrentMilliseconds();
                string newAesKey = SecureUtil.CreateAesKey();
                UTF8Encoding encoding = new UTF8Encoding();
                // The key hash is the SHA-1 of the UTF-8 text of GetTxtNum applied to the new AES
                // key.
                string keyHash = SecureUtil.ByteToSHA1(encoding.GetBytes(CommonUtil.GetTxtNum(newAesKey).ToString()));
                AccountManager.GetInstance().GetPublicKey(delegate (object account) {
                    if (account != null) {
                        // The new key, its id and its hash are passed to VerifyKey only when the
                        // public-key lookup returns a non-null account.
                        VerifyKey(keyID, newAesKey, keyHash, contact, account);
                    }
                },
                delegate (Exception result) {
                    // On error, the flag is cleared so that a later call can try the key refresh
                    // again.
                    updateKeyMap[contact.AccountName] = false;
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName);
            }
        }
    }
}
