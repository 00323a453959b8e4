/*
 * Stores incoming sticker, single-image and album-image chat messages through DBManager, then
 * raises MqttEvent notifications for them. handleIMAGE checks the content's "m" field and sends
 * album pieces to handleALBUM; everything else is saved as one message row. handleALBUM stores
 * each piece with SaveAlbumMedia and keeps one shared message row per album id, creating it,
 * reviving it or moving its time forward. Each handler then applies the SyncReadMap read-sync
 * check for other senders, makes sure the media folder exists, and dispatches new-message or
 * message-change events plus a message-arrived event.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math.Field;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Automation.Peers;
using System.Windows;
using System.Windows.Controls;
using static Org.BouncyCastle.Math.EC.ECCurve;
using System.Net.NetworkInformation;
using System;
using System.Windows.Media.Animation;
using MessageBox = System.Windows.MessageBox;
using System.Net.WebSockets;
using System.Net.Http;

namespace LorraRex.Mqtt.Handler
{
    partial class MessageHandler
    {
        /// <summary>
        /// Saves a sticker as a type 33 message with marketItemId in the content argument and the
        /// raw "content" JSON passed separately, then dispatches events only when SaveMessage
        /// returns something other than -1.
        /// </summary>
        private void handleSTICKER(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            string marketItemIdStr = CommonUtil.GetStringFromJson(messageJObject, "marketItemId", "");

            long messageID = -1;

            long serverTime = CommonUtil.GetLongFromJson(messageJObject, "serverTime", 0);
            // When the payload has no syncTime, the serverTime read above is used in its place, so
            // the read-sync comparison below still has a value.
            long syncTime = CommonUtil.GetLongFromJson(messageJObject, "syncTime", serverTime);
            messageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, 33,
                                            CommonUtil.GetIntFromJson(messageJObject, "receiveAction", 1),
                                            CommonUtil.GetLongFromJson(messageJObject, "sequenceId", 0),
                                            messageFrom, marketItemIdStr,
                                            CommonUtil.GetLongFromJson(messageJObject, "serverTime", 0),
                                            CommonUtil.GetLongFromJson(messageJObject, "ocTime", 0),
                                            messageJObject["content"].ToString(),
                                            CommonUtil.GetIntFromJson(messageJObject, "serverTime", 0),
                                            true, CommonUtil.GetLongFromJson(messageJObject, "readCount", -1),
                                            CommonUtil.GetLongFromJson(messageJObject, "serverTime", 0),
                                            syncTime, uuid,
                                            CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.QUOTE_MESSAGE_SEQUENCE_ID, 0),
                                            CommonUtil.GetLongFromJson(messageJObject, "ocTime", -1),
                                            11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                                            CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.QUOTE_MESSAGE_SEQUENCE_ID, 0), -1);
            // A -1 id from SaveMessage skips all follow-up work, so no read update, folder
            // creation or event happens for that message.
            if (messageID != -1)
            {
                // The read-sync check applies only to messages from other accounts; unlike the
                // image paths, a self-sent sticker gets no read marking here.
                if (messageFrom != DataManager.GetInstance().GetAccount())
                {
                    // The key is just the sender string, or an empty string if messageFrom is
                    // null, and matches how SyncReadMap is looked up in every handler here.
                    string key = string.Format("{0}", messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long singal = DataManager.GetInstance().SyncReadMap()[key];
                        // Only a stored value later than this message's syncTime triggers an
                        // update. If the map holds 500 and syncTime is 400, UpdateSelfMessageRead
                        // runs with 500; if syncTime is 600, nothing changes.
                        if (singal > syncTime)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, singal);
                        }
                    }
                }
                string downloadPath = DataManager.GetInstance().GetFolder();
                // CreateDirectory also succeeds when the folder already exists, so the Exists
                // check only avoids a redundant call. Either way the sticker folder exists before
                // the events go out.
                if (!Directory.Exists(downloadPath + ConstantUtil.FILE_FOLDER_STICKER))
                {
                    Directory.CreateDirectory(downloadPath + ConstantUtil.FILE_FOLDER_STICKER);
                }
                // The saved row is reloaded by id so the dispatched Message carries what the
                // database stored, not the raw JSON.
                Message message = DBManager.GetInstance().GetMessageByID(messageID);
                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                // The second argument is true only when the contact is not muted and the sender is
                // not the current account.
                MqttEvent.GetInstance().DispatchMessageArrived(
                    new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), (!chatRoom.Contact.Mute) && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }

        private void handleIMAGE(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            JsonObject contentObj = CommonUtil.GetJsonObjectFromJson(messageJObject, "content");
            // A non-empty "m" value in the content marks the image as part of an album and is used
            // as the album id.
            string albumTempId = CommonUtil.GetStringFromJson(contentObj, "m", "");
            if (albumTempId.Length > 0)
            {
                handleALBUM(albumTempId, messageJObject, messageFrom, receiverContact, chatRoom, uuid);
            }
            else
            {
                long serverTime = CommonUtil.GetLongFromJson(messageJObject, "serverTime", 0);
                long syncTime = CommonUtil.GetLongFromJson(messageJObject, "syncTime", serverTime);

                // The local image content string is built from the content object and stored in
                // place of the raw JSON; the later content argument is left empty.
                string content = MqttMessage.CreateLocalImageMessage(contentObj);
                long messageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, 2,
                                            CommonUtil.GetIntFromJson(messageJObject, "receiveAction", 1),
                                            CommonUtil.GetLongFromJson(messageJObject, "sequenceId", 0),
                                            messageFrom, content,
                                            serverTime,
                                            0,
                                            "",
                                            CommonUtil.GetIntFromJson(messageJObject, "serverTime", 0),
                                            true, CommonUtil.GetLongFromJson(messageJObject, "readCount", -1),
                                            CommonUtil.GetLongFromJson(messageJObject, "serverTime", 0),
                                            syncTime, uuid,
                                            CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.QUOTE_MESSAGE_SEQUENCE_ID, 0),
                                            CommonUtil.GetLongFromJson(messageJObject, "ocTime", -1),
                                            11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                                            CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.QUOTE_MESSAGE_SEQUENCE_ID, 0), -1);
                if (messageID != -1)
                {
                    // Own messages sent to a bot account are marked read at once, because no read
                    // receipt is applied to them elsewhere in this path.
                    if (messageFrom == DataManager.GetInstance().GetAccount())
                    {
                        if (receiverContact.IsBotAccount())
                        {
                            DBManager.GetInstance().UpdateMessageRead(messageID);
                        }
                    }
                    else
                    {
                        // Same read-sync rule as for stickers: a stored value later than this
                        // message's syncTime is applied through UpdateSelfMessageRead.
                        string key = string.Format("{0}", messageFrom);
                        if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                        {
                            long singal = DataManager.GetInstance().SyncReadMap()[key];
                            if (singal > syncTime)
                            {
                                DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, singal);
                            }
                        }
                    }
                    Message message = DBManager.GetInstance().GetMessageByID(messageID);

                    if (!Directory.Exists(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_FOLDER_IMAGE))
                    {
                        Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_FOLDER_IMAGE);
                    }
                    MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                    MqttEvent.GetInstance().DispatchMessageArrived(
                        new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), (!chatRoom.Contact.Mute) && messageFrom != DataManager.GetInstance().GetAccount());
                }
            }
        }
        /// <summary>
        /// Every album piece is stored on its own with its index, and all pieces share one chat
        /// message whose unique id is the album id. The first piece creates that message, and later
        /// pieces update it.
        /// </summary>
        private void handleALBUM(string albumId, JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            JsonObject contentObj = CommonUtil.GetJsonObjectFromJson(messageJObject, "content");
            long serverTime = CommonUtil.GetLongFromJson(messageJObject, "serverTime", 0);
            long syncTime = CommonUtil.GetLongFromJson(messageJObject, "syncTime", serverTime);
            string content = MqttMessage.CreateLocalImageMessage(contentObj);
            // SaveAlbumMedia runs before the message lookup, so the piece is recorded even when
            // the shared message row already exists.
            DBManager.GetInstance().SaveAlbumMedia(albumId, 
                                                    CommonUtil.GetIntFromJson(contentObj, "index", 0),
                                                    content, serverTime, syncTime,
                                                   11,
                                                   CommonUtil.GetLongFromJson(messageJObject, "ttl", 0),
                                            2,
                                            messageFrom, chatRoom.ID, false, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), "",
                                            CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.QUOTE_MESSAGE_SEQUENCE_ID, 0));
            // The lookup by albumId finds the row created by an earlier piece, because that row
            // was saved with albumId as its unique id.
            var message = DBManager.GetInstance().GetMessageByUniqueID(albumId);
            // addNew is set to true only when the row did not exist yet, so that a new-message
            // event rather than a change event is dispatched.
            bool addNew = message == null;
            if (message == null)
            {
                // The new album row is type 9 with sequence id -1. Its content comes from
                // whichever piece arrived first, which is not always index 0.
                long messageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, 9,
                                            CommonUtil.GetIntFromJson(messageJObject, "receiveAction", 1),
                                            -1,
                                            messageFrom, content,
                                            serverTime,
                                            0,
                                            "",
                                            CommonUtil.GetIntFromJson(messageJObject, "serverTime", 0),
                                            true, CommonUtil.GetLongFromJson(messageJObject, "readCount", -1),
                                            0,
                                            syncTime, uuid,
                                            0,
                                            -1,
                                            11, albumId, 0,
                                            -1); 
                message = DBManager.GetInstance().GetMessageByID(messageID);
            }
            // If the row still cannot be loaded, the method ends with no read update and no
            // events.
            if (message != null)
            {
                // A row with MsgType 400 is brought back as type 9 with this piece's content,
                // reloaded, and then announced as a new message.
                if (message.MsgType == 400)
                {
                    DBManager.GetInstance().UndeleteMessage(message.ID, 9, content, false);
                    message = DBManager.GetInstance().GetMessageByID(message.ID);
                    addNew = true;
                }
                // The album's server time only moves forward to the latest piece. A row at 1000
                // becomes 1200 when a piece with syncTime 1200 arrives, but stays at 1000 for a
                // piece with syncTime 900. The in-memory copy is updated too, so the event carries
                // the new time.
                if (message.ServerTime < syncTime)
                {
                    DBManager.GetInstance().UpdateMessageServerTime(message.ID, syncTime);
                    message.ServerTime = syncTime;
                }

                // The read handling matches handleIMAGE: own messages to a bot are marked read,
                // and other senders go through the SyncReadMap check using this piece's syncTime.
                if (messageFrom == DataManager.GetInstance().GetAccount())
                {
                    if (receiverContact.IsBotAccount())
                    {
                        DBManager.GetInstance().UpdateMessageRead(message.ID);
                    }
                }
                else
                {
                    string key = string.Format("{0}", messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        long singal = DataManager.GetInstance().SyncReadMap()[key];
                        if (singal > syncTime)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, singal);
                        }
                    }
                }
                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_FOLDER_IMAGE))
                {
                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_FOLDER_IMAGE);
                }
                // Later pieces of an existing album raise a change event, so listeners update the
                // existing entry instead of adding a duplicate.
                if (addNew)
                {
                    MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                }
                else
                {
                    MqttEvent.GetInstance().DispatchMessageChange(receiverContact.AccountName, message);
                }
                // The message-arrived event fires for every album piece, whether or not the row is
                // new, using the same mute and sender rule as the other handlers.
                MqttEvent.GetInstance().DispatchMessageArrived(
                    new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), (!chatRoom.Contact.Mute) && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }
    }
}
