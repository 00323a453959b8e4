/*
 * Fills the bindable display fields of a group message from its payload: a shared post, a new post
 * notice, or a link preview. The two post methods parse the JSON in Msg, work out the creator's
 * display name and avatar path, and then set titles, text and attachment data. Avatars sit under
 * the data folder at "/user/<account>/<key>.jpg". The current account's key comes from the
 * portrait setting and everyone else's from their contact's photo key. Both post methods do
 * nothing in anonymous groups. Parse errors are caught rather than raised to the caller.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using LorraRex.Util;
using DataManager = LorraRex.Data.DataManager;

namespace LorraRex.DB.Data
{
    public partial class GroupMessage : BaseMessage
    {
        // Prepares the shared post view: creator, comment titles, preview and attached file
        private void SetSharePostView(bool newPost)
        {
            // In an anonymous group no creator or attachment data is built, so PreviewFile keeps
            // whatever value it had.
            if (!IsAnonymousGroup())
            {
                try
                {
                    JsonObject json = CommonUtil.GetJsonObjectFromString(Msg);
                    // The explicit cast throws when noteId is missing or not numeric, which sends
                    // control to the catch below and its placeholder preview.
                    NoteId = (long)json["noteId"];
                    string creator = CommonUtil.GetStringFromJson(json, "sender", "");
                    string thumbPath = string.Empty;
                    string displayName;
                    int commentCount;
                    // The current account gets its avatar from the stored portrait setting; with
                    // no portrait key thumbPath stays empty.
                    if (creator == DataManager.GetInstance().GetAccount())
                    {
                        string portraitKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                        if (portraitKey != string.Empty)
                        {
                            string userFolder = DataManager.GetInstance().GetFolder() + "/user/" + DataManager.GetInstance().GetAccount();
                            thumbPath = Path.Combine(userFolder, portraitKey + ".jpg");
                        }
                        displayName = getCreatorDisplayName(creator, json);
                    }
                    else
                    {
                        // senderName is only used to seed a newly created contact; the name
                        // actually shown is read back from the contact a few lines below.
                        displayName = json["senderName"] != null ? CommonUtil.GetStringFromJson(json, "senderName", "") : creator;
                        Contact contact = DataManager.GetInstance().GetOrCreateContact(creator, displayName, 0L);
                        string photoKey = contact.PhotoKey;
                        if (photoKey != string.Empty)
                        {
                            string userFolder = DataManager.GetInstance().GetFolder() + "/user/" + creator;
                            thumbPath = Path.Combine(userFolder, photoKey + ".jpg");
                        }
                        // The contact's own display name overrides the name taken from the JSON,
                        // so a known contact shows the same name everywhere.
                        displayName = contact.GetDisplayName();
                    }
                    // A new post gets a fixed title; a shared comment gets the CommentShared
                    // resource formatted with the creator's display name.
                    NewCommentTitle1 = newPost
                        ? Application.Current.Resources["NewPostShared"].ToString()
                        : string.Format(Application.Current.Resources["CommentShared"].ToString(), displayName);
                    commentCount = CommonUtil.GetIntFromJson(json, "commentCount", 0);
                    // Only counts above one use the plural resource, so 0 and 1 both take the
                    // singular one, e.g. 1 gives "1" plus Comment and 3 gives "3" plus Comments.
                    NewCommentTitle2 = commentCount.ToString() + " " + (commentCount > 1
                        ? Application.Current.Resources["Comments"].ToString()
                        : Application.Current.Resources["Comment"].ToString());
                    SharePostContent = CommonUtil.GetStringFromJson(json, "content", "");
                    // Image and video are exclusive here; when both are present, only the image
                    // becomes the preview.
                    if (json["image"] != null)
                    {
                        JsonObject image = CommonUtil.GetJsonObjectFromJson(json, "image");
                        string fileName = image["fileName"].ToString();
                        long fileSize = (long)image["fileSize"];
                        string fileKey = CommonUtil.GetStringFromJson(image, "fileKey", "");
                        long fileId = (long)image["fileId"];
                        int width = CommonUtil.GetIntFromJson(image, "width", 0);
                        int height = CommonUtil.GetIntFromJson(image, "height", 0);
                        string thumbnail = image["thumbnail"].ToString();
                        PreviewFile = new PostFileData(NoteId, fileName, "", fileSize, creator, fileKey, fileId, width, height, ServerTime, thumbPath, displayName);
                        // Images load their embedded thumbnail at 640; a video has no thumbnail
                        // field, so null and 0 are passed.
                        PreviewFile.LoadBackground(thumbnail, true, 640);
                    }
                    else if (json["video"] != null)
                    {
                        JsonObject video = CommonUtil.GetJsonObjectFromJson(json, "video");
                        string fileName = video["fileName"].ToString();
                        long fileSize = (long)video["fileSize"];
                        string fileKey = CommonUtil.GetStringFromJson(video, "fileKey", "");
                        long fileId = (long)video["fileId"];
                        int width = CommonUtil.GetIntFromJson(video, "width", 0);
                        int height = CommonUtil.GetIntFromJson(video, "height", 0);
                        PreviewFile = new PostFileData(NoteId, fileName, "", fileSize, creator, fileKey, fileId, width, height, ServerTime, thumbPath, displayName);
                        PreviewFile.LoadBackground(null, true, 0);
                    }
                    // A file or audio attachment goes into PostFile, independent of the image or
                    // video preview. It also becomes the preview when none was set, so both
                    // properties then hold the same object.
                    if (json["file"] != null)
                    {
                        JsonObject file = CommonUtil.GetJsonObjectFromJson(json, "file");
                        string fileName = file["fileName"].ToString();
                        long fileSize = (long)file["fileSize"];
                        string fileKey = CommonUtil.GetStringFromJson(file, "fileKey", "");
                        long fileId = (long)file["fileId"];
                        string thumbnail = file["thumbnail"].ToString();
                        int width = CommonUtil.GetIntFromJson(file, "width", 0);
                        int height = CommonUtil.GetIntFromJson(file, "height", 0);
                        PostFile = new PostFileData(NoteId, fileName, "", fileSize, creator, fileKey, fileId, width, height, ServerTime, thumbPath, displayName);
                        PostFile.SetFileSize();
                        if (PreviewFile == null)
                        {
                            PreviewFile = PostFile;
                        }
                    }
                    else if (json["audio"] != null)
                    {
                        JsonObject audio = CommonUtil.GetJsonObjectFromJson(json, "audio");
                        string fileName = audio["fileName"].ToString();
                        long fileSize = (long)audio["fileSize"];
                        string fileKey = CommonUtil.GetStringFromJson(audio, "fileKey", "");
                        long fileId = (long)audio["fileId"];
                        int width = CommonUtil.GetIntFromJson(audio, "width", 0);
                        int height = CommonUtil.GetIntFromJson(audio, "height", 0);
                        PostFile = new PostFileData(NoteId, fileName, "", fileSize, creator, fileKey, fileId, width, height, ServerTime, thumbPath, displayName);
                        PostFile.SetFileSize();
                        if (PreviewFile == null)
                        {
                            PreviewFile = PostFile;
                        }
                    }
                    // A text-only post still needs a preview object; this placeholder with key
                    // "post" carries only the avatar path and display name.
                    if (PreviewFile == null)
                    {
                        PreviewFile = new PostFileData(0L, "", "", 0L, "", "post", 0L, 0, 0, 0L, thumbPath, displayName);
                    }
                }
                catch (Exception)
                {
                    // The preview may already exist if parsing failed after an image or video was
                    // read; it is kept then, and otherwise a blank placeholder with no avatar or
                    // name is used.
                    if (PreviewFile == null)
                    {
                        PreviewFile = new PostFileData(0L, "", "", 0L, "", "post", 0L, 0, 0, 0L, "", "");
                    }
                }
            }
        }

        // Prepares the new post view: creator, title, content or attached file
        private void SetNewPostView()
        {
            if (!IsAnonymousGroup())
            {
                try
                {
                    // Malformed JSON throws into the empty catch below, leaving all new-post
                    // properties at their previous values.
                    JsonObject json = JsonNode.Parse(Msg) as JsonObject;
                    string creator = CommonUtil.GetStringFromJson(json, "sender", "");
                    string fileName;
                    if (creator == DataManager.GetInstance().GetAccount())
                    {
                        string portraitKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                        string thumbPath = string.Empty;
                        if (portraitKey != string.Empty)
                        {
                            string userFolder = DataManager.GetInstance().GetFolder() + "/user/" + DataManager.GetInstance().GetAccount();
                            thumbPath = Path.Combine(userFolder, portraitKey + ".jpg");
                        }
                        DisplayText = getCreatorDisplayName(creator, json);
                        // SeedText holds the creator's account id, the current account here and
                        // the creator otherwise.
                        SeedText = DataManager.GetInstance().GetAccount();
                        ThumbPath = thumbPath;
                        NewPostTitle = string.Format(Application.Current.Resources["NewPostTitle"].ToString(), DisplayText);
                    }
                    else
                    {
                        // Unlike the shared-post path, no contact is created here; an unknown
                        // creator gets no avatar and a name taken from the JSON.
                        Contact contact = DataManager.GetInstance().GetContact(creator, false);
                        if (contact == null)
                        {
                            ThumbPath = "";
                            DisplayText = getCreatorDisplayName(creator, json);
                            SeedText = creator;
                            NewPostTitle = string.Format(Application.Current.Resources["NewPostTitle"].ToString(), DisplayText);
                        }
                        else
                        {
                            string thumbPath = string.Empty;
                            if (contact.PhotoKey != string.Empty)
                            {
                                // The avatar folder is built from the contact's AccountName rather
                                // than from the sender string.
                                string userFolder = DataManager.GetInstance().GetFolder() + "/user/" + contact.AccountName;
                                thumbPath = Path.Combine(userFolder, contact.PhotoKey + ".jpg");
                            }
                            ThumbPath = thumbPath;
                            DisplayText = contact.GetDisplayName();
                            SeedText = creator;
                            NewPostTitle = string.Format(Application.Current.Resources["NewPostTitle"].ToString(), DisplayText);
                        }
                    }
                    // Only file and image attachments are checked, with file taking priority; any
                    // other post shows its content text instead.
                    fileName = "";
                    if (json["file"] != null)
                    {
                        JsonObject file = CommonUtil.GetJsonObjectFromJson(json, "file");
                        fileName = CommonUtil.GetStringFromJson(file, "fileName", "");
                    }
                    else if (json["image"] != null)
                    {
                        JsonObject image = CommonUtil.GetJsonObjectFromJson(json, "image");
                        fileName = CommonUtil.GetStringFromJson(image, "fileName", "");
                    }
                    if (fileName == string.Empty)
                    {
                        NewPostHasFile = false;
                        NewPostContent = CommonUtil.GetStringFromJson(json, "content", "");
                    }
                    else
                    {
                        NewPostHasFile = true;
                        // Long names are split so the second part holds the last 12 characters,
                        // which keeps the extension visible. For example, a 20-character name
                        // gives 8 + 12. Names of 15 characters or fewer stay whole.
                        if (fileName.Length > 15)
                        {
                            NewPostFileName1 = fileName.Substring(0, fileName.Length - 12);
                            NewPostFileName2 = fileName.Substring(fileName.Length - 12);
                        }
                        else
                        {
                            NewPostFileName1 = fileName;
                            NewPostFileName2 = "";
                        }
                        FileExt = Path.GetExtension(fileName);
                        // fileCount must be present when a file name exists; a missing value
                        // throws into the catch after the name fields were already set. A count of
                        // 3 shows "+2".
                        int fileCount = (int)json["fileCount"];
                        if (fileCount > 1)
                        {
                            FileCountText = "+" + (fileCount - 1).ToString();
                        }
                        else
                        {
                            FileCountText = "";
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes that don't change the value raise no PropertyChanged, so bound views refresh only
        /// on a real path change.
        /// </summary>
        public override string OriPath
        {
            get
            {
                return oriPath;
            }
            set
            {
                if (oriPath != value)
                {
                    oriPath = value;
                    NotifyPropertyChanged("OriPath");
                }
            }
        }

        // Sets the link preview and uses the cached image when present
        private void SetUrlView(UrlLinkData urlLinkData)
        {
            // A null link leaves the URL fields untouched.
            if (urlLinkData != null)
            {
                UrlTitle = urlLinkData.PreviewTitle;
                UrlMsg = urlLinkData.PreviewDesc;
                string previewPath = DataManager.GetInstance().GetPreviewImgPath(urlLinkData.PreviewImgUrl);
                // A cached preview is used only if it exists and has content.
                if (File.Exists(previewPath) && new FileInfo(previewPath).Length > 0L)
                {
                    ImgUrl = previewPath;
                }
                else
                {
                    // A zero-length cache file is removed so the download can write the image
                    // again; a failed delete is ignored.
                    if (File.Exists(previewPath) && new FileInfo(previewPath).Length == 0L)
                    {
                        try
                        {
                            File.Delete(previewPath);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The image is cleared until the download completes; nothing is fetched when
                    // the link has no preview image URL.
                    ImgUrl = "";
                    if (urlLinkData.PreviewImgUrl.Length > 0)
                    {
                        // The message ID and the same cache path are passed so the downloaded
                        // image lands where the next call will look for it.
                        DownloadPreviewUrlImage(ID, urlLinkData, previewPath);
                    }
                }
            }
        }
    }
}
