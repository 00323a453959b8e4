/*
 * Gets the key needed to decrypt one batch of incoming direct messages, then calls DoAskKeys again
 * so the next pending batch is handled. Both methods share the same working collections.
 * needDecodeList maps a key identifier to messages still waiting. handledList gathers non-edit
 * messages by ID, and editedList gathers EDIT messages separately. DoGetEncapedKey asks the server
 * for the receiver's encapsulated key. DoGetBotChatKey sends the local public key to obtain a bot
 * chat key and saves it. On each callback path, including request errors, the batch's entry is
 * removed from needDecodeList before DoAskKeys runs, so the same batch is not picked again.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using static LorraRex.Mqtt.MqttMessage;

namespace LorraRex.Mqtt.Handler {
    internal partial class MessageHandler {

        /// <summary>
        /// Requests the receiver's encapsulated key; the callbacks do the rest. The batch is
        /// decrypted only when a key comes back whose PQKeyVersion equals hash_id. Otherwise every
        /// message is filed undecoded with STATUS 1, unless it already has a status.
        /// </summary>
        private void DoGetEncapedKey(Dictionary<string, List<JsonObject>> needDecodeList, string messageFrom, long hash_id, List<JsonObject> msgList, string gettingKey, Dictionary<long, JsonObject> handledList, List<JsonObject> deletedList, List<JsonObject> editedList, List<JsonObject> reminderMsgList, Contact receiverContact, ChatRoom chatRoom) {
            AccountManager.GetInstance().GetEncapedKey((object data) => {
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), "GetEncapedKey >> " + (data as JsonObject).ToRelaxedJson());
                var jsonObject = data as JsonObject;
                // RESULT defaults to 1 when it is missing, so a reply without it is treated as a
                // successful key fetch.
                int getPQKeyResult = CommonUtil.GetIntFromJson(jsonObject, Tags.RESULT, 1);
                if (getPQKeyResult == 1) {
                    var contactPQKey = SendMessageManager.HandleGetEncapedKey(jsonObject, receiverContact);
                    // A null key, or a version other than hash_id, makes the whole batch fall
                    // back. For example, hash_id 5 with a returned version of 4 leaves every
                    // message undecoded.
                    if (contactPQKey == null || contactPQKey.PQKeyVersion != hash_id) {
                        foreach (var message in msgList) {
                            if (message[Tags.STATUS] == null) {
                                message.Add(Tags.STATUS, 1);
                            }
                            // A missing MESSAGE_TYPE reads as -88. That is not EDIT, so such a
                            // message goes to handledList.
                            var type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                            if (type == MessageType.EDIT) {
                                editedList.Add(message);
                            } else {
                                long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                                // handledList is keyed by message ID. When an ID repeats, the
                                // first message is kept and later ones are dropped, and
                                // handleScheduleFileKeys runs only for the kept one.
                                if (!handledList.ContainsKey(key)) {
                                    handleScheduleFileKeys(type, message);
                                    handledList.Add(key, message);
                                }
                            }
                        }
                        needDecodeList.Remove(gettingKey);
                        DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                    } else {
                        foreach (var message in msgList) {
                            // Each message gets its own ContactKey, built from the fetched key and
                            // the message's KEY field. A failed decode sets STATUS 1 when no
                            // status is present, but the message is still filed.
                            var contactKey = new ContactKey(contactPQKey, CommonUtil.GetStringFromJson(message, Tags.KEY), receiverContact.ID);
                            if (!decodeMessage(contactKey.Key, message)) {
                                if (message[Tags.STATUS] == null) {
                                    message.Add(Tags.STATUS, 1);
                                }
                            }
                            var messageType = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                            if (messageType == MessageType.EDIT) {
                                editedList.Add(message);
                            } else {
                                // Note and album types need a second decode through DecodeNoteMsg.
                                // If that fails, the message is logged and skipped by the
                                // continue, so it reaches neither list. These types also skip
                                // handleScheduleFileKeys.
                                switch(messageType) {
                                    case MessageType.CREATE_NOTE:
                                    case MessageType.ADD_ALBUM_PHOTO:
                                    case MessageType.DELETE_ALBUM_PHOTO:
                                    case MessageType.DELETE_ALBUM:
                                    case MessageType.CHANGE_ALBUM_NAME:
                                    case MessageType.CHANGE_ALBUM_COVER:
                                    if (!DecodeNoteMsg(message)) {
                                        LogUtil.GetInstance().Debug(typeof(MessageHandler), "DecodeNoteMsg NO outerEncKeyVersion >> " + message.ToRelaxedJson());
                                        continue;
                                    } else {
                                        long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                                        if (!handledList.ContainsKey(key)) {
                                            handledList.Add(key, message);
                                        }
                                    }
                                    break;
                                    default:
                                        long k = CommonUtil.GetLongFromJson(message, Tags.ID);
                                        if (!handledList.ContainsKey(k)) {
                                            handleScheduleFileKeys(messageType, message);
                                            handledList.Add(k, message);
                                        }
                                    break;
                                }
                            }    
                        }
                        needDecodeList.Remove(gettingKey);
                        DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                    }
                } else {
                    // A reply with a RESULT other than 1 takes the same fallback as a version
                    // mismatch.
                    foreach (var message in msgList) {
                        if (message[Tags.STATUS] == null) {
                            message.Add(Tags.STATUS, 1);
                        }
                        var type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                        if (type == MessageType.EDIT) {
                            editedList.Add(message);
                        } else {
                            long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                            if (!handledList.ContainsKey(key)) {
                                handleScheduleFileKeys(type, message);
                                handledList.Add(key, message);
                            }
                        }
                    }
                    needDecodeList.Remove(gettingKey);
                    DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                }
            }, (Exception e) => {
                // A failed request is treated the same way, so the batch is still filed and
                // removed from needDecodeList.
                foreach (var message in msgList) {
                    if (message[Tags.STATUS] == null) {
                        message.Add(Tags.STATUS, 1);
                    }
                    var type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                    if (type == MessageType.EDIT) {
                        editedList.Add(message);
                    } else {
                        long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                        if (!handledList.ContainsKey(key)) {
                            handleScheduleFileKeys(type, message);
                            handledList.Add(key, message);
                        }
                    }
                }
                needDecodeList.Remove(gettingKey);
                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), receiverContact.AccountName);
        }

        /// <summary>
        /// Obtains the bot chat key for hash_id by sending the local public key. The key is stored
        /// for the receiver and the batch is decrypted with it. Any failure files the messages
        /// undecoded with STATUS 1, unless a status is already set.
        /// </summary>
        private void DoGetBotChatKey(Dictionary<string, List<JsonObject>> needDecodeList, string messageFrom, long hash_id, List<JsonObject> msgList, string gettingKey, Dictionary<long, JsonObject> handledList, List<JsonObject> deletedList, List<JsonObject> editedList, List<JsonObject> reminderMsgList, Contact receiverContact, ChatRoom chatRoom) {
            string publicKey = DataManager.GetInstance().GetSetting(SettingKeys.PublicKey);
            // Without a stored public key no request is made. The batch is filed through
            // AddToHandledList and processing moves on to the next batch.
            if (publicKey == String.Empty) {
                foreach (var message in msgList) {
                    if (message[Tags.STATUS] == null) {
                        message.Add(Tags.STATUS, 1);
                    }
                    AddToHandledList((MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88), message, handledList, editedList);
                }
                needDecodeList.Remove(gettingKey);
                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                return;
            }
            // The stored key is wrapped in BEGIN and END markers before it is sent as a request
            // argument.
            publicKey = "---BEGIN PUBLICKEY---" + publicKey + "---END PUBLICKEY---";
            AccountManager.GetInstance().GetBotChatKey((object data) => {
                var jsonObject = data as JsonObject;
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), "GetBotChatKey >> " + jsonObject.ToRelaxedJson());
                int result = int.Parse(jsonObject[Tags.RESULT].ToString());
                if (result == 1) {
                    string encKey = jsonObject[Tags.KEY].ToString();
                    // DecodeBotChatKey turns the returned KEY into the chat key. An empty result
                    // counts as failure and takes the undecoded path.
                    string encodedKey = DecodeBotChatKey(encKey);
                    if (encodedKey.Length > 0) {
                        // The decoded key is saved twice for the receiver under hash_id, with 1
                        // and 2 as the second argument. Both saves happen before any message is
                        // decoded.
                        DBManager.GetInstance().SaveContactKey(receiverContact.ID, 1, hash_id, encodedKey);
                        DBManager.GetInstance().SaveContactKey(receiverContact.ID, 2, hash_id, encodedKey);
                        foreach (var message in msgList) {
                            // Messages are decoded directly with the chat key. Unlike the
                            // encapsulated-key path, note and album types get no second decode
                            // step here.
                            if (!decodeBotMessage(encodedKey, message)) {
                                if (message[Tags.STATUS] == null) {
                                    message.Add(Tags.STATUS, 1);
                                }
                            }

                            var messageType = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                            if (messageType == MessageType.EDIT) {
                                editedList.Add(message);
                            } else {
                                long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                                if (!handledList.ContainsKey(key)) {
                                    handleScheduleFileKeys(messageType, message);
                                    handledList.Add(key, message);
                                }
                            }
                        }
                        needDecodeList.Remove(gettingKey);
                        DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                    } else {
                        foreach (var message in msgList) {
                            if (message[Tags.STATUS] == null) {
                                message.Add(Tags.STATUS, 1);
                            }
                            var type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                            if (type == MessageType.EDIT) {
                                editedList.Add(message);
                            } else {
                                long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                                if (!handledList.ContainsKey(key)) {
                                    handleScheduleFileKeys(type, message);
                                    handledList.Add(key, message);
                                }
                            }
                        }
                        needDecodeList.Remove(gettingKey);
                        DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                    }
                } else {
                    // Any RESULT other than 1 files the batch undecoded, the same way as an empty
                    // decoded key.
                    foreach (var message in msgList) {
                        if (message[Tags.STATUS] == null) {
                            message.Add(Tags.STATUS, 1);
                        }
                        var type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                        if (type == MessageType.EDIT) {
                            editedList.Add(message);
                        } else {
                            long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                            if (!handledList.ContainsKey(key)) {
                                handleScheduleFileKeys(type, message);
                                handledList.Add(key, message);
                            }
                        }
                    }
                    needDecodeList.Remove(gettingKey);
                    DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                }
            }, (Exception error) => {
                // A request error takes the same undecoded path and still moves on to the next
                // batch.
                foreach (var message in msgList) {
                    if (message[Tags.STATUS] == null) {
                        message.Add(Tags.STATUS, 1);
                    }
                    var type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(message, Tags.MESSAGE_TYPE, -88);
                    if (type == MessageType.EDIT) {
                        editedList.Add(message);
                    } else {
                        long key = CommonUtil.GetLongFromJson(message, Tags.ID);
                        if (!handledList.ContainsKey(key)) {
                            handleScheduleFileKeys(type, message);
                            handledList.Add(key, message);
                        }
                    }
                }
                needDecodeList.Remove(gettingKey);
                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), receiverContact.UserId, hash_id, publicKey);
        }
    }
}
