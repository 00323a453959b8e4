/*
 * Saves a chat message's attachment to a location the user picks and keeps the chat input box's
 * draft text in step with storage. DoSaveAs parses the message JSON once and branches on the
 * message type. It copies a file that already exists on disk, or queues a download to the chosen
 * path. For file and announcement attachments it writes the new localPath back to the database and
 * the in-memory message. SaveInputText persists the text box contents per room, optionally
 * notifying listeners and syncing the draft to the server, and LoadInputText restores it. The pin
 * click handlers forward to the view model.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util;
using Image = System.Windows.Controls.Image;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for MainChat.xaml
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// otherPath is passed straight to SaveFileAs in the file and announcement branches and
        /// also decides whether a failed copy opens the settings window. openFile chooses between
        /// opening the saved file and opening its folder, and for downloaded files it is passed to
        /// the download queue as 1 or 0.
        /// </summary>
        public void DoSaveAs(BaseMessage message, bool otherPath = true, bool openFile = false)
        {
            // Every branch reads its paths and keys from this one parsed object, so changes made
            // to it later in the method are what get written back to storage.
            JsonObject msgOBJ = CommonUtil.GetJsonObjectFromString(message.Msg);
            if (message.MsgType == MsgType.File)
            {// File
                String srcPath = "";
                // localPath is preferred over oriPath, and each counts only if the file exists on
                // disk; if neither exists, srcPath stays empty and the file has to be downloaded.
                if (File.Exists(CommonUtil.GetStringFromJson(msgOBJ, "localPath", "")))
                {
                    srcPath = CommonUtil.GetStringFromJson(msgOBJ, "localPath", "");
                }
                else if (File.Exists(CommonUtil.GetStringFromJson(msgOBJ, "oriPath", "")))
                {
                    srcPath = CommonUtil.GetStringFromJson(msgOBJ, "oriPath", "");
                }
                if (srcPath.Equals(""))
                { // 없는 경우
                    // The download folder under the data folder is created before the save dialog
                    // so a queued download has a place to go.
                    if(!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\" + LorraRex.Util.Constants.FOLDER_FILE))
                    {
                        Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\" + LorraRex.Util.Constants.FOLDER_FILE);
                    }
                    // With no source, SaveFileAs is called with an empty source and false, and the
                    // default name is the file-name part of oriPath; an empty return means no
                    // destination was obtained.
                    string destPath = OpenFileUtil.SaveFileAs("", Path.GetFileName(CommonUtil.GetStringFromJson(msgOBJ, "oriPath", "")), false, otherPath);
                    if (destPath != "")
                    {
                        // The download is identified by the file key from the JSON and will write
                        // to destPath.
                        DownloadUtil.GetInstance().Add(message, FileType.File, CommonUtil.GetStringFromJson(msgOBJ, LorraRex.Mqtt.MessageKeyConstant.FILE_KEY, ""), destPath, openFile ? 1 : 0);
                    }
                    else
                    {
                        // When no destination was obtained, a modal SettingWindow is opened with
                        // the argument 10, centred over the window that owns this control.
                        SettingWindow setting = new SettingWindow(10);
                        setting.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        setting.Owner = DialogUtil.FindOwnerWindow(this);
                        setting.ShowDialog();
                    }
                }
                else
                {
                    // A result of two characters or fewer is treated as no destination, so nothing
                    // is recorded or opened.
                    string destPath = OpenFileUtil.SaveFileAs(srcPath, CommonUtil.GetStringFromJson(msgOBJ, "oriPath", ""), true, otherPath);
                    if (destPath.Length > 2)
                    {
                        // Recording the copy as localPath means a later save finds an existing
                        // localPath and copies from it instead of downloading.
                        msgOBJ["localPath"] = destPath;
                        // The concrete message type selects which table is updated; any other
                        // subtype is updated only in memory.
                        if (message is Message)
                        {
                            DBManager.GetInstance().UpdateMessageById(message.ID, msgOBJ.ToRelaxedJson());
                        }
                        else if (message is GroupMessage)
                        {
                            DBManager.GetInstance().UpdateGroupMessageById(message.ID, msgOBJ.ToRelaxedJson());
                        }
                        // The database receives ToRelaxedJson output while the in-memory Msg
                        // receives plain ToString output of the same object.
                        message.OriPath = destPath;
                        message.Msg = msgOBJ.ToString();

                        if (openFile)
                        {
                            OpenFileUtil.OpenFile(destPath);
                        }
                        else
                        {
                            OpenFileUtil.OpenFileDirectory(destPath);
                        }
                    }
                    else if (!otherPath)
                    {
                        // The settings window opens only when otherPath is false and the copy
                        // returned no usable path.
                        SettingWindow setting = new SettingWindow(10);
                        setting.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        setting.Owner = DialogUtil.FindOwnerWindow(this);
                        setting.ShowDialog();
                    }
                }
            }
            else if (message.MsgType == MsgType.Image)
            {   // IMAGE
                // The GIF check decides both the source and the extension: a GIF reads localPath
                // directly, and any other image uses the path that GetFilePathFromMsg derives from
                // the message.
                bool isGif = CheckIsGifImage(msgOBJ);
                String srcPath = isGif ? (CommonUtil.GetStringFromJson(msgOBJ, "localPath", "")) : (CommonUtil.GetFilePathFromMsg(message.Msg, message.MsgType));
                if (File.Exists(srcPath))
                {
                    // The suggested name is the prefix, the current time in the configured format
                    // and either the GIF or the PNG extension.
                    string fileName = LorraRex.Util.Constants.FILE_NAME_PREFIX + DateTime.Now.ToString(LorraRex.Util.Constants.FILE_NAME_FORMAT) + (isGif ? LorraRex.Util.ConstantUtil.IMAGE_EXTENSION5 : LorraRex.Util.Constants.PNG);
                    // The returned path is not used, so saving an existing image opens no folder
                    // and changes no stored data.
                    OpenFileUtil.SaveFileAs(srcPath, fileName, true, true);
                }
                else
                {
                    bool overSize = false;
                    // A CONTENT value of 1 marks the media as over size, and in that case no
                    // download is offered.
                    if (msgOBJ[LorraRex.Util.Constant.CONTENT] != null && ((int)msgOBJ[LorraRex.Util.Constant.CONTENT]) == 1)
                    {
                        overSize = true;
                    }
                    if (!overSize)
                    {
                        // download image
                        DispatcherUtil.Invoke(delegate
                        {
                            message.Downloading = true;
                        });

                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\" + LorraRex.Util.Constants.FOLDER_FILE))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\" + LorraRex.Util.Constants.FOLDER_FILE);
                        }
                        string fileName = LorraRex.Util.Constants.FILE_NAME_PREFIX + DateTime.Now.ToString(LorraRex.Util.Constants.FILE_NAME_FORMAT) + (isGif ? LorraRex.Util.ConstantUtil.IMAGE_EXTENSION5 : LorraRex.Util.Constants.PNG);
                        string destPath = OpenFileUtil.SaveFileAs("", fileName, false, true);
                        if (destPath != "")
                        {
                            DownloadUtil.GetInstance().Add(message, FileType.Image, CommonUtil.GetStringFromJson(msgOBJ, LorraRex.Mqtt.MessageKeyConstant.IMAGE_KEY, ""), destPath);
                        }
                    }

                }
            }
            else if (message.MsgType == MsgType.Video)
            {   //VIDEO
                // An existing local video is copied under its own file name.
                if(File.Exists(CommonUtil.GetFilePathFromMsg(message.Msg, message.MsgType) ))
                {
                    String name = Path.GetFileName(CommonUtil.GetFilePathFromMsg(message.Msg, message.MsgType));

                    OpenFileUtil.SaveFileAs(CommonUtil.GetFilePathFromMsg(message.Msg, message.MsgType), name, true, true);
                }
                else
                {
                    // A message whose Status is 404 is never downloaded.
                    if (message.Status != 404)
                    {
                        bool overSize = false;
                        if (msgOBJ[LorraRex.Util.Constant.CONTENT] != null && ((int)msgOBJ[LorraRex.Util.Constant.CONTENT]) == 1)
                        {
                            overSize = true;
                        }
                        // The Downloading check keeps a second download of the same video from
                        // being queued while one is already marked as running.
                        if (!message.Downloading && !overSize)
                        {
                            DispatcherUtil.Invoke(delegate
                            {
                                message.Downloading = true;
                            });
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\" + LorraRex.Util.Constants.FOLDER_FILE))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\" + LorraRex.Util.Constants.FOLDER_FILE);
                            }
                            String name = Path.GetFileName(CommonUtil.GetFilePathFromMsg(message.Msg, message.MsgType));
                            // When the derived path has no file name, a timestamped MP4 name is
                            // suggested instead.
                            string destPath = OpenFileUtil.SaveFileAs("", name == "" ? LorraRex.Util.Constants.FILE_NAME_PREFIX + DateTime.Now.ToString(LorraRex.Util.Constants.FILE_NAME_FORMAT) + LorraRex.Util.Constants.FILE_TYPE_MP4 : name, false, true);
                            if (destPath != "")
                            {
                                DownloadUtil.GetInstance().Add(message, FileType.Video, CommonUtil.GetStringFromJson(msgOBJ, LorraRex.Mqtt.MessageKeyConstant.VIDEO_KEY, ""), destPath);
                            }
                        }
                    }
                }
            }
            else if (message.MsgType == MsgType.Voice)
            {   //VOICE
                // Voice messages are saved only from a local file; they are never downloaded.
                string voicePath = CommonUtil.GetFilePathFromMsg(message.Msg, message.MsgType);
                if (File.Exists(voicePath))
                {
                    string fileName = LorraRex.Util.Constants.FILE_NAME_PREFIX + DateTime.Now.ToString(LorraRex.Util.Constants.FILE_NAME_FORMAT) + LorraRex.Util.Constants.FILE_TYPE_WAV;
                    string outputPath = OpenFileUtil.SaveFileAs(voicePath, fileName, true, true);
                    // As in the file branch, a path of two characters or fewer is treated as no
                    // destination.
                    if (outputPath.Length > 2)
                    {
                        OpenFileUtil.OpenFileDirectory(outputPath);
                    }

                }
                else
                {
                    // A missing voice file is reported as a VoiceError action to recipients of
                    // MainChatAction, a type this control also implements as a recipient.
                    WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.VoiceError });
                }
            }
            else if (message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_FILE)
            {// ANNOUNCEMENT file
                String srcPath = "";
                if (File.Exists(CommonUtil.GetStringFromJson(msgOBJ, "localPath", "")))
                {
                    srcPath = CommonUtil.GetStringFromJson(msgOBJ, "localPath", "");
                }
                else if (File.Exists(CommonUtil.GetStringFromJson(msgOBJ, "oriPath", "")))
                {
                    srcPath = CommonUtil.GetStringFromJson(msgOBJ, "oriPath", "");
                }

                string destPath = OpenFileUtil.SaveFileAs(srcPath, CommonUtil.GetStringFromJson(msgOBJ, "oriPath", ""), true, otherPath);
                if (destPath.Length > 2)
                {
                    msgOBJ["localPath"] = destPath;
                    // The stored announcement is updated together with its message type, and
                    // OriPath is updated in memory.
                    DBManager.GetInstance().UpdateAnnounceContentAndType(message.ID, msgOBJ.ToRelaxedJson(), message.MsgType);
                    message.OriPath = destPath;

                    if (openFile)
                    {
                        OpenFileUtil.OpenFile(destPath);
                    }
                    else
                    {
                        OpenFileUtil.OpenFileDirectory(destPath);
                    }
                }
                else if (!otherPath)
                {
                    SettingWindow setting = new SettingWindow(10);
                    setting.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    setting.Owner = DialogUtil.FindOwnerWindow(this);
                    setting.ShowDialog();
                }
            }
        }

        /// <summary>
        /// A message counts as a GIF when it has a non-empty GIF key, or when its localPath names
        /// an existing file that is not empty.
        /// </summary>
        private bool CheckIsGifImage(JsonObject msgOBJ)
        {
            if (msgOBJ[LorraRex.Mqtt.MessageKeyConstant.GIF_KEY] != null && !msgOBJ[LorraRex.Mqtt.MessageKeyConstant.GIF_KEY].ToString().Equals(string.Empty)) return true;

            if (msgOBJ["localPath"] != null)
            {
                if (File.Exists(msgOBJ["localPath"].ToString()) && new FileInfo(msgOBJ["localPath"].ToString()).Length > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Group information takes precedence over the one-to-one room. The database and dispatch
        /// calls receive 1 for a group and 0 for a one-to-one room. Nothing is written unless the
        /// text differs from the stored InputText.
        /// </summary>
        private void SaveInputText(CompoundChatRoom chatRoom)
        {
            if (chatRoom == null) return;
            String text = GetInputText();
            // An empty box stores a draft time of 0, and any other text stores the current time in
            // milliseconds; for example, clearing the box saves an empty string with time 0.
            long draftTime = text.Length == 0 ? 0 : TimeUtil.GetCurrentMilliseconds();

            if (chatRoom != null && chatRoom.GroupInfo != null)
            {
                if (!chatRoom.GroupInfo.InputText.Equals(text))
                {
                    // The database is written first, then the in-memory room, so both hold the
                    // same text and time.
                    DBManager.GetInstance().UpdateChatRoomInputText(1, chatRoom.GroupInfo.ID, text, draftTime);
                    chatRoom.GroupInfo.InputText = text;
                    chatRoom.GroupInfo.DraftTime = draftTime;
                    // Listeners are told the draft changed only when the show-draft setting is on,
                    // and server sync has its own separate setting.
                    if (ConstantUtil.GetShowDraft()) MqttEvent.GetInstance().DispatchInputTextChanged(1, chatRoom.GroupInfo.ID);

                    //SERVER SYNC
                    if (ConstantUtil.SyncDraft())
                    {
                        // A group whose GroupType is 1 is keyed by the anonymous topic; every
                        // other group is keyed by the group message-box topic, each formatted with
                        // the group ID.
                        string pKey = chatRoom.GroupInfo.GroupType == 1 ? String.Format(LorraRex.Mqtt.MqttTopics.TOPIC_ANONYMOUS, chatRoom.GroupInfo.ID) : String.Format(LorraRex.Mqtt.MqttTopics.TOPIC_GROUP_MESSAGEBOX, chatRoom.GroupInfo.ID);
                        SyncManager.GetInstance().SaveDraft(pKey, text);
                    }
                }
            }
            else if (chatRoom != null && chatRoom.ChatRoom != null)
            {
                if (!chatRoom.ChatRoom.InputText.Equals(text))
                {
                    DBManager.GetInstance().UpdateChatRoomInputText(0, chatRoom.ChatRoom.ID, text, draftTime);
                    chatRoom.ChatRoom.InputText = text;
                    chatRoom.ChatRoom.DraftTime = draftTime;
                    if (ConstantUtil.GetShowDraft()) MqttEvent.GetInstance().DispatchInputTextChanged(0, chatRoom.ChatRoom.ID);

                    //SERVER SYNC
                    if (ConstantUtil.SyncDraft())
                    {
                        string pKey;
                        // The prefixes are tested in order, first the internal prefix and then the
                        // bot prefix, and any other account name uses the plain message-box topic.
                        if (chatRoom.ChatRoom.AccountName.StartsWith(LorraRex.Util.COSNT.ChatInternalPrefix))  //NoFriend 1:1
                        {
                            // For internal accounts, the first 12 characters of the account name
                            // are dropped before it is formatted into the topic.
                            pKey = String.Format(LorraRex.Mqtt.MqttTopics.TOPIC_MESSAGEBOX, chatRoom.ChatRoom.AccountName.Substring(12));
                        }
                        else if (chatRoom.ChatRoom.AccountName.StartsWith(LorraRex.Util.Constants.BotPrefix))  //Friend 1:1
                        {
                            pKey = String.Format(LorraRex.Mqtt.MqttTopics.TOPIC_BOT_MESSAGEBOX, chatRoom.ChatRoom.AccountName);
                        }
                        else
                        {
                            pKey = String.Format(LorraRex.Mqtt.MqttTopics.TOPIC_MESSAGEBOX, chatRoom.ChatRoom.AccountName);
                        }

                        SyncManager.GetInstance().SaveDraft(pKey, text);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text box contents unchanged, with no trimming, so whitespace-only text still
        /// counts as a draft.
        /// </summary>
        private string GetInputText()
        {
            string content = textBoxChatRoom.Text;

            return content;
        }

        /// <summary>
        /// The list holds at most one entry, the box text with "0" in front of it, and it is empty
        /// when the box is empty.
        /// </summary>
        private List<String> GetInputTextList()
        {
            List<String> inputTextList = new List<String>();

            string content = textBoxChatRoom.Text;
            if (content.Length > 0)
            {
                inputTextList.Add("0" + content);
            }
            return inputTextList;
        }

        /// <summary>
        /// Incoming text goes ahead of the existing contents, separated by a carriage return; for
        /// example, an existing "hi" and a text of "draft" give "draft\rhi".
        /// </summary>
        private void LoadUnsendText(string text)
        {
            if (textBoxChatRoom.Text.Length > 0)
            {
                textBoxChatRoom.Text = (text + "\r") + textBoxChatRoom.Text ;
            }
            else
            {
                textBoxChatRoom.Text = text;
            }
        }

        /// <summary>
        /// Removes the current room's entry from inputTextMap, keyed by the room name from the view
        /// model; it does nothing when there is no entry and leaves the text box untouched.
        /// </summary>
        private void ClearInputText()
        {
            String chatRoomName = viewModel.GetChatroomName();
            if(inputTextMap.ContainsKey(chatRoomName))
            {
                inputTextMap.Remove(chatRoomName);
            }
        }

        private void LoadEditText(string text)
        {
            textBoxChatRoom.Text = text;
            // The caret move and focus are queued with BeginInvoke, so they run after the new text
            // has been applied, leaving the caret at the end of the text.
            DispatcherUtil.BeginInvoke(delegate
            {
                textBoxChatRoom.Select(textBoxChatRoom.Text.Length, 0);
                textBoxChatRoom.Focus();
            });
            
        }


        /// <summary>
        /// Uses the same precedence as SaveInputText; a null room, or one with neither group nor
        /// room information, clears the box to an empty string.
        /// </summary>
        private void LoadInputText(CompoundChatRoom chatRoom)
        {
            String text = "";

            if (chatRoom != null && chatRoom.GroupInfo != null)
            {
                text = chatRoom.GroupInfo.InputText;
            }
            else if (chatRoom != null && chatRoom.ChatRoom != null)
            {
                text = chatRoom.ChatRoom.InputText;
            }

            textBoxChatRoom.Text = text;
        }

        /// <summary>
        /// The fold, expand and delete-all pin handlers only forward to the view model.
        /// </summary>
        private void PinFoldClick(object sender, MouseButtonEventArgs e)
        {
            viewModel.PinFold();
        }

        private void PinExpandClick(object sender, MouseButtonEventArgs e)
        {
            viewModel.PinExpand();
        }

        private void PinDeleteAllClick(object sender, MouseButtonEventArgs e)
        {
            viewModel.DeleteAllPin();
        }

        private void PinDelete_Click(object sender, MouseButtonEventArgs e)
        {
            // find parent container 
            DependencyObject obj = e.OriginalSource as DependencyObject;
            // The walk climbs from the clicked element to its ListViewItem container; if it
            // reaches the top without finding one, obj becomes null and the click is left
            // unhandled.
            while (obj is not null and not ListViewItem)
                obj = VisualTreeHelper.GetParent(obj);

            if (obj == null) return;

            // The container is mapped back to its bound data item, and only message items are
            // passed on for deletion.
            var item = listPinMessage.ItemContainerGenerator.ItemFromContainer(obj);

            if (item is Message || item is GroupMessage)
            {
                viewModel.DeletePin(item);
            }

            // Marking the event handled stops the routed mouse event from reaching handlers on
            // ancestor elements.
            e.Handled = true;
        }
    }
}
