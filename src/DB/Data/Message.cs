/*
 * Turns stored message JSON into what the chat view binds to: the quoted message's title, text,
 * thumbnail, GIF URL and file icon, this message's sticker image, and mutually exclusive
 * content-type flags. HandleQuote reads the quote block inline or, when it carries a global id,
 * resolves it through DBManager in SetQuote, which then fills the quote fields by message type.
 * Images are looked up in the DataManager image cache keyed by file path, decoded and added there
 * on a miss, and sticker files that are not on disk are queued with DownloadStickerUtil. Most
 * view-facing setters raise change notifications only when the value actually changes.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text.Json;
using System.Security.Policy;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;


namespace LorraRex.DB.Data
{
    public partial class Message : BaseMessage
    {
        private bool isFirst = false;
        private bool isImage = false;
        private bool isTexted = false;
        private bool isContactInfo = false;
        /// <summary>
        /// Backing value for DisplayUserName; it starts as null, so the first non-null assignment
        /// always raises a notification.
        /// </summary>
        private string displayUserName;
        private bool isStickerImage = false;
        
        /// <summary>
        /// Read by CheckShowWarning: a message still marked as sending past the resend window is
        /// shown with a warning.
        /// </summary>
        public override bool IsSending { get; set; }

        /// <summary>
        /// Compared with NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL in ShowWarning; that value
        /// alone forces the warning on.
        /// </summary>
        public override int Status { get; set; }
        /// <summary>
        /// QuoteTitle and QuoteContent are filled by HandleQuote or SetQuote; on a quote lookup
        /// miss the title becomes the not-found resource string and the content is emptied.
        /// </summary>
        public string QuoteTitle { get; set; }
        public string QuoteContent { get; set; }
        /// <summary>
        /// Set to the GIF URL only for quoted GIF messages; several other quote branches reset it
        /// to empty so a stale URL is not shown.
        /// </summary>
        public string QuoteGifUrl { get; set; }
        /// <summary>
        /// Frozen bitmap taken from or added to the DataManager cache; it is null when no local
        /// thumbnail or sticker file is available.
        /// </summary>
        public BitmapImage QuoteImageData { get; set; }

        /// <summary>
        /// Path of a small icon, set only for quoted file and media-file messages and otherwise
        /// left as it was.
        /// </summary>
        public string QuoteFileIcon { get; set; }


        public override string Msg { get; set; }
     

        public override bool IsMessage { get; set; }

        public override bool IsVoice { get; set; }
        public override bool IsVideo { get; set; }

        public override bool IsFile { get; set; }
        public override bool IsSharePost { get; set; }
        public override bool IsShareKanbanCard { get; set; }
        public override bool IsCreateNoteAlbum { get; set; }

        /// <summary>
        /// Filled by loadSticker from the shared image cache; a change notification is raised there
        /// because this auto-property raises none itself.
        /// </summary>
        public override BitmapImage StickerImageData { get; set; }




        /// <summary>
        /// Fills the quote fields when the message JSON has a quote block. If the block has a
        /// global id, that id is parsed as a 64-bit integer and the full quoted message is loaded
        /// by SetQuote. Otherwise the inline display name and message text are used. A non-numeric
        /// id makes Int64.Parse throw; that is logged and leaves the quote fields as they were.
        /// </summary>
        private void HandleQuote(JsonObject msgOBJ)
        {
            if (msgOBJ[ContantValues.QUOTE] != null)
            {
                try
                {
                    JsonObject quoteObj = CommonUtil.GetJsonObjectFromJson(msgOBJ, ContantValues.QUOTE);
                    if (quoteObj[ContantValues.QUOTE_GLOBAL_ID] != null)
                    {
                        QuoteGlobalId = Int64.Parse(quoteObj[ContantValues.QUOTE_GLOBAL_ID].ToString());
                        SetQuote(QuoteGlobalId);
                    }
                    else
                    {
                        if (quoteObj[ContantValues.DISPLAY_NAME] != null)
                        {
                            string title = CommonUtil.GetStringFromJson(quoteObj, ContantValues.DISPLAY_NAME, ContantValues.EMPTY);
                            // The raw name from the JSON is passed through getDisplayName with an
                            // empty fallback, so the same name mapping used for the database path
                            // applies here too.
                            title = getDisplayName(title, ContantValues.EMPTY);
                            QuoteTitle = title;
                        }
                        if (quoteObj[ContantValues.MESSAGE] != null)
                        {
                            QuoteContent = CommonUtil.GetStringFromJson(quoteObj, ContantValues.MESSAGE, ContantValues.EMPTY);
                        }
                    }
                 
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Error(typeof(Message), "Error when parsing quote message: " + ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Looks up the quoted message by global id and fills QuoteTitle from its owner, then
        /// chooses the content by MsgType. A missing record and MsgType 400 are treated alike and
        /// show the not-found title. Types with no branch below keep the title but leave the
        /// content, image and GIF fields unchanged. Any exception, including a failed JSON cast, is
        /// logged at debug level, and fields set before the failure stay set.
        /// </summary>
        private void SetQuote(long quoteGlobalId)
        {
            QuoteMessage quoteMsg = DBManager.GetInstance().GetQuoteMessageByGlobalID(quoteGlobalId, false);

            if (quoteMsg != null && quoteMsg.MsgType != 400)
            {
                try
                {
                    QuoteTitle = getDisplayName(quoteMsg.Owner, ContantValues.EMPTY);
                    if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_TEXT)
                    {
                        QuoteGifUrl = ContantValues.EMPTY;
                        QuoteImageData = null;
                        JsonObject quoteMsgObj = CommonUtil.GetJsonObjectFromString(quoteMsg.Msg);
                        // The anonymous flag is compared as the string "1". When it matches, every
                        // match of TAG_REMOVE_ITEM_REGEX is removed from the quoted text;
                        // otherwise the text is shown as stored.
                        if (quoteMsgObj[ContantValues.ANONYMOUS_KEY] != null &&
                            quoteMsgObj[ContantValues.ANONYMOUS_KEY].ToString().Equals("1"))
                        {
                            QuoteContent = Regex.Replace(CommonUtil.GetStringFromJson(quoteMsgObj, ContantValues.TEXT, ContantValues.EMPTY), ContantValues.TAG_REMOVE_ITEM_REGEX, String.Empty);
                        }
                        else
                        {
                            QuoteContent = CommonUtil.GetStringFromJson(quoteMsgObj, ContantValues.TEXT, ContantValues.EMPTY);
                        }
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_IMAGE)
                    {
                        JsonObject quoteMsgObj = CommonUtil.GetJsonObjectFromString(quoteMsg.Msg);
                        QuoteGifUrl = ContantValues.EMPTY;
                        // Images and galleries share the thumbnail path; the content is the
                        // localized picture label, not a file name.
                        HandleQuoteThumb(quoteMsg, ID, quoteMsgObj);

                        QuoteContent = Application.Current.Resources[ContantValues.STR_PICTURE_CONTENT].ToString();
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_GALLERY)
                    {
                        JsonObject quoteMsgObj = CommonUtil.GetJsonObjectFromString(quoteMsg.Msg);
                        QuoteGifUrl = ContantValues.EMPTY;
                        HandleQuoteThumb(quoteMsg, ID, quoteMsgObj);

                        QuoteContent = Application.Current.Resources[ContantValues.STR_PICTURE_CONTENT].ToString();
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_FILE)
                    {
                        QuoteFileIcon = ContantValues.FILE_ICON_SMALL_PATH;
                        QuoteContent = Application.Current.Resources[ContantValues.STR_PICTURE_CONTENT].ToString();
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_GIF)
                    {
                        JsonObject quoteMsgObj = CommonUtil.GetJsonObjectFromString(quoteMsg.Msg);
                        // The GIF fields are filled only when the giphy value is present and not
                        // empty; otherwise this branch changes nothing.
                        if (quoteMsgObj[ContantValues.FILE_GIPHY] != null && !quoteMsgObj[ContantValues.FILE_GIPHY].ToString().Equals(ContantValues.EMPTY))
                        {
                            QuoteGifUrl = quoteMsgObj[ContantValues.FILE_GIPHY].ToString();
                            QuoteImageData = null;

                            // The content label is looked up in the application resources using
                            // the giphy key itself.
                            QuoteContent = Application.Current.Resources[ContantValues.FILE_GIPHY].ToString();
                        }
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_MEDIA_FILE)
                    {
                        QuoteFileIcon = ContantValues.VIDEO_ICON_SMALL_PATH;
                        JsonObject quoteMsgObj = CommonUtil.GetJsonObjectFromString(quoteMsg.Msg);
                        QuoteContent = CommonUtil.GetStringFromJson(quoteMsgObj, ContantValues.FILE_NAME, ContantValues.EMPTY);
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_STICKER)
                    {
                        JsonObject quoteMsgObj = CommonUtil.GetJsonObjectFromString(quoteMsg.Msg);
                        QuoteGifUrl = ContantValues.EMPTY;
                        HandleQuoteSticker(quoteMsg, ID, quoteMsgObj);

                        QuoteContent = Application.Current.Resources[ContantValues.STR_STICKER_CONTENT].ToString();
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_VOICE_CALL_LOG ||
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_VIDEO_CALL_LOG ||
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_CALL_JOIN_LOG)
                    {
                        QuoteGifUrl = ContantValues.EMPTY;
                        QuoteImageData = null;
                        QuoteContent = string.Format(Application.Current.Resources[ContantValues.STR_CALL_LOG].ToString());
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_NOTE_LOG)
                    {
                        QuoteGifUrl = ContantValues.EMPTY;
                        QuoteImageData = null;
                        // GetNoteType decides between the create label and the share label; any
                        // note type other than VALUE_NOTE_TYPE_CREATE gets the share label.
                        QuoteContent = Application.Current.Resources[CommonUtil.GetNoteType(quoteMsg.Msg) == NetworkConstant.VALUE_NOTE_TYPE_CREATE ? ContantValues.STR_NOTE_CREATE : ContantValues.STR_NOTE_SHARE].ToString();
                    }
                    else if (
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_NOTE_USER_INVITE_LOG ||
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_NOTE_USER_JOIN_LOG ||
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_NOTE_USER_LEAVE_LOG ||
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_NOTE_USER_KICKOUT_LOG ||
                            quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_NOTE_CHANGE_ALBUM_LOG)
                    {
                        QuoteGifUrl = ContantValues.EMPTY;
                        QuoteImageData = null;
                        QuoteContent = string.Format(Application.Current.Resources[ContantValues.STR_NOTE_JOIN_LEFT].ToString());
                    }
                    else if (quoteMsg.MsgType >= 900 && quoteMsg.MsgType <= 907)
                    {
                        QuoteGifUrl = ContantValues.EMPTY;
                        QuoteImageData = null;
                        QuoteContent = string.Format(Application.Current.Resources[ContantValues.STR_PICTURE_CONTENT].ToString());
                    }
                    else if (quoteMsg.MsgType == NetworkConstant.MESSAGE_TYPE_CONTACT_INFO)
                    {
                        QuoteGifUrl = ContantValues.EMPTY;
                        QuoteImageData = null;
                        QuoteContent = string.Format(Application.Current.Resources[ContantValues.STR_CONTACT_QUOTE_CONTENT].ToString());
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(Message), "SetQuote_" + e.Message);
                }
            }
            else
            {
                QuoteTitle = Application.Current.Resources[ContantValues.STR_QUOTE_NOT_FOUND].ToString();
                QuoteContent = ContantValues.EMPTY;
            }
        }

        /// <summary>
        /// Loads the thumbnail for a quoted sticker. Both the product id and the sticker id must be
        /// present, or nothing is changed. The file name is productId, UNDERSCORE, stickerId and
        /// EXTENSION_PNG joined together, and it must pass IsPlainFileName before it is appended to
        /// the DataManager folder. A name that fails the check clears QuoteImageData and returns.
        /// If the file is missing, the image is cleared and a download to that exact path is queued
        /// with the S3 URL built from both ids.
        /// </summary>
        private void HandleQuoteSticker(QuoteMessage quoteMsg, long iD, JsonObject msgOBJ)
        {
            if (msgOBJ[ContantValues.PRODUCT_ID] != null && msgOBJ[ContantValues.STICKER_ID] != null)
            {
                string productId = msgOBJ[ContantValues.PRODUCT_ID].ToString();
                string stickerId = msgOBJ[ContantValues.STICKER_ID].ToString();
                string stickerFileName = productId + ContantValues.UNDERSCORE +
                                         stickerId + ContantValues.EXTENSION_PNG;
                if (!IsPlainFileName(stickerFileName))
                {
                    QuoteImageData = null;
                    return;
                }
                string stickerPath = DataManager.GetInstance().GetFolder() + ContantValues.SLASH +
                                     stickerFileName;
                if (File.Exists(stickerPath))
                {
                    loadQuoteSticker(stickerPath);
                }
                else
                {
                    QuoteImageData = null;
                    var url = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                    DownloadStickerUtil.GetInstance().Add(url, stickerPath, productId, stickerId);
                    
                }
            }
        }

        /// <summary>
        /// Uses the local thumbnail path stored in the quoted JSON; an empty default makes
        /// File.Exists false when the key is absent. A zero-length file is ignored like a missing
        /// one. The decoded image uses OnLoad, so the file is read completely at EndInit, and it is
        /// frozen before it is cached so the shared instance cannot be changed later. When there is
        /// no usable file and IS_SERVER equals 1, the image is cleared; in any other case
        /// QuoteImageData keeps its previous value.
        /// </summary>
        private void HandleQuoteThumb(QuoteMessage quoteMsg, long oriMsgId, JsonObject msgOBJ)
        {
            string localFile = CommonUtil.GetStringFromJson(msgOBJ, ContantValues.THUMB_LOCAL_PATH, "");
            if (File.Exists(localFile) && new FileInfo(localFile).Length > 0)
            {
                if (DataManager.GetInstance().GetImage(localFile) != null)
                {
                    QuoteImageData = DataManager.GetInstance().GetImage(localFile);
                }
                else
                {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri(localFile, UriKind.Relative);
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    DataManager.GetInstance().AddImage(localFile, image);

                    QuoteImageData = image;
                }
            }
            else if (msgOBJ[ContantValues.IS_SERVER] != null &&
                (int)msgOBJ[ContantValues.IS_SERVER] == 1)
            {
                QuoteImageData = null;
            }
        }

        /// <summary>
        /// Starts the download of a link preview image to the given path. Holding a lock on the
        /// DataManager instance makes the CheckDownlaodImage test and the start of the download one
        /// step for all callers, so a URL for which the check returns true is not started again.
        /// All three callbacks call RemoveDownlaodImage for the URL, so a later call can try that
        /// URL again.
        /// </summary>
        private void DownloadPreviewUrlImage(long msgId, UrlLinkData urlLinkData, string path)
        {
            lock (DataManager.GetInstance())
            {
                string url = urlLinkData.PreviewImgUrl;
                if (!DataManager.GetInstance().CheckDownlaodImage(url))
                {
                    DataManager.GetInstance().CheckThumbAndImagePath();

                    FileManager fileManager = new();
                    fileManager.DownloadImage(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), "", url, path,
                        (data) =>
                        {
                            // On success the message is reloaded by id. For a message sent by the
                            // current account, the chat room's AccountName is used as the
                            // conversation key, so the change event goes to the other party's
                            // conversation.
                            Message curMsg = DBManager.GetInstance().GetMessageByID(msgId);
                            string talkUser = curMsg.Owner;
                            if (talkUser.Equals(DataManager.GetInstance().GetAccount()))
                            {
                                ChatRoom chatRoom = DBManager.GetInstance().GetChatRoomByID(curMsg.ChatRoomID);
                                talkUser = chatRoom.AccountName;
                            }
                            MqttEvent.GetInstance().DispatchMessageChange(talkUser, curMsg);
                            DataManager.GetInstance().RemoveDownlaodImage(url);
                        },
                        (data) =>
                        {
                            // Only the two format-error HResults clear PreviewImgUrl and save the
                            // link data again, so the stored preview no longer points at that
                            // image; other failures keep the URL.
                            if (data != null && data is Exception && ((data as Exception).HResult == NetworkConstant.ERR_FORMAT || (data as Exception).HResult == NetworkConstant.ERR_FORMAT_WEBP))
                            {
                                urlLinkData.PreviewImgUrl = string.Empty;
                                DataManager.GetInstance().SetUrlPreviewLink(urlLinkData.PreviewUrl, urlLinkData);
                            }

                            DataManager.GetInstance().RemoveDownlaodImage(url);
                        },
                        (data) =>
                        {
                            DataManager.GetInstance().RemoveDownlaodImage(url);
                        });
                }
            }
        }


        /// <summary>
        /// Sets QuoteImageData from the cache, or decodes the file, freezes it and caches it under
        /// its path on a miss. It raises no notification, unlike loadSticker.
        /// </summary>
        private void loadQuoteSticker(string path)
        {
            if (DataManager.GetInstance().GetImage(path) == null)
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Relative);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                DataManager.GetInstance().AddImage(path, image);
                QuoteImageData = image;
            }
            else
            {
                QuoteImageData = DataManager.GetInstance().GetImage(path);
            }
        }

        /// <summary>
        /// Callers can pass any product and sticker id pair. The sticker is loaded only when this
        /// message's OriMsg names the same pair, and other messages ignore the call. An existing
        /// file is loaded at once; a missing one is queued for download. Any exception, such as
        /// OriMsg that is not valid JSON, is swallowed with no log.
        /// </summary>
        public override void CheckLoadSticker(string productId, string stickerId)
        {
            try
            {
                JsonObject contentObj = CommonUtil.GetJsonObjectFromString(this.OriMsg);
                if (CommonUtil.GetStringFromJson(contentObj, ContantValues.PRODUCT_ID, "").Equals(productId) &&
                    CommonUtil.GetStringFromJson(contentObj, ContantValues.STICKER_ID, "").Equals(stickerId))
                {
                    string stickerFileName = productId + ContantValues.UNDERSCORE +
                                             stickerId + ContantValues.EXTENSION_PNG;
                    if (!IsPlainFileName(stickerFileName))
                    {
                        return;
                    }
                    string stickerPath = DataManager.GetInstance().GetFolder() + ContantValues.SLASH +
                                         stickerFileName;
                    if (File.Exists(stickerPath))
                    {
                        loadSticker(stickerPath);
                    }
                    else
                    {
                        var url = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                        DownloadStickerUtil.GetInstance().Add(url, stickerPath, productId, stickerId);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only for a non-empty name with no invalid file-name characters, no directory
        /// separator of either kind, and which Path.GetFileName returns unchanged. For example,
        /// "12_3.png" passes and "a/3.png" fails the separator test, so a name that passes cannot
        /// add directories when joined to a folder.
        /// </summary>
        internal static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name) &&
                   name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                   name.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) < 0 &&
                   Path.GetFileName(name) == name;
        }

        /// <summary>
        /// The decoded image is assigned and cached on a miss, then always read back from the
        /// cache, so StickerImageData ends up holding the cached instance. The notification is
        /// raised every time, even on a cache hit, so the sticker template refreshes after a
        /// download finishes.
        /// </summary>
        private void loadSticker(string path)
        {
            if (DataManager.GetInstance().GetImage(path) == null)
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();

                StickerImageData = image;

                DataManager.GetInstance().AddImage(path, image);
            }
            StickerImageData = DataManager.GetInstance().GetImage(path);
            NotifyPropertyChanged(ContantValues.STICKER_IMAGE_DATA);
        }




        //******************** BELOW LINE USE FOR VIEW ***************************
        public override bool IsFirst
        {
            // Notifies IS_FIRST only when the value really changes, so assigning the same value
            // again does not refresh the view.
            set
            {
                if (isFirst != value)
                {
                    isFirst = value;
                    NotifyPropertyChanged(ContantValues.IS_FIRST);
                }
            }
            get
            {
                return isFirst;
            }
        }

        /// <summary>
        /// Computed on each read, not stored: a send-failed status is enough, and otherwise the
        /// resend-window test decides.
        /// </summary>
        public override bool ShowWarning
        {
            get
            {
                if (Status == NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL) return true;
                return CheckShowWarning();
            }
        }

        private bool CheckShowWarning()
        {
            // The test is true while IsSending is set and the current time in milliseconds is
            // strictly greater than TrTime plus RESENT_TIME; at exactly that sum it is still
            // false.
            return (IsSending && TrTime + ConstantUtil.RESENT_TIME < TimeUtil.GetCurrentMilliseconds());
        }

        /// <summary>
        /// ShowWarning has no setter to raise its own change event, so code that updates Status,
        /// IsSending or the clock check calls this to make the view read it again.
        /// </summary>
        public void NotifyShowWarning()
        {
            NotifyPropertyChanged(ContantValues.SHOW_WARNING);
        }

        public override String DisplayUserName
        {
            get { return displayUserName; }
            set
            {
                if (displayUserName != value)
                {
                    displayUserName = value;
                    NotifyPropertyChanged(ContantValues.DISPLAY_NAME);
                }
            }
        }

        public override bool IsImage
        {
            get { return isImage; }
            // Setting this flag to true clears the other content-type flags; setting it to false
            // clears nothing and sets no other flag. The setters for IsContactInfo and
            // IsStickerImage clear flags only when set to true, so clearing them here cannot loop
            // back into this setter. The overridden auto-properties raise no notification when
            // they are cleared.
            set
            {
                if (isImage != value)
                {
                    isImage = value;

                    if (isImage)
                    {
                        IsMessage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsFile = false;
                        IsContactInfo = false;
                        IsStickerImage = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(ContantValues.IS_FIRST);
                }
            }
        }

        public override bool IsStickerImage
        {
            get { return isStickerImage; }
            // Follows the same rule as IsImage: only a change to true clears the other
            // content-type flags, then IS_STICKER_IMAGE is raised once.
            set
            {
                if (isStickerImage != value)
                {
                    isStickerImage = value;
                    if (isStickerImage)
                    {
                        IsMessage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsFile = false; 
                        IsContactInfo = false;
                        IsImage = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(ContantValues.IS_STICKER_IMAGE);
                }
            }
        }

        public override bool IsTexted
        {
            get { return isTexted; }
            // Raises IS_TEXTED only when the value changes.
            set
            {
                if (isTexted != value)
                {
                    isTexted = value;
                    NotifyPropertyChanged(ContantValues.IS_TEXTED);
                }
            }
        }

        // the shared contact's name, which the contact card template shows (a GroupMessage fills its own in setContactThumb)
        public string ContactDisplayText
        {
            // Parses OriMsg again on every read, even when the message is not contact info. It
            // returns an empty string unless IsContactInfo is set, and otherwise maps the contact
            // account through DataManager with the stored display name as the fallback. No change
            // event is raised for it.
            get
            {
                JsonObject card = CommonUtil.GetJsonObjectFromString(OriMsg);
                return IsContactInfo ? DataManager.GetInstance().GetDisplayName(CommonUtil.GetStringFromJson(card, Mqtt.MessageKeyConstant.CONTACT_ACCOUNT, ""),
                    CommonUtil.GetStringFromJson(card, Mqtt.MessageKeyConstant.CONTACT_DISPLAY_NAME, "")) : "";
            }
        }

        public override bool IsContactInfo
        {
            get { return isContactInfo; }
            // Only a change to true clears every other content-type flag, including IsImage and
            // IsStickerImage; then IS_CONTACT_INFO is raised.
            set
            {
                if (isContactInfo != value)
                {
                    isContactInfo = value;
                    if (isContactInfo)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsFile = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(ContantValues.IS_CONTACT_INFO);
                }
            }
        }





    }
}
