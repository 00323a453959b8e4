/*
 * A partial data-binding model for one group chat message, derived from BaseMessage, whose setters
 * raise change notifications when the value changes. Progress is the main driver: it switches
 * Downloading on or off and rewrites SendStatus, and Downloading in turn refreshes the video
 * status image and IsExpired. The Status setter recomputes IsSending through IsUnsentMessage,
 * which also gates SetReadCount's read badge. ShowWarning is computed rather than stored, so
 * NotifyShowWarning must be called when its inputs change.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LorraRex.DB.Data
{

    public partial class GroupMessage : BaseMessage
    {
        private bool isFirst = false;

        private int status = 0;
        /// <summary>
        /// Unlike most setters here, Status has no equality check, so every assignment recomputes
        /// IsSending and raises a notification even when the value is unchanged.
        /// </summary>
        public override int Status
        {
            get => status;
            set
            {
                status = value;
                // IsSending is derived here on each Status write; it becomes true only for this
                // user's own message from this device, of a type other than 1 or 402, with a
                // status below 11.
                IsSending = IsUnsentMessage(MsgType, Owner, FromUUID, Status);
                NotifyPropertyChanged(nameof(Status));
            }
        }

        private BitmapImage imageData = null;

        private BitmapImage stickerImageData = null;

        private string readMember = "";
        public string ReadMember
        {
            get => readMember;
            set
            {
                if (readMember != value)
                {
                    readMember = value;
                    NotifyPropertyChanged(nameof(ReadMember));
                }
            }
        }

        private string msg;
        public string Receiver { get; set; }
        public string ReceivedMember { get; set; }

        private bool isImage = false;
        private bool isTexted = false;
        private bool isMessage = false;
        private bool isVoice = false;
        private bool isVideo = false;
        private bool isFile = false;
        private bool isContactInfo = false;
        private bool isSharePost = false;
        private bool isShareKanbanCard = false;
        private bool isCreateNoteAlbum = false;
        private string imageText;
        private int imageWidth = 0;
        private int imageHeight = 0;
        private BitmapImage expireImage;
        public override BitmapImage ExpireImage
        {
            get => expireImage;
            set
            {
                if (expireImage != value)
                {
                    expireImage = value;
                    NotifyPropertyChanged(nameof(ExpireImage));
                }
            }
        }
        private string videoDuration;
        private string videoSize;
        private BitmapImage videoStatusImage = null;
        public BitmapImage VideoStatusImage
        {
            get => videoStatusImage;
            set
            {
                if (videoStatusImage != value)
                {
                    videoStatusImage = value;
                    NotifyPropertyChanged(nameof(VideoStatusImage));
                }
            }
        }
        private string displayUserName;
        private string thumbPath;
        private string contactName;
        private string contactThumb;
        private bool showBubble = true;
        private string sendStatus;
        private string oriPath;
        private string quoteTitle;
        private string quoteContent;

        public bool ShowBubble
        {
            get => showBubble;
            set
            {
                if (showBubble != value)
                {
                    showBubble = value;
                    NotifyPropertyChanged(nameof(ShowBubble));
                }

            }
        }
        private string displayText;
        private string seedText;
        private string isGroup;
        private string contactDisplayText;
        private string contactSeedText;
        private string contactIsGroup;
        private bool isGroupMessage;
        private bool isStickerImage;
        private string newPostTitle;
        private string newPostContent;
        private bool newPostHasFile;
        private string newPostFileName1;
        private string newPostFileName2;
        private string fileExt;
        private string fileCountText;
        private string newCommentTitle1;
        private string newCommentTitle2;
        private string newCommentTitle3;
        private string sharePostContent;
        private PostFileData previewFile;
        private PostFileData postFile;
        private string quoteGifUrl;
        private BitmapImage quoteImageData = null;
        public bool VideoStatusVisibility
        {
            get => videoStatusVisibility;
            set
            {
                if (videoStatusVisibility != value)
                {
                    videoStatusVisibility = value;
                    NotifyPropertyChanged(nameof(VideoStatusVisibility));
                }
            }
        }

        public override bool IsExpired {
            get => isExpire;
            set
            {
                if (isExpire != value)
                {
                    isExpire = value;
                    NotifyPropertyChanged(nameof(IsExpired));
                }
            }
        }
        public override bool IsSending {
            get => isSending;
            set
            {
                if (isSending != value)
                {
                    isSending = value;
                    NotifyPropertyChanged(nameof(IsSending));
                }
            }
        }
        /// <summary>
        /// Only a real change of state has side effects, so repeated writes from Progress while a
        /// transfer runs do not redraw the status image each time.
        /// </summary>
        public override bool Downloading   {
            get => downloading;
            set
            {
                if (downloading != value)
                {
                    downloading = value;

                    NotifyPropertyChanged(nameof(Downloading));

                    // The video status image is rebuilt whenever the download state flips, so the
                    // icon follows Downloading without a separate call.
                    HandleVideoStatusImage("");

                    // IsExpired is re-announced because views bound to it are told to re-read it
                    // whenever the download state changes.
                    NotifyPropertyChanged(nameof(IsExpired));
                }
            }

        }
    
    public override string VideoDuration
        {
            get => videoDuration;
            set
            {
                if (videoDuration != value)
                {
                    videoDuration = value;
                    NotifyPropertyChanged(nameof(VideoDuration));
                }
            }
        }
        public string VideoSize
        {
            // While a transfer is under way the size text shows progress as well. For example,
            // Downloading with Progress 40 and videoSize "12MB" gives "40%/12MB", and with
            // videoSize "" gives "40%". Once not downloading or at 100, the stored size is
            // returned unchanged.
            get => (Downloading && Progress < 100) ?( Progress + "%" + (videoSize == "" ? "" : "/" + videoSize) ): videoSize;

            set
            {
                if (videoSize != value)
                {
                    videoSize = value;
                    NotifyPropertyChanged(nameof(VideoSize));
                }
            }
        }
        public override string SendStatus
        {
            get => sendStatus;
            set
            {
                if (sendStatus != value)
                {
                    sendStatus = value;
                    // The assignment re-enters this setter, but the field already equals the
                    // value, so the equality check ends it at once. The notifications that follow
                    // are for ShowNotice and IsExpired, which depend on the send text.
                    SendStatus = sendStatus;
                    NotifyPropertyChanged(nameof(ShowNotice));
                    NotifyPropertyChanged(nameof(IsExpired));
                }
            }
        }

        public override int Progress
        {
            get => progress;
            set
            {
                if (progress != value)
                {
                    progress = value;
                    // Values at or outside the 0–100 bounds end a transfer. Status takes
                    // precedence over progress: 404 gives the read-fail text, 11 gives the unread
                    // text, and only otherwise does exactly 100 clear the text. For example,
                    // progress 0 with status 5 turns Downloading off but leaves SendStatus as it
                    // was.
                    if (progress <= 0 || progress >= 100)
                    {
                        Downloading = false;
                        if (status == 404)
                        {
                            SendStatus = Application.Current.Resources["IDS_R_READFAIL"].ToString();
                        }
                        else if (status == 11)
                        {
                            SendStatus = Application.Current.Resources["IDS_R_UNREAD"].ToString();
                        }
                        else if (progress == 100)
                        {
                            SendStatus = "";
                        }

                    }
                    else
                    {
                        // Downloading is set before SendStatus, so the status image refresh runs
                        // before the percentage text appears. For example, 37 yields Downloading
                        // true and SendStatus "37%".
                        Downloading = true;
                        SendStatus = progress + "%";
                    }
                    NotifyPropertyChanged(nameof(Progress));
                }
            }
        }
        /// <summary>
        /// Builds the read-count badge text and its visibility from a count supplied by the caller;
        /// it does not touch Status.
        /// </summary>
        public void SetReadCount(int readCount)
        {
            // The badge is shown only when FromDevice is neither 3 nor 4, the count is non-zero,
            // and the message is not still unsent. Any failing condition clears the text and hides
            // it.
            if ((FromDevice != 3 && FromDevice != 4 && readCount != 0) && !IsUnsentMessage(MsgType, Owner, FromUUID, Status))
            {
                // Counts above 99 are capped in the text: 5 gives "A5", while 150 gives "A99+".
                DisplayState = "A" + (readCount > 99 ? "99+" : readCount.ToString());
                // Burn messages keep the badge text but never show it.
                ShowRead = !IsBurn;
            }
            else
            {
                DisplayState = "";
                ShowRead = false;
            }
        }
        /// <summary>
        /// Decides whether a message still counts as pending from this client. Both Status and
        /// SetReadCount rely on it, so a change here alters the sending indicator and the read
        /// badge together.
        /// </summary>
        private bool IsUnsentMessage(int msgType, string owner, string fromUUID, int status)
        {
            // Ownership comes first. The owner must match the current user name for this GroupID
            // and fromUUID must match the UUID setting, so messages from other people or other
            // devices are never treated as unsent.
            if (owner != Util.CommonUtil.GetMyUserName(GroupID, true) || fromUUID != LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.UUID))
            {
                return false;
            }

            // Types 1 and 402 are never unsent, whatever their status.
            switch (msgType)
            {
                case 1:
                case 402:
                    return false;
            }

            // Status is the final test: 10 gives true, while 11 or 404 give false.
            return status < 11;
        }

        public string QuoteTitle
        {
            get => quoteTitle;
            set
            {
                if (quoteTitle != value)
                {
                    quoteTitle = value;
                    NotifyPropertyChanged(nameof(QuoteTitle));
                }
            }
        }
        public string QuoteContent
        {
            get => quoteContent;
            set
            {
                if (quoteContent != value)
                {
                    quoteContent = value;
                    NotifyPropertyChanged(nameof(QuoteContent));
                }
            }
        }

        public string NewCommentTitle1
        {
            get => newCommentTitle1;
            set
            {
                if (newCommentTitle1 != value)
                {
                    newCommentTitle1 = value;
                    NotifyPropertyChanged(nameof(NewCommentTitle1));
                }
            }
        }
        public string NewCommentTitle2
        {
            get => newCommentTitle2;
            set
            {
                if (newCommentTitle2 != value)
                {
                    newCommentTitle2 = value;
                    NotifyPropertyChanged(nameof(NewCommentTitle2));
                }
            }
        }
        public string NewCommentTitle3
        {
            get => newCommentTitle3;
            set
            {
                if (newCommentTitle3 != value)
                {
                    newCommentTitle3 = value;
                    NotifyPropertyChanged(nameof(NewCommentTitle3));
                }
            }
        }
        public override string SharePostContent
        {
            get => sharePostContent;
            set
            {
                if (sharePostContent != value)
                {
                    sharePostContent = value;
                    NotifyPropertyChanged(nameof(SharePostContent));
                }
            }
        }
        public PostFileData PreviewFile
        {
            get => previewFile;
            set
            {
                if (previewFile != value)
                {
                    previewFile = value;
                    NotifyPropertyChanged(nameof(PreviewFile));
                }
            }
        }
        public PostFileData PostFile
        {
            get => postFile;
            set
            {
                if (postFile != value)
                {
                    postFile = value;
                    NotifyPropertyChanged(nameof(PostFile));
                }
            }
        }

        /// <summary>
        /// Computed on each read with no backing field. Status 404 alone forces the warning; any
        /// other status is decided by DataManager.CheckShowWarning for this message.
        /// </summary>
        public override bool ShowWarning
        {
            get
            {
                if (Status == 404) return true;
                return LorraRex.Data.DataManager.GetInstance().CheckShowWarning(this);
            }
        }

        /// <summary>
        /// Because ShowWarning is computed and the Status setter does not announce it, callers must
        /// invoke this after the inputs change, or bound views keep the old value.
        /// </summary>
        public void NotifyShowWarning()
        {
            NotifyPropertyChanged(nameof(ShowWarning));
        }

        public string QuoteGifUrl
        {
            get => quoteGifUrl;
            set 
            {
                if (quoteGifUrl != value)
                {
                    quoteGifUrl = value;
                    NotifyPropertyChanged(nameof(QuoteGifUrl));
                }
            }
        }
        public BitmapImage QuoteImageData
        {
            get => quoteImageData;
            set
            {
                if (quoteImageData != value)
                {
                    quoteImageData = value;
                    NotifyPropertyChanged(nameof(QuoteImageData));
                }
            }
        }
        public string QuoteFileIcon
        {
            get => quoteFileIcon;
            set
            {
                if (quoteFileIcon != value)
                {
                    quoteFileIcon = value;
                    NotifyPropertyChanged(nameof(QuoteFileIcon));
                }
            }
        }
    }
}
