/*
 * Completes a batch of group messages before they are stored in bulk. handledList, keyed by global
 * message id, holds the entries already pending for this batch. Edits are applied first, and then
 * deletes, so a delete of a message edited in the same batch leaves it marked as deleted. Each
 * edit or delete either changes a pending entry, updates an existing database row, or adds a new
 * pending entry. After the bulk save the method stores delete notifications, applies the group's
 * read-sync mark, handles reminders, recomputes the group's last message and raises the
 * chat-room-loaded event.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        private void SaveHandledGroupMessages(Dictionary<long, JsonObject> handledList, List<JsonObject> deletedList, 
            List<JsonObject> editedList, List<JsonObject> reminderMsgList, GroupInfo groupInfo, String myUserName)
        {
            // Each edit record has its own try block, so an exception drops only that record and
            // the loop moves on to the next one.
            foreach(JsonObject obj in editedList)
            {
                try
                {
                    long messageID = CommonUtil.GetLongFromJson(obj, MessageKeyConstant.GLOBAL_ID, 0);
                    // Records whose global id is missing or not positive cannot be matched to
                    // anything and are skipped.
                    if (messageID <= 0)
                    {
                        continue;
                    }

                    // An edit to a message that is still pending in this batch is merged into its
                    // pending object, so the bulk save writes the edited text, attach, country
                    // code, edit time and action. The reaction is set to 1 only when the entry has
                    // none.
                    if (handledList.ContainsKey(messageID))
                    {
                        JsonObject requestObj = handledList[messageID];
                        requestObj[MqttMessage.KEY_DATA] = CommonUtil.GetStringFromJson(obj, MqttMessage.KEY_DATA, "");
                        requestObj["attach"] = CommonUtil.GetStringFromJson(obj, "attach", "");
                        requestObj["countryCode"] = CommonUtil.GetIntFromJson(obj, "countryCode", 0);
                        requestObj[CommonConstant.JSON_KEY_editTime] = CommonUtil.GetLongFromJson(obj, CommonConstant.JSON_KEY_editTime, 0);
                        requestObj["action"] = CommonUtil.GetLongFromJson(obj, CommonConstant.JSON_KEY_action, 0);
                        if (requestObj["reaction"] == null)
                        {
                            requestObj.Add("reaction", 1);
                        }
                    }
                    else
                    {
                        // A reaction of 0 or none on the edit record maps to 11, and any other
                        // value maps to -2. The result is passed only to EditGroupMessage for rows
                        // that are already stored.
                        int reaction = CommonUtil.GetIntFromJson(obj, "reaction", 0) == 0 ? 11 : -2;
                        GroupMessage item = DBManager.GetInstance().GetGroupMessageByGlobalID(messageID);
                        if (item != null)
                        {
                            DBManager.GetInstance().EditGroupMessage(item.ID, CommonUtil.GetIntFromJson(obj, MessageKeyConstant.HASH_TYPE, 0), reaction,
                                CommonUtil.GetStringFromJson(obj, MqttMessage.KEY_DATA, ""), CommonUtil.GetLongFromJson(obj, MqttMessage.KEY_SERVER_TIMESTAMP, 0),
                                CommonUtil.GetStringFromJson(obj, MessageKeyConstant.HASH_CONTENT_KEY, ""), CommonUtil.GetLongFromJson(obj, MessageKeyConstant.HASH_ID, 0));
                        }
                        else
                        {
                            // An edit for a message that is neither pending nor stored is queued
                            // as a new entry keyed by its global id, with msgId set, reaction 1
                            // and a checksum copied from editTime. Because Add is used, an edit
                            // record that already carries a reaction key throws here and is
                            // dropped by the catch.
                            obj[CommonConstant.JSON_KEY_msgId] = messageID;
                            obj.Add("reaction", 1);
                            obj[CommonConstant.JSON_KEY_checksum] = CommonUtil.GetLongFromJson(obj, CommonConstant.JSON_KEY_editTime, 0);
                            handledList.Add(messageID, obj);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            // Each delete record carries an array of message ids, and deleteType 1 marks a system
            // delete. A missing ids array makes the inner loop throw, which drops the whole
            // record.
            foreach(JsonObject obj in deletedList)
            {
                try
                {
                    bool isSystemDelete = CommonUtil.GetIntFromJson(obj, CommonConstant.JSON_KEY_deleteType, 0) == 1;
                    JsonArray arr = CommonUtil.GetJArrayFromJson(obj, CommonConstant.JSON_KEY_ids);
                    foreach(JsonObject subObj in arr)
                    {
                        long messageID = CommonUtil.GetLongFromJson(subObj, CommonConstant.JSON_KEY_msgId, 0);
                        if (messageID <= 0)
                        {
                            continue;
                        }

                        // For a system delete the extra text is the serialized object with
                        // systemDelete set to 1. Otherwise it is an empty string, and that empty
                        // value overwrites the data of a pending entry.
                        string extraText="";
                        if(isSystemDelete)
                        {
                            JsonObject extra = new JsonObject
                            {
                                [CommonConstant.JSON_KEY_systemDelete] = 1
                            };
                            extraText = extra.ToString();
                        }

                        // A delete of a message still pending in this batch rewrites the pending
                        // entry into a delete-type record, so the bulk save stores the deletion
                        // rather than the original content.
                        if (handledList.ContainsKey(messageID))
                        {
                            JsonObject requestObj = handledList[messageID];
                            requestObj[MqttMessage.KEY_DATA] = extraText;
                            requestObj[MessageKeyConstant.TYPE] = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE;
                        }
                        else
                        {
                            GroupMessage message = DBManager.GetInstance().GetGroupMessageByGlobalID(messageID);
                            if (message != null)
                            {
                                // Stored rows with MsgType 400 are left unchanged. Other rows are
                                // marked deleted, and then their files go through
                                // CheckDeleteFiles.
                                if (message.MsgType != 400)
                                {
                                    DBManager.GetInstance().SetGroupMessageDelete(message.ID, isSystemDelete ? 1 : 0, messageID, isSystemDelete);
                                    CommonUtil.CheckDeleteFiles(message);
                                }
                            }
                            else
                            {
                                // An id that is not a stored group message is looked up as album
                                // media. The matching media item is marked deleted and its files
                                // are checked.
                                AlbumMediaData albumMediaData = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(messageID);
                                if(albumMediaData != null)
                                {
                                    DBManager.GetInstance().SetAlbumMediaDelete(albumMediaData.ID, isSystemDelete ? 1 : 0, albumMediaData.GlobalID, isSystemDelete);
                                    CommonUtil.CheckDeleteFiles(albumMediaData);

                                    // The album's parent message is found through the media's
                                    // AlbumId used as a unique id. When its AlbumMedias count is
                                    // zero, the parent itself is marked deleted with a global id
                                    // of 0.
                                    GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(albumMediaData.AlbumId);
                                    if(groupMessage != null && groupMessage.AlbumMedias.Count == 0)
                                    {
                                        DBManager.GetInstance().SetGroupMessageDelete(groupMessage.ID, isSystemDelete ? 1 : 0, 0, isSystemDelete);
                                    }
                                }
                                else
                                {
                                    // An id that is unknown everywhere is queued as a new entry
                                    // from the sub-object. Missing checksum, action, msgId and
                                    // editTime values are filled from the enclosing delete record
                                    // where possible, and for a system delete the extra text is
                                    // stored as attach.
                                    if (subObj[CommonConstant.JSON_KEY_checksum] == null)
                                    {
                                        subObj.Add(CommonConstant.JSON_KEY_checksum, CommonUtil.GetStringFromJson(obj, CommonConstant.JSON_KEY_checksum, ""));
                                    }
                                    if (subObj[CommonConstant.JSON_KEY_action] == null)
                                    {
                                        subObj.Add(CommonConstant.JSON_KEY_action, CommonUtil.GetStringFromJson(subObj, CommonConstant.JSON_KEY_action, ""));
                                    }
                                    if (subObj[CommonConstant.JSON_KEY_action] == null)
                                    {
                                        subObj.Add(CommonConstant.JSON_KEY_action, CommonUtil.GetStringFromJson(obj, CommonConstant.JSON_KEY_action, ""));
                                    }
                                    if (subObj[CommonConstant.JSON_KEY_msgId] == null)
                                    {
                                        subObj.Add(CommonConstant.JSON_KEY_msgId, CommonUtil.GetStringFromJson(obj, CommonConstant.JSON_KEY_msgId, ""));
                                    }
                                    if (subObj[CommonConstant.JSON_KEY_editTime] == null)
                                    {
                                        subObj.Add(CommonConstant.JSON_KEY_editTime, CommonUtil.GetStringFromJson(obj, CommonConstant.JSON_KEY_editTime, ""));
                                    }

                                    if (isSystemDelete)
                                    {
                                        subObj.Add("attach", extraText);
                                    }

                                    handledList.Add(messageID, subObj);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            // The bulk save must come after both loops so that all merges are included. Delete
            // notifications are built from the raw deletedList, not from handledList.
            DBManager.GetInstance().SaveHandledGroupMessages(handledList, groupInfo, myUserName);
            DBManager.GetInstance().SaveGroupDeleteNotifications(deletedList, groupInfo, myUserName);

            // Groups of type 1 use the mobot read key and all other groups use the regular one,
            // each formatted with the group id.
            string key = String.Format(groupInfo.GroupType == 1 ? CommonConstant.CACHE_MOBOT_GROUP_MAX_READ_KEY : CommonConstant.CACHE_GROUP_MAX_READ_KEY, groupInfo.ID);
            if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
            {
                long maxRead = DataManager.GetInstance().SyncReadMap()[key];
                // Messages up to maxRead are marked read. The burn time is updated only when that
                // changed at least one row.
                int readCount = DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, maxRead, myUserName);
                if (readCount > 0)
                {
                    DBManager.GetInstance().UpdateGroupBurnTime(groupInfo.ID, maxRead, true);
                }
            }   

            // The last message is recomputed only after all writes, so deletions and new rows are
            // reflected. An empty group stores -1 for both the id and the time, and the cache,
            // groupInfo.LastMsgID and the loaded event all use the same result.
            HandleReminderMsgList(reminderMsgList, true);
            GroupMessage lastMsg = DBManager.GetInstance().GetLastGroupMessage(groupInfo.ID);
            DBManager.GetInstance().UpdateGroupLastMessageID(groupInfo.ID, lastMsg == null ? -1 : lastMsg.ID , lastMsg == null ? -1 : lastMsg.ServerTime);

            DataManager.GetInstance().SetGroupLastMessage(groupInfo.ID, lastMsg);
            groupInfo.LastMsgID = lastMsg == null ? -1 : lastMsg.ID;
            MqttEvent.GetInstance().DispatchChatRoomLoaded(1, groupInfo.ID);
        }
    }
}
