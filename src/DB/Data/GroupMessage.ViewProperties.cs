/*
 * Holds the bindable view state of a group chat message and builds that state from the columns of
 * a stored message row. Each property setter writes its backing field and raises
 * NotifyPropertyChanged only when the value actually differs, so assigning the same value again
 * raises nothing. The six type-flag setters shown here make the message kinds exclusive: turning
 * one on sets the other type flags false, and each of those setters notifies only if its flag was
 * on. The constructor copies its arguments into properties, then calls the refresh and template
 * methods, derives the display time and send-status text, and finally asks the message manager
 * about the owner's profile.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using LorraRex.Data;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using System;

namespace LorraRex.DB.Data
{
    public partial class GroupMessage : BaseMessage
    {
        /// <summary>
        /// Turning voice on sets the nine other type flags false before IsVoice itself is
        /// announced, so listeners see the old kind switch off first; turning it off clears only
        /// this flag and leaves the others as they are.
        /// </summary>
        public override bool IsVoice
        {
            get { return isVoice; }
            set
            {
                if (isVoice != value)
                {
                    isVoice = value;
                    // Example: a video message switched to voice sets isVoice true, then IsVideo =
                    // false flips isVideo and notifies IsVideo; because IsVideo is now false, its
                    // own clearing block is skipped, so the cascade stops after one level.
                    if (isVoice)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVideo = false;
                        IsFile = false;
                        IsContactInfo = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(nameof(IsVoice));
                }
            }
        }

        /// <summary>
        /// Same exclusive pattern as IsVoice: only a change to true clears the other kinds, and the
        /// backing field is written before the clearing so a nested call sees the new value.
        /// </summary>
        public override bool IsVideo
        {
            get { return isVideo; }
            set
            {
                if (isVideo != value)
                {
                    isVideo = value;
                    if (isVideo)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVoice = false;
                        IsFile = false;
                        IsContactInfo = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(nameof(IsVideo));
                }
            }
        }

        /// <summary>
        /// A file message clears every other kind flag; setting IsFile to false never turns another
        /// kind back on, so a message can end up with no kind flag set.
        /// </summary>
        public override bool IsFile
        {
            get { return isFile; }
            set
            {
                if (isFile != value)
                {
                    isFile = value;
                    if (isFile)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsContactInfo = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(nameof(IsFile));
                }
            }
        }

        /// <summary>
        /// Follows the same exclusive-flag pattern; its clearing list names the same other kinds as
        /// the neighbouring setters, only in a different order.
        /// </summary>
        public override bool IsSharePost
        {
            get { return isSharePost; }
            set
            {
                if (isSharePost != value)
                {
                    isSharePost = value;
                    if (isSharePost)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsContactInfo = false;
                        IsFile = false;
                        IsShareKanbanCard= false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(nameof(IsSharePost));
                }
            }
        }

        /// <summary>
        /// Clears the other kind flags when set true, including IsSharePost, so a shared post and a
        /// shared card can never both be on after this setter runs.
        /// </summary>
        public override bool IsShareKanbanCard
        {
            get { return isShareKanbanCard; }
            set
            {
                if (isShareKanbanCard != value)
                {
                    isShareKanbanCard = value;
                    if (isShareKanbanCard)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsContactInfo = false;
                        IsFile = false;
                        IsSharePost = false;
                        IsCreateNoteAlbum = false;
                    }
                    NotifyPropertyChanged(nameof(IsShareKanbanCard));
                }
            }
        }

        /// <summary>
        /// Last of the exclusive kind flags here; when adding a new kind, each of these setters
        /// needs the new flag in its clearing block, and the new setter needs all of these.
        /// </summary>
        public override bool IsCreateNoteAlbum
        {
            get { return isCreateNoteAlbum; }
            set
            {
                if (isCreateNoteAlbum != value)
                {
                    isCreateNoteAlbum = value;
                    if (isCreateNoteAlbum)
                    {
                        IsMessage = false;
                        IsImage = false;
                        IsStickerImage = false;
                        IsVoice = false;
                        IsVideo = false;
                        IsContactInfo = false;
                        IsFile = false;
                        IsSharePost = false;
                        IsShareKanbanCard = false;
                    }
                    NotifyPropertyChanged(nameof(IsCreateNoteAlbum));
                }
            }
        }

        /// <summary>
        /// String inequality compares by value, so assigning equal text from a different instance
        /// raises no notification.
        /// </summary>
        public override string ImageText
        {
            get
            {
                return imageText;
            }
            set
            {
                if(imageText != value)
                {
                    imageText = value;
                    NotifyPropertyChanged(nameof(ImageText));
                }
            }
        }

        /// <summary>
        /// The constructor writes 180 straight into imageWidth, bypassing this setter, so that
        /// initial value is never announced.
        /// </summary>
        public override int ImageWidth
        {
            get { return imageWidth; }
            set
            {
                if (imageWidth != value)
                {
                    imageWidth = value;
                    NotifyPropertyChanged(nameof(ImageWidth));
                }
            }
        }

        public override int ImageHeight
        {
            get { return imageHeight; }
            set
            {
                if (imageHeight != value)
                {
                    imageHeight = value;
                    NotifyPropertyChanged(nameof(ImageHeight));
                }
            }
        }

        private int progress = 0;

        public string ContactThumb
        {
            get { return contactThumb; }
            set
            {
                if (contactThumb != value)
                {
                    contactThumb = value;
                    NotifyPropertyChanged(nameof(ContactThumb));
                }
            }
        }
        public string ContactName
        {
            get { return contactName; }
            set
            {
                if (contactName != value)
                {
                    contactName = value;
                    NotifyPropertyChanged(nameof(ContactName));
                }
            }
        }

        private bool videoStatusVisibility = true;

        public string ThumbPath
        {
            get { return thumbPath; 
            }
            set
            {
                if(thumbPath != value)
                {
                    thumbPath = value;
                    NotifyPropertyChanged(nameof(ThumbPath));
                }
            }
        }

        private bool downloading = false;

        /// <summary>
        /// Holds text rather than a bool and is compared by string value like the other text
        /// properties.
        /// </summary>
        public string IsGroup
        {
            get { return isGroup; }
            set
            {
                if(isGroup != value)
                {
                    isGroup = value;
                    NotifyPropertyChanged(nameof(IsGroup));
                }
            }
        }


        public string SeedText
        {
            get { return seedText; }
            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    NotifyPropertyChanged(nameof(SeedText));
                }
            }
        }

        public string DisplayText
        {
            get { return displayText; }
            set
            {
                if (displayText != value)
                {
                    displayText = value;
                    NotifyPropertyChanged(nameof(DisplayText));
                }
            }
        }

        public string ContactIsGroup
        {
            get { return contactIsGroup; }
            set
            {
                if (contactIsGroup != value)
                {
                    contactIsGroup = value;
                    NotifyPropertyChanged(nameof(ContactIsGroup));
                }
            }
        }


        public string ContactSeedText
        {
            get { return contactSeedText; }
            set
            {
                if (contactSeedText != value)
                {
                    contactSeedText = value;
                    NotifyPropertyChanged(nameof(ContactSeedText));
                }
            }
        }

        public string ContactDisplayText
        {
            get { return contactDisplayText; }
            set
            {
                if (contactDisplayText != value)
                {
                    contactDisplayText = value;
                    NotifyPropertyChanged(nameof(ContactDisplayText));
                }
            }
        }


        /// <summary>
        /// The constructor always sets this to true, so it starts true on every GroupMessage built
        /// there.
        /// </summary>
        public bool IsGroupMessage
        {
            get { return isGroupMessage; }
            set
            {
                if (isGroupMessage != value)
                {
                    isGroupMessage = value;
                    NotifyPropertyChanged(nameof(IsGroupMessage));
                }

            }
        }

        public string NewPostTitle
        {
            get { return newPostTitle; }
            set
            {
                if (newPostTitle != value)
                {
                    newPostTitle = value;
                    NotifyPropertyChanged(nameof(NewPostTitle));
                }
            }
        }

        public string NewPostContent
        {
            get { return newPostContent; }
            set
            {
                if (newPostContent != value)
                {
                    newPostContent = value;
                    NotifyPropertyChanged(nameof(NewPostContent));
                }
            }
        }

        public bool NewPostHasFile
        {
            get { return newPostHasFile; }
            set
            {
                if (newPostHasFile != value)
                {
                    newPostHasFile = value;
                    NotifyPropertyChanged(nameof(NewPostHasFile));
                }
            }
        }

        public string NewPostFileName1
        {
            get { return newPostFileName1; }
            set
            {
                if (newPostFileName1 != value)
                {
                    newPostFileName1 = value;
                    NotifyPropertyChanged(nameof(NewPostFileName1));
                }
            }
        }
        public string NewPostFileName2
        {
            get { return newPostFileName2; }
            set
            {
                if (newPostFileName2 != value)
                {
                    newPostFileName2 = value;
                    NotifyPropertyChanged(nameof(NewPostFileName2));
                }
            }
        }

        private bool isSending = false;
        private bool isExpire = false;

        private string quoteFileIcon = "";
        private bool isLocation = false;
        private bool isHtml = false;
        private string htmlMsg = "";
        private string imgUrl = "";

        /// <summary>
        /// The getter turns null into "", but the change check uses the raw field, so assigning
        /// null over an empty string still notifies even though the getter reads "" before and
        /// after.
        /// </summary>
        public string FileExt
        {
            get { return fileExt ?? ""; }
            set
            {
                if (fileExt != value)
                {
                    fileExt = value;
                    NotifyPropertyChanged(nameof(FileExt));
                }
            }
        }

        /// <summary>
        /// Same null-to-empty reading as FileExt, with the same raw-field comparison in the setter.
        /// </summary>
        public string FileCountText
        {
            get { return fileCountText ?? ""; }
            set
            {
                if (fileCountText != value)
                {
                    fileCountText = value;
                    NotifyPropertyChanged(nameof(FileCountText));
                }
            }
        }

        private string urlMsg = "";

        private string urlTitle = "";

        /// <summary>
        /// A public field, not a property, so changing it raises no change notification.
        /// </summary>
        public bool IsAdminDelete = false;

        /// <summary>
        /// Auto-property with no notification; the constructor assigns it only after the refresh
        /// calls and display-time work have run.
        /// </summary>
        public long SendTime { get; set; } = 0;

        private long fileExpiredTime = 0;

        /// <summary>
        /// Chains to the parameterless base constructor, then fills state in a fixed order: plain
        /// properties first, then the refresh and template calls, then values derived from
        /// server_time, send_time and status, and finally the bubble colour, feedback view and
        /// profile check.
        /// </summary>
        public GroupMessage(long id, int msg_show, long group_id, string msg, string owner, string receiver
            , string received_member, string read_member
            , long time, int status, int read_count, int msg_type, long duedate, long tr_id, long tr_time, int hash_type, long hash_id, string hash_content_key
            , int from_device, long send_time, bool edit, long global_id, long server_time, string uuid, long read_to_delete_millisecond, long burn_time
            , string feedback_record, string unique_id, long topicSequenceId, bool isCheckedKeyword) : base()
        {
            this.IsCheckedKeyword = isCheckedKeyword;
            // Set before any type or display work, so code that runs later in this constructor
            // already sees this as a group message.
            IsGroupMessage = true;
            FromDevice = from_device;
            FromUUID = uuid;
            showBubble = true;
            // The base size is 14 plus the stored font-size setting, with 0 passed as the second
            // argument to ParseToInt; for example, a setting that parses to 2 gives 16.
            CustomSize = 14 + CommonUtil.ParseToInt(DataManager.GetInstance().GetSetting(SettingKeys.FontSize), 0);
            GifUrl = "";
            DisplayState = "";
            ShowRead = false;
            // Default bubble image size, written to the fields directly so no notification is
            // raised during construction.
            imageWidth = 180;
            imageHeight = 250;
            oriPath = "";
            ID = id;
            Show = msg_show;
            GroupID = group_id;
            MsgHeader = "";
            OriMsgType = msg_type;
            // A status of -2 replaces the display type with 402 while OriMsgType keeps the type
            // read from the row; for example, status -2 with msg_type 1 gives MsgType 402 and
            // OriMsgType 1.
            MsgType = status == -2 ? 402 : msg_type;
            QuoteTitle = "";
            QuoteContent = "";
            Owner = owner;
            GlobalID = global_id;
            ServerTime = server_time;
            Msg = msg;
            Receiver = receiver;
            ReceivedMember = received_member;
            Time = time;
            Status = status;
            Edit = edit;
            
            // The edited label is built from a resource format string filled with the date
            // difference computed from send_time, so the COMVERTER_MESSAGE_EDITD_TIME key must
            // exist in the application resources.
            if (edit == true)
            {
                EditedTime = string.Format(System.Windows.Application.Current.Resources["COMVERTER_MESSAGE_EDITD_TIME"].ToString(), MessageDateTimeConverter.GetDateDiff(send_time));
            }
            ReadMember = read_member;
            FeedbackRecord = feedback_record;
            MsgHeaderColor = "#FFFFFF";
            ReadCount = read_count;
            Duedate = duedate;
            // TrID and TrId both receive the same tr_id value.
            TrID = tr_id;
            TrTime = tr_time;
            TrId = tr_id;
            HashType = hash_type;
            HashID = hash_id;
            HashContentKey = hash_content_key;
            ShowMessage = true;
            Unread = false;
            IsFirst = false;
            Opacity = 1;
            ReadToDeleteTime = read_to_delete_millisecond;
            BurnTime = burn_time;
            UniqueId = unique_id;
            TopicSequenceId = topicSequenceId;
            IsBroadcast = false;

            
            // These three calls run after every column value above has been assigned and before
            // the display times and send status are computed.
            RefreshBurnTimeCountText();
            RefreshThumb();
            SetMsgTypeTemplate();
            // The span from CommonUtil is added to the 1970-01-01 epoch, and the result is marked
            // as UTC before it is converted to the machine's local time zone.
            TimeSpan timeSpan = CommonUtil.GetTimeSpan(server_time);

            DateTime utcTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).Add(timeSpan);
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.Local);
            // "hh:mm tt" is a 12-hour clock with an AM/PM designator; for example, 15:05 UTC on a
            // UTC+9 machine becomes 00:05 local and shows as 12:05 AM.
            DisplayTrTime = localTime.ToString("hh:mm tt");

            // The date-header text is derived from the same server_time as the clock text above.
            DisplayFirstDate = MessageDateTimeConverter.GetChatRoomOutputDateTimeString(server_time);
            SendTime = send_time;
            // Only status 0 or 404 gives the failure text; every other value, including -2, which
            // changed MsgType above, gets the success text.
            if (this.status == 0 || this.status == 404) // 보내기 실패 또는 보내는 상태 0 인 경우.
            {
                sendStatus = System.Windows.Application.Current.Resources["COMVERTER_SEND_FAIL"].ToString();
            }
            else
            {
                sendStatus = System.Windows.Application.Current.Resources["COMVERTER_SEND_SUCCESS"].ToString();
            }
            // The bubble colour is chosen from the owner argument after all other fields are in
            // place.
            SetTextBubbleColor(owner);
           
            // Applies only when the owner equals the current account and the sending device is the
            // notepad kind; ShowRead was already false from earlier and is set false again here.
            if (Owner == DataManager.GetInstance().GetAccount() && FromDevice == (int)DeviceKindType.DEVICE_KIND_NOTEPAD) // 내가 보낸 노트패드 메시지 일때.
            {
                ShowSchedule = true;
                ShowRead = false;
            }
            // Runs with FeedbackRecord, which was assigned from feedback_record earlier in this
            // constructor.
            SetFeedbackView(FeedbackRecord);
            // Called last, once per constructed message, with the owner account.
            Messages.GetMessageManager.GetInstance().CheckGetProfile(owner);
        }

    }
}
