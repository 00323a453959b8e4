/*
 * Handles three kinds of incoming MQTT payloads for a single chat room: a GIF message, an edit of
 * a message, and a batch deletion of messages or album media items. Each handler reads its fields
 * from the JSON payload through CommonUtil helpers, writes through the DBManager singleton, and
 * then notifies listeners through MqttEvent. The GIF handler and the edit handler's insert path
 * share one read-sync step. When the sender is not the local account and DataManager's SyncReadMap
 * holds a later read server time for that sender, UpdateSelfMessageRead is called with that time.
 * When an edited or deleted message is the room's LastMsgID, the stored last message is reset and
 * a refresh is dispatched.
 */
using CommunityToolkit.Mvvm.Messaging.__Internals;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using static LorraRex.Util.ConstantUtil;
using System.Text.Json.Nodes;
using log4net;

namespace LorraRex.Mqtt.Handler
{
    partial class MessageHandler
    {
        /// <summary>
        /// Saves an incoming GIF as a new message and announces it. Nothing is saved when the
        /// nested contents object has no value under its GIF field.
        /// </summary>
        private void handleGIF(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            JsonObject msgContents = CommonUtil.GetJsonObjectFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 12));
            if (msgContents[dbzi.ro9grkz0("", "", 1, 7)] == null)
                return;

            // -1 is the value compared against after SaveMessage; any other value means a row was
            // stored and the dispatch steps run.
            long messageId = -1;
            long messageFromTime = CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 4), 0);
            // The GIF field's text becomes the stored GIF body via CreateLocalGifMessage.
            // messageFromTime is passed as the send time and is also the default for the
            // server-time key, so a payload without that key gets server time equal to send time.
            messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)MessageType.LETSTALK_GIF_MSG, CommonUtil.GetIntFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), 1), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 2), 0), messageFrom, MqttMessage.CreateLocalGifMessage(msgContents[dbzi.ro9grkz0("", "", 1, 7)]!.ToString(), "", "", ""), messageFromTime, 0, "", CommonUtil.GetIntFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 4), 0), true, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), -1), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), 0), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 11), messageFromTime), uuid, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 4, 26), 0), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 7), -1), 11, CommonUtil.GetStringFromJson(messageJObject, UNIQUE_ID_KEY, string.Empty), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 15), 0), -1);
            if (messageId != -1)
            {
                // Reloads the saved row so Owner and ServerTime come from the database rather than
                // the payload.
                Message message = DBManager.GetInstance().GetMessageByID(messageId);
                if (message.Owner != DataManager.GetInstance().GetAccount())
                {
                    // The SyncReadMap key is built by formatting the owner's account name into a
                    // template string.
                    string accountClientUuid = string.Format(dbzi.ro9grkz0("", "", 3, 19), message.Owner);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(accountClientUuid))
                    {
                        long read_serverTime = DataManager.GetInstance().SyncReadMap()[accountClientUuid];
                        // Only a strictly later read time counts: a read time of 500 against a
                        // server time of 400 marks messages read, while 400 against 400 does not.
                        // ReadCount is set on the in-memory object so the dispatched message
                        // carries it without another reload.
                        if (read_serverTime > message.ServerTime)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(message.Owner, read_serverTime);
                            message.ReadCount = 1;
                        }
                    }
                }

                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                // The flag is true only when the contact is not muted and the message is not from
                // the local account.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), !(chatRoom.Contact.Mute || message.Owner == DataManager.GetInstance().GetAccount()));
            }
        }

        /// <summary>
        /// Applies an edit to the message found by its global id. If no stored message is found, it
        /// stores the edit's content as a new text message and then applies the edit to that row.
        /// </summary>
        private void handleEDIT(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            long editedMsgID = -1;
            Message message = null;
            // When the key is missing, message stays null and control goes to the insert branch. A
            // global id of 0 ends the handler with no change.
            if (messageJObject[dbzi.ro9grkz0("", "", 2, 14)] != null)
            {
                // get from global id
                long global_id = CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 14), 0);
                if (global_id == 0)
                {
                    return;
                }
                message = DBManager.GetInstance().GetMessageByGlobalID(global_id);
                if (message != null)
                {
                    editedMsgID = message.ID;
                }
            }

            if (message != null)
            {
                // Call-invite messages and invite responses are never edited.
                if (message.MsgType == (int)MessageType.SYSTEM_CALL_INVITE_MSG || message.MsgType == (int)MessageType.SYSTEM_CALL_INVITE_RESPONSE_MSG)
                    return;

                // The edit time comes from one key and falls back to another key, then to 0.
                long messageFromTime = CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 11), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 4), 0));
                // The content is replaced only if the stored send time is older than the edit
                // time; for example, a stored time of 1000 and an edit at 1200 apply the edit.
                // Otherwise the stored server time can only move backward, to messageFromTime, and
                // never forward.
                if (message.SendTime < messageFromTime)
                {
                    // The new content is stored with content type Markdown and the edit flag 1.
                    // messageFromTime is passed as the edit's time.
                    DBManager.GetInstance().EditMessage(editedMsgID, 1, (int)ContentType.Markdown, CommonUtil.GetStringFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 12), string.Empty), messageFromTime, string.Empty, -1);

                    // The row is reloaded after the edit so that listeners receive the updated
                    // content.
                    Message editedMessage = DBManager.GetInstance().GetMessageByID(editedMsgID);
                    MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, editedMessage);

                    // If the edited row is the room's last message, the cached last message is
                    // rebuilt so that the room list shows the new text.
                    if (chatRoom.LastMsgID == editedMsgID)
                    {
                        DBManager.GetInstance().ResetLastMessage(receiverContact.AccountName);
                        MqttEvent.GetInstance().DipatchRefreshLastMessage(receiverContact.AccountName);
                    }
                }
                else
                {
                    if (message.ServerTime > messageFromTime)
                    {
                        DBManager.GetInstance().UpdateMessageServerTime(message.ID, messageFromTime);
                    }
                }
            }
            else
            {
                // This path handles an edit whose target is not in the database.
                string content = CommonUtil.GetStringFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 12), string.Empty);
                long messageFromTime = CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 4), 0);
                long serverTime = CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 11), messageFromTime);
                // The invitation id prefers the global-id key and falls back to another key, then
                // to 0.
                long invitation_id = CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 14), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), 0));
                // The row is saved as a plain text message. EditMessage is then called on the new
                // id so the row carries the same edited state as an in-place edit.
                editedMsgID = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)MessageType.LETSTALK_TEXT_MSG, CommonUtil.GetIntFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), 1), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 2), 0), messageFrom, content, messageFromTime, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 7), 0), CommonUtil.GetStringFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 16), string.Empty), CommonUtil.GetIntFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 4), 0), true, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), -1), invitation_id, serverTime, uuid, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 4, 26), 0), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 1, 7), -1), 11, CommonUtil.GetStringFromJson(messageJObject, UNIQUE_ID_KEY, string.Empty), CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 15), 0), -1);
                if (editedMsgID != -1)
                {
                    DBManager.GetInstance().EditMessage(editedMsgID, 1, (int)ContentType.Markdown, content, serverTime, string.Empty, -1);

                    // This repeats the read-sync check from handleGIF, but compares against the
                    // payload's serverTime and does not set ReadCount on any object.
                    if (messageFrom != DataManager.GetInstance().GetAccount())
                    {
                        string accountClientUuid = string.Format(dbzi.ro9grkz0("", "", 3, 19), messageFrom);
                        if (DataManager.GetInstance().SyncReadMap().ContainsKey(accountClientUuid))
                        {
                            long read_serverTime = DataManager.GetInstance().SyncReadMap()[accountClientUuid];
                            if (read_serverTime > serverTime)
                            {
                                DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, read_serverTime);
                            }
                        }
                    }

                    Message editedMessage = DBManager.GetInstance().GetMessageByID(editedMsgID);
                    MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, editedMessage);
                    // Here the message-arrived flag is always false.
                    MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), false);
                }
            }
        }

        /// <summary>
        /// Handles a list of deletion entries. Each entry is matched by global id first to a
        /// message, then to an album media item, and if neither matches it is saved as a deletion
        /// record.
        /// </summary>
        private void handleDELETE(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            JsonArray msgIds = CommonUtil.GetJArrayFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 11));
            // The flag is set inside the loop so that the last-message reset runs once, after all
            // entries are processed.
            bool isChatRoomLastMsgDeleted = false;
            foreach (JsonObject msg_info_item in msgIds)
            {
                long deletedMsgId = -1;
                // An entry without this key leaves deletedMsgId at -1 and is handled by
                // SaveDeleteMessage below.
                if (msg_info_item[dbzi.ro9grkz0("", "", 2, 9)] != null)
                {
                    // get from global id
                    long globalId = CommonUtil.GetLongFromJson(msg_info_item, dbzi.ro9grkz0("", "", 2, 9), 0);
                    Message message = DBManager.GetInstance().GetMessageByGlobalID(globalId);
                    if (message != null)
                    {
                        // 현재 GlobalID에 대해 하나의 메시지만 리턴한다.
                        deletedMsgId = message.ID;
                        // 여기는 본인이 Self 삭제한 경우는 아니기에 SKIP 은 0으로 지정한다.
                        DBManager.GetInstance().SetMessageDelete(deletedMsgId, 0, globalId);

                        if (message.Owner != DataManager.GetInstance().GetAccount())
                        {
                            // Tray notification history is removed only for messages owned by
                            // another account.
                            SystemTrayUtil.RemoveSystemNotiHistory(message);
                        }

                        // CheckDeleteFiles is called with the message that was just marked
                        // deleted.
                        CommonUtil.CheckDeleteFiles(message);
                    }
                    else
                    {
                        // No message has this global id, so the id is looked up as a single media
                        // item inside an album message.
                        AlbumMediaData media = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(globalId);
                        if (media != null)
                        {
                            // 여기는 본인이 Self 삭제한 경우는 아니기에 SKIP 은 0으로 지정한다.
                            DBManager.GetInstance().SetAlbumMediaDelete(media.ID, 0, media.GlobalID, false);
                            CommonUtil.CheckDeleteFiles(media);

                            // The album message is found by the unique id stored in the media
                            // item's AlbumId.
                            Message messageMedia = DBManager.GetInstance().GetMessageByUniqueID(media.AlbumId);
                            if (messageMedia != null)
                            {
                                // If the album message's AlbumMedias list is empty, the album
                                // message itself is deleted and announced, and the last message is
                                // refreshed if it was that album. Otherwise the album message is
                                // dispatched as changed.
                                if(messageMedia.AlbumMedias.Count == 0)
                                {
                                    // 여기는 본인이 Self 삭제한 경우는 아니기에 SKIP 은 0으로 지정한다.
                                    DBManager.GetInstance().SetMessageDelete(messageMedia.ID, 0, 0);
                                    MqttEvent.GetInstance().DipatchMessageDelete(chatRoom.AccountName, messageMedia.ID);
                                    if (chatRoom.LastMsgID == messageMedia.ID)
                                    {
                                        MqttEvent.GetInstance().DipatchRefreshLastMessage(chatRoom.AccountName);
                                    }
                                }
                                else
                                {
                                    MqttEvent.GetInstance().DispatchMessageChange(chatRoom.AccountName, messageMedia);
                                }
                            }
                            // Skips the message-deletion dispatch below, because the album case
                            // has already sent its own events. Its last-message refresh also
                            // happens here, directly, not through isChatRoomLastMsgDeleted.
                            continue;
                        }
                    }
                }

                if (deletedMsgId != -1)
                {
                    MqttEvent.GetInstance().DipatchMessageDelete(receiverContact.AccountName, deletedMsgId);

                    // The flag is set here instead of resetting right away, so that several
                    // deleted entries cause only one reset.
                    if (chatRoom.LastMsgID == deletedMsgId)
                    {
                        isChatRoomLastMsgDeleted = true;
                    }
                }
                else
                {
                    // 삭제할 메시지가 DB에 없는 경우
                    long messageFromTime = CommonUtil.GetLongFromJson(msg_info_item, dbzi.ro9grkz0("", "", 2, 9), 0);
                    // Stores a deletion record built from the entry's fields together with the
                    // room id and the sender.
                    DBManager.GetInstance().SaveDeleteMessage(messageFrom, CommonUtil.GetLongFromJson(msg_info_item, dbzi.ro9grkz0("", "", 1, 2), 0), CommonUtil.GetLongFromJson(msg_info_item, dbzi.ro9grkz0("", "", 1, 4), 0), CommonUtil.GetIntFromJson(msg_info_item, dbzi.ro9grkz0("", "", 1, 8), 0), chatRoom.ID, messageFromTime, CommonUtil.GetStringFromJson(msg_info_item, dbzi.ro9grkz0("", "", 1, 8), string.Empty), 0);
                }

            }

            // For deletions made by another account, a notification row of type 70 is saved, with
            // the raw msgIds JSON text as its payload.
            if (messageFrom != DataManager.GetInstance().GetAccount())
            {
                DBManager.GetInstance().SaveNotificationMsg(messageFrom, chatRoom.ID, false, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 9), 0), 70, CommonUtil.GetLongFromJson(messageJObject, dbzi.ro9grkz0("", "", 2, 11), 0), 1, msgIds.ToString(), 0);
            }

            // Runs only if a deleted message was the room's last message. The reset happens after
            // the loop, so the last message is rebuilt once from the rows that remain.
            if (isChatRoomLastMsgDeleted)
            {
                DBManager.GetInstance().ResetLastMessage(receiverContact.AccountName);
                MqttEvent.GetInstance().DipatchRefreshLastMessage(receiverContact.AccountName);
            }
        }
    }
}
