/*
 * Decides how an incoming MQTT message, held as a JsonObject, is decrypted and passed on, and also
 * answers whether a message was sync-deleted or is a control message. checkMessageKey reads the
 * hash type and picks a key source for it: a group key by receiver number, a group key by sender
 * number, a stored contact key, or a post-quantum key. It then either decrypts KEY_DATA in place
 * and calls handleMessage, or records the failure and starts fetching the missing key. GetAESKey
 * asks the server for that key, using the getting-key map to hold back duplicate requests, unwraps
 * the key with the local RSA private key and stores it. It then decrypts this message and
 * re-decodes the stored failed messages.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Threading;
using static LorraRex.Mqtt.MqttMessage;
using Org.BouncyCastle.Asn1.Mozilla;

using System.Windows;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Windows.Media.Media3D;
using System.Web;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        /// <summary>
        /// 이미 목록에서 삭제된 메세지 또는 채팅방인지를 리턴함.
        /// </summary>
        /// <returns></returns>
        private bool IsSyncDeletedMessage(string receiver, JsonObject messageBoxTemp, bool checkDeletedRoom = true)
        {
            // messageId를 이용해 확인
            long messageId = CommonUtil.GetLongFromJson(messageBoxTemp, MqttMessage.KEY_MESSAGE_ID, -1L);
            // A missing message id reads as -1, so the per-message lookup runs only for ids of 0
            // or more.
            if (messageId >= 0)
            {
                if (DBManager.GetInstance().IsSyncDeletedMessage(messageId))
                {
                    return true;
                }
            }

            // Callers that pass false test only the message id and ignore room deletion.
            if (checkDeletedRoom)
            {
                // 채팅방 sync id를 이용해 확인
                long chatRoomId = CommonUtil.GetLongFromJson(messageBoxTemp, MqttMessage.KEY_SERVER_TIMESTAMP, 0L);
                // A receiver that starts with CHATROOM_PRIFIX loses its first 12 characters, and
                // the rest is appended to the chat room channel topic. Any other receiver is
                // appended whole to the contact channel topic.
                string receiverName = receiver.StartsWith(ConstantUtil.CHATROOM_PRIFIX) ? ConstantUtil.CHAT_ROOM_CHANNEL_TOPIC + receiver.Substring(12) : ConstantUtil.CONTACT_CHANNEL_TOPIC + receiver;
                if (DBManager.GetInstance().IsSyncDeletedChatroom(receiverName, chatRoomId))
                {
                    return true;
                }
            }

            // Neither the message id nor the room check matched.
            return false;
        }

        /// <summary>
        /// 메시지가 컨트롤 메시지인지 확인합니다.
        /// </summary>
        /// <param name="type">검사할 메시지의 타입입니다.</param>
        /// <returns>컨트롤 메시지일 경우 <c>true</c>, 일반적인 메시지일 경우 <c>false</c>.</returns>
        private bool isControlMessage(MqttMessage.MessageType type)
        {
            // Exactly four types count as control: save key, delete, edit and burn read time.
            return type == MqttMessage.MessageType.SAVE_KEY || type == MqttMessage.MessageType.DELETE || type == MqttMessage.MessageType.EDIT || type == MqttMessage.MessageType.BURN_READ_TIME;
        }

        /// <summary>
        /// 수신 확인 후 삭제가 필요한 메시지인지 확인합니다.
        /// </summary>
        /// <returns></returns>
        private bool isReadToDeleteMsg(JsonObject messageJObject)
        {
            bool ret = false;
            // A missing field, or a value of 0 or below, leaves the result false. The explicit int
            // cast reads the JSON number directly.
            if(messageJObject[MqttMessage.KEY_READ_TIME_TO_DELETE] != null && (int)messageJObject[MqttMessage.KEY_READ_TIME_TO_DELETE] > 0)
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Routes one received message by its hash type. It decrypts the message with a found key
        /// and hands it to handleMessage. Without a key, it saves the ciphertext (bot), or records
        /// a failure and starts a key fetch (AES, PQ).
        /// </summary>
        private void checkMessageKey(JsonObject messageJObject, string messageFrom, Contact receiverContact, long tempId, ChatRoom chatRoom, MqttMessage.MessageType type, string topic, string uuid)
        {
            // UNKOWN is kept when reading the field throws, because the exception is swallowed. A
            // missing field reads as 0 and is cast to the enum as it is.
            HashType messageHashType = HashType.UNKOWN;
            try
            {
                messageHashType = (HashType)CommonUtil.GetIntFromJson(messageJObject, MqttMessage.KEY_HASH_TYPE, 0);
            }
            catch (Exception e)
            {
            }

            // Any type outside these seven, including UNKOWN, ends processing here with nothing
            // saved, decoded or handled.
            if (messageHashType != HashType.NONE 
                && messageHashType != HashType.AES 
                && messageHashType != HashType.GROUP_AES 
                && messageHashType != HashType.BOT_AES 
                && messageHashType != HashType.BASE64 
                && messageHashType != HashType.SENDER_AES
                && messageHashType != HashType.TALLERA_PQ
                )
            {
                return;
            }

            // -1 marks an absent hash id. The 0 default is passed to the helper only when the
            // field exists.
            long hash_id = -1;
            if (messageJObject[MqttMessage.KEY_HASH_ID] != null)
            {
                hash_id = CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_HASH_ID, 0);
            }

            /**
             * 메시지를 복호화하기 위해 사용할 aes키를 가져온다.
             */
            ContactKey contactKey = null;
            // NONE and BASE64 need no key, so contactKey stays null for both and they skip the
            // missing-key branch below.
            if (messageHashType != MqttMessage.HashType.NONE)
            {
                if (messageHashType == MqttMessage.HashType.GROUP_AES)
                {
                    // The group key is found by the number taken from the receiver's account name.
                    // The remaining ContactKey fields are filled with zeros.
                    string aesKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(receiverContact.AccountName));
                    contactKey = new ContactKey(0, (int)MqttMessage.HashType.GROUP_AES, aesKey, 0, 0, 0);
                }
                else if (messageHashType == MqttMessage.HashType.SENDER_AES)
                {
                    // Same lookup as the group case, but keyed by the sender's number instead of
                    // the receiver's.
                    string aesKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(messageFrom));
                    contactKey = new ContactKey(0, (int)MqttMessage.HashType.SENDER_AES, aesKey, 0, 0, 0);
                }
                else if (messageHashType == MqttMessage.HashType.AES || messageHashType == MqttMessage.HashType.BOT_AES)
                {
                    // Key type 1 is used when the message came from this account, 2 when it came
                    // from someone else. The stored key is then looked up by receiver contact id,
                    // hash id and that type.
                    int keyType = 1;
                    if (!messageFrom.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        keyType = 2;
                    }
                    contactKey = DataManager.GetInstance().GetContactKey(receiverContact.ID, hash_id, keyType);
                }
                else if (messageHashType == MqttMessage.HashType.TALLERA_PQ)
                {
                    // When no PQ key is stored for this account name and hash id, contactKey stays
                    // null and the missing-key branch runs.
                    var pqkey = DataManager.GetInstance().GetContactPQKey(receiverContact.AccountName, hash_id);
                    if (pqkey != null)
                    {
                        contactKey = new ContactKey(pqkey, CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_PUBLIC_KEY, ""), receiverContact.ID);
                    }
                }
            }

            // GROUP_AES and SENDER_AES always build a ContactKey, so only AES, BOT_AES or
            // TALLERA_PQ can reach this branch.
            if (contactKey == null && messageHashType != MqttMessage.HashType.NONE && messageHashType != MqttMessage.HashType.BASE64)
            {
                if (messageHashType == MqttMessage.HashType.BOT_AES)
                {
                    // A bot message without a key is saved straight to the database, with its
                    // encrypted data, IV and BOT_AES hash type. No failure record is made and no
                    // key fetch starts.
                    LogUtil.GetInstance().Debug(typeof(MessageHandler), "메시지 저장 " + CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_MESSAGE_ID, 0).ToString());
                    DB.DBSchema.MessageType dbMessageType = GetDbMessageType(type);
                    long serverTimestamp = CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_SERVER_TIMESTAMP, 0);
                    DBManager.GetInstance().SaveMessage(
                        chatRoom.ID, 
                        (int)dbMessageType, 
                        (int)HashType.BOT_AES, 
                        CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_MESSAGE_ID, 0), 
                        messageFrom, 
                        CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_DATA, ""), 
                        serverTimestamp, 
                        hash_id, 
                        messageJObject[MqttMessage.KEY_IV].ToString(), 
                        CommonUtil.GetIntFromJson(messageJObject, MqttMessage.KEY_SEND_TYPE, 0),
                        false, 
                        CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_MESSAGE_ID, -1), 
                        CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_MESSAGE_ID, 0),
                        CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_CLIENT_TIMESTAMP, serverTimestamp), 
                        uuid,
                        CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_READ_TIME_TO_DELETE, 0),
                        CommonUtil.GetLongFromJson(messageJObject, MqttMessage.KEY_BURN_READ_TIME, -1),
                        -2,
                        CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                        CommonUtil.GetLongFromJson(messageJObject, KEY_PQ_DISCARD_KEY_IDX, 0),
                        -1
                        );
                }
                else if(messageHashType == MqttMessage.HashType.AES)
                {
                    // The failure is recorded first. Once GetAESKey obtains the key, it re-decodes
                    // such records through DecodeDecodeFailMessage.
                    handleFailMessage(messageJObject, messageFrom, receiverContact, tempId, chatRoom, type, hash_id, uuid);
                    GetAESKey(messageJObject, messageFrom, receiverContact, tempId, chatRoom, type, topic, uuid, hash_id);
                }
                else if (messageHashType == MqttMessage.HashType.TALLERA_PQ)
                {
                    handleFailMessage(messageJObject, messageFrom, receiverContact, tempId, chatRoom, type, hash_id, uuid);
                    // For PQ messages the missing key is requested through RedoHandler rather than
                    // GetAESKey.
                    RedoHandler.GetInstance().CheckGetEncapedKey(receiverContact, hash_id);
                }
            }
            else
            {
                // Every keyed type reaching this else has a non-null contactKey, so contactKey.Key
                // can be read. An empty group or sender key makes decodeMessage return false and
                // the message goes to handleFailMessage.
                if (messageHashType == MqttMessage.HashType.AES 
                    || messageHashType == MqttMessage.HashType.GROUP_AES || 
                    messageHashType == MqttMessage.HashType.SENDER_AES)
                {
                    // With TEST_DECODE_FAIL_MODE on, the || short-circuits and AES messages fail
                    // without a decryption attempt. Group and sender types still decrypt normally.
                    if((ConstantUtil.TEST_DECODE_FAIL_MODE && messageHashType == MqttMessage.HashType.AES) || 
                        !decodeMessage(contactKey.Key, messageJObject))
                    {
                        handleFailMessage(messageJObject, messageFrom, receiverContact, tempId, chatRoom, type, hash_id, uuid);
                        return;
                    }
                }
                else if(messageHashType == MqttMessage.HashType.BOT_AES)
                {
                    if (!decodeBotMessage(contactKey.Key, messageJObject))
                    {
                        handleFailMessage(messageJObject, messageFrom, receiverContact, tempId, chatRoom, type, hash_id, uuid);
                        return;
                    }
                }
                else if(messageHashType == MqttMessage.HashType.BASE64)
                {
                    // BASE64 has no failure path. A bad payload leaves KEY_DATA as an empty string
                    // and handling continues.
                    decodeBase64Message(messageJObject);
                }
                else if(messageHashType == MqttMessage.HashType.TALLERA_PQ)
                {
                    if (!decodeMessage(contactKey.Key, messageJObject))
                    {
                        handleFailMessage(messageJObject, messageFrom, receiverContact, tempId, chatRoom, type, hash_id, uuid);
                        return;
                    }
                }
             
                // Reached by NONE messages untouched and by every successful decode, with
                // plaintext now in KEY_DATA.
                handleMessage(messageJObject, messageFrom, receiverContact, chatRoom, type, topic, uuid);
            }
        }

        /// <summary>
        /// Fetches a missing AES key from the server for one sender, receiver and hash id. On
        /// success it stores the key, then handles this message and the stored failed messages it
        /// unlocks.
        /// </summary>
        private void GetAESKey(JsonObject messageJObject, string messageFrom, Contact receiverContact, long tempId, ChatRoom chatRoom, MqttMessage.MessageType type, string topic, string uuid, long hash_id)
        {
            // Deduplication key. For example, sender A, receiver account B and hash id 7 give
            // "A-B-7".
            string gettingKey = messageFrom + "-" + receiverContact.AccountName + "-" + hash_id.ToString();
            if (DataManager.GetInstance().GetGettingKeyMap().ContainsKey(gettingKey))
            {
                // 이미 키 받아오는 중이다.
                LogUtil.GetInstance().Debug(typeof(MessageHandler), "키 받아오는 중입니다." + receiverContact.AccountName + "-" + hash_id.ToString());
            }
            else
            {
                // 키 받아오기.
                DataManager.GetInstance().GetGettingKeyMap().Add(gettingKey, 0);
                AccountManager.GetInstance().GetChatKey(
                delegate (object data)
                {
                    // 키 받아오기 성공
                    JsonObject jObject = data as JsonObject;
                    // Only result code 1 is treated as success. A missing code reads as 0 and
                    // takes the else path.
                    int resultCode = CommonUtil.GetIntFromJson(jObject, ConstantUtil.KEY_RESULT_CODE, 0);

                    if (resultCode == 1)
                    {
                        try
                        {
                            // 받은 키를 로컬에 저장
                            var getKeyData = CommonUtil.GetJsonObjectFromJson(jObject, ConstantUtil.RESULT_CODE);
                            // The key, its timestamp and enc_type come from the nested result
                            // object. Any missing or mistyped field throws into the catch below.
                            var aesEncodedHex = getKeyData[ConstantUtil.RESULT_KEY].ToString();
                            var getHashType = (int)getKeyData["enc_type"];
                            long getServerTimestamp = (long)getKeyData[ConstantUtil.RESULT_TIMESTAMP];

                            // The fetched key is hex text encrypted for this account. The local
                            // RSA private key unwraps it, and the using block disposes the RSA
                            // object.
                            using (RSA rsaProvider = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey()))
                            {
                                string aesDecoded = SecureUtil.DecodeAESKey(aesEncodedHex, rsaProvider);
                                // An empty string from DecodeAESKey is the signal that unwrapping
                                // failed.
                                if (aesDecoded == "")
                                {
                                    DataManager.GetInstance().GetGettingKeyMap().Remove(gettingKey);
                                    LogUtil.GetInstance().Debug(typeof(MessageHandler), "키 디코딩 실패" + receiverContact.AccountName + "-" + hash_id.ToString());
                                    // 키 디코딩 실패.
                                    return;
                                }

                                // Same key type rule as in checkMessageKey, so the saved key is
                                // stored under the type that the later lookups use.
                                int keyType = 1;
                                if (!messageFrom.Equals(DataManager.GetInstance().GetAccount()))
                                {
                                    keyType = 2;
                                }
                                DBManager.GetInstance().SaveContactKey(receiverContact.ID, keyType, getServerTimestamp, aesDecoded);

                                // The key is re-read by hash id after saving, so decryption uses
                                // the stored form.
                                ContactKey contactKey = DataManager.GetInstance().GetContactKey(receiverContact.ID, hash_id, keyType);

                                // If even the current message fails, the method returns without
                                // retrying the stored failures or dispatching an event.
                                if (!decodeMessage(contactKey.Key, messageJObject))
                                {
                                    return;
                                }
                                handleMessage(messageJObject, messageFrom, receiverContact, chatRoom, type, topic, uuid);

                                // Decodes previously failed AES messages for this hash id with the
                                // new key. The last argument tells whether this account sent them.
                                List<DB.Data.Message> list = DBManager.GetInstance().DecodeDecodeFailMessage(hash_id, contactKey, (int)HashType.AES, chatRoom, messageFrom.Equals(DataManager.GetInstance().GetAccount()));
                                for (int i = 0; i < list.Count; i++)
                                {
                                    RedoHandler.GetInstance().handleDecodeMessage(list[i], receiverContact.AccountName, chatRoom);
                                }

                                // Notifies listeners about the single chat room. The alert flag is
                                // true only when the contact isn't muted and the sender isn't this
                                // account; string != compares by value.
                                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), (chatRoom.Contact.Mute == false && messageFrom != DataManager.GetInstance().GetAccount()));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the block is logged here, and the getting-key entry
                            // is left in place.
                            LogUtil.GetInstance().Error(typeof(MessageHandler), "키 디코딩 실패" + ex.Message);
                        }
                    }
                    else
                    {
                        DataManager.GetInstance().GetGettingKeyMap().Remove(gettingKey);
                        LogUtil.GetInstance().Debug(typeof(MessageHandler), "키 저장하기 실패" + receiverContact.AccountName + "-" + hash_id.ToString());
                        //키 저장하기 실패
                    }
                },
                delegate (Exception e)
                {
                    // A transport or request error clears the entry, so a later message can start
                    // a new fetch.
                    DataManager.GetInstance().GetGettingKeyMap().Remove(gettingKey);
                    LogUtil.GetInstance().Debug(typeof(MessageHandler), "키 요청 실패" + e.StackTrace + "-" +messageFrom + "-" + hash_id.ToString());
                    // 키 받아오기 실패.
                },
                DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), messageFrom, hash_id);
            }
        }

        /// <summary>
        /// base64로 인코딩 된 메시지를 디코딩한다.
        /// </summary>
        /// <param name="messageJObject">인코딩 된 메시지</param>
        private void decodeBase64Message(JsonObject messageJObject)
        {
            // Starting from an empty string means a decode exception writes "" into KEY_DATA
            // rather than the original text.
            string decodedText = "";
            string message = CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_DATA, "");
            try
            {
                decodedText = SecureUtil.DecodeBase64(message);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(MessageHandler), "디코딩 실패 " + e.StackTrace);
            }
            messageJObject[MqttMessage.KEY_DATA] = decodedText;
        }

        /// <summary>
        /// aes키를 이용해 메시지를 복호화 한다.
        /// 복호화에 성공하면 true 실패하면 false 리턴
        /// </summary>
        /// <param name="key">aes키</param>
        /// <param name="messageJObject">메시지</param>
        /// <returns></returns>
        private bool decodeMessage(string key, JsonObject messageJObject)
        {
            bool ret = false;

            // An empty key returns false without touching the message, which sends group and
            // sender messages with no key to handleFailMessage.
            if (key != string.Empty)
            {
                String iv = messageJObject[MqttMessage.KEY_IV].ToString();
                String message = CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_DATA, "");
                // KeyShuffle turns the stored key and the message IV into two hex strings. Index 0
                // becomes the AES key bytes and index 1 the IV bytes.
                string[] keyString = SecureUtil.KeyShuffle(key, iv);

                try
                {
                    message = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(keyString[0]), SecureUtil.ConvertHexStringToByte(keyString[1]), message);
                    // KEY_DATA is overwritten only after decryption succeeds, so a failed message
                    // keeps its ciphertext for a later re-decode.
                    messageJObject[MqttMessage.KEY_DATA] = message;
                    ret = true;
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MessageHandler), "복호화오류 :" + e.StackTrace);
                }
            }

            return ret;
        }

        /// <summary>
        /// aes키(로보에서 사용하는 키)를 이용해 메시지를 복호화 한다.
        /// 복호화에 성공하면 true 실패하면 false 리턴
        /// </summary>
        /// <param name="aesKey">로보에서 사용하는 aes키</param>
        /// <param name="messageJObject">메시지</param>
        /// <returns></returns>
        private bool decodeBotMessage(string aesKey, JsonObject messageJObject)
        {
            // Unlike decodeMessage there is no empty-key check. The hex key is used directly, and
            // the IV comes from the message's IV string through GetIV.
            bool ret = false;

            {
                String iv = messageJObject[MqttMessage.KEY_IV].ToString();
                String message = CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_DATA, "");

                try
                {
                    byte[] keyBytes = SecureUtil.ConvertHexStringToByte(aesKey);
                    byte[] ivBytes = SecureUtil.GetIV(iv);

                    message = SecureUtil.DecryptAESMessage(keyBytes, ivBytes, message);
                    messageJObject[MqttMessage.KEY_DATA] = message;
                    // Any conversion or decryption exception is caught, so a bad key or IV yields
                    // false and KEY_DATA stays unchanged.
                    ret = true;
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MessageHandler), "복호화오류: " + e.StackTrace);
                }
            }

            return ret;
        }
    }
}
