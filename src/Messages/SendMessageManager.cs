/*
 * Builds outgoing chat payloads for groups, one-to-one contacts and shared albums, then hands each
 * one to SendMsg along with a receiver id, a message type, a group flag and a second flag that is
 * true only for groups whose GroupType is 1. New group content messages are saved locally before
 * sending, and the returned row id links the stored record to the send, so a failed encryption can
 * mark that row as failed. Edits rewrite the stored row and notify listeners through MqttEvent
 * before the edit payload goes out. Album resends queue unfinished uploads through UploadUtil and
 * build the album message only when no upload is pending.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using Reminder = LorraRex.DB.Data.Reminder;

namespace LorraRex.Messages;

static partial class SendMessageManager
{

    /// <summary>
    /// Builds a delete request for a scheduled message from the reminder's stored original payload
    /// and sends it to a group or a contact, chosen by the runtime type of source; any other source
    /// sends nothing. Both branches send payload id 70 and action 1, with a data array holding
    /// exactly one entry.
    /// </summary>
    public static void DeleteMissingScheduleMessage(object source, Reminder reminder)
    {
        JsonObject reminderObject = reminder.OriPayload;
        // The message type falls back to 0 when the original payload has no type field.
        int messageType = CommonUtil.GetIntFromJson(reminderObject, Constants.MESSAGE_TYPE , 0);

        JsonObject data = new JsonObject();
        data[Constants.TIMESTAMP] = CommonUtil.GetLongFromJson(reminderObject, Constants.TIMESTAMP);
        data[Constants.MESSAGE_ID] = CommonUtil.GetLongFromJson(reminderObject, Constants.MESSAGE_ID);
        // deleteGlobalId is the global id read from the original payload, while globalId is the
        // reminder's own GlobalId, so the receiver gets both identifiers.
        data["deleteGlobalId"] = CommonUtil.GetStringFromJson(reminderObject, Constants.GLOBAL_ID);
        data["globalId"] = reminder.GlobalId;
        data["type"] = messageType;
        // appendId repeats the original message id read two lines above.
        data["appendId"] = CommonUtil.GetLongFromJson(reminderObject, Constants.MESSAGE_ID);
        JsonArray deleteData = new JsonArray();
        deleteData.Add(data);

        if (source is GroupInfo)
        {
            GroupInfo groupInfo = source as GroupInfo;
            // In a group, the sender name and display name come from the user's identity within
            // that group, msg_owner stays empty, and callState carries the current time in
            // milliseconds.
            JsonObject jsonObject = new JsonObject
            {
                ["id"] = 70,
                ["mess"] = CommonUtil.GetMyUserName(groupInfo, true),
                ["displayName"] = CommonUtil.GetMyDisplayName(groupInfo),
                ["data"] = deleteData.ToRelaxedJson(),
                ["action"] = 1,
                ["msg_owner"] = "",
                ["callState"] = TimeUtil.GetCurrentMilliseconds(),
                ["uuid"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                ["version"] = 2,
                ["DefaultKeyCreateDate"] = DataManager.GetInstance().GetDefaultKeyCreateDate()
            };

            // Id 0 is passed, so no locally stored row is tied to this send.
            SendMsg(0, jsonObject.ToRelaxedJson(), groupInfo.ID.ToString(),
                    MqttMessage.MessageType.DELETE, true, groupInfo.GroupType == 1);
        }
        else if (source is Contact)
        {
            Contact contact = source as Contact;
            // For a contact, the sender account and nickname come from global settings, and
            // msg_owner names the receiving contact.
            JsonObject jsonObject = new JsonObject
            {
                ["id"] = 70,
                ["mess"] = DataManager.GetInstance().GetAccount(),
                ["displayName"] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                ["data"] = deleteData.ToRelaxedJson(),
                ["action"] = 1,
                ["msg_owner"] = contact.AccountName,
                ["callState"] = TimeUtil.GetCurrentMilliseconds(),
                ["uuid"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                ["version"] = 2,
                ["DefaultKeyCreateDate"] = DataManager.GetInstance().GetDefaultKeyCreateDate()
            };
            SendMsg(0, jsonObject.ToRelaxedJson(), contact.AccountName,
                    MqttMessage.MessageType.DELETE, false, false);
        }
    }


    /// <summary>
    /// Dispatches on type. Content types either resend an existing row or save, encrypt and send a
    /// new one. Image, voice, video and file types expect msgID to name a row that is already
    /// stored. EDIT and DELETE act on the row msgID. Any type not listed here sends nothing.
    /// </summary>
    public static void SendGroupMessage(string messageToSend, GroupInfo groupInfo, MqttMessage.MessageType type,
        long msgID = 0, string owner = "")
    {
        // LastSendTime is set only when SpeakingFrequency is positive and IsNeedSaveLastTimeType
        // accepts the type. It is set before any save or send, so it stays updated even if those
        // steps fail later.
        if (groupInfo.SpeakingFrequency > 0 && IsNeedSaveLastTimeType((int)type))
        {
            groupInfo.LastSendTime = TimeUtil.GetCurrentMilliseconds();
        }
        
        string payload = "";
        switch (type)
        {
            case MqttMessage.MessageType.MSG:
            case MqttMessage.MessageType.GIF:
             
            case MqttMessage.MessageType.PIN:
            case MqttMessage.MessageType.STICKER:
            case MqttMessage.MessageType.CONTACT_INFO:
            case MqttMessage.MessageType.NEW_POST:
            case MqttMessage.MessageType.SHARE_POST:
            case MqttMessage.MessageType.NEW_COMMENT:
            case MqttMessage.MessageType.GROUP_CALL:
            case MqttMessage.MessageType.FEEDBACK_MSG:
            case MqttMessage.MessageType.UPLOAD_BURN_AFTER_READING_IMAGE:
            case MqttMessage.MessageType.UPLOAD_BURN_AFTER_READING_VOICE:
            case MqttMessage.MessageType.UPLOAD_BURN_AFTER_READING_VIDEO:
            {
                // A positive msgID means the message already exists, so ResendGroupMessage handles
                // it and no new row is saved. Zero or a negative value takes the new-message path.
                if (msgID > 0)
                {
                    ResendGroupMessage(groupInfo, msgID);
                }
                else
                {
                    // The read-to-delete duration is read once and passed to both the save and the
                    // payload builder, so the stored row and the sent payload carry the same
                    // value.
                    long readToDeleteMillisecond = groupInfo.ReadToDeleteMillisecond;
                    long id = SaveGroupTextMessage(messageToSend, groupInfo, type, readToDeleteMillisecond);
                    // A negative id means the save failed. The method returns without sending
                    // anything.
                    if (id < 0)
                    {
                        return;
                    }

                    payload = CreateEncryptGroupMsg(id,groupInfo, type, readToDeleteMillisecond, owner);
                    // An empty payload means encryption produced nothing. The saved row is set to
                    // FAIL and nothing is sent.
                    if (payload == string.Empty)
                    {
                        DBManager.GetInstance().UpdateGroupMessageStatusById(id, (int)MessageBase.Status.FAIL);
                        return;
                    }
                    SendMsg(id, payload,groupInfo.ID.ToString(),type,true,groupInfo.GroupType == 1);
                }
                break;
            }
            case MqttMessage.MessageType.IMAGE:
            case MqttMessage.MessageType.VOICE:
            case MqttMessage.MessageType.VIDEO:
            {
                // Media rows are sent under their existing msgID. There is no save step here, and
                // this builder is not the encrypting one.
                payload = CreateGroupMsg(msgID, groupInfo, type);
                SendMsg(msgID, payload,groupInfo.ID.ToString(),type,true,groupInfo.GroupType == 1);
                break;
            }
            case MqttMessage.MessageType.FILE:
            {
                payload = CreateGroupMsg(msgID, groupInfo, type);
                SendMsg(msgID, payload,groupInfo.ID.ToString(),type,true,groupInfo.GroupType == 1);
                break;
            }
            case MqttMessage.MessageType.EDIT:
            {
                // The edit keeps the row's current status and writes the new text with the current
                // time. The row is then read again so that the dispatched change carries the
                // updated values.
                GroupMessage msgViewModel = DBManager.GetInstance().GetGroupMessageByID(msgID);
                DBManager.GetInstance().EditGroupMessage(msgID, 1, msgViewModel.Status, messageToSend,
                    TimeUtil.GetCurrentMilliseconds(), "", -1);
                msgViewModel = DBManager.GetInstance().GetGroupMessageByID(msgID);
                // Listeners are notified before the payload is built. If encryption then returns
                // empty, the local edit remains but nothing is sent.
                MqttEvent.GetInstance().DispatchGroupMessageChangeImmediately(groupInfo.ID, msgViewModel);
                payload = CreateEncryptGroupMsg(msgID, groupInfo, type);
                if (payload == string.Empty)
                {
                    return;
                }
                SendMsg(0, payload,groupInfo.ID.ToString(),type,true,groupInfo.GroupType == 1);
                break;
            }
            case MqttMessage.MessageType.DELETE:
            {
                // messageToSend is handed to the delete builder together with the target msgID.
                // The send uses id 0.
                payload = CreateGroupDeleteMsg(msgID, groupInfo, messageToSend);
                SendMsg(0, payload,groupInfo.ID.ToString(),type,true,groupInfo.GroupType == 1);
                break;
            }
        }
    }
    
    
    /// <summary>
    /// Sends to a direct chat when the compound room has a ChatRoom with a Contact, and otherwise
    /// to its GroupInfo. When both are present, the contact branch wins.
    /// </summary>
    public static void SendAlbumMessage(CompoundChatRoom compoundChatRoom, AlbumMediaData albumMedia)
    {
        if (compoundChatRoom.ChatRoom != null && compoundChatRoom.ChatRoom.Contact != null)
        {
            Contact contact = compoundChatRoom.ChatRoom.Contact;
            if(contact == null)return;
            // A null key stops the send only for bot accounts, whose album is then marked
            // SENT_FAIL by AlbumId. For other contacts, a null key is still passed to
            // CreateAlbumMsg.
            ContactKey contactKey = CheckContactKey(contact);
            if (contactKey == null && contact.IsBotAccount())
            {
                DBManager.GetInstance().UpdateMessageStatusByUniqueId(albumMedia.AlbumId, (int)MqttMessage.MessageStatusType.SENT_FAIL,false);
                return;
            }
            string payload = CreateAlbumMsg(albumMedia, contact, contactKey);
            // An empty payload makes the method call itself again with the same arguments, and it
            // returns once that call does.
            if (payload == string.Empty)
            {
                SendAlbumMessage(compoundChatRoom, albumMedia);
                return;
            }
            // Album sends use the IMAGE type, the album's ID and a trailing true flag that the
            // other sends in this class do not pass.
            SendMsg(albumMedia.ID,payload,contact.AccountName,MqttMessage.MessageType.IMAGE,
                false,false,true);
        }
        else if (compoundChatRoom.GroupInfo != null)
        {
            GroupInfo groupInfo = compoundChatRoom.GroupInfo;
            if(groupInfo == null)return;
            string aesKey = DataManager.GetInstance().GetGroupAesKey(groupInfo.ID);
            string payload = CreateGroupAlbumMsg(albumMedia, groupInfo);
            
            SendMsg(albumMedia.ID,payload,groupInfo.ID.ToString(),MqttMessage.MessageType.IMAGE,
                true,groupInfo.GroupType == 1,true);
        }
    }

    /// <summary>
    /// Only IMAGE albums are handled; any other MsgType does nothing. If CheckImageMsg rejects the
    /// data, the pending uploads are queued for receiver. Otherwise, an album still below SENDING
    /// status is sent directly.
    /// </summary>
    public static void ResendAlbumMessage(CompoundChatRoom compoundChatRoom, AlbumMediaData albumMedia,string receiver)
    {
        switch (albumMedia.MsgType)
        {
            case (int)MqttMessage.MessageType.IMAGE: //image
            {
                if (!UploadUtil.CheckImageMsg(albumMedia.Msg))
                {
                    
                    // The album's Msg is parsed as JSON, and PNG_DIRECTORY gives the folder that
                    // receives the zipped copies of each file.
                    JsonObject jsonObject = JsonNode.Parse(albumMedia.Msg) as JsonObject;
                    string outputDir = CommonUtil.GetStringFromJson(jsonObject, Constants.PNG_DIRECTORY, "");
                    // Both this block and the next test the same empty STATUS and zip the same
                    // source path. So either both the thumbnail and the full image uploads are
                    // queued, or neither is.
                    if (CommonUtil.GetStringFromJson(jsonObject, Constants.STATUS, "") == string.Empty)
                    {
                        
                        string filePath = CommonUtil.GetStringFromJson(jsonObject, Constants.SRC_PATH, "");
                        string path = ZipUtil.DoZipFile(filePath, outputDir);

                        UploadUtil.GetInstance().Add(compoundChatRoom,albumMedia,FileType.ImageThumb,
                            path,receiver);
                    }


                    if (CommonUtil.GetStringFromJson(jsonObject, Constants.STATUS, "") == string.Empty)
                    {
                        string filePath = CommonUtil.GetStringFromJson(jsonObject, Constants.SRC_PATH, "");
                        string path = ZipUtil.DoZipFile(filePath, outputDir);

                        UploadUtil.GetInstance().Add(compoundChatRoom,albumMedia,FileType.Image,
                            path,receiver);
                    }

                    // A GIF upload is queued only when a GIF path is present and no GIF URL has
                    // been recorded yet.
                    if (jsonObject[Constants.GIF_PATH] != null &&
                        !jsonObject[Constants.GIF_PATH].ToString().Equals(string.Empty) &&
                        jsonObject[Constants.GIF_URL].ToString().Equals(string.Empty))
                    {
                        string filePath = jsonObject[Constants.GIF_PATH].ToString();
                        string path = ZipUtil.DoZipFile(filePath, outputDir);

                        UploadUtil.GetInstance().Add(compoundChatRoom,albumMedia,FileType.GifImage,
                            path,receiver);
                    }
                }
                else if(albumMedia.Status < (int)MqttMessage.MessageStatusType.SENDING)
                {
                    // When CheckImageMsg accepts the data and the status is below SENDING, the
                    // album message is built and sent without queuing any upload.
                    SendAlbumMessage(compoundChatRoom, albumMedia);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Resolves the receiver from the album's ChatRoomID, as a group when IsGroup is set and as a
    /// direct chat room otherwise, and returns silently if the lookup finds nothing. Both branches
    /// build the same payload with isAdminDelete; only the receiver and the group flags differ.
    /// </summary>
    public static void SendAlbumDelete(AlbumMediaData albumMedia, bool isAdminDelete = false)
    {
        if (albumMedia.IsGroup)
        {
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(albumMedia.ChatRoomID);
            if(groupInfo == null) return;
            string payload = CreateAlbumDeleteMsg(albumMedia, isAdminDelete);
            SendMsg(0, payload, groupInfo.ID.ToString(),
                MqttMessage.MessageType.DELETE, true,groupInfo.GroupType == 1);
        }
        else
        {
            ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(albumMedia.ChatRoomID);
            if(chatRoom == null) return;
            
            string payload = CreateAlbumDeleteMsg(albumMedia, isAdminDelete);
            SendMsg(0, payload, chatRoom.AccountName,
                MqttMessage.MessageType.DELETE, false,false);
        }
    }
}
