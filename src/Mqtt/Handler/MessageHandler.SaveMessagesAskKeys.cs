/*
 * Merges edit and delete notifications into a batch of received messages, then saves the batch and
 * updates the chat's read state. DoAskKeys handles one sender entry of needDecodeList per call. It
 * drops empty entries and recurses; for a non-empty list it hands off to one of three key-fetch
 * methods, chosen by the hash type of the list's first message. When no entries remain it calls
 * SaveHandledMessages. That method applies edits and then deletions, either in memory to
 * handledList or directly to stored records. It then persists the batch, updates read and burn
 * times, handles reminders and refreshes the chat room.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        /// <summary>
        /// Mutates handledList in place. receiverContact and chatRoom are dereferenced with the
        /// null-forgiving operator, so a null argument throws a NullReferenceException partway
        /// through, after the batch has already been saved.
        /// </summary>
        private void SaveHandledMessages(Dictionary<long, JsonObject> handledList, List<JsonObject> deletedList, List<JsonObject> editedList, List<JsonObject> reminderMsgList, Contact? receiverContact, ChatRoom? chatRoom)
        {
            foreach(JsonObject editedMsg in editedList)
            {
                // An exception while applying one edit is swallowed, and the loop moves on to the
                // next edit.
                try
                {
                    // An entry without a positive global ID cannot be matched to any message, so
                    // it is skipped.
                    long globalID = CommonUtil.GetLongFromJson(editedMsg, MessageKeyConstant.GLOBAL_ID, 0);
                    if (globalID <= 0)
                    {
                        continue;
                    }
                    
                    // A message in the current batch is not stored yet, so the edit overwrites its
                    // fields in memory and the batch save writes the edited version.
                    if (handledList.ContainsKey(globalID))
                    {
                        JsonObject msgDetail = handledList[globalID];
                        msgDetail[MqttMessage.KEY_DATA] = CommonUtil.GetStringFromJson(editedMsg, MqttMessage.KEY_DATA, "");
                        msgDetail["send_ct"] = CommonUtil.GetStringFromJson(editedMsg, "send_ct", "");
                        msgDetail["cont_type"] = CommonUtil.GetIntFromJson(editedMsg, "cont_type", 0);
                        msgDetail["msg_id"] = CommonUtil.GetLongFromJson(editedMsg, "msg_id", 0);
                        msgDetail["svr_time"] = CommonUtil.GetLongFromJson(editedMsg, "svr_time", 0);
                        // is_r is set to 1 only when missing; an existing value is kept.
                        if (msgDetail["is_r"] == null)
                        {
                            msgDetail.Add("is_r", 1);
                        }
                    }
                    else
                    {
                        // The third argument passed to EditMessage is derived from is_r: 0 gives
                        // 11, and any other value, such as 1, gives -2.
                        int isReceive = CommonUtil.GetIntFromJson(editedMsg, "is_r", 0) == 0 ? 11 : -2;
                        Message? message = DBManager.GetInstance().GetMessageByGlobalID(globalID);
                        if(message != null)
                        {
                            DBManager.GetInstance().EditMessage(message.ID, CommonUtil.GetIntFromJson(editedMsg, MessageKeyConstant.HASH_TYPE, 0), isReceive, CommonUtil.GetStringFromJson(editedMsg, MqttMessage.KEY_DATA, ""),CommonUtil.GetLongFromJson(editedMsg, MqttMessage.KEY_SERVER_TIMESTAMP, 0), CommonUtil.GetStringFromJson(editedMsg, MessageKeyConstant.HASH_CONTENT_KEY, ""), CommonUtil.GetLongFromJson(editedMsg, MessageKeyConstant.HASH_ID, 0));
                        }
                        else
                        {
                            // The message is neither in the batch nor stored, so the edit
                            // notification itself is queued into handledList under its global ID.
                            editedMsg["cont_type"] = globalID;
                            editedMsg.Add("is_r", 1);
                            editedMsg["msg_id"] = CommonUtil.GetLongFromJson(editedMsg, "msg_id", 0);
                            handledList.Add(globalID, editedMsg);
                        }
                    }
                }
                catch (Exception ex) { } 
            }

            foreach (JsonObject msgDetail in deletedList)
            {
                try
                {
                    // Each delete notification carries a del_ids array whose objects name the
                    // target in msg_id; any exception abandons the rest of that notification's
                    // IDs.
                    JsonArray deleteIDArray = CommonUtil.GetJArrayFromJson(msgDetail, "del_ids");
                    foreach (JsonObject deleteIDObject in deleteIDArray)
                    {
                        long globalID = CommonUtil.GetLongFromJson(deleteIDObject, "msg_id", 0);
                        if (globalID <= 0)
                        {
                            continue;
                        }

                        // A batch entry is kept rather than removed: its data is cleared and its
                        // type set to delete, so the batch save stores it as deleted.
                        if (handledList.ContainsKey(globalID))
                        {
                            JsonObject handledDetail = handledList[globalID];
                            handledDetail[MqttMessage.KEY_DATA] = "";
                            handledDetail[MessageKeyConstant.TYPE] = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE;
                        }
                        else
                        {
                            // A stored message is marked deleted and its local files are checked
                            // for removal.
                            Message? message = DBManager.GetInstance().GetMessageByGlobalID(globalID);
                            if(message != null)
                            {
                                DBManager.GetInstance().SetMessageDelete(message.ID, 0, globalID);
                                CommonUtil.CheckDeleteFiles(message);
                            }
                            else
                            {
                                // If the ID matches no message, it is tried as a single album
                                // media item.
                                AlbumMediaData? mediaData = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(globalID);
                                if (mediaData != null)
                                {
                                    DBManager.GetInstance().SetAlbumMediaDelete(mediaData.ID, 0, mediaData.GlobalID, false);
                                    CommonUtil.CheckDeleteFiles(mediaData);
                                    // A media item's AlbumId is looked up as the unique ID of the
                                    // message that holds it.
                                    Message? mediaMessage = DBManager.GetInstance().GetMessageByUniqueID(mediaData.AlbumId);
                                    if (mediaMessage != null && mediaMessage.AlbumMedias.Count == 0)
                                    {
                                        // 如果该媒体消息里没有消息了,那就需要把该媒体消息也删除。
                                        DBManager.GetInstance().SetMessageDelete(mediaMessage.ID, 0, 0);
                                    }
                                }
                                else
                                {
                                    // An unknown ID becomes a new batch entry, with missing fields
                                    // filled from the parent notification. send_ct is first taken
                                    // from the item's own creation_time.
                                    if (deleteIDObject["partner_id"] == null)
                                    {
                                        deleteIDObject.Add("partner_id", CommonUtil.GetStringFromJson(msgDetail, "partner_id", ""));
                                    }
                                    if (deleteIDObject["send_ct"] == null)
                                    {
                                        deleteIDObject.Add("send_ct", CommonUtil.GetStringFromJson(deleteIDObject, "creation_time", ""));
                                    }
                                    if (deleteIDObject["send_ct"] == null)
                                    {
                                        deleteIDObject.Add("send_ct", CommonUtil.GetStringFromJson(msgDetail, "send_ct", ""));
                                    }
                                    if (deleteIDObject["cont_type"] == null)
                                    {
                                        deleteIDObject.Add("cont_type", CommonUtil.GetStringFromJson(msgDetail, "cont_type", ""));
                                    }
                                    if (deleteIDObject["svr_time"] == null)
                                    {
                                        deleteIDObject.Add("svr_time", CommonUtil.GetStringFromJson(msgDetail, "svr_time", ""));
                                    }
                                    
                                    // The ContainsKey check above ensures this Add never hits an
                                    // existing key. A repeated ID later in the same batch takes
                                    // the in-batch branch instead.
                                    handledList.Add(globalID, deleteIDObject);
                                }
                            }
                        }
                    }
                }
                catch(Exception ex) { }
            }
            // Runs only after every edit and delete has been merged, so the saved batch reflects
            // both. deletedList is also recorded separately as notifications.
            DBManager.GetInstance().SaveHandledMessages(handledList, chatRoom);
            // 记录删除的消息({删除他人的消息,或者针对合并转发消息的删除,及不会删除数据库里的信息只记录信息} )
            DBManager.GetInstance().SaveDeleteNotifications(deletedList, chatRoom);

            // 如果不是阅后即焚的，并且在自焚表里有对应消息，自焚表里相对应的消息阅读时间
            if (!receiverContact!.IsSecretBase() && DataManager.GetInstance().SyncReadMap().ContainsKey(string.Format("s_{0}", receiverContact.AccountName)))
            {
                // The sync map key is "s_" plus the account name; for example, account alice gives
                // "s_alice".
                long readTime = DataManager.GetInstance().SyncReadMap()[string.Format("s_{0}", receiverContact.AccountName)];
                int updateRow = DBManager.GetInstance().UpdateSelfMessageRead(receiverContact!.AccountName, readTime);
                // The burn time is updated only when at least one self-destruct row actually
                // received the read time.
                if (updateRow > 0)
                {
                    SyncManager.GetInstance().UpdateBurnTime(receiverContact!.AccountName, receiverContact.AccountName, readTime);
                }
            }

            // For bot accounts, messages are marked read up to the svr_time of the last value the
            // dictionary enumerates, or 0 if that field is missing.
            if (receiverContact!.IsBotAccount())
            {
                if (handledList.Count > 0)
                {
                    // If handledList is empty, this step is skipped.
                    DBManager.GetInstance().UpdateMessageRead(receiverContact!.AccountName, CommonUtil.GetLongFromJson(handledList.Values.Last(), "svr_time", 0));
                }
            }

            // 处理提醒@消息
            HandleReminderMsgList(reminderMsgList, false);

            // Refreshed after all saves, so the last message shown reflects edits and deletions
            // from this batch.
            chatRoom!.RefreshLastMessage();
            MqttEvent.GetInstance().DispatchChatRoomLoaded(0, chatRoom!.ID);
            // Set only when every step above succeeds; an exception earlier leaves the flag
            // unchanged.
            this.isCurrentSaved = true;
        }

        /// <summary>
        /// needDecodeList maps a sender key to the messages that need that key. Each call handles
        /// one entry, and the remaining arguments pass through unchanged to the final
        /// SaveHandledMessages.
        /// </summary>
        private void DoAskKeys(Dictionary<string, List<JsonObject>> needDecodeList, Dictionary<long, JsonObject> handledList, List<JsonObject> deletedList, List<JsonObject> editedList, List<JsonObject> reminderMsgList, Contact? receiverContact, ChatRoom? chatRoom)
        {
            string? accountName = null;
            // Takes the first key in enumeration order.
            foreach (KeyValuePair<string, List<JsonObject>> entry in needDecodeList)
            {
                accountName = entry.Key;
                break;
            }
            // An empty dictionary is the end of the chain.
            if (accountName == null)
            {
                // 消息无需解码，直接处理
                SaveHandledMessages(handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                return;
            }

            List<JsonObject> toAskList = needDecodeList[accountName];
            // A null or empty list is removed before recursing. Each recursion removes one entry,
            // so the chain ends when the dictionary is empty.
            if(toAskList == null || toAskList.Count == 0)
            {
                needDecodeList.Remove(accountName);
                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
                return;
            }

            // The account, hash ID and hash type of the first message stand for the whole list.
            string senderAccount = CommonUtil.GetStringFromJson(toAskList[0], MessageKeyConstant.ACCOUNT, "");
            long globalID = CommonUtil.GetLongFromJson(toAskList[0], ApiContext.MQTT_SESSION_HASH_ID, 0);
            MqttMessage.HashType hashType = (MqttMessage.HashType)CommonUtil.GetIntFromJson(toAskList[0], "hash_type", 0);
            // For any hash type other than these three, no method is called and nothing is saved
            // from here.
            if (hashType == MqttMessage.HashType.AES)
            {
                DoGetChatKey(needDecodeList, senderAccount, globalID, toAskList, accountName, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }
            else if (hashType == MqttMessage.HashType.BOT_AES)
            {
                DoGetBotChatKey(needDecodeList, senderAccount, globalID, toAskList, accountName, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }
            else if (hashType == MqttMessage.HashType.TALLERA_PQ)
            {
                DoGetEncapedKey(needDecodeList, senderAccount, globalID, toAskList, accountName, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }
        }

    }
}
