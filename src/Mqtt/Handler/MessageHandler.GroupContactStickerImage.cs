/*
 * Turns three kinds of group messages received over MQTT (a shared contact, a sticker and an
 * image) into rows in the group message store, then announces them. Each handler reads timestamps
 * and metadata from the JSON object and calls DBManager.SaveGroupMessage. It goes on only when
 * that returns a row id other than -1. For messages from someone else it then applies a stored
 * read time from DataManager's SyncReadMap, makes sure a media folder exists where needed, reloads
 * the saved row and fires the new-message and message-arrived events on MqttEvent. Image messages
 * that carry a thumbnail are handed to handleGroupALBUM instead.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler {
    partial class MessageHandler
    {
        /// <summary>
        /// Handles a shared-contact message; checkContact runs on the raw JSON before anything is
        /// read or stored, and the stored content is the DATA string.
        /// </summary>
        private void handleGroupCONTACT_INFO(JsonObject messageJObject, String messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            //contact
            checkContact(messageJObject);

            string contactUsername = CommonUtil.GetStringFromJson(messageJObject, MqttMessage.KEY_DATA);
            long cTime = CommonUtil.GetLongFromJson(messageJObject, MessageKey.C_TIME, 0);
            // TIME falls back to C_TIME, which itself falls back to 0: a message with C_TIME 1700
            // and no TIME gets time 1700, and one with neither gets 0, which the read-sync check
            // below then compares against.
            long time = CommonUtil.GetLongFromJson(messageJObject, MessageKey.TIME, cTime);

            long rowid = -1;
            // Type code 34 sets this row apart from sticker (33) and image (2) rows; ATTACHMENT
            // defaults to an empty string, and ORIGINAL_ID and TO_ORIGINAL_ID default to -1.
            rowid = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 34
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.SEQ, 0), messageFrom
                , MessageContentType.TEXT, contactUsername
                , CommonUtil.GetIntFromJson(messageJObject, MessageKey.CLIENT_TYPE, 1)
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.DELETE_AFTER, 0L)
                , CommonUtil.GetStringFromJson(messageJObject, MessageKey.ATTACHMENT, ""), cTime, true, CommonUtil.GetIntFromJson(messageJObject, MessageKey.INT_STATUS, 0)
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.ORIGINAL_ID, -1), CommonUtil.GetLongFromJson(messageJObject, MessageKey.RANDOM, 0L), time, uuid
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.TO_ORIGINAL_ID, -1), CommonUtil.GetLongFromJson(messageJObject, MessageKey.SENDER_READ_TIME, 0L), 11
                , CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, MessageKey.CHANGE, 0L), -1);
            // A row id of -1 stops here, so nothing is reloaded or dispatched for a message that
            // was not saved.
            if (rowid != -1) {
                if (messageFrom != myUserName)
                {
                    //如果自己没有发送该消息，且系统有最后已读消息，则处理相关信息
                    string groupUsername = string.Format(Contact.IS_NAME_CONTACT_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(groupUsername))
                    {
                        long lastReadTime = DataManager.GetInstance().SyncReadMap()[groupUsername];
                        // Only a stored read time strictly later than this message triggers the
                        // update: with 500 stored, a message at time 400 calls
                        // UpdateSelfGroupMessageRead with 500, while one at 500 or 600 does not.
                        if (lastReadTime > time)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastReadTime, myUserName);
                        }
                    }
                }

                // The row is read back by id after the read update, so listeners get the stored
                // GroupMessage rather than one built from the JSON.
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(rowid);
                // DispatchNewGroupMessage goes first, then DispatchMessageArrived with a flag that
                // is true only when the group is not muted and the sender is someone else; own
                // messages and muted groups pass false.
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);

                //发射新消息的方法time、当前聊天对象id、慢点
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), (!groupInfo.Mute) && messageFrom != myUserName);
            }
        }

        /// <summary>
        /// Handles a sticker message: CONTENT becomes the stored content, and ATTACHMENT is read
        /// directly through the indexer and stored as the node's ToString text, unlike the
        /// defaulted read used for contacts.
        /// </summary>
        private void handleGroupSTICKER(JsonObject messageJObject, String messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            //sticker
            string attachment = CommonUtil.GetStringFromJson(messageJObject, MessageKey.CONTENT);
            long cTime = CommonUtil.GetLongFromJson(messageJObject, MessageKey.C_TIME, 0);
            long time = CommonUtil.GetLongFromJson(messageJObject, MessageKey.TIME, cTime);

            long rowid = -1;
            rowid = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 33
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.SEQ, 0), messageFrom
                , MessageContentType.TEXT, attachment
                , CommonUtil.GetIntFromJson(messageJObject, MessageKey.CLIENT_TYPE, 1)
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.DELETE_AFTER, 0L)
                , messageJObject[MessageKey.ATTACHMENT].ToString(), cTime, true, CommonUtil.GetIntFromJson(messageJObject, MessageKey.INT_STATUS, 0)
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.ORIGINAL_ID, -1), CommonUtil.GetLongFromJson(messageJObject, MessageKey.RANDOM, 0L), time, uuid
                , CommonUtil.GetLongFromJson(messageJObject, MessageKey.TO_ORIGINAL_ID, -1), CommonUtil.GetLongFromJson(messageJObject, MessageKey.SENDER_READ_TIME, 0L), 11
                , CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, MessageKey.CHANGE, 0L), -1);
            if (rowid != -1) {
                if (messageFrom != myUserName)
                {
                    //如果自己没有发送该消息，且系统有最后已读消息，则处理相关信息
                    string groupUsername = string.Format(Contact.IS_NAME_CONTACT_FORMAT, groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(groupUsername))
                    {
                        long lastReadTime = DataManager.GetInstance().SyncReadMap()[groupUsername];
                        if (lastReadTime > time)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastReadTime, myUserName);
                        }
                    }
                }

                //如果是贴纸消息，需要创建贴纸文件夹，因为消息中会带指向多个贴纸文件夹的图片路径
                string exportFolder = DataManager.GetInstance().GetFolder() + Contact.STICKER_FOLDER;
                // CreateDirectory also creates any missing parent directories; the Exists check
                // skips it when the folder is already there.
                if (!System.IO.Directory.Exists(exportFolder))
                {
                    System.IO.Directory.CreateDirectory(exportFolder);
                }

                // The sticker folder is prepared before either event fires, so code reacting to
                // those events runs after it exists.
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(rowid);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);

                //发射新消息的方法time、当前聊天对象id、慢点
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), (!groupInfo.Mute) && messageFrom != myUserName);
            }
        }

        private void handleGroupIMAGE(JsonObject messageJObject, String messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            // Image content is a nested JSON object, and all image fields below are read from it
            // rather than from the top-level message.
            JsonObject attachment = CommonUtil.GetJsonObjectFromJson(messageJObject, MessageKey.CONTENT);
            string thumbnail = CommonUtil.GetStringFromJson(attachment, MessageKey.THUMBNAIL);
            // A non-empty thumbnail routes the whole message to handleGroupALBUM with the
            // thumbnail already extracted, and none of the code below runs.
            if (thumbnail.Length > 0)
            {
                handleGroupALBUM(thumbnail, messageJObject, messageFrom, groupInfo, uuid, myUserName);
            }
            else
            {
                long cTime = CommonUtil.GetLongFromJson(messageJObject, MessageKey.C_TIME, 0);
                long time = CommonUtil.GetLongFromJson(messageJObject, MessageKey.TIME, cTime);

                long rowid = -1;
                string previewStr = CommonUtil.GetStringFromJson(attachment, MessageKey.PREVIEW);
                string previewLinkStr = CommonUtil.GetStringFromJson(attachment, MessageKey.WIDTH);
                string highResStr = CommonUtil.GetStringFromJson(attachment, MessageKey.HIGH_RES);
                // previewUrl becomes null when URL is absent, and that null is passed on to
                // CreateLocalImageMessage as the preview URL.
                string previewUrl = attachment[MessageKey.URL] != null ? attachment[MessageKey.URL].ToString() : null;
                String attachmentStr = CommonUtil.GetStringFromJson(attachment, MessageKey.NAME);
                // The stored content is the string built by CreateLocalImageMessage, with the URL
                // given in two positions and the remaining slots filled with empty strings or
                // zeros; DELETE_AFTER is fixed at 0 and the attachment column is left empty.
                rowid = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 2
                    , CommonUtil.GetLongFromJson(messageJObject, MessageKey.SEQ, 0), messageFrom
                    , MessageContentType.TEXT, MqttMessage.CreateLocalImageMessage(attachment[MessageKey.URL].ToString()
                    , "", attachment[MessageKey.URL].ToString(), "", attachmentStr
                    , "", previewUrl, 0, previewStr, previewLinkStr, highResStr, 0, 0)
                    , CommonUtil.GetIntFromJson(messageJObject, MessageKey.CLIENT_TYPE, 1)
                    , 0L
                    , "", cTime, true, CommonUtil.GetIntFromJson(messageJObject, MessageKey.INT_STATUS, 0)
                    , CommonUtil.GetLongFromJson(messageJObject, MessageKey.ORIGINAL_ID, -1), CommonUtil.GetLongFromJson(messageJObject, MessageKey.RANDOM, 0L), time, uuid
                    , CommonUtil.GetLongFromJson(messageJObject, MessageKey.TO_ORIGINAL_ID, -1), CommonUtil.GetLongFromJson(messageJObject, MessageKey.SENDER_READ_TIME, 0L), 11
                    , CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, MessageKey.CHANGE, 0L), -1);
                    if (rowid != -1)
                    {
                        if (messageFrom != myUserName)
                        {
                            //如果自己没有发送该消息，且系统有最后已读消息，则处理相关信息
                            string groupUsername = string.Format(Contact.IS_NAME_CONTACT_FORMAT, groupInfo.ID);
                            if (DataManager.GetInstance().SyncReadMap().ContainsKey(groupUsername))
                            {
                                long lastReadTime = DataManager.GetInstance().SyncReadMap()[groupUsername];
                                if (lastReadTime > time)
                                {
                                    DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastReadTime, myUserName);
                                }
                            }
                        }

                        GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(rowid);
                        //如果是图片消息，需要创建图片文件夹
                        string exportFolder = DataManager.GetInstance().GetFolder() + Contact.IMAGE_FOLDER;
                        // The image folder is created after the row is reloaded but before either
                        // event is dispatched.
                        if (!System.IO.Directory.Exists(exportFolder))
                        {
                            System.IO.Directory.CreateDirectory(exportFolder);
                        }
                        MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                        //发射新消息的方法time、当前聊天对象id、慢点
                        MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), (!groupInfo.Mute) && messageFrom != myUserName);
                    }
                }
            }
    }

}
