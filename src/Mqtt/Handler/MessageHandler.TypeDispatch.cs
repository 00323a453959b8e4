/*
 * Routes each inbound MQTT chat message, already parsed into a JsonObject, to a handler chosen by
 * its message type, after a duplicate check that every type except EDIT goes through. Scheduled
 * image, voice, video and file messages first have their top-level FSKey copied into the MsgData
 * payload, then reuse the ordinary media handler for that kind. Feedback and pin messages are
 * saved here through DBManager, and only a save that returns an id other than -1 leads to reading
 * the row back and raising MqttEvent notifications. handleMessage is the entry point and reaches
 * every other method in this file.
 */
using System.Text.Json.Nodes;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.Mqtt.Handler;

/// <summary>
/// Dispatches inbound messages to their handlers by message type.
/// </summary>
internal partial class MessageHandler
{
    /// <summary>
    /// Several types share one handler, e.g. MSG, BOT_MSG and SCHEDULE_MSG all go to handleMSG. The
    /// post, note and kanban groups also pass the type along, because their shared handler receives
    /// no other hint of which type arrived.
    /// </summary>
    private void handleMessage(JsonObject messageJObject, string messageFrom, Contact receiverContact,
        ChatRoom chatRoom, MqttMessage.MessageType type, string topic, string uuid)
    {
        // dedup pre-check (skipped for EDIT)
        if (type != MqttMessage.MessageType.EDIT
            && CheckMessageDuplicate(type, messageFrom, messageJObject, receiverContact.AccountName, false))
        {
            // A duplicate ends processing here, so no handler runs and nothing is saved or
            // dispatched for it.
            return;
        }

        // Logs the message's Time field, or 0 when the field is absent.
        LogUtil.GetInstance().Debug(typeof(MessageHandler), "Message handleMessage - GetLongFromJson: " +
                                                            CommonUtil.GetLongFromJson(messageJObject, "Time", 0L));
        // A type with no case below falls out of the switch and is dropped without any further
        // work.
        switch (type)
        {
            case MqttMessage.MessageType.MSG:
            case MqttMessage.MessageType.BOT_MSG:
            case MqttMessage.MessageType.SCHEDULE_MSG:
                handleMSG(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.IMAGE:
            case MqttMessage.MessageType.BOT_IMAGE:
                handleIMAGE(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.VOICE:
                handleVOICE(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.VIDEO:
                handleVIDEO(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.FILE:
                handleFILE(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.GIF:
                handleGIF(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            // EDIT bypasses the duplicate check above, so a repeated edit reaches handleEDIT every
            // time it arrives.
            case MqttMessage.MessageType.EDIT:
                handleEDIT(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.STICKER:
                handleSTICKER(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.CONTACT_INFO:
                handleCONTACT_INFO(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.CALL_RECORD:
                handleCALL_RECORD(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.PIN:
                handlePIN(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.FEEDBACK_MSG:
                handleFeedback(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.NEW_POST:
            case MqttMessage.MessageType.SHARE_POST:
            case MqttMessage.MessageType.NEW_COMMENT:
                handlePostMsg(messageJObject, messageFrom, receiverContact, chatRoom, uuid, type);
                break;
            case MqttMessage.MessageType.CREATE_NOTE:
            case MqttMessage.MessageType.ADD_ALBUM_PHOTO:
            case MqttMessage.MessageType.DELETE_ALBUM_PHOTO:
            case MqttMessage.MessageType.DELETE_ALBUM:
            case MqttMessage.MessageType.CHANGE_ALBUM_NAME:
            case MqttMessage.MessageType.CHANGE_ALBUM_COVER:
                handleNoteMsg(messageJObject, messageFrom, receiverContact, chatRoom, uuid, type);
                break;
            case MqttMessage.MessageType.TRANSFER_POINT:
                handleTransferPoint(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.PAY_TRANSACTION:
                handlePayTransaction(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.KANBAN_NEW_CARD:
            case MqttMessage.MessageType.KANBAN_MOVE_BOARD:
            case MqttMessage.MessageType.KANBAN_NEW_COMMENT:
            case MqttMessage.MessageType.KANBAN_EXPIRE_SOON:
            case MqttMessage.MessageType.KANBAN_EXPIRED:
            case MqttMessage.MessageType.KANBAN_DELEGATE:
            case MqttMessage.MessageType.KANBAN_SHARE_CARD:
            case MqttMessage.MessageType.KANBAN_MOVE_ALL_CARDS:
            case MqttMessage.MessageType.KANBAN_SHARE:
            case MqttMessage.MessageType.KANBAN_EDIT_EXPIRE_DATE:
                handleKanbanMsg(messageJObject, messageFrom, receiverContact, chatRoom, uuid, type);
                break;
            // The schedule key copy must run before the media handler, since it rewrites MsgData
            // in place on the same JsonObject that the handler is then given.
            case MqttMessage.MessageType.SCHEDULE_IMAGE:
                handleScheduleFileKeys(type, messageJObject);
                handleIMAGE(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.SCHEDULE_VOICE:
                handleScheduleFileKeys(type, messageJObject);
                handleVOICE(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.SCHEDULE_VIDEO:
                handleScheduleFileKeys(type, messageJObject);
                handleVIDEO(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
            case MqttMessage.MessageType.SCHEDULE_FILE:
                handleScheduleFileKeys(type, messageJObject);
                handleFILE(messageJObject, messageFrom, receiverContact, chatRoom, uuid);
                break;
        }
    }

    /// <summary>
    /// Copies the top-level FSKey into MsgData under names that depend on the type: FSKey,
    /// ThumFSKey and ORIFSKey for images; FSKey for voice; FSKey and ThumFSKey for video; FileFSKey
    /// for files. For example, a SCHEDULE_VIDEO whose FSKey is k ends up with MsgData holding FSKey
    /// and ThumFSKey both set to k. MsgData is then written back into messageJObject as a
    /// serialized string rather than an object.
    /// </summary>
    private void handleScheduleFileKeys(MqttMessage.MessageType type, JsonObject messageJObject)
    {
        // For any other type the method returns without touching the message, so calling it with a
        // non-schedule type does nothing.
        if (!IsScheduleFileType(type)) return;
        var msgData = CommonUtil.GetJsonObjectFromJson(messageJObject, "MsgData");
        switch (type)
        {
            case MqttMessage.MessageType.SCHEDULE_IMAGE:
                // When FSKey is missing every assignment in the case is skipped, but MsgData is
                // still written back as a string below.
                if (messageJObject["FSKey"] != null)
                    msgData["FSKey"] = messageJObject["FSKey"].ToString();
                if (messageJObject["FSKey"] != null)
                    msgData["ThumFSKey"] = messageJObject["FSKey"].ToString();
                if (messageJObject["FSKey"] != null)
                    msgData["ORIFSKey"] = messageJObject["FSKey"].ToString();
                // Replaces the original MsgData node with the text form of the updated object.
                messageJObject["MsgData"] = msgData.ToString();
                break;
            case MqttMessage.MessageType.SCHEDULE_VOICE:
                if (messageJObject["FSKey"] != null)
                    msgData["FSKey"] = messageJObject["FSKey"].ToString();
                messageJObject["MsgData"] = msgData.ToString();
                break;
            case MqttMessage.MessageType.SCHEDULE_VIDEO:
                if (messageJObject["FSKey"] != null)
                    msgData["FSKey"] = messageJObject["FSKey"].ToString();
                if (messageJObject["FSKey"] != null)
                    msgData["ThumFSKey"] = messageJObject["FSKey"].ToString();
                messageJObject["MsgData"] = msgData.ToString();
                break;
            case MqttMessage.MessageType.SCHEDULE_FILE:
                // Files get the key under FileFSKey only, not under FSKey as the other media types
                // do.
                if (messageJObject["FSKey"] != null)
                    msgData["FileFSKey"] = messageJObject["FSKey"].ToString();
                messageJObject["MsgData"] = msgData.ToString();
                break;
        }
    }

    /// <summary>
    /// Saves the feedback as a chat message and wraps the stored row in a FeedbackMessage. It then
    /// finds the target by FeedbackGlobalId, trying chat messages first and album media second, and
    /// records the feedback on that target. It resolves which chat message to refresh and raises a
    /// feedback event followed by a message-change event. Nothing is dispatched if the save returns
    /// -1, the entity is not valid, no target is found or no source message resolves.
    /// </summary>
    private void handleFeedback(JsonObject messageJObject, string messageFrom, Contact receiverContact,
        ChatRoom chatRoom, string uuid)
    {
        var content = CommonUtil.GetStringFromJson(messageJObject, "PlainInfo", "");
        var msgGlobalId = CommonUtil.GetLongFromJson(messageJObject, "MsgGlobalId", 0L);
        // SentAt falls back to MsgGlobalId, e.g. MsgGlobalId 1234 with no SentAt field gives
        // sentAt 1234.
        var sentAt = CommonUtil.GetLongFromJson(messageJObject, "SentAt", msgGlobalId);
        // MsgData is dereferenced directly, so a message without that field throws here. ClassFlag
        // is read twice with defaults 0 and -1, and the argument where handlePIN passes 11 is -1
        // here.
        var messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, HANDLE_LIST_MSG_LIMIT,
            CommonUtil.GetIntFromJson(messageJObject, "Resend", 1),
            CommonUtil.GetLongFromJson(messageJObject, "AdminID", 0L), messageFrom, content,
            msgGlobalId, CommonUtil.GetLongFromJson(messageJObject, "ClassFlag", 0L),
            messageJObject["MsgData"].ToString(),
            CommonUtil.GetIntFromJson(messageJObject, "MsgPushType", 0), false,
            CommonUtil.GetLongFromJson(messageJObject, "ForwardFrom", -1L),
            CommonUtil.GetLongFromJson(messageJObject, "FeedbackGlobalId", 0L), sentAt, uuid,
            CommonUtil.GetLongFromJson(messageJObject, "SenderDeviceID", 0L),
            CommonUtil.GetLongFromJson(messageJObject, "ClassFlag", -1L), -1,
            CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
            CommonUtil.GetLongFromJson(messageJObject, "StickerID", 0L), -1);
        // An id of -1 stops all further work for this feedback, so no lookup or event follows.
        if (messageId != -1)
        {
            var message = DBManager.GetInstance().GetMessageByID(messageId);
            var feedbackMessageEntity = new FeedbackMessage(message);
            if (feedbackMessageEntity.IsValid)
            {
                // The lookup falls back to album media only when no chat message has this global
                // id.
                BaseMessage? tempMessage = DBManager.GetInstance()
                    .GetMessageByGlobalID(feedbackMessageEntity.FeedbackGlobalId);
                tempMessage ??= DBManager.GetInstance()
                    .GetAlbumMediaDataByGlobalID(feedbackMessageEntity.FeedbackGlobalId);

                if (tempMessage != null)
                {
                    // SaveFeedbackMessage returns the display text of the target, which is passed
                    // on in the feedback event below.
                    string originalMessageDisplay =
                        DBManager.GetInstance().SaveFeedbackMessage(feedbackMessageEntity, tempMessage);
                    // A chat-message target is re-read by its own ID, while an album-media target
                    // resolves to the message whose unique ID equals its AlbumId. The
                    // null-forgiving cast relies on any non-Message result having come from the
                    // album lookup.
                    Message? sourceDBMessage = tempMessage is Message
                        ? DBManager.GetInstance().GetMessageByID(tempMessage.ID)
                        : DBManager.GetInstance()
                            .GetMessageByUniqueID((tempMessage as AlbumMediaData)!.AlbumId);

                    if (sourceDBMessage != null)
                    {
                        // The feedback event goes out before the change event for the source
                        // message, and both are skipped when no source message is found.
                        MqttEvent.GetInstance().DispatchReceiveFeedback(feedbackMessageEntity.FeedbackGlobalId, true,
                            originalMessageDisplay, feedbackMessageEntity.Owner,
                            feedbackMessageEntity.FeedbackValue);
                        MqttEvent.GetInstance().DispatchMessageChange(receiverContact.AccountName, sourceDBMessage);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Saves a pin as a chat message with 30 in the position where handleFeedback passes
    /// HANDLE_LIST_MSG_LIMIT and with 11 in the later position where feedback passes -1. It then
    /// re-reads the row and announces it as a new message for the receiving account.
    /// </summary>
    private void handlePIN(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom,
        string uuid)
    {
        var messageBody = CommonUtil.GetStringFromJson(messageJObject, "PlainInfo", "");
        long messageId = -1L;
        var msgGlobalId = CommonUtil.GetLongFromJson(messageJObject, "MsgGlobalId", 0L);
        // As in handleFeedback, SentAt defaults to MsgGlobalId when the field is absent.
        var sentAt = CommonUtil.GetLongFromJson(messageJObject, "SentAt", msgGlobalId);
        messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, 30,
            CommonUtil.GetIntFromJson(messageJObject, "Resend", 1),
            CommonUtil.GetLongFromJson(messageJObject, "AdminID", 0L), messageFrom, messageBody,
            msgGlobalId, CommonUtil.GetLongFromJson(messageJObject, "ClassFlag", 0L),
            messageJObject["MsgData"].ToString(), CommonUtil.GetIntFromJson(messageJObject, "MsgPushType", 0),
            false, CommonUtil.GetLongFromJson(messageJObject, "ForwardFrom", -1L),
            CommonUtil.GetLongFromJson(messageJObject, "FeedbackGlobalId", 0L), sentAt, uuid,
            CommonUtil.GetLongFromJson(messageJObject, "SenderDeviceID", 0L),
            CommonUtil.GetLongFromJson(messageJObject, "ClassFlag", -1L), 11,
            CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
            CommonUtil.GetLongFromJson(messageJObject, "StickerID", 0L), -1);
        // Only a successful save, one that returns an id other than -1, produces a new-message
        // event; otherwise the pin is dropped without notice.
        if (messageId != -1)
        {
            var message = DBManager.GetInstance().GetMessageByID(messageId);
            MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
        }
    }
}
