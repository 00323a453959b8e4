/*
 * Stores incoming voice, video and file chat messages from a single chat room and announces them
 * to the rest of the app. Each handler reads fields from the MQTT JSON, builds a local message
 * body through an MqttMessage factory, and saves it with DBManager.SaveMessage under type code 3,
 * 6 or 8. If the save succeeds, messages from other accounts are marked read when the sync-read
 * map shows a newer read position. The handler then reloads the saved row and dispatches a
 * new-message event and a message-arrived event, in that order.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using System.IO;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.Media;
using static LorraRex.DB.Data.CompoundChatRoom;
using static log4net.Appender.RollingFileAppender;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        #region MESSAGE_HANDLER

        /// <summary>
        /// The "message" field must hold JSON object text, because it is parsed again here. Text
        /// that is not an object leaves messageDetailJObject null, and the "noQuote" lookup then
        /// throws.
        /// </summary>
        private void handleVOICE(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            // COMMON
            string messageJStr = CommonUtil.GetStringFromJson(messageJObject, "message", "");
            JsonObject messageDetailJObject = JsonNode.Parse(messageJStr) as JsonObject;

            // The incoming server id is read from "preivewId", spelled as the sender writes it.
            long recievedMessageID = CommonUtil.GetLongFromJson(messageJObject, "preivewId", 0);
            // When "orderId" is absent, the order id falls back to the preview id, so preivewId 42
            // with no orderId gives order 42. This order id is later compared against the
            // read-sync position.
            long recievedOrderID = CommonUtil.GetLongFromJson(messageJObject, "orderId", recievedMessageID);
            string quoteJStr = messageDetailJObject["noQuote"] != null ? messageDetailJObject["noQuote"].ToString() : null;
            string url = CommonUtil.GetStringFromJson(messageDetailJObject, "message", "");
            string unique_id = CommonUtil.GetStringFromJson(messageDetailJObject, "message", "");

            // Type code 3 marks the row as voice. The body comes from CreateLocalVoiceMessage,
            // built from the file name, duration, quote, url and unique id.
            long insertMessageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, 3, CommonUtil.GetIntFromJson(messageJObject, "sendStatus", 1), CommonUtil.GetLongFromJson(messageJObject, "saveDate", 0), messageFrom, MqttMessage.CreateLocalVoiceMessage(CommonUtil.GetStringFromJson(messageDetailJObject, "file", ""), "", CommonUtil.GetLongFromJson(messageDetailJObject, "duration", 0), quoteJStr, 0, url, unique_id), recievedMessageID, 0, "", CommonUtil.GetIntFromJson(messageJObject, "preivewId", 0), true, CommonUtil.GetLongFromJson(messageJObject, "sendDate", -1), CommonUtil.GetLongFromJson(messageJObject, "isRead", 0), recievedOrderID, uuid, CommonUtil.GetLongFromJson(messageJObject, "threadRootId", 0), -1, 11, "", CommonUtil.GetLongFromJson(messageJObject, "objectChecksum", 0), -1);
            // SaveMessage returns -1 when nothing was stored. In that case no read update happens
            // and no events fire.
            if (insertMessageID != -1)
            {
                // Read-sync applies only to messages from other accounts, since the local
                // account's own messages need no read catch-up.
                if (messageFrom != DataManager.GetInstance().GetAccount())
                {
                    // The map key is the sender account plus "_read", for example "alice_read".
                    string syncReadSource = string.Format("{0}_read", messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadSource))
                    {
                        long readMessageID = DataManager.GetInstance().SyncReadMap()[syncReadSource];
                        // The update runs only when the stored read position is strictly greater
                        // than this message's order. Position 50 against order 42 updates up to
                        // 50, while 42 against 42 does nothing.
                        if (readMessageID > recievedOrderID)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, readMessageID);
                        }
                    }
                }
                // The row is reloaded from the database so listeners get the stored form rather
                // than the raw JSON.
                Message newChMessage = DBManager.GetInstance().GetMessageByID(insertMessageID);
                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, newChMessage);
                // The flag is true only when the contact is not muted and the sender is not the
                // local account.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CHATROOM_SINGLE, chatRoom, null), !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
            }
            
        }

        /// <summary>
        /// Unlike voice, the "message" field is read here as a JSON object directly, not reparsed
        /// from a string.
        /// </summary>
        private void handleVIDEO(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            // The empty value is passed into CreateLocalVideoMessage as the fourth argument. The
            // variable is then replaced by the returned message body.
            string fileFileName = string.Empty;
            JsonObject messageDetailJObject = CommonUtil.GetJsonObjectFromJson(messageJObject, "message");
            // Message
            string serverSaveDate = CommonUtil.GetStringFromJson(messageDetailJObject, "message", "");
            string url = CommonUtil.GetStringFromJson(messageDetailJObject, "message", "");
            string quoteJStr = messageDetailJObject["noQuote"] != null ? messageDetailJObject["noQuote"].ToString() : null;
            // The video body combines the thumbnail name, file name, size, duration, quote, server
            // save date and url.
            fileFileName = MqttMessage.CreateLocalVideoMessage(CommonUtil.GetStringFromJson(messageDetailJObject, "thumbName", ""), "", CommonUtil.GetStringFromJson(messageDetailJObject, "file", ""), fileFileName,
                CommonUtil.GetLongFromJson(messageDetailJObject, "size", 0), CommonUtil.GetLongFromJson(messageDetailJObject, "duration", 0), quoteJStr,
                0, serverSaveDate, url
            );

            // receivedMessageID holds the local database row id returned by SaveMessage.
            // recievedMessageID holds the incoming preview id; the two names differ by one letter.
            long receivedMessageID = -1;
            long recievedMessageID = CommonUtil.GetLongFromJson(messageJObject, "preivewId", 0);
            long recievedOrderID = CommonUtil.GetLongFromJson(messageJObject, "orderId", recievedMessageID);
            // Type code 6 marks the row as video. Unlike voice, this call also passes "replyIndex"
            // and the unique-id field from the outer JSON.
            receivedMessageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, 6, CommonUtil.GetIntFromJson(messageJObject, "sendStatus", 1),
                CommonUtil.GetLongFromJson(messageJObject, "saveDate", 0), messageFrom, fileFileName, recievedMessageID, 0, "", CommonUtil.GetIntFromJson(messageJObject, "preivewId", 0), true,
                CommonUtil.GetLongFromJson(messageJObject, "sendDate", -1), CommonUtil.GetLongFromJson(messageJObject, "isRead", 0), recievedOrderID,
                uuid, CommonUtil.GetLongFromJson(messageJObject, "threadRootId", 0), CommonUtil.GetLongFromJson(messageJObject, "replyIndex", -1), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "objectChecksum", 0), -1
            );

            if (receivedMessageID != -1)
            {
                // A video sent by the local account is marked read at once only when the receiver
                // is a bot account. Other own messages are left as saved.
                if (messageFrom == DataManager.GetInstance().GetAccount())
                {
                    if (receiverContact.IsBotAccount())
                    {
                        DBManager.GetInstance().UpdateMessageRead(receivedMessageID);
                    }
                }
                else
                {
                    // This is the same read-sync rule as for voice: the sender's "_read" position
                    // is applied only when it exceeds this message's order id.
                    string syncReadSource = string.Format("{0}_read", messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadSource))
                    {
                        long readMessageID = DataManager.GetInstance().SyncReadMap()[syncReadSource];
                        if (readMessageID > recievedOrderID)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, readMessageID);
                        }
                    }
                }
                Message newChMessage = DBManager.GetInstance().GetMessageByID(receivedMessageID);

                // The thumbs folder is created before the events are dispatched, so it exists for
                // any thumbnail work done by listeners. The path is joined by plain concatenation,
                // so GetFolder needs a trailing separator for this to be a subfolder.
                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + @"thumbs"))
                {
                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + @"thumbs");
                }

                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, newChMessage);
                // This notification flag is computed the same way as for voice: unmuted contact
                // and a sender other than the local account.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CHATROOM_SINGLE, chatRoom, null), !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }

        /// <summary>
        /// File messages follow the video flow but use type code 8 and have no bot read shortcut or
        /// folder step.
        /// </summary>
        private void handleFILE(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
        {
            string fileFileName = string.Empty;
            JsonObject messageDetailJObject = CommonUtil.GetJsonObjectFromJson(messageJObject, "message");

            long recievedMessageID = CommonUtil.GetLongFromJson(messageJObject, "preivewId", 0);

            long recievedOrderID = CommonUtil.GetLongFromJson(messageJObject, "orderId", recievedMessageID);

            // Message
            string url = CommonUtil.GetStringFromJson(messageDetailJObject, "message", "");
            string serverSaveDate = CommonUtil.GetStringFromJson(messageDetailJObject, "message", "");

            string quoteJStr = messageDetailJObject["noQuote"] != null ? messageDetailJObject["noQuote"].ToString() : null;
            // "size" must be present in the detail object, because its ToString is called directly
            // and a missing key throws before anything is saved. The size is passed to
            // CreateLocalFileMessage as text.
            long insertMessageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, 8, CommonUtil.GetIntFromJson(messageJObject, "sendStatus", 1), CommonUtil.GetLongFromJson(messageJObject, "saveDate", 0), messageFrom, MqttMessage.CreateLocalFileMessage(CommonUtil.GetStringFromJson(messageDetailJObject, "file", ""), "", "", messageDetailJObject["size"].ToString(), CommonUtil.GetLongFromJson(messageDetailJObject, "duration", 0), quoteJStr, 0, serverSaveDate, url), recievedMessageID, 0, "", CommonUtil.GetIntFromJson(messageJObject, "preivewId", 0), true, CommonUtil.GetLongFromJson(messageJObject, "sendDate", -1), CommonUtil.GetLongFromJson(messageJObject, "isRead", 0), recievedOrderID, uuid, CommonUtil.GetLongFromJson(messageJObject, "threadRootId", 0), CommonUtil.GetLongFromJson(messageJObject, "replyIndex", -1), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), CommonUtil.GetLongFromJson(messageJObject, "objectChecksum", 0), -1);
            if (insertMessageID != -1)
            {
                // Read-sync is skipped for the local account's own file messages, matching the
                // voice handler.
                if (messageFrom != DataManager.GetInstance().GetAccount())
                {
                    string syncReadSource = string.Format("{0}_read", messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadSource))
                    {
                        long readMessageID = DataManager.GetInstance().SyncReadMap()[syncReadSource];
                        // A stored read position equal to the order id causes no update; only a
                        // strictly newer position does.
                        if (readMessageID > recievedOrderID)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, readMessageID);
                        }
                    }
                }
                // Reloading by the returned row id gives listeners the saved message, including
                // defaults filled in by the database layer.
                Message newChMessage = DBManager.GetInstance().GetMessageByID(insertMessageID);
                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, newChMessage);
                // The compound room is built as a single chat with no group part, matching the
                // single-room parameters these handlers receive.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CHATROOM_SINGLE, chatRoom, null), !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }

        #endregion
    }
}
