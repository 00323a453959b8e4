/*
 * PostData holds one post for a WPF view, and most of its setters raise PropertyChanged only when
 * the value really changes, so bindings refresh just for real edits. One constructor builds a
 * locally composed, unfinished post whose files are attached later through SetPostFiles. The other
 * builds a fully loaded post with creator, files and like data. Both decode Payload in
 * HandleMediaInfo to fill Msg, ZipPassword and ParseMode, and resolve ThumbPath for the creator
 * photo. HandlePreviewFile picks the cover file from Files as PreviewFile, whose background is
 * then loaded with ZipPassword, so the payload must be decoded before that load. The upload
 * helpers scan Files by the UploadStatus codes 0, 1 and 2.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;

using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    public partial class PostData : INotifyPropertyChanged
    {
        /// <summary>
        /// Only the first constructor assigns this; posts built by the other constructor keep 0.
        /// </summary>
        public long LocalNoteId { get; set; } = 0;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call makes this a no-op while nothing is subscribed to
        /// PropertyChanged.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Constructor for a post composed locally. IsUnfinished is true, the times and counts are
        /// 0, FilesArray is empty and IsLikeCommentInfoReady is false. Files stays null until
        /// SetPostFiles is called, so the Files-based helpers should not run before that.
        /// </summary>
        public PostData(long localNoteId, long noteId, string roomId, long creatorId, string creatorName, string creatorDisplayname, string creatorPhotoKey,
            JsonObject payload, long expireTime, string type, string action, string receivers, int status)
        {
            LocalNoteId = localNoteId;
            NoteId = noteId;
            RoomId = roomId;
            CreatorId = creatorId;
            CreatorName = creatorName;
            CreatorDisplayname = creatorDisplayname;
            CreatorPhotoKey = creatorPhotoKey;
            Payload = payload;
            ShowClips = false;
            Class = 0;
            CreateTime = 0;
            ModifyTime = 0;
            FilesArray = new JsonArray();
            ReadTime = 0;
            IsOwnerAccount = true;
            LikeCount = 0;
            ReplyCount = 0;
            IsLiked = false;
            ExpireTime = expireTime;
            IsLikeCommentInfoReady = false;

            // DisplayName is taken straight from the argument; unlike the other constructor, no
            // contact lookup fills an empty name here.
            DisplayName = CreatorDisplayname;
            Type = type;
            Action = action;
            Receivers = receivers;
            IsUnfinished = true;
            Status = status;

            // HandleMediaInfo reads Payload and RoomId, both assigned above. No preview file is
            // chosen here because Files is still null.
            HandleMediaInfo();
            SetThumbPath();
        }

        /// <summary>
        /// Constructor for a fully loaded post. The contact lookup may overwrite CreatorDisplayname
        /// and CreatorPhotoKey, so it runs before DisplayName and SetThumbPath read them. CoverObj
        /// must be set before HandlePreviewFile, and HandleMediaInfo must run before the preview
        /// block, which reads Msg and ZipPassword.
        /// </summary>
        public PostData(long noteId, string roomId, long creatorId, string creatorName, string creatorDisplayname, string creatorPhotoKey, JsonObject payload,
            int _class, long createTime, long modifyTime, JsonArray filesArray, ObservableCollection<PostFileData> files, long readTime,
            bool isOwnerAccount, int likeCount, int replyCount, bool isLiked, long expireTime, bool downloadImage, string dataType, string coverObject)
        {
            NoteId = noteId;
            RoomId = roomId;
            CreatorId = creatorId;
            CreatorName = creatorName;
            CreatorDisplayname = creatorDisplayname;
            CreatorPhotoKey = creatorPhotoKey;
            Payload = payload;
            ShowClips = false;
            Class = _class;
            CreateTime = createTime;
            ModifyTime = modifyTime;
            FilesArray = filesArray;
            Files = files;
            ReadTime = readTime;
            IsOwnerAccount = isOwnerAccount;
            LikeCount = likeCount;
            ReplyCount = replyCount;
            IsLiked = isLiked;
            ExpireTime = expireTime;
            IsLikeCommentInfoReady = true;
            // creatorDisplayname must not be null, because Equals is called on it; only an empty
            // string triggers the lookup.
            if (CreatorDisplayname.Equals(""))
            {
                SetDisplayNameAndPhotoKeyByContact(roomId);
            }
            DisplayName = CreatorDisplayname;
            CoverObj = coverObject;
            SetThumbPath();
            HandlePreviewFile();

            // If decoding fails, HandleMediaInfo sets Msg, ZipPassword and ParseMode to empty
            // strings instead of throwing, so the Msg.Length check below still has a value.
            HandleMediaInfo();

            if (PreviewFile != null)
            {
                // When the post has no text and the preview is neither an image by file name nor
                // has a thumbnail object, the file name becomes the shown text and ShowClips is
                // turned on.
                if (Msg.Length == 0 && !CommonUtil.SimpleCheckFileIsImage(PreviewFile.FileName) && PreviewFile.ThumbObjId.Equals(""))//not preview image and not video, just file
                {
                    Msg = PreviewFile.FileName;
                    ShowClips = true;
                }

                // The caller's downloadImage flag is passed through, together with ZipPassword
                // from the decoded payload and the value 640.
                PreviewFile.LoadBackground(ZipPassword, downloadImage, 640);
            }
            else
            {
                try
                {
                    // With no files, PreviewFile becomes an empty PostFileData with ImageData
                    // cleared, rather than null. If that construction throws, the error is only
                    // logged and PreviewFile stays null.
                    PreviewFile = new PostFileData(0, "", "", 0, "", "", 0, 0, 0, 0, "", "");
                    PreviewFile.ImageData = null;
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(PostData), "PreviewFile == null " + e.Message);
                }
            }
            // This reads the files parameter, so it must not be null. Two or more files set
            // MultiFiles; zero or one clear it.
            if (files.Count > 1)
            {
                MultiFiles = true;
            }
            else
            {
                MultiFiles = false;
            }
            // Type is assigned last; its setter also changes the layout values when the type is
            // chat.
            Type = dataType;
        }
        public long NoteId { get; set; }
        public string RoomId { get; set; }
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public string CreatorDisplayname { get; set; }
        public string CreatorPhotoKey { get; set; }

        /// <summary>
        /// Holds one of three values: an empty string, a local cached png path, or a remote photo
        /// URL, as chosen by SetThumbPath.
        /// </summary>
        private string thumbPath;
        public string ThumbPath
        {
            get
            {
                return thumbPath;
            }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    NotifyPropertyChanged("ThumbPath");
                }
            }
        }
        public JsonObject Payload { get; set; }
        public int Class { get; set; }
        private long createTime;
        public long CreateTime
        {
            get
            {
                return createTime;
            }
            set
            {
                if (createTime != value)
                {
                    createTime = value;
                    NotifyPropertyChanged("CreateTime");
                }
            }
        }
        private long modifyTime;
        public long ModifyTime {
            get
            {
                return modifyTime;
            }
            set
            {
                if (modifyTime != value)
                {
                    modifyTime = value;
                    NotifyPropertyChanged("CreateTime");
                }
            }
        }

        private ObservableCollection<PostFileData> files;
        public ObservableCollection<PostFileData> Files
        {
            get
            {
                return files;
            }
            set
            {
                if (files != value)
                {
                    files = value;
                    NotifyPropertyChanged("Files");
                }
            }
        }

        /// <summary>
        /// A plain field with no change notification; the first constructor sets it to an empty
        /// array, the second to the caller's array.
        /// </summary>
        public JsonArray FilesArray;

        private string msg;
        public string Msg
        {
            get
            {
                return msg;
            }
            set
            {
                if (msg != value)
                {
                    msg = value;
                    NotifyPropertyChanged("Msg");
                }
            }
        }

        private bool multiFiles;
        public bool MultiFiles
        {
            get
            {
                return multiFiles;
            }
            set
            {
                if (multiFiles != value)
                {
                    multiFiles = value;
                    NotifyPropertyChanged("CreateTime");
                }
            }
        }
        /// <summary>
        /// ZipPassword and ParseMode are written only by HandleMediaInfo and are empty when the
        /// payload cannot be decoded or lacks those keys.
        /// </summary>
        public string ZipPassword { get; set; }
        public string ParseMode { get; set; }
        private string displayName;
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        private long readTime;
        public long ReadTime
        {
            get
            {
                return readTime;
            }
            set
            {
                if (readTime != value)
                {
                    readTime = value;
                    NotifyPropertyChanged("ReadTime");
                }
            }
        }
        private bool isOwnerAccount;
        public bool IsOwnerAccount
        {
            get
            {
                return isOwnerAccount;
            }
            set
            {
                if (isOwnerAccount != value)
                {
                    isOwnerAccount = value;
                    NotifyPropertyChanged("IsOwnerAccount");
                }
            }
        }

        private PostFileData previewFile;

        public PostFileData PreviewFile
        {
            get
            {
                return previewFile;
            }
            set
            {
                if (previewFile != value)
                {
                    previewFile = value;
                    NotifyPropertyChanged("PreviewFile");
                }
            }
        }

        private int likeCount;
        public int LikeCount
        {
            get
            {
                return likeCount;
            }
            set
            {
                if (likeCount != value)
                {
                    likeCount = value;
                    NotifyPropertyChanged("LikeCount");
                }
            }
        }
        public int ReplyCount { get; set; }

        public long ExpireTime { get; set; }

        private bool isLiked;
        public bool IsLiked
        {
            get
            {
                return isLiked;
            }
            set
            {
                if (isLiked != value)
                {
                    isLiked = value;
                    NotifyPropertyChanged("IsLiked");
                }
            }
        }

        private bool isLikeCommentInfoReady;
        public bool IsLikeCommentInfoReady
        {
            get
            {
                return isLikeCommentInfoReady;
            }
            set
            {
                if (isLikeCommentInfoReady != value)
                {
                    isLikeCommentInfoReady = value;
                    NotifyPropertyChanged("IsLikeCommentInfoReady");
                }
            }
        }

        private bool showClips;
        public bool ShowClips
        {
            get
            {
                return showClips;
            }
            set
            {
                if (showClips != value)
                {
                    showClips = value;
                    NotifyPropertyChanged("ShowClips");
                }
            }
        }

        /// <summary>
        /// Posts start as the post type. Setting the chat type sets PostTypeHeight to 0 and the
        /// margin to 8,0,8,8. Any other value leaves both as they are, so they return to 30 and
        /// 8,0,8,0 only if set directly.
        /// </summary>
        private string type = ChatApi.POST_TYPE_POST;
        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                if (type != value)
                {
                    type = value;
                    if (type == ChatApi.POST_TYPE_CHAT)
                    {
                        PostTypeHeight = 0;
                        PostTypeMargin = new Thickness(8, 0, 8, 8);
                    }
                    NotifyPropertyChanged("Type");
                }
            }
        }

        public bool IsUnfinished { get; set; } = false;
        public string Action { get; set; } = "";
        public string Receivers { get; set; } = "";

        /// <summary>
        /// Backing field for Status, which is declared further down.
        /// </summary>
        private int status = 0;

        /// <summary>
        /// Default layout values for non-chat posts; the Type setter overrides them for chat.
        /// </summary>
        private long postTypeHeight = 30;
        public long PostTypeHeight
        {
            get
            {
                return postTypeHeight;
            }
            set
            {
                if (postTypeHeight != value)
                {
                    postTypeHeight = value;
                    NotifyPropertyChanged("PostTypeHeight");
                }
            }
        }

        private Thickness postTypeMargin = new Thickness(8, 0, 8, 0);
        public Thickness PostTypeMargin
        {
            get
            {
                return postTypeMargin;
            }
            set
            {
                if (postTypeMargin != value)
                {
                    postTypeMargin = value;
                    NotifyPropertyChanged("PostTypeMargin");
                }
            }
        }

        public int Status
        {
            get
            {
                return status;
            }
            set
            {
                if (status != value)
                {
                    status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Formatted by SetUnfinishedText as finished/total, for example "2/5".
        /// </summary>
        private string unfinishedText = "";
        public string UnfinishedText
        {
            get
            {
                return unfinishedText;
            }
            set
            {
                if (unfinishedText != value)
                {
                    unfinishedText = value;
                    NotifyPropertyChanged("UnfinishedText");
                }
            }
        }

        /// <summary>
        /// The ObjectId of the file to use as cover; HandlePreviewFile overwrites it with the first
        /// file's id when no suitable file matches.
        /// </summary>
        public string CoverObj = "";

        /// <summary>
        /// Attaches files to a post, typically one built by the first constructor, and repeats the
        /// preview selection. Here LoadBackground gets false and 0 instead of the constructor's
        /// values, and the upload counter is refreshed at the end. files must not be null, since
        /// its Count is read.
        /// </summary>
        public void SetPostFiles(ObservableCollection<PostFileData> files)
        {
            Files = files;
            HandlePreviewFile();
            if (PreviewFile != null)
            {
                if (Msg.Length == 0 && !CommonUtil.SimpleCheckFileIsImage(PreviewFile.FileName) && PreviewFile.ThumbObjId.Equals(""))//not preview image and not video, just file
                {
                    Msg = PreviewFile.FileName;
                    ShowClips = true;
                }
                PreviewFile.LoadBackground(ZipPassword, false, 0);
            }
            else
            {
                try
                {
                    PreviewFile = new PostFileData(0, "", "", 0, "", "", 0, 0, 0, 0, "", "");
                    PreviewFile.ImageData = null;
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(PostData), "PreviewFile == null " + e.Message);
                }
            }
            if (files.Count > 1)
            {
                MultiFiles = true;
            }
            else
            {
                MultiFiles = false;
            }
            SetUnfinishedText();
        }

        /// <summary>
        /// Counts files whose UploadStatus is 1 against the total. For example, statuses 1, 0, 1
        /// give "2/3". Throws if Files is null, and gives "0/0" when it is empty.
        /// </summary>
        public void SetUnfinishedText()
        {
            int total = Files.Count;
            int finish = 0;
            foreach (var file in Files)
            {
                if (file.UploadStatus() == 1)
                {
                    finish++;
                }
            }
            UnfinishedText = finish.ToString() + "/" + total.ToString();
        }

        /// <summary>
        /// An empty photo key yields an empty path. Otherwise a cached file named
        /// CreatorName_PhotoKey.png in the data folder is preferred. Failing that, the URL is the
        /// photo domain plus the user folder plus the key, for example a key "k1" with no cached
        /// file gives that domain and folder followed by "k1".
        /// </summary>
        private void SetThumbPath()
        {
            if (ProfileHandler.IsEmptyPhotoKey(CreatorPhotoKey))
            {
                ThumbPath = "";
            }
            else
            {
                string tmpThumbPath = DataManager.GetInstance().GetFolder() + "/" + CreatorName + @"_" + CreatorPhotoKey + @".png";
                if (File.Exists(tmpThumbPath))
                {
                    ThumbPath = tmpThumbPath;
                }
                else
                {
                    ThumbPath = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + CreatorPhotoKey;
                }
            }
        }

        /// <summary>
        /// Covers three cases. For the signed-in account, the nickname and portrait key come from
        /// settings. In a moment room, the login name becomes the display name and the photo key is
        /// kept. Otherwise the contact is looked up, falling back to a member of the group whose id
        /// is the roomId. If nothing is found, both fields become CreatorName.
        /// </summary>
        private void SetDisplayNameAndPhotoKeyByContact(string roomId)
        {
            if (CreatorName.Equals(DataManager.GetInstance().GetAccount()))
            {
                CreatorDisplayname = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                CreatorPhotoKey = DataManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
            }
            else if (CommonUtil.IsMomentRoomId(roomId))
            {
                CreatorDisplayname = CreatorName;
                return;
            }
            else
            {
                Contact contact = DataManager.GetInstance().GetContact(CreatorName, false);
                if (contact == null)
                {
                    // The group fallback is tried only when roomId contains no "u".
                    if (!roomId.Contains("u"))
                    {
                        try
                        {
                            // A roomId that is not a valid long throws here, and the empty catch
                            // leaves contact null, so the CreatorName fallback applies.
                            long groupId = Int64.Parse(roomId);
                            GroupInfo group = DataManager.GetInstance().GetGroupInfo(groupId);
                            if (group != null)
                            {
                                contact = DataManager.GetInstance().GetGroupContact(group, CreatorName);
                            }
                        }
                        catch (Exception) { }
                    }
                }
                CreatorDisplayname = (contact == null) ? CreatorName : contact.DisplayName;
                CreatorPhotoKey = (contact == null) ? CreatorName : contact.PhotoKey;
            }
        }

        //show first image as post preview
        private void HandlePreviewFile()
        {
            // With null or empty Files, PreviewFile is null. Otherwise the first file whose
            // ObjectId equals CoverObj and that is an image by name or has a thumbnail wins. For
            // example, if CoverObj names a document with no thumbnail, the loop finds no match and
            // Files[0] is used.
            if (Files == null || Files.Count == 0)
            {
                PreviewFile = null;
                return;
            }   
            else
            {
                foreach (var file in Files)
                {
                    if (this.CoverObj == file.ObjectId && (CommonUtil.SimpleCheckFileIsImage(file.FileName) || file.ThumbObjId.Length > 0))
                    {
                        PreviewFile = file;
                        return;
                    }
                }
                // The fallback also rewrites CoverObj, so it then names the file actually shown.
                this.CoverObj = Files[0].ObjectId;
                PreviewFile = Files[0];
            }
        }

        /// <summary>
        /// Decodes Payload using RoomId into JSON text and reads the "text", "zipPassword" and
        /// "parse_mode" keys. If the text parses to an array, payloadObj is null and the indexing
        /// throws. That exception, like a decode or parse failure, is caught and all three values
        /// become empty strings.
        /// </summary>
        private void HandleMediaInfo()
        {
            try
            {
                string msg = CommonUtil.DecodePost(Payload, RoomId);
                JsonObject payloadObj = JsonNode.Parse(msg) as JsonObject;
                Msg = CommonUtil.GetStringFromJson(payloadObj, "text", "");
                ZipPassword = payloadObj["zipPassword"] == null ? "" : payloadObj["zipPassword"].ToString();
                ParseMode = payloadObj["parse_mode"] == null ? "" : payloadObj["parse_mode"].ToString();
            }
            catch (Exception)
            {
                Msg = "";
                ZipPassword = "";
                ParseMode = "";
            }
        }

        /// <summary>
        /// Returns the first file with UploadStatus 0, or null when there is none. A null Files
        /// throws inside the try, is swallowed, and also gives null.
        /// </summary>
        public PostFileData GetNextUploadFile()
        {
            try
            {
                foreach (var file in Files)
                {
                    if (file.UploadStatus() == 0)
                    {
                        return file;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Unlike the overload above, this returns the first file whose status is anything but 1,
        /// so files with status 2 are returned too.
        /// </summary>
        public PostFileData GetNextUploadFile(int maxList)
        {
            try
            {
                foreach (var file in Files)
                {
                    if (file.UploadStatus() != 1)
                    {
                        return file;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// True as soon as any file has UploadStatus 2. An empty or null Files gives false.
        /// </summary>
        public bool HasErrorFile()
        {
            try
            {
                foreach (var file in Files)
                {
                    if (file.UploadStatus() == 2)
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Returns true as soon as a status-0 file appears; otherwise returns true only if no
        /// status-2 file was seen. Examples: statuses 1, 2, 0 give true at the third file; 1, 2
        /// give false; an empty list gives true. A null Files throws, is swallowed, and also gives
        /// true.
        /// </summary>
        public bool CanReUpload()
        {
            bool hasError = false;
            try
            {
                foreach (var file in Files)
                {
                    if (!hasError && file.UploadStatus() == 2)
                    {
                        hasError = true;
                    }

                    if (file.UploadStatus() == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception) { }
            return !hasError;
        }

        /// <summary>
        /// True only when Files mixes status-1 files with files of any other status; the loop stops
        /// once both kinds are seen. Examples: 1, 1, 0 give true; 1, 1 give false; an empty or null
        /// Files gives false.
        /// </summary>
        public bool CanSkipUpload()
        {
            bool hasFinish = false;
            bool hasNotFinish = false;
            try
            {
                foreach (var file in Files)
                {
                    if (file.UploadStatus() == 1)
                    {
                        hasFinish = true;
                        if (hasNotFinish == true)
                        {
                            break;
                        }
                    }
                    else
                    {
                        hasNotFinish = true;
                        if (hasFinish == true)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }
            return hasFinish && hasNotFinish;
        }

        /// <summary>
        /// Repeats the constructor's text fallback for a preview that is just a file, then loads
        /// the background with false and 640. When PreviewFile is null, no placeholder is created
        /// here.
        /// </summary>
        public void SetPreviewFileImage()
        {
            if (PreviewFile != null)
            {
                if (Msg.Length == 0 && !CommonUtil.SimpleCheckFileIsImage(PreviewFile.FileName) && PreviewFile.ThumbObjId.Equals(""))//not preview image and not video, just file
                {
                    Msg = PreviewFile.FileName;
                    ShowClips = true;
                }
                PreviewFile.LoadBackground(ZipPassword, false, 640);
            }
        }

        /// <summary>
        /// Joins each file's ToString with commas, then appends the scalar fields. Files, Payload
        /// and PreviewFile are dereferenced, so this throws if any of them is null.
        /// </summary>
        public override string ToString()
        {
            string filesStr = "";
            foreach (var file in Files)
            {
                if (filesStr != String.Empty)
                {
                    filesStr += ",";
                }
                filesStr += file.ToString();
            }

            return "noteid=" + NoteId.ToString() + " roomid=" + RoomId + " creatorid=" + CreatorId.ToString() + " creatorName=" + CreatorName +
                " payload=" + Payload.ToString() + " class=" + Class.ToString() + " createtime=" + CreateTime.ToString() + " modifytime=" + ModifyTime.ToString() +
                " Files=" + filesStr + " msg=" + Msg + " parseMode=" + ParseMode + " displayName=" + DisplayName +
                " ReadTime=" + ReadTime.ToString() + " isOwnerAccount=" + IsOwnerAccount.ToString() + " PreviewFile=" + PreviewFile.ToString() +
                " LikeCount=" + LikeCount.ToString() + " isLiked=" + IsLiked.ToString() + " isLikeCommentInfoReady=" + IsLikeCommentInfoReady.ToString();
        }
    }
}
