/*
 * Sends a local file to a one-to-one chat, a group chat, or a broadcast tag. The file is first
 * copied under a random name into the data folder's tmp directory, and a pending message row is
 * saved and shown. The copy is then zipped with a fresh AES key, the key is written into the
 * stored message JSON, and the zip result goes to the upload queue. The private save helpers write
 * a row with status MSG_STATUS_NEED_ENCODE, re-read it by id, refresh the cached last message and
 * raise the new-message handlers. The rest of the file is ICommand slots and bindable properties
 * whose setters raise PropertyChanged only when the value changes.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Input;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable,

                                     IRecipient<NewMvvmAction.MainMenuAction>,
                                     IRecipient<MainChatViewModel.MainChatAction>,
                                     IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>

    {
        #region 一般訊息/檔案廣播功能

        /// <summary>
        /// Returns false if the file is missing, the recipient can't be resolved, the file is empty
        /// or over 500 MiB, or the message row can't be saved. Otherwise it queues the upload,
        /// clears hasUnsended and returns true. A false return after the copy step leaves the tmp
        /// copy in place.
        /// </summary>
        public bool handleSelectedFile(string path, CompoundChatRoom chatRoom)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            
            // The room type is read once here and used again after saving to pick the Message or
            // GroupMessage cast. It has to agree with SaveFileMessage, which handles only type 0
            // (direct) and type 1 (group). Any other type with a GroupInfo passes this check but
            // gets null back from the save, so it ends with false.
            int type = chatRoom.Type;
            string Toward = string.Empty;
            GroupInfo groupInfo = chatRoom.GroupInfo;
            // Type 0 sends to the contact's account name. Every other type sends to
            // GROUP_ACCOUNT_PREFIX followed by the group ID, and a room without GroupInfo is
            // rejected at once.
            if (chatRoom.Type == 0)
            {
                Toward = chatRoom.ChatRoom.Contact.AccountName;
            }
            else
            {
                if (groupInfo != null)
                {
                    Toward = Common.GROUP_ACCOUNT_PREFIX + chatRoom.GroupInfo.ID;
                }
                else
                {
                    return false;
                }
            }
            // A direct chat whose contact has an empty account name ends here, before anything is
            // copied or saved.
            if (Toward == string.Empty)
            {
                return false;
            }
            FileInfo fi = new FileInfo(path);
            long fileSize = fi.Length;
            // 524288000 is 500 × 1024 × 1024 bytes, so a 524288000-byte file passes and a
            // 524288001-byte file is rejected. Zero-byte files are rejected as well.
            if (fileSize == 0L || fileSize > 524288000L)
            {
                return false;
            }
            string fileName = fi.Name;

            // The tmp folder is created on demand so the File.Copy below has a target directory.
            if (!System.IO.Directory.Exists(DataManager.GetInstance().GetFolder() + "/tmp"))
            {
                System.IO.Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/tmp");
            }
            // The copy gets a 32-character random name. The loop draws again while that name is
            // taken, because File.Copy without overwrite throws if the target exists.
            string fileFolderPath = DataManager.GetInstance().GetFolder() + "/tmp/" + CommonUtil.GetRandomStr(32);
            while (File.Exists(fileFolderPath))
            {
                fileFolderPath = DataManager.GetInstance().GetFolder() + "/tmp/" + CommonUtil.GetRandomStr(32);
            }
            File.Copy(path, fileFolderPath);

            // The message keeps the original display name, only the tmp file name (not its full
            // path), the original path, an empty key and the byte size. Saving here also shows the
            // message in the chat before zipping starts.
            BaseMessage baseMessage = SaveFileMessage(chatRoom, fileName, Path.GetFileName(fileFolderPath), path, "", fileSize);
            if (baseMessage == null)
            {
                return false;
            }

            // A new AES key is made for every send and used as the zip password. It is stored
            // below under the VIDEO_ZIP_PASSWORD key even though this is a file message.
            string token = SecureUtil.CreateAesKey();
            string path2 = ZipUtil.DoZipFile(fileFolderPath, token);

            // The cast follows SaveFileMessage: type 0 returns a Message, and type 1 returns a
            // GroupMessage.
            if (type == 0)
            {
                Message message = (Message)baseMessage;
                // The stored JSON is parsed, given the password, serialized again and written back
                // by id. This happens before the upload is queued, so the row already holds the
                // key when the upload runs.
                JsonObject jSONObject = CommonUtil.GetJsonObjectFromString(message.Msg);
                jSONObject[MessageKeyConstant.VIDEO_ZIP_PASSWORD] = token;
                message.Msg = jSONObject.ToRelaxedJson();
                DBManager.GetInstance().UpdateMessageById(message.ID, message.Msg);

                DataManager.GetInstance().RemoveShowWarnList(message);
                // The upload entry carries the room, the saved message, the string returned by
                // DoZipFile and the resolved recipient account.
                UploadUtil.GetInstance().Add(chatRoom, message, FileType.File, path2, Toward);
            }
            else
            {
                // Group branch: the same password merge as above, but it goes through the
                // group-message table and update method.
                GroupMessage groupMessage = (GroupMessage)baseMessage;
                JsonObject jSONObject = CommonUtil.GetJsonObjectFromString(groupMessage.Msg);
                jSONObject[MessageKeyConstant.VIDEO_ZIP_PASSWORD] = token;
                groupMessage.Msg = jSONObject.ToRelaxedJson();
                DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);

                DataManager.GetInstance().RemoveShowWarnList(groupMessage);
                UploadUtil.GetInstance().Add(chatRoom, groupMessage, FileType.File, path2, Toward);
            }

            hasUnsended = false;
            return true;
        }
        /// <summary>
        /// Broadcast variant for a tag: it uses the same 500 MiB upper limit, tmp copy and random
        /// naming as handleSelectedFile, but stores a broadcast message and queues the upload
        /// against the tag instead of a recipient account.
        /// </summary>
        public bool handleBroadcastSelectedFile(string path, TagData tagData)
        {
            FileInfo fi = new FileInfo(path);
            long fileSize = fi.Length;
            if (fileSize > 524288000L)
            {
                return false;
            }
            string fileName = fi.Name;

            if (!System.IO.Directory.Exists(DataManager.GetInstance().GetFolder() + "/tmp"))
            {
                System.IO.Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/tmp");
            }
            string fileFolderPath = DataManager.GetInstance().GetFolder() + "/tmp/" + CommonUtil.GetRandomStr(32);
            while (File.Exists(fileFolderPath))
            {
                fileFolderPath = DataManager.GetInstance().GetFolder() + "/tmp/" + CommonUtil.GetRandomStr(32);
            }
            File.Copy(path, fileFolderPath);

            // The save helper returns -1 when tagData is null. The row is then re-read by id, and
            // a null result ends the method with false.
            long id = SaveBroadcastFileMessage(tagData, fileName, Path.GetFileName(fileFolderPath), path, "", fileSize);
            BroadcastMessage message = DBManager.GetInstance().GetBroadcastMessageByID(id);
            if (message == null)
            {
                return false;
            }
            // The new broadcast message is pushed to the view before zipping, as in the chat path.
            OnNewBroadcastMessage(message);

            string token = SecureUtil.CreateAesKey();
            string s = ZipUtil.DoZipFile(fileFolderPath, token);

            // The string returned by DoZipFile is stored under the "Size" key, and the zip
            // password under VIDEO_ZIP_PASSWORD. Both are persisted before the status is changed
            // and the upload is queued.
            JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(message.Msg);
            jsonObject["Size"] = s;
            jsonObject[MessageKeyConstant.VIDEO_ZIP_PASSWORD] = token;
            message.Msg = jsonObject.ToRelaxedJson();

            DBManager.GetInstance().UpdateBroadcastMessageById(message.ID, message.Msg);
            // The status is set to 1 only after the updated JSON has been written.
            DBManager.GetInstance().UpdateBroadcastMessageStatusById(message.ID, 1);

            DataManager.GetInstance().RemoveShowWarnList(message);
            UploadUtil.GetInstance().Add(tagData, message, FileType.File, s);

            return true;
        }

        /// <summary>
        /// Builds a local video payload from the thumbnail and video paths, with the other fields
        /// zeroed or empty. It returns null for a null room, a failed save (id -1), a row that
        /// can't be re-read, or a room that is neither type 0 nor a type 1 room with GroupInfo.
        /// </summary>
        private BaseMessage SaveVideoMessage(CompoundChatRoom room, string videoPath, string thumbPath)
        {
            BaseMessage baseMessage = null;
            long id = -1;
            if (room == null)
            {
                return null;
            }
            if (room.Type == 0)
            {
                long timeMillisecond = TimeUtil.GetCurrentMilliseconds();
                // The direct-chat row gets status MSG_STATUS_NEED_ENCODE, the own account as
                // sender, the same timestamp in all three time slots, the device UUID setting, and
                // the contact's read-to-delete duration.
                id = DBManager.GetInstance().SaveMessage(room.ChatRoom.ID, Constants.MessageType.VIDEO, ConstantUtil.MSG_STATUS_NEED_ENCODE,
                                                         -1, DataManager.GetInstance().GetAccount(),
                                                       MqttMessage.CreateLocalVideoMessage("", thumbPath, "", videoPath, 0, 0, "", 0, "", ""),
                                                       timeMillisecond, 0, "",
                                                       (int)MessageReadStatus.UNREAD, true,
                                                       timeMillisecond, 0, timeMillisecond,
                                                       DataManager.GetInstance().GetSetting(SettingKeys.UUID), room.ChatRoom.Contact.ReadToDeleteMillisecond,
                                                       -1, DBConstants.FROM_DEVICE_SELF, "", 0, -1
                                                       );
                if (id == -1)
                {
                    return null;
                }
                // The row is re-read after insert so the cached last message and the handlers get
                // the stored record with its database id.
                baseMessage = DBManager.GetInstance().GetMessageByID(id);
                if (baseMessage == null)
                {
                    return null;
                }
                // The last message is cached first, then the new-message handler runs with the
                // contact account, then the arrival handler runs for the room with false.
                DataManager.GetInstance().SetLastMessage(room.ChatRoom.ID, baseMessage);
                mqttManager_OnNewMessage(room.ChatRoom.Contact.AccountName, (Message)baseMessage);
                mqttManager_OnMessageArrived(room, false);
            }
            else if (room.Type == 1 && room.GroupInfo != null)
            {
                GroupInfo group = room.GroupInfo;
                long timeMillisecond = TimeUtil.GetCurrentMilliseconds();
                // The group row gets the own user name for this group from GetMyUserName and the
                // group's read-to-delete duration. Here the need-encode status is passed near the
                // end of the argument list instead of third.
                id = DBManager.GetInstance().SaveGroupMessage(group.ID, Constants.MessageType.VIDEO, -1,
                                                              CommonUtil.GetMyUserName(group.ID, true),
                                                              Common.CHINESE_TODAY,
                                                              MqttMessage.CreateLocalVideoMessage("", thumbPath, "", videoPath, 0, 0, "", 0, "", ""),
                                                              (int)MqttMessage.HashType.NONE, 0, "",
                                                              timeMillisecond, true, DBConstants.FROM_DEVICE_SELF,
                                                              timeMillisecond, 0, timeMillisecond,
                                                              DataManager.GetInstance().GetSetting(SettingKeys.UUID), -1,
                                                              group.ReadToDeleteMillisecond, ConstantUtil.MSG_STATUS_NEED_ENCODE, "", 0, -1
                                                              );
                if (id == -1)
                {
                    return null;
                }
                baseMessage = DBManager.GetInstance().GetGroupMessageByID(id);
                if (baseMessage == null)
                {
                    return null;
                }
                // Same follow-up as the direct branch, but through the group last-message cache
                // and the group new-message handler.
                DataManager.GetInstance().SetGroupLastMessage(group.ID, baseMessage);
                mqttManager_OnNewGroupMessage(room.GroupInfo.ID, (GroupMessage)baseMessage);
                mqttManager_OnMessageArrived(room, false);
            }
            return baseMessage;
        }

        /// <summary>
        /// Saves a broadcast video row for the tag and returns its id, or -1 when tagData is null.
        /// Unlike the chat helpers, it neither re-reads the row nor raises any handler.
        /// </summary>
        private long SaveBroadcastVideoMessage(TagData tagData, string videoPath, string thumbPath)
        {
            long bid = -1;
            long now = TimeUtil.GetCurrentMilliseconds();
            if (tagData == null)
            {
                return bid;
            }

            bid = DBManager.GetInstance().SaveBroadcastMessage(tagData.TagId,
                                                        Constants.MessageType.VIDEO,
                                                        0,
                                                        DataManager.GetInstance().GetAccount(),
                                                        "",
                                                        MqttMessage.CreateLocalVideoMessage("", thumbPath, "", videoPath, 0, 0, "", 0, "", ""),
                                                        (int)MqttMessage.HashType.NONE,
                                                        0,
                                                        "",
                                                        now,
                                                        false,
                                                        DBConstants.FROM_DEVICE_SELF,
                                                        now,
                                                        0,
                                                        now,
                                                        "",
                                                        0,
                                                        0,
                                                        0);
            return bid;
        }

        /// <summary>
        /// Mirrors SaveVideoMessage but builds a local file payload from the name, stored file
        /// name, original path, key and size. It has the same null returns and the same cache and
        /// handler updates.
        /// </summary>
        private BaseMessage SaveFileMessage(CompoundChatRoom room, string fileName, string filePath, string oriPath, string fileKey, long fileSize)
        {
            BaseMessage baseMessage = null;
            long id = -1;
            if (room == null)
            {
                return null;
            }
            if (room.Type == 0)
            {
                long timeMillisecond = TimeUtil.GetCurrentMilliseconds();
                id = DBManager.GetInstance().SaveMessage(room.ChatRoom.ID, Constants.MessageType.FILE, ConstantUtil.MSG_STATUS_NEED_ENCODE,
                                                         -1, DataManager.GetInstance().GetAccount(),
                                                       MqttMessage.CreateLocalFileMessage(fileName, filePath, oriPath, fileKey, fileSize, "", 0, "", ""),
                                                       timeMillisecond, 0, "",
                                                       (int)MessageReadStatus.UNREAD, true,
                                                       timeMillisecond, 0, timeMillisecond,
                                                       DataManager.GetInstance().GetSetting(SettingKeys.UUID), room.ChatRoom.Contact.ReadToDeleteMillisecond,
                                                       -1, DBConstants.FROM_DEVICE_SELF, "", 0, -1
                                                       );
                if (id == -1)
                {
                    return null;
                }

                baseMessage = DBManager.GetInstance().GetMessageByID(id);
                if (baseMessage == null)
                {
                    return null;
                }
                DataManager.GetInstance().SetLastMessage(room.ChatRoom.ID, baseMessage);
                mqttManager_OnNewMessage(room.ChatRoom.Contact.AccountName, (Message)baseMessage);
                mqttManager_OnMessageArrived(room, false);
            }
            else if (room.Type == 1 && room.GroupInfo != null)
            {
                GroupInfo group = room.GroupInfo;
                long timeMillisecond = TimeUtil.GetCurrentMilliseconds();
                // Group file row: the same arguments as the group video save except for the
                // message type and payload.
                id = DBManager.GetInstance().SaveGroupMessage(group.ID, Constants.MessageType.FILE, -1,
                                                              CommonUtil.GetMyUserName(group.ID, true),
                                                              Common.CHINESE_TODAY,
                                                              MqttMessage.CreateLocalFileMessage(fileName, filePath, oriPath, fileKey, fileSize, "", 0, "", ""),
                                                              (int)MqttMessage.HashType.NONE, 0, "",
                                                              timeMillisecond, true, DBConstants.FROM_DEVICE_SELF,
                                                              timeMillisecond, 0, timeMillisecond,
                                                              DataManager.GetInstance().GetSetting(SettingKeys.UUID), -1,
                                                              group.ReadToDeleteMillisecond, ConstantUtil.MSG_STATUS_NEED_ENCODE, "", 0, -1
                                                              );
                if (id == -1)
                {
                    return null;
                }
                baseMessage = DBManager.GetInstance().GetGroupMessageByID(id);
                if (baseMessage == null)
                {
                    return null;
                }
                DataManager.GetInstance().SetGroupLastMessage(group.ID, baseMessage);
                mqttManager_OnNewGroupMessage(room.GroupInfo.ID, (GroupMessage)baseMessage);
                mqttManager_OnMessageArrived(room, false);
            }
            return baseMessage;
        }

        /// <summary>
        /// Saves a broadcast file row for the tag and returns its id, or -1 for a null tag.
        /// handleSelectedFile's broadcast counterpart re-reads the row and notifies the view
        /// itself.
        /// </summary>
        private long SaveBroadcastFileMessage(TagData tagData, string fileName, string filePath, string oriPath, string fileKey, long fileSize)
        {
            long bid = -1;
            long now = TimeUtil.GetCurrentMilliseconds();
            if (tagData == null)
            {
                return bid;
            }

            bid = DBManager.GetInstance().SaveBroadcastMessage(
                                                        tagData.TagId,
                                                        Constants.MessageType.FILE,
                                                        0,
                                                        DataManager.GetInstance().GetAccount(),
                                                        "",
                                                        MqttMessage.CreateLocalFileMessage(fileName, filePath, oriPath, fileKey, fileSize, "", 0, "", ""),
                                                        (int)MqttMessage.HashType.NONE,
                                                        0,
                                                        "",
                                                        now,
                                                        false,
                                                        DBConstants.FROM_DEVICE_SELF,
                                                        now,
                                                        0,
                                                        now,
                                                        "",
                                                        0,
                                                        0,
                                                        0);
            return bid;
        }

        #endregion

        #region 發送貼圖
        /// <summary>
        /// These ICommand slots have public setters. No command logic is assigned in this file.
        /// </summary>
        public ICommand SendImageCommand { get; set; }
        public ICommand SendVideoCommand { get; set; }
        public ICommand SendFileCommand { get; set; }
        public ICommand SendStickerCommand { get; set; }
        public ICommand SendContactCommand { get; set; }
        public ICommand SetBurnAfterReadCommand { get; set; }

        public ICommand SetScheduleCommand { get; set; }
        public ICommand DropCommand { get; set; }
        public ICommand CancelQuoteCommand { get; set; }
        public ICommand CancelEditCommand { get; set; }
        public ICommand CancelAtSignCommand { get; set; }
        public ICommand UnblockCommand { get; set; }
        public ICommand BlockStrangerCommand { get; set; }

        public ICommand AddStrangerCommand { get; set; }
        public ICommand ScrollToBottomCommand { get; set; }
        public ICommand CallCommand { get; set; }
        public ICommand VideoCallCommand { get; set; }
        public ICommand CollapsePostsCommand { get; set; }
        public ICommand ShowKanbanCommand { get; set; }

        /// <summary>
        /// Like the other bindable properties below, the setter returns early on an equal value, so
        /// bindings aren't refreshed needlessly. The string passed to OnPropertyChanged must match
        /// the property name exactly.
        /// </summary>
        public bool TextBoxEnabled
        {
            get { return textBoxEnabled; }
            set
            {
                if (textBoxEnabled == value) return;
                textBoxEnabled = value;
                OnPropertyChanged("TextBoxEnabled");
            }
        }

        /// <summary>
        /// Font size for the text box. A changed value raises TextFontSize.
        /// </summary>
        public int TextFontSize
        {
            get { return textFontSize; }
            set
            {
                if (textFontSize == value) return;
                textFontSize = value;
                OnPropertyChanged("TextFontSize");
            }
        }

        #endregion


        #region 改小字體
        //改小字體，彈出設定字體大小的工具
        public string ShowTextSizeBar
        {
            // Holds a string rather than a bool. It is compared with == before being stored and
            // notified.
            get => showTextSizeBar;
            set
            {
                if (showTextSizeBar == value) return;
                showTextSizeBar = value;
                OnPropertyChanged("ShowTextSizeBar");
            }
        }
        /// <summary>
        /// A second bar flag with the same string type and the same change-only notification.
        /// </summary>
        public string ShowTextSizeBar2
        {
            get => showTextSizeBar2;
            set
            {
                if (showTextSizeBar2 == value) return;
                showTextSizeBar2 = value;
                OnPropertyChanged("ShowTextSizeBar2");
            }
        }
        /// <summary>
        /// A changed height also moves TextSizeCanvasTop to 30 less than the height, so a height of
        /// 150 gives a top of 120. Setting the same height again leaves both values alone.
        /// </summary>
        public int TextSizeBarHeight
        {
            get => textSizeBarHeight;
            set
            {
                if (textSizeBarHeight == value) return;
                textSizeBarHeight = value;
                OnPropertyChanged("TextSizeBarHeight");
                TextSizeCanvasTop = textSizeBarHeight - 30;

            }
        }

        /// <summary>
        /// This can also be set on its own, and a later height change overwrites it with height
        /// minus 30.
        /// </summary>
        public int TextSizeCanvasTop
        {
            get => textSizeCanvasTop;
            set
            {
                if (textSizeCanvasTop == value) return;
                textSizeCanvasTop = value;
                OnPropertyChanged("TextSizeCanvasTop");
            }
        }
        #endregion


        /// <summary>
        /// Enables or disables file sending. A changed value raises SendFileEnabled.
        /// </summary>
        public bool SendFileEnabled
        {
            get { return sendFileEnabled; }
            set
            {
                if (sendFileEnabled == value) return;
                sendFileEnabled = value;
                OnPropertyChanged("SendFileEnabled");
            }
        }

        /// <summary>
        /// Enables or disables the read-to-delete option. Only a real change raises
        /// BurnAfterReadEnabled.
        /// </summary>
        public bool BurnAfterReadEnabled
        {
            get { return burnAfterReadEnabled; }
            set
            {
                if (burnAfterReadEnabled == value) return;
                burnAfterReadEnabled = value;
                OnPropertyChanged("BurnAfterReadEnabled");
            }

        }

        /// <summary>
        /// Enables or disables video sending, with change-only notification.
        /// </summary>
        public bool SendVideoEnabled
        {
            get { return sendVideoEnabled; }
            set
            {
                if (sendVideoEnabled == value) return;
                sendVideoEnabled = value;
                OnPropertyChanged("SendVideoEnabled");
            }

        }
        /// <summary>
        /// Flags the current chat as a bot account and raises IsBotAccount only when the value
        /// flips.
        /// </summary>
        public bool IsBotAccount {
            get { return isBotAccount; }
            set
            {
                if (isBotAccount == value) { return; }
                isBotAccount = value;
                OnPropertyChanged("IsBotAccount");
            }
        }
        /// <summary>
        /// A bindable flag for the current chat, with the same change-only notification.
        /// </summary>
        public bool IsSecretBase
        {
            get { return isSecretBase; }
            set
            {
                if (isSecretBase == value) { return; }
                isSecretBase = value;
                OnPropertyChanged("IsSecretBase");
            }
        }

        /// <summary>
        /// Another bindable flag, notified only when its value changes.
        /// </summary>
        public bool IsAnonymous
        {
            get { return isAnonymous; }
            set
            {
                if (isAnonymous == value) { return; }
                isAnonymous = value;
                OnPropertyChanged("IsAnonymous");
            }
        }

        /// <summary>
        /// Set when there is a new sticker. An unchanged value is not re-notified.
        /// </summary>
        public bool HasNewSticker
        {
            get { return hasNewSticker; }
            set
            {
                if (hasNewSticker == value) return;
                hasNewSticker = value;
                OnPropertyChanged("HasNewSticker");
            }
        }


        /// <summary>
        /// Typing indicator text. The string is compared with ==, so setting an equal string raises
        /// no notification.
        /// </summary>
        public String IsTypingText
        {
            get => isTypingText;
            set
            {
                if (isTypingText == value) return;
                isTypingText = value;
                OnPropertyChanged("IsTypingText");
            }
        }

    }
}
