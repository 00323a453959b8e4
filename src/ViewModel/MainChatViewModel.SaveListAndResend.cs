/*
 * Saves chat attachments to disk before they are added to a post, and resends a failed or paused
 * message. DoSaveAsBeforeAddToPost goes through a list of messages and handles each by type. If a
 * local copy exists, it copies it out through OpenFileUtil.SaveFileAs. Otherwise it asks for a
 * target path and queues a download with DownloadUtil. It returns the chosen paths keyed by the
 * source path. ResentMessage refuses blocked rooms, then branches on the runtime message type; for
 * a one-to-one, group or album message it needs lastRoom to describe the currently open room. Each
 * branch updates the stored send time or status before handing the message to SendMessageManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Threading;

using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using System.Windows.Controls;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Security.AccessControl;
using System.Windows.Controls.Primitives;
using LorraRex.Messages;
using LorraRex.Util.NewMvvmAction;
using System.Text.Json.Serialization;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Represents the view model for the main chat window
    /// </summary>
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Returns a map from the remote source path to the local save path. The key is left empty
        /// when a file was copied from an existing local copy or no download was queued. Messages
        /// whose JSON carries Saving = 1 are skipped and add no entry. Downloads are only queued
        /// here and finish later.
        /// </summary>
        public Dictionary<string, string> DoSaveAsBeforeAddToPost(List<BaseMessage> msgList)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            // One timestamp is shared by the whole call, so names generated in the same batch
            // differ only by the idx suffix.
            string currentTime = DateTime.Now.ToString("yyyyMMdd.HHmmss");
            // Counts generated image, video and voice names across the whole list. For example,
            // the first generated name is "<time>.jpg", a later video becomes "<time>-1.mp4" and
            // the next voice becomes "<time>-2.wav".
            int idx = 0;
            // download file/image/video before add to post
            foreach (BaseMessage message in msgList)
            {
                string savePath = "";
                string saveName = "";
                string saveBefore = "";
                // Message bodies are JSON; the keys read below are "Path", "path", "Oripath" and
                // "Saving", with an empty string as the default when absent.
                JsonObject jobj = CommonUtil.GetJsonObjectFromString(message.Msg);
                // File and Geo_Letsmail_Res messages share this branch. It prefers an existing
                // local file under "Path", then under "path".
                if (message.MsgType == MsgType.File || message.MsgType == MsgType.Geo_Letsmail_Res)
                {
                    string saveBeforeImagePath = "";
                    if (File.Exists(CommonUtil.GetStringFromJson(jobj, "Path", "")))
                    {
                        saveBeforeImagePath = CommonUtil.GetStringFromJson(jobj, "Path", "");
                    }
                    else if (File.Exists(CommonUtil.GetStringFromJson(jobj, "path", "")))
                    {
                        saveBeforeImagePath = CommonUtil.GetStringFromJson(jobj, "path", "");
                    }
                    // No readable local copy: the user picks a target named after the "path"
                    // value, and the remote "Path" value is queued for download to it.
                    if (saveBeforeImagePath == "")
                    {
                        // The Images folder under the data folder is created before any save
                        // dialog or download so it exists for later writes.
                        if (!System.IO.Directory.Exists(DataManager.GetInstance().GetFolder() + "Images"))
                        {
                            System.IO.Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "Images");
                        }
                        saveBefore = OpenFileUtil.SaveFileAs("", CommonUtil.GetValidFilename(CommonUtil.GetStringFromJson(jobj, "path", "")), false);
                        // An empty result from SaveFileAs means no target was chosen, so nothing
                        // is queued and both paths stay empty.
                        if (saveBefore != "")
                        {
                            DownloadUtil.GetInstance().Add(message, FileType.File, CommonUtil.GetStringFromJson(jobj, "Path", ""), saveBefore);
                            savePath = saveBefore;
                            saveName = CommonUtil.GetStringFromJson(jobj, "Path", "");
                        }
                    }
                    else
                    {
                        // A local copy exists, so SaveFileAs receives it as the source together
                        // with true, instead of the empty source and false used for downloads.
                        saveBefore = OpenFileUtil.SaveFileAs(saveBeforeImagePath, CommonUtil.GetStringFromJson(jobj, "path", ""), true);
                        // Only a result longer than two characters is treated as a real path. In
                        // that case the message JSON is rewritten to point at the new copy and
                        // stored in the table matching the runtime message type.
                        if (saveBefore.Length > 2)
                        {
                            jobj["Path"] = saveBefore;
                            if (message is Message)
                            {
                                DBManager.GetInstance().UpdateMessageById(message.ID, jobj.ToRelaxedJson());
                            }
                            else if (message is GroupMessage)
                            {
                                DBManager.GetInstance().UpdateGroupMessageById(message.ID, jobj.ToRelaxedJson());
                            }
                            // OriPath is updated in memory as well, so the displayed message
                            // matches the row just written.
                            message.OriPath = saveBefore;
                        }
                        // savePath is taken from saveBefore whether or not the length check above
                        // passed.
                        savePath = saveBefore;
                    }
                }
                else if (message.MsgType == MsgType.Image)//image save
                {
                    // Image with an existing original file: it is copied under a generated .jpg
                    // name, and idx still advances so later names stay distinct.
                    if (File.Exists(CommonUtil.GetStringFromJson(jobj, "Oripath", "")))
                    {
                        saveBefore = currentTime + (idx == 0 ? "" : "-" + idx.ToString()) + ".jpg";
                        idx += 1;
                        saveBefore = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jobj, "Oripath", ""), saveBefore, true);
                        savePath = saveBefore;
                    }
                    else
                    {
                        // Saving = 1 leaves the message out of the result entirely; the continue
                        // also skips the dictionary add at the end of the loop.
                        if (jobj["Saving"] != null && (int)jobj["Saving"] == 1)
                        {
                            continue;
                        }
                        // Downloading is set through the dispatcher at Inactive priority, so the
                        // UI flag changes after pending higher-priority work. It is set before the
                        // dialog, whether or not a path is then chosen.
                        DispatcherUtil.BeginInvoke(new Action(() => { message.Downloading = true; }), System.Windows.Threading.DispatcherPriority.Inactive);
                        if (!System.IO.Directory.Exists(DataManager.GetInstance().GetFolder() + "Images"))
                        {
                            System.IO.Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "Images");
                        }
                        saveBefore = currentTime + (idx == 0 ? "" : "-" + idx.ToString()) + ".jpg";
                        idx += 1;
                        saveBefore = OpenFileUtil.SaveFileAs("", saveBefore, false);
                        if (saveBefore != "")
                        {
                            // The download source is the lowercase "path" value, which is also the
                            // key returned for this entry.
                            DownloadUtil.GetInstance().Add(message, FileType.Image, jobj["path"].ToString(), saveBefore);
                            savePath = saveBefore;
                            saveName = CommonUtil.GetStringFromJson(jobj, "path", "");
                        }
                    }
                }
                else if (message.MsgType == MsgType.Video)//video save
                {
                    // Video with an existing original file: nothing is copied, and savePath takes
                    // the still-empty saveBefore.
                    if (File.Exists(CommonUtil.GetStringFromJson(jobj, "Oripath", "")))
                    {
                        savePath = saveBefore;
                    }
                    else
                    {
                        if (jobj["Saving"] != null && (int)jobj["Saving"] == 1)
                        {
                            continue;
                        }
                        DispatcherUtil.BeginInvoke(new Action(() => { message.Downloading = true; }), System.Windows.Threading.DispatcherPriority.Inactive);
                        if (!System.IO.Directory.Exists(DataManager.GetInstance().GetFolder() + "Images"))
                        {
                            System.IO.Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "Images");
                        }
                        // Same download flow as images, with an .mp4 name and FileType.Video.
                        saveBefore = currentTime + (idx == 0 ? "" : "-" + idx.ToString()) + ".mp4";
                        idx += 1;
                        saveBefore = OpenFileUtil.SaveFileAs("", saveBefore, false);
                        if (saveBefore != "")
                        {
                            DownloadUtil.GetInstance().Add(message, FileType.Video, jobj["path"].ToString(), saveBefore);
                            savePath = saveBefore;
                            saveName = CommonUtil.GetStringFromJson(jobj, "path", "");
                        }
                    }
                }
                else if (message.MsgType == MsgType.Voice)//voice save
                {
                    // Voice with an existing original file behaves like video: no copy is made and
                    // the paths stay empty.
                    if (File.Exists(CommonUtil.GetStringFromJson(jobj, "Oripath", "")))
                    {
                        savePath = saveBefore;
                    }
                    else
                    {
                        if (jobj["Saving"] != null && (int)jobj["Saving"] == 1)
                        {
                            continue;
                        }
                        DispatcherUtil.BeginInvoke(new Action(() => { message.Downloading = true; }), System.Windows.Threading.DispatcherPriority.Inactive);
                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "Images"))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "Images");
                        }
                        // Same download flow as images, with a .wav name and FileType.Voice.
                        saveBefore = currentTime + (idx == 0 ? "" : "-" + idx.ToString()) + ".wav";
                        idx += 1;
                        saveBefore = OpenFileUtil.SaveFileAs("", saveBefore, false);
                        if (saveBefore != "")
                        {
                            DownloadUtil.GetInstance().Add(message, FileType.Voice, jobj["path"].ToString(), saveBefore);
                            savePath = saveBefore;
                            saveName = CommonUtil.GetStringFromJson(jobj, "path", "");
                        }
                    }
                }
                // Dictionary.Add throws on a key already present, so every saveName added in one
                // call must be distinct; this includes the empty key.
                ret.Add(saveName, savePath);
            }
            return ret;
        }

        /// <summary>
        /// Resends the message passed as the command parameter. A parameter that is not one of the
        /// four handled message types falls through every branch and does nothing.
        /// </summary>
        public void ResentMessage(object param)
        {
            // check blocked
            if (BlockedContact)
            {
                // A blocked contact is checked before a blocked group; either one raises its own
                // action and stops the resend.
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedContact });
                return;
            }
            else if (BlockedGroup)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedGroup });
                return;
            }

            // as yields null for a non-BaseMessage parameter, and null matches none of the type
            // tests below.
            BaseMessage sendMessage = param as BaseMessage;
            // DB
            if (sendMessage is Message)
            {
                // A paused video or file is moved to NEED_ENCODE in the DB first, then in memory.
                // It is also removed from the warning list, and NotifyShowWarning refreshes its
                // warning display.
                if (sendMessage.MsgType == MsgType.Video || sendMessage.MsgType == MsgType.File)
                {
                    if (sendMessage.Status == ConstantUtil.MSG_STATUS_PAUSE)
                    {
                        DBManager.GetInstance().UpdateMessageStatusById(sendMessage.ID, ConstantUtil.MSG_STATUS_NEED_ENCODE);
                        DataManager.GetInstance().RemoveShowWarnList(sendMessage);
                        sendMessage.Status = ConstantUtil.MSG_STATUS_NEED_ENCODE;
                        (sendMessage as Message).NotifyShowWarning();
                    }
                }
                // The room comes from lastRoom.ChatRoom, so this branch assumes the open room is
                // the one-to-one room that holds the message.
                long roomID = lastRoom.ChatRoom.ID;
                // The message gets a new transmit time. The time is stored on the row, and the
                // room's last message is updated both in memory and in the DB. All of this happens
                // before SendMessageManager resends it by ID.
                sendMessage.TrTime = TimeUtil.GetCurrentMilliseconds();
                DBManager.GetInstance().UpdateMessageTrTimeById(sendMessage.ID, sendMessage.TrTime);
                DataManager.GetInstance().SetLastMessage(roomID, sendMessage);
                DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, sendMessage.ID, sendMessage.TrTime);

                // resend
                SendMessageManager.ResendMessage(lastRoom.ChatRoom.Contact, sendMessage.ID);
            }
            else if (sendMessage is GroupMessage)
            {
                // Group path mirrors the one-to-one path, using GroupInfo for the room ID and the
                // group tables for every update.
                long roomID = lastRoom.GroupInfo.ID;
                sendMessage.TrTime = TimeUtil.GetCurrentMilliseconds();
                // TrTime is set in memory before the paused-status change but written to the DB
                // only after it.
                if (sendMessage.MsgType == MsgType.Video || sendMessage.MsgType == MsgType.File)
                {
                    if (sendMessage.Status == ConstantUtil.MSG_STATUS_PAUSE)
                    {
                        DBManager.GetInstance().UpdateGroupMessageStatusById(sendMessage.ID, ConstantUtil.MSG_STATUS_NEED_ENCODE);
                        DataManager.GetInstance().RemoveShowWarnList(sendMessage);
                        sendMessage.Status = ConstantUtil.MSG_STATUS_NEED_ENCODE;
                        (sendMessage as GroupMessage).NotifyShowWarning();
                    }
                }
                DBManager.GetInstance().UpdateGroupMessageTrTimeById(sendMessage.ID, sendMessage.TrTime);
                DataManager.GetInstance().SetGroupLastMessage(roomID, sendMessage);
                DBManager.GetInstance().UpdateGroupLastMessageID(roomID, sendMessage.ID, sendMessage.TrTime);

                // resend
                SendMessageManager.ResendGroupMessage(lastRoom.GroupInfo, sendMessage.ID);
            }
            else if (sendMessage is BroadcastMessage)
            {
                // A broadcast is resent to its tag. The tag and its member list are loaded from
                // the DB, and the members are attached before any send.
                BroadcastMessage broadcastMessage = sendMessage as BroadcastMessage;
                TagData tagData = DBManager.GetInstance().GetTagInfo(broadcastMessage.TagID);
                List<TagContactData> members = DBManager.GetInstance().GetTagContactInfo(tagData.TagId);
                tagData.TagMembers = members;

                // The new time is stored and the warning removed. The broadcast list is then
                // reloaded before the media checks below.
                long currentTime = TimeUtil.GetCurrentMilliseconds();
                DBManager.GetInstance().UpdateBroadcastMessageTrTimeById(broadcastMessage.ID, currentTime);
                DataManager.GetInstance().RemoveShowWarnList(broadcastMessage);
                LoadBrocastMessage(tagData);

                // resend
                if (broadcastMessage.MsgType == MsgType.Image && !UploadUtil.CheckImageMsg(broadcastMessage.OriMsg))
                {
                    // The image failed UploadUtil.CheckImageMsg. If its local file still exists,
                    // the old row is deleted and the image is sent again as a new broadcast.
                    // Otherwise the row is deleted and a ServiceError is raised.
                    string imagePath = CommonUtil.GetFilePathFromMsg(broadcastMessage.OriMsg, broadcastMessage.MsgType);

                    if (File.Exists(imagePath))
                    {
                        DBManager.GetInstance().SetBroadcastMessageDelete(broadcastMessage.ID);
                        handleBroadcastSelectedImage(imagePath, true, tagData);
                        LoadBrocastMessage(tagData);
                    }
                    else
                    {
                        DBManager.GetInstance().SetBroadcastMessageDelete(broadcastMessage.ID);
                        LoadBrocastMessage(tagData);
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                        // Returning here skips nothing else, since the broadcast branch has no
                        // further steps; it only ends the method early.
                        return;

                    }
                }
                else if (broadcastMessage.MsgType == MsgType.Video && !UploadUtil.CheckVideoMsg(broadcastMessage.OriMsg))
                {
                    // Video that failed CheckVideoMsg follows the same delete-and-resubmit rule,
                    // through handleBroadcastSelectedVideo.
                    string videoPath = CommonUtil.GetFilePathFromMsg(broadcastMessage.OriMsg, broadcastMessage.MsgType);

                    if (File.Exists(videoPath))
                    {
                        DBManager.GetInstance().SetBroadcastMessageDelete(broadcastMessage.ID);
                        handleBroadcastSelectedVideo(videoPath, tagData);
                        LoadBrocastMessage(tagData);
                    }
                    else
                    {
                        DBManager.GetInstance().SetBroadcastMessageDelete(broadcastMessage.ID);
                        LoadBrocastMessage(tagData);
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                        return;

                    }
                }
                else if (broadcastMessage.MsgType == MsgType.File && !UploadUtil.CheckFileMsg(broadcastMessage.OriMsg))
                {
                    // File that failed CheckFileMsg follows the same rule, through
                    // handleBroadcastSelectedFile.
                    string fileData = CommonUtil.GetFilePathFromMsg(broadcastMessage.OriMsg, broadcastMessage.MsgType);

                    if (File.Exists(fileData))
                    {
                        DBManager.GetInstance().SetBroadcastMessageDelete(broadcastMessage.ID);
                        handleBroadcastSelectedFile(fileData, tagData);
                        LoadBrocastMessage(tagData);
                    }
                    else
                    {
                        DBManager.GetInstance().SetBroadcastMessageDelete(broadcastMessage.ID);
                        LoadBrocastMessage(tagData);
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                        return;

                    }
                }
                else
                {
                    // Any other type, or media that passed its check, is resent under its existing
                    // ID. The type is converted with TransferToControlMsgType.
                    SendMessageManager.SendBroadcastMessage(sendMessage.ID, tagData, CommonUtil.TransferToControlMsgType(sendMessage.MsgType));
                }

            }
            else if (sendMessage is AlbumMediaData) // 1개 앨범미디어가 재전송하면 한개 메시지로 재전송한다.
            {
                // MoveAlbumToMessage returns the ID of the message created from the album item, or
                // -1, in which case nothing is sent.
                long messageID = MoveAlbumToMessage(lastRoom, sendMessage as AlbumMediaData);
                if (messageID == -1)
                    return;

                // resend
                if (lastRoom.GroupInfo != null)
                    SendMessageManager.ResendGroupMessage(lastRoom.GroupInfo, messageID);
                else
                    SendMessageManager.ResendMessage(lastRoom.ChatRoom.Contact, messageID);
            }
        }

    }
}
