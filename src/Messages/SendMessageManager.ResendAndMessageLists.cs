/*
 * Re-sends one stored direct message, and sends lists of direct or group messages as one batch.
 * ResendMessage writes the contact's read-to-delete setting onto the stored message and reloads
 * it. It clears the message from the warning list and tells listeners it changed. It then picks a
 * path by the control type of the message's stored type. Text-like types are rebuilt and published
 * at once. Image, video and file parts are zipped with a password and queued with UploadUtil. A
 * video in the PickVideo status is first converted to MP4, with progress events along the way. The
 * list methods build one SendMessageData per message and call SendMessageDatas only when the batch
 * has entries.
 */
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using Microsoft.Toolkit.Uwp.Notifications;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Interop;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using static LorraRex.DB.DBManager;

namespace LorraRex.Messages
{
    internal partial class SendMessageManager
    {


        /// <summary>
        /// Re-sends stored message msgID to contact. All work runs synchronously except the video
        /// conversion callbacks. Any control type not named in the switch falls to the default
        /// case, so nothing is sent for it. Earlier side effects still happen: the timer update,
        /// the warning-list removal and the change event.
        /// </summary>
        public static void ResendMessage(Contact contact, long msgID)
        {
            // The contact's current read-to-delete value is written to the database before the
            // message is read. The rows loaded below therefore carry the current setting, not the
            // one stored at first send.
            DBManager.GetInstance().SetMessageReadToDeleteMillisecond(msgID, contact.ReadToDeleteMillisecond);

            Message msg = DBManager.GetInstance().GetMessageByID(msgID);
            // The message leaves the warning list and a change event goes out before any resend
            // work starts. Listeners see it as no longer warned even if a later step returns
            // early.
            DataManager.GetInstance().RemoveShowWarnList(msg);
            MqttEvent.GetInstance().DispatchMessageChange(contact.AccountName, msg);

            string json = "";
            CompoundChatRoom chatroom = null;
            string path = "";
            string thumbPath = "";
            string zipPassword = "";
            FileInfo info = null;
            ContactKey contactKey = null;
            JsonObject msgJson = null;
            // The switch tests the control type derived from MsgType, so several stored types can
            // share one case. The text branch still passes the raw MsgType on to CreateMsg and
            // SendMsg.
            switch ((int)GetControlType(msg.MsgType))
            {
                case (int)MqttMessage.MessageType.TEXT:
                case (int)MqttMessage.MessageType.WRAP:
                case (int)MqttMessage.MessageType.INVITE:
                case (int)MqttMessage.MessageType.EXTERNAL:
                case (int)MqttMessage.MessageType.STICKER:
                case (int)MqttMessage.MessageType.ATTENDANCE:
                case (int)MqttMessage.MessageType.APPROVE:
                case (int)MqttMessage.MessageType.AI:
                case (int)MqttMessage.MessageType.LOCATION:
                    {
                        // A missing contact key stops the resend only for bot accounts, which are
                        // marked EncrypFailed. For any other contact, CreateMsg is called with a
                        // null key.
                        contactKey = CheckContactKey(contact);
                        if (contactKey == null && contact.IsBotAccount())
                        {
                            DBManager.GetInstance().UpdateMessageStatusById(msgID, (int)DBManager.SendMsgStatus.EncrypFailed);
                            return;
                        }
                        Message dbMessage = DBManager.GetInstance().GetMessageByID(msgID);
                        // The payload is rebuilt from a fresh database read, using that row's
                        // ReadToDeleteTime, instead of reusing the stored payload text.
                        json = CreateMsg(dbMessage, contact, contactKey, (MqttMessage.MessageType)msg.MsgType, dbMessage.ReadToDeleteTime);
                        // An empty payload makes the row be deleted. OriMsg is then sent again
                        // through SendMessage under the same msgID, which rebuilds the message
                        // from its original text instead of resending it.
                        if (json == string.Empty)
                        {
                            DBManager.GetInstance().DeleteMessage(msgID);
                            SendMessage(dbMessage.OriMsg, contact, (MqttMessage.MessageType)msg.MsgType, msgID);
                            return;
                        }
                        // The rebuilt JSON is published under the existing msgID to the contact's
                        // account name. The same local row is reused rather than creating a new
                        // one.
                        SendMsg(msgID, json, contact.AccountName, (MqttMessage.MessageType)msg.MsgType);
                        return;
                    }
                case (int)MqttMessage.MessageType.IMAGE:
                    {
                        // When CheckImageMsg accepts OriMsg, the resend goes through SendMessage
                        // with an empty payload. This happens only while the status is below
                        // Sending; at Sending or beyond, the method just returns.
                        if (UploadUtil.CheckImageMsg(msg.OriMsg))
                        {
                            if (msg.Status < (int)DBManager.SendMsgStatus.Sending)
                            {
                                SendMessage("", contact, MqttMessage.MessageType.IMAGE, msgID);
                            }
                            return;
                        }

                        // Otherwise the stored JSON supplies the local paths and the zip password.
                        // Every part still lacking an uploaded URL is zipped with that password
                        // and queued on UploadUtil against a single-chat room.
                        msgJson = JsonNode.Parse(msg.Msg) as JsonObject;
                        zipPassword = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE__ZIP_PASSWORD);
                        chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID), null);
                        // Thumbnail and full image are both gated on the same VALUE_URL key. Once
                        // that URL is stored, neither part is zipped or queued again.
                        if (CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_URL) == string.Empty)
                        {
                            thumbPath = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_THUMB_PATH);
                            thumbPath = ZipUtil.DoZipFile(thumbPath, zipPassword);
                            UploadUtil.GetInstance().Add(chatroom, msg, FileType.ImageThumb, thumbPath, contact.AccountName);
                        }
                        if (CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_URL) == string.Empty)
                        {
                            path = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_PATH);
                            path = ZipUtil.DoZipFile(path, zipPassword);
                            UploadUtil.GetInstance().Add(chatroom, msg, FileType.Image, path, contact.AccountName);
                        }
                        // The GIF part has its own path and URL keys. It is queued only when a
                        // non-empty GIF path exists and no GIF URL has been stored yet.
                        if (msgJson[DBConstant.VALUE_GIF_PATH] != null && !msgJson[DBConstant.VALUE_GIF_PATH].ToString().Equals(string.Empty) && CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_GIF_URL) == string.Empty)
                        {

                            string gifPath = msgJson[DBConstant.VALUE_GIF_PATH].ToString();
                            gifPath = ZipUtil.DoZipFile(gifPath, zipPassword);
                            UploadUtil.GetInstance().Add(chatroom, msg, FileType.GifImage, gifPath, contact.AccountName);
                        }
                        return;
                    }
                case (int)MqttMessage.MessageType.VOICE:
                    {
                        // Voice messages are always passed to SendMessage with an empty payload
                        // and the existing msgID, whatever their status.
                        SendMessage("", contact, MqttMessage.MessageType.VOICE, msgID);
                        return;
                    }

                case (int)MqttMessage.MessageType.VIDEO:
                    {
                        // In the PickVideo status the source file is converted to MP4 before
                        // anything is uploaded. Thumbnail and video are queued only from the
                        // completion callback, after this method has returned.
                        if (msg.Status == (int)DBManager.SendMsgStatus.PickVideo)
                        {
                            int width = 0;
                            int height = 0;
                            Util.VideoConverter converter = new Util.VideoConverter();
                            msgJson = JsonNode.Parse(msg.Msg) as JsonObject;
                            path = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_PATH);
                            thumbPath = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_THUMB_PATH);
                            // A missing thumbnail is extracted from the source video and
                            // compressed. The new path is written to both the database row and
                            // msg.Msg, because the completion callback re-parses msg.Msg.
                            if (thumbPath == string.Empty)
                            {
                                thumbPath = converter.GetVideoThumbnail(path);
                                thumbPath = ImageUtil.CompressThumb(thumbPath);
                                msgJson[DBConstant.VALUE_THUMB_PATH] = thumbPath;
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msgJson.ToRelaxedJson());
                                msg.Msg = msgJson.ToRelaxedJson();
                            }
                            // Conversion progress is shown at half scale through integer division.
                            // For example, converter progress 80 gives msg.Progress 40, and 75
                            // gives 37.
                            converter.ConvertProgress += delegate (int progress)
                            {
                                msg.Progress = progress / 2;
                                MqttEvent.GetInstance().DispatchMessageChange(contact.AccountName, msg);
                            };
                            // On completion, the converted path, the file size and the rounded
                            // duration replace the stored values. For example, 1234.6 ms is stored
                            // as 1235. The row is persisted, then thumbnail and video are zipped
                            // with the stored password and queued, thumbnail first.
                            converter.ConvertComplete += delegate (string videoPath, double totalMillisecond)
                            {
                                chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID), null);
                                FileInfo videofileInfo = new FileInfo(videoPath);
                                long size = videofileInfo.Length;
                                msgJson = JsonNode.Parse(msg.Msg) as JsonObject;
                                msgJson[DBConstant.VALUE_PATH] = videoPath;
                                msgJson[DBConstant.VALUE_MOV_SIZE] = size;
                                msgJson[DBConstant.VALUE_LENGTH] = Convert.ToInt32(Math.Round(totalMillisecond));
                                DBManager.GetInstance().UpdateMessageStatusById(msg.ID, (int)DBManager.SendMsgStatus.PickVideo);
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msgJson.ToRelaxedJson());
                                msg.Msg = msgJson.ToRelaxedJson();
                                zipPassword = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE__ZIP_PASSWORD);
                                videoPath = ZipUtil.DoZipFile(videoPath, zipPassword);
                                // thumbPath is the variable captured from the enclosing method. It
                                // holds the stored or newly generated thumbnail from before the
                                // conversion started.
                                thumbPath = ZipUtil.DoZipFile(thumbPath, zipPassword);
                                UploadUtil.GetInstance().Add(chatroom, msg, FileType.VideoThumb, thumbPath, contact.AccountName);
                                UploadUtil.GetInstance().Add(chatroom, msg, FileType.Video, videoPath, contact.AccountName);
                            };
                            // The converter is recorded against this message in the shared convert
                            // list before conversion starts.
                            DataManager.GetInstance().GetConvertList().Add(msg, converter);
                            converter.ConvertVideoToMp4(path, width, height);
                        }
                        else
                        {
                            // Outside PickVideo, an accepted OriMsg is resent through SendMessage
                            // only while the status is below Sending. Otherwise the stored files
                            // are queued, but only when both the video and thumbnail paths are
                            // non-empty.
                            if (UploadUtil.CheckVideoMsg(msg.OriMsg))
                            {
                                if (msg.Status < (int)DBManager.SendMsgStatus.Sending)
                                {
                                    SendMessage("", contact, MqttMessage.MessageType.VIDEO, msgID);
                                }
                                return;
                            }

                            msgJson = JsonNode.Parse(msg.Msg) as JsonObject;
                            string videoPath = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_PATH);
                            thumbPath = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_THUMB_PATH);
                            zipPassword = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE__ZIP_PASSWORD);
                            if (videoPath != string.Empty && thumbPath != string.Empty)
                            {
                                chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID), null);
                                // As in the image case, both uploads depend on the same VALUE_URL
                                // key. A stored URL therefore skips the thumbnail and the video
                                // together.
                                if (CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_URL) == string.Empty)
                                {
                                    thumbPath = ZipUtil.DoZipFile(thumbPath, zipPassword);
                                    UploadUtil.GetInstance().Add(chatroom, msg, FileType.VideoThumb, thumbPath, contact.AccountName);
                                }
                                if (CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_URL) == string.Empty)
                                {
                                    videoPath = ZipUtil.DoZipFile(videoPath, zipPassword);
                                    UploadUtil.GetInstance().Add(chatroom, msg, FileType.Video, videoPath, contact.AccountName);
                                }
                            }
                        }
                        break;
                    }

                case (int)MqttMessage.MessageType.FILE:
                    {
                        msgJson = JsonNode.Parse(msg.Msg) as JsonObject;
                        string fileName = msgJson[DBConstant.VALUE_NAME] == null ? "" : msgJson[DBConstant.VALUE_NAME].ToString();
                        // A file message accepted by CheckFileMsg goes straight to SendMessage.
                        // Unlike image and video, no status check is made first.
                        if (UploadUtil.CheckFileMsg(msg.OriMsg))
                        {
                            SendMessage("", contact, MqttMessage.MessageType.FILE, msgID);
                            return;
                        }

                        msgJson = JsonNode.Parse(msg.Msg) as JsonObject;
                        // VALUE_PATH is the stored local copy. VALUE_NAME is read as a second
                        // source path, used when that copy no longer exists.
                        path = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_PATH);
                        string tempPath = CommonUtil.GetStringFromJson(msgJson, DBConstant.VALUE_NAME);
                        if (!File.Exists(path))
                        {
                            // If only the name path still exists, it is copied into the account's
                            // file folder under a 32-character random name. The folder is created
                            // if needed, and a new name is drawn until it does not clash with an
                            // existing file.
                            if (File.Exists(tempPath))
                            {
                                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + DBConstant.VALUE_FILE_DIR))
                                {
                                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + DBConstant.VALUE_FILE_DIR);
                                }
                                path = DataManager.GetInstance().GetFolder() + DBConstant.VALUE_FILE_DIR + CommonUtil.GetRandomStr(32);
                                while (File.Exists(path))
                                {
                                    path = DataManager.GetInstance().GetFolder() + DBConstant.VALUE_FILE_DIR + CommonUtil.GetRandomStr(32);
                                }
                                File.Copy(tempPath, path);
                            }
                            else
                            {
                                // With neither file present, VALUE_PATH is set to 1, and added if
                                // absent. The change is saved and dispatched with Downloading
                                // cleared, and the method returns without uploading.
                                if (msgJson[DBConstant.VALUE_PATH] != null)
                                {
                                    msgJson[DBConstant.VALUE_PATH] = 1;
                                }
                                else
                                {
                                    msgJson.Add(DBConstant.VALUE_PATH, 1);
                                }
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msgJson.ToRelaxedJson());
                                msg.Msg = msgJson.ToRelaxedJson();
                                msg.Downloading = false;
                                MqttEvent.GetInstance().DispatchMessageChange(contact.AccountName, msg);
                                return;
                            }
                        }
                        info = new FileInfo(path);
                        long size1 = info.Length;
                        string fileName1 = info.Name;
                        // Each file resend creates a new AES key as the zip password, replacing
                        // any stored one. Path and password are written to msg and the database
                        // before the zip is queued for upload.
                        zipPassword = SecureUtil.CreateAesKey();
                        string zipFile = ZipUtil.DoZipFile(path, zipPassword);
                        msgJson[DBConstant.VALUE_PATH] = path;
                        msgJson[DBConstant.VALUE__ZIP_PASSWORD] = zipPassword;
                        msg.Msg = msgJson.ToRelaxedJson();
                        DBManager.GetInstance().UpdateMessageById(msg.ID, msgJson.ToRelaxedJson());
                        chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID), null);
                        UploadUtil.GetInstance().Add(chatroom, msg, FileType.File, zipFile, contact.AccountName);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds a group payload for each message from its ID and control type. All entries are
        /// sent in one batch, each flagged as a group message with progress 0. Anonymity is set
        /// when GroupType equals 1. An empty list sends nothing.
        /// </summary>
        public static void SendGroupMessageList(GroupInfo groupInfo, List<GroupMessage> groupMessages)
        {
            List<SendMessageData> lstSendMsg = new List<SendMessageData>();
            foreach (GroupMessage item in groupMessages)
            {
                string msg = CreateGroupMsg(item.ID, groupInfo, GetControlType(item.MsgType));
                SendMessageData data = new SendMessageData(item.ID, groupInfo.ID.ToString(), msg,
                    (int)GetControlType(item.MsgType), 0, true, groupInfo.GroupType == 1);
                lstSendMsg.Add(data);
            }
            if (lstSendMsg.Count > 0)
            {
                SendMessageDatas(lstSendMsg);
            }
        }

        /// <summary>
        /// Looks up the contact key once and reuses it for every message in the list. Each direct
        /// payload comes from CreateJsonMsg, and both group flags are false. Nothing is sent for an
        /// empty list.
        /// </summary>
        public static void SendMessageList(Contact contact, List<Message> messages)
        {
            long readToDeleteMillisecond = contact.ReadToDeleteMillisecond;
            ContactKey contactKey = CheckContactKey(contact);
            List<SendMessageData> lstSendMsg = new List<SendMessageData>();
            foreach (Message item in messages)
            {
                string msg = CreateJsonMsg(item, contact, contactKey, (int)GetControlType(item.MsgType));
                SendMessageData data = new SendMessageData(item.ID, contact.AccountName, msg,
                    (int)GetControlType(item.MsgType), 0, false, false);
                lstSendMsg.Add(data);
            }
            if (lstSendMsg.Count > 0)
            {
                SendMessageDatas(lstSendMsg);
            }
        }

        /// <summary>
        /// Publishes a prebuilt group payload with message ID 0, so no local row is tied to it. The
        /// anonymity flag comes from IsAnonymousGroup for the group ID.
        /// </summary>
        public static void SendGroupMessage(long groupId, string payload, MqttMessage.MessageType type)
        {
            SendMsg(0, payload, groupId.ToString(), type, true, CommonUtil.IsAnonymousGroup(groupId));
        }

        /// <summary>
        /// Passes a prebuilt direct payload to SendPayloadMessage, without a message ID or a local
        /// row.
        /// </summary>
        public static void SendMessage(string account, string payload, MqttMessage.MessageType type)
        {
            SendPayloadMessage(account, payload, type);
        }
    }
}
