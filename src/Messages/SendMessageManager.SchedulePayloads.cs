/*
 * Builds encrypted MQTT payload strings for scheduled one-to-one and group messages, encrypts
 * message text for a contact, and wraps a stored group file message for resending. Each path
 * derives a hash content key from a chat name and the own account. It passes that key with a
 * stored AES key through SecureUtil.KeyShuffle, hex-decodes the first two results and feeds them
 * to EncryptAESMessage. The schedule builders put the ciphertext into a JsonObject with a fresh
 * Guid message ID and the current millisecond time, and return its relaxed JSON. EncryptMessage
 * picks its key path by contact kind and may record key usage. CreateGroupFileMsg re-encrypts the
 * inner JSON of a message read from the database.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.ComponentModel.Design.Serialization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LorraRex.Data;
using System.Runtime.InteropServices;

namespace LorraRex.Messages
{
    partial class SendMessageManager
    {
        /// <summary>
        /// Returns the one-to-one schedule payload as JSON, or an empty string if any step throws,
        /// so callers must treat an empty result as failure. The AES key comes from GetGroupAesKey
        /// on the GetTxtNum value of the own account, not from a per-contact key.
        /// </summary>
        private static string CreateScheduleMsg(string messageToSend, Contact contact, int msgType)
        {
            try
            {
                /*
                 
				 * 암호화 입력 파라미터
				 * 1. 서로간의 시크릿 키
				 * 2. 암호화된 contenthashkey
				 * 3. 대화명
				*/
                UTF8Encoding encodingUTF8 = new UTF8Encoding();
                // When IsSecretBase is true, the first 12 characters of AccountName are dropped
                // before the chat name is formatted. A name shorter than 12 characters throws,
                // which ends in the empty return.
                string chatName = contact.IsSecretBase() ? string.Format(ContactManager.BASE_CHAT_NAME, contact.AccountName.Substring(12)) : string.Format(ContactManager.BASE_CHAT_NAME, contact.AccountName);

                //상대방이 myaccoutn를 기준으로 계산한 contenthashkey와 후 암호화된 아이디
                string hashContentKey = SecureUtil.CreateHashContentKey(chatName, DataManager.GetInstance().GetAccount());
                string contactKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(DataManager.GetInstance().GetAccount()));

                //키섞기 함수 결과
                string[] keyResult = SecureUtil.KeyShuffle(contactKey, hashContentKey);

                // Entries 0 and 1 of the KeyShuffle result are hex strings, and both are decoded
                // to bytes and used as the two AES inputs. KeyShuffle must therefore return at
                // least two valid hex entries.
                string encryptMessage = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keyResult[0]), SecureUtil.ConvertHexStringToByte(keyResult[1]), messageToSend);

                int encryptionType = 8;
                // One timestamp is reused for TIME and RCVTIME, so both fields carry the same
                // value.
                Int64 currentTime = TimeUtil.GetCurrentMilliseconds();

                // COUNT -1, RCV 0, DLVRST 3, IS_SAVE_DB 0 and IS_PUSH 1 are fixed literals. HASHID
                // holds the same hash content key that went into KeyShuffle.
                JsonObject jsonMobject = new JsonObject
                {
                    {MqttConstants.SEND, DataManager.GetInstance().GetAccount() },
                    {MqttConstants.SEND_NAME, DataManager.GetInstance().GetSetting(SettingKeys.Nickname) },
                    {MqttConstants.COUNT, -1 },
                    {MqttConstants.TIME, currentTime },
                    {MqttConstants.TYPE, msgType },
                    {MqttConstants.ENCMODE, encryptionType },
                    {MqttConstants.MSG, encryptMessage },
                    {MqttConstants.HASHID, hashContentKey },
                    {MqttConstants.RCV, 0 },
                    {MqttConstants.DLVRST, 3 },
                    {MqttConstants.RCVACCNT, contact.AccountName },
                    {MqttConstants.RCVTIME, currentTime },
                    {MqttConstants.MSGID, Guid.NewGuid().ToString() },
                    {MqttConstants.IS_SAVE_DB, 0 },
                    {MqttConstants.IS_PUSH, 1 },
                    { MqttConstants.KEY_CREATE_DATE, DataManager.GetInstance().GetDefaultKeyCreateDate() }
                };
                return jsonMobject.ToRelaxedJson();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Group counterpart of CreateScheduleMsg. The chat name comes from the group ID, and the
        /// AES key from GetGroupAesKey on the GetTxtNum of GetMyUserName(groupInfo, true). Any
        /// exception yields an empty string.
        /// </summary>
        private static string CreateGroupScheduleMsg(string messageToSend, GroupInfo groupInfo, int msgType)
        {
            try
            {
                string hashContentKey = SecureUtil.CreateHashContentKey(string.Format(ContactManager.BASE_GROUP_CHAT_NAME, groupInfo.ID), DataManager.GetInstance().GetAccount());
                string contactKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(CommonUtil.GetMyUserName(groupInfo, true)));

                //키섞기 함수 결과
                string[] keyResult = SecureUtil.KeyShuffle(contactKey, hashContentKey);

                string encryptMessage = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keyResult[0]), SecureUtil.ConvertHexStringToByte(keyResult[1]), messageToSend);

                int encryptionType = 8;
                Int64 currentTime = TimeUtil.GetCurrentMilliseconds();

                // TYPE is fixed at 3 and the caller's msgType goes into MSGTYPE instead. RCV is
                // the constant GROUP_CHAT_NAME rather than a receiver account. RCVTIME reads the
                // clock a second time, so it can differ from TIME by a few milliseconds.
                JsonObject jsonMobject = new JsonObject
                {
                    {MqttConstants.COUNT, -1 },
                    {MqttConstants.TIME, currentTime },
                    {MqttConstants.SEND, CommonUtil.GetMyUserName(groupInfo, true) },
                    {MqttConstants.SEND_NAME, CommonUtil.GetMyDisplayName(groupInfo) },
                    {MqttConstants.TYPE, 3 },
                    {MqttConstants.MSGTYPE, msgType },
                    {MqttConstants.RCV, ContactManager.GROUP_CHAT_NAME },
                    {MqttConstants.ENCMODE, encryptionType },
                    {MqttConstants.TIDX, 0 },
                    {MqttConstants.MSG, encryptMessage },
                    {MqttConstants.HASHID, hashContentKey },
                    {MqttConstants.RCVTIME, TimeUtil.GetCurrentMilliseconds() },
                    {MqttConstants.MSGID, Guid.NewGuid().ToString() },
                    {MqttConstants.IS_SAVE_DB, 0 },
                    {MqttConstants.IS_PUSH, 1 },
                    { MqttConstants.KEY_CREATE_DATE, DataManager.GetInstance().GetDefaultKeyCreateDate() }
                };
                return jsonMobject.ToRelaxedJson();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Encrypts messageToSend for a contact, testing IsSecretBase first, then IsBotAccount,
        /// then falling to the default path. Any exception is logged with its stack trace, and the
        /// method returns whatever was assigned before the failure, normally an empty string.
        /// </summary>
        private static string EncryptMessage(ContactKey contactKey, string hashContentKey, string messageToSend, Contact contact)
        {
            string encryptMessage = string.Empty;
            try
            {
                
                if (contact.IsSecretBase())
                {
                    string[] keyResult = SecureUtil.KeyShuffle(contactKey.Key, hashContentKey);
                    
                    encryptMessage = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keyResult[0]), SecureUtil.ConvertHexStringToByte(keyResult[1]), messageToSend);
                }
                else if (contact.IsBotAccount())
                {
                    // Bot accounts skip KeyShuffle. The stored key is hex-decoded directly, and
                    // the second AES input comes from SecureUtil.GetIV on the hash content key.
                    byte[] key = SecureUtil.ConvertHexStringToByte(contactKey.Key);
                    byte[] iv = SecureUtil.GetIV(hashContentKey);

                    encryptMessage = SecureUtil.EncryptAESMessage(key, iv, messageToSend);
                }
                else
                {
                    // For a key whose hash type is 10, GenerateKey runs with the hash content key
                    // before contactKey.Key is read below, so these steps must stay in this order.
                    if (contactKey != null && contactKey.GetHashType() == 10)
                    {
                        contactKey.GenerateKey(hashContentKey);
                    }


                    UTF8Encoding encodingUTF8 = new UTF8Encoding();

                    // With no contact key, the own account's group AES key is used, the same
                    // source that CreateScheduleMsg uses.
                    string myTempKey = contactKey == null ? DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(DataManager.GetInstance().GetAccount())) : contactKey.Key;
                    string[] keyResult = SecureUtil.KeyShuffle(myTempKey, hashContentKey);

                    encryptMessage = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keyResult[0]), SecureUtil.ConvertHexStringToByte(keyResult[1]), messageToSend);
                    // This runs only after encryption has succeeded and only for HashType 1. It
                    // adds a usage record for the contact and raises SendCount on the in-memory
                    // key, and if encryption throws, neither happens.
                    if (contactKey != null && contactKey.HashType == 1)
                    {
                        DBManager.GetInstance().AddContactKeyUsage(contact.ID, 1, contactKey.HashID);
                        contactKey.SendCount++;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), e.StackTrace);
            }
            return encryptMessage;
        }

        /// <summary>
        /// Builds a group message box for resending a stored file message. There is no try block,
        /// so failures throw to the caller, for example when the stored JSON lacks MSG or
        /// REFER_MSG_COUNT.
        /// </summary>
        private static string CreateGroupFileMsg(long msgID, GroupInfo groupInfo)
        {
            string key = DataManager.GetInstance().GetGroupAesKey(groupInfo.ID);
            int encryptMethod = 6;
            long keyID = 0;
            // Example: with EncryptMode GROUP_KEY_ONLY, HashID 5 and a GroupKey found for the
            // group and 5, the key switches to that GroupKey, encryptMethod becomes 9 and keyID
            // becomes 5. In every other case the group AES key is kept, with method 6 and keyID 0.
            if (groupInfo.EncryptMode == GroupInfo.ENCRYPT_MODE_GROUP_KEY_ONLY && groupInfo.HashID > 0)
            {
                GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, groupInfo.HashID);
                if (groupKey != null)
                {
                    key = groupKey.Key;
                    encryptMethod = 9;
                    keyID = groupKey.HashID;
                }
            }

            GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(msgID);
            JsonObject jsonMessage = JsonNode.Parse(groupMessage.Msg) as JsonObject;
            JsonObject jsonObject = new JsonObject
            {
                { MqttConstants.REFER_MSG_TIME, CommonUtil.GetStringFromJson(jsonMessage, MqttConstants.REFER_MSG_TIME, "") },
                { MqttConstants.MSG, jsonMessage[MqttConstants.MSG].ToString() },
                { MqttConstants.REFER_MSG_ACCNT, CommonUtil.GetLongFromJson(jsonMessage, MqttConstants.REFER_MSG_ACCNT, 0L) },
                { MqttConstants.REFER_MSG_COUNT, jsonMessage[MqttConstants.REFER_MSG_COUNT].ToString() }
            };
            // The reply field is copied only when it is present and non-empty. Reply names are
            // added only when they are non-empty and not the string "1".
            if (jsonMessage[MqttConstants.CHAT_REPLY] != null && jsonMessage[MqttConstants.CHAT_REPLY].ToString() != String.Empty)
            {
                jsonObject.Add(MqttConstants.CHAT_REPLY, jsonMessage[MqttConstants.CHAT_REPLY].ToString());
                var names = CommonUtil.GetStringFromJson(jsonMessage, MqttConstants.CHAT_REPLY_NAMES, "");
                if (jsonMessage[MqttConstants.CHAT_REPLY_NAMES] != null && names.Length > 0 && !names.Equals("1"))
                {
                    jsonObject.Add(MqttConstants.CHAT_REPLY_NAMES, names);
                }
            }

            // GroupType 1 formats the education chat name and every other type formats the group
            // chat name. This choice changes the hash content key and so the derived AES inputs.
            string educationHash = groupInfo.GroupType == 1 ? string.Format(ContactManager.BASE_EDUCATION_CHAT_NAME,
                groupInfo.ID) : string.Format(ContactManager.BASE_GROUP_CHAT_NAME, groupInfo.ID);
            var myHashId = SecureUtil.CreateHashContentKey(educationHash, DataManager.GetInstance().GetAccount());

            var jsonInMsg = jsonObject.ToRelaxedJson();
            string[] keyResult = SecureUtil.KeyShuffle(key, myHashId);
            var encyptedMsg = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keyResult[0]),
                SecureUtil.ConvertHexStringToByte(keyResult[1]), jsonInMsg);


            // The outer box carries the stored message's ID, TrTime and ReadToDeleteTime, a new
            // UUID, the chosen encryptMethod and keyID, and the ciphertext with its hash ID. The
            // remaining numbers are fixed literals.
            return MqttMessage.CreateGroupMessageBox
                (CommonUtil.GetMyUserName(groupInfo, true), CommonUtil.GetMyDisplayName(groupInfo), groupMessage.ID, groupMessage.TrTime,
                8, CommonUtil.GetUUID(), encryptMethod, keyID, encyptedMsg, myHashId, 1,
                TimeUtil.GetCurrentMilliseconds(), groupMessage.ReadToDeleteTime, 1);
        }
    }
}
