/*
 * Keeps the data and display state of one chat message for data binding. Plain auto-properties
 * only store values, while backing-field properties raise PropertyChanged, and only when the new
 * value differs from the stored one. Burn state links several members: setting BurnTime recomputes
 * IsBurn, turning IsBurn on blanks DisplayState and hides ShowRead, and from then on DisplayState
 * stores only empty text. IsBurn, IsCall and Label1–6 announce their changes under the name Status
 * rather than their own. RefreshBurnTimeCountText turns BurnTime and ReadToDeleteTime into a short
 * countdown label, and the album and feedback helpers walk AlbumMedias and FeedbackList to push
 * flags down to each item or to summarise their states.
 */
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Util;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;
using MessageType = LorraRex.Util.ConstantUtil.MessageType;
using System.Windows.Media.Imaging;

namespace LorraRex.DB.Data
{
    public partial class BaseMessage : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through NotifyPropertyChanged by the backing-field setters; none of the
        /// auto-properties in this class raise it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with this object as sender and the given name. It does nothing
        /// when no handler is attached, so setters can run safely before any view binds to the
        /// object.
        /// </summary>
        protected void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// The auto-properties from here through Progress only store values. Changing them raises
        /// no PropertyChanged, so a bound view sees a new value only when it re-reads the object or
        /// another notification makes it refresh.
        /// </summary>
        public virtual int Show { get; set; }
        public virtual bool Unread { get; set; }
        public virtual bool ShowWarning { get; set; }
        public virtual long ID { get; set; }
        public virtual string Subject { get; set; }
        public virtual string Content { get; set; }
        public virtual long StartDate { get; set; }
        public virtual long EndDate { get; set; }
        public virtual long AnnounceID { get; set; }
        public virtual int AnnounceType { get; set; }
        public virtual BitmapImage ExpireImage { get; set; }
        public virtual bool IsExpired { get; set; }
        public virtual bool IsSending { get; set; }
        public virtual bool Downloading { get; set; }
        public virtual int Progress { get; set; }

        /// <summary>
        /// Backing field for Status; it starts at 0, which IsUnsent treats as below its threshold
        /// of 11.
        /// </summary>
        private int status = 0;

        /// <summary>
        /// Notifies only on a real change. IsUnsent compares Status against 11, and IsBurn, IsCall
        /// and the Label setters also raise their changes under this property's name.
        /// </summary>
        public virtual int Status
        {
            get => status;
            set
            {
                if (status != value)
                {
                    status = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        /// <summary>
        /// Starts as empty text rather than null, so the comparison in the setter and any bound
        /// text never see null before the first assignment.
        /// </summary>
        private string displayState = "";

        public virtual string DisplayState
        {
            get => displayState;
            set
            {
                // The check compares the incoming value with the stored one, not with what will be
                // stored. It therefore decides whether to notify before the burn rule below
                // replaces the value.
                if (displayState != value)
                {
                    // While IsBurn is true, every incoming value is stored as empty text, but the
                    // notification still fires. For example, with "" stored and "Read" assigned,
                    // "" is stored again and a change is announced.
                    if (IsBurn)
                    {
                        displayState = "";
                    }
                    else
                    {
                        displayState = value;
                    }
                    NotifyPropertyChanged(nameof(DisplayState));
                }
            }
        }

        private string voiceDuration = "";

        public virtual string VoiceDuration
        {
            get => voiceDuration;
            set
            {
                if (voiceDuration != value)
                {
                    voiceDuration = value;
                    NotifyPropertyChanged(nameof(VoiceDuration));
                }
            }
        }

        /// <summary>
        /// ShowRead is forced to false by IsBurn turning on and by every change of ShowSchedule, so
        /// setting it has no lasting effect while those run afterwards.
        /// </summary>
        private bool showRead = false;

        public virtual bool ShowRead
        {
            get => showRead;
            set
            {
                if (showRead != value)
                {
                    showRead = value;
                    NotifyPropertyChanged(nameof(ShowRead));
                }
            }
        }

        private bool voicePlaying = false;

        public virtual bool VoicePlaying
        {
            get => voicePlaying;
            set
            {
                if (voicePlaying != value)
                {
                    voicePlaying = value;
                    NotifyPropertyChanged(nameof(VoicePlaying));
                }
            }
        }
        private int playDuration = 0;

        public virtual int PlayDuration
        {
            get => playDuration;
            set
            {
                if (playDuration != value)
                {
                    playDuration = value;
                    NotifyPropertyChanged(nameof(PlayDuration));
                }
            }
        }

        private bool isPinSelected = false;
        public virtual bool IsPinSelected
        {
            get => isPinSelected;
            set
            {
                if (isPinSelected != value)
                {
                    isPinSelected = value;
                    NotifyPropertyChanged(nameof(IsPinSelected));
                }
            }
        }

        /// <summary>
        /// Holds the countdown label that RefreshBurnTimeCountText writes, such as "45s", "3m", "W"
        /// or "9d". It changes only when that method is called; no timer here updates it.
        /// </summary>
        private string burnTimeCountText = "";

        public virtual string BurnTimeCountText
        {
            get => burnTimeCountText;
            set
            {
                if (burnTimeCountText != value)
                {
                    burnTimeCountText = value;
                    NotifyPropertyChanged(nameof(BurnTimeCountText));
                }
            }
        }

        /// <summary>
        /// Milliseconds, as RefreshBurnTimeCountText formats it with the same thresholds as a
        /// remaining time. Starts at 0, which formats as "0s".
        /// </summary>
        private long readToDeleteTime = 0;

        /// <summary>
        /// More storage-only auto-properties through UrlLink. None of them notify, so a view does
        /// not refresh when any of them change.
        /// </summary>
        public virtual long GlobalID { get; set; }
        public virtual long TopicSequenceId { get; set; }
        public virtual string Owner { get; set; }
        public virtual string Msg { get; set; }
        public virtual string OriMsg { get; set; }
        public virtual long ChatRoomID { get; set; }
        public virtual long Time { get; set; }
        public virtual int MsgType { get; set; }
        public virtual int OriMsgType { get; set; }
        public virtual long Duedate { get; set; }
        public virtual long TrTime { get; set; }
        public virtual long TrId { get; set; }
        public virtual long ServerTime { get; set; }
        public virtual int HashType { get; set; }
        public virtual string HashContentKey { get; set; }
        public virtual long HashID { get; set; }
        public virtual string DisplayTrTime { get; set; }
        public virtual int FromDevice { get; set; }
        public virtual string FromUUID { get; set; }
        public virtual bool IsFirst { get; set; }
        public virtual string DisplayFirstDate { get; set; }
        public virtual bool ShowMessage { get; set; }
        public virtual bool IsAnnounce { get; set; }
        public virtual bool IsNewPost { get; set; }
        public virtual string DisplayUserName { get; set; }
        public virtual string MsgHeader { get; set; }
        public virtual string MsgColor { get; set; }
        public virtual string MsgHeaderColor { get; set; }
        public virtual float Opacity { get; set; }
        public virtual bool IsImage { get; set; }
        public virtual bool IsStickerImage { get; set; }
        public virtual bool IsTexted { get; set; }
        public virtual bool IsMessage { get; set; }
        public virtual bool IsVideo { get; set; }
        public virtual bool IsVoice { get; set; }
        public virtual bool IsFile { get; set; }
        public virtual bool IsSharePost { get; set; }
        public virtual bool IsShareKanbanCard { get; set; }
        public virtual bool IsCreateNoteAlbum { get; set; }
        public virtual string SharePostContent { get; set; }
        public virtual string GroupAnnounce { get; set; }
        public virtual bool IsContactInfo { get; set; }
        public virtual string FileName { get; set; }
        public virtual string FileSize { get; set; }
        public virtual string SendStatus { get; set; }
        public virtual BitmapImage StickerImageData { get; set; }
        // shows the sticker once its file is on this computer, else fetches it (Message, GroupMessage)
        public virtual void CheckLoadSticker(string productId, string stickerId) { }
        public virtual BitmapImage ImageData { get; set; }
        public virtual string ImageText { get; set; }
        public virtual int ImageWidth { get; set; }
        public virtual int ImageHeight { get; set; }
        public virtual string OriPath { get; set; }
        public virtual bool IsParsed { get; set; }
        public virtual bool HasUrl { get; set; }
        public virtual string UrlLink { get; set; }

        /// <summary>
        /// Defaults to empty text, so it is never null unless it is assigned null.
        /// </summary>
        public virtual string GifUrl { get; set; } = "";

        private bool edit = false;
        public virtual bool Edit
        {
            get => edit;
            set
            {
                if (edit != value)
                {
                    edit = value;
                    NotifyPropertyChanged(nameof(Edit));
                }
            }
        }

        private string editedTime = "";

        public virtual string EditedTime
        {
            get => editedTime;
            set
            {
                if (editedTime != value)
                {
                    editedTime = value;
                    NotifyPropertyChanged(nameof(EditedTime));
                }
            }
        }

        /// <summary>
        /// Bound value kept apart from GifUrl. For album items, SetAlbumsBindingGifUrl switches the
        /// corresponding value between the item's GifUrl and empty text, while GifUrl itself stays
        /// unchanged.
        /// </summary>
        private string bindingGifUrl = "";

        public virtual string BindingGifUrl
        {
            get => bindingGifUrl;
            set
            {
                if (bindingGifUrl != value)
                {
                    bindingGifUrl = value;
                    NotifyPropertyChanged(nameof(BindingGifUrl));
                }
            }
        }

        /// <summary>
        /// When BurnTime is 0 this whole value is shown as the countdown. Otherwise it caps the
        /// remaining time that RefreshBurnTimeCountText displays.
        /// </summary>
        public virtual long ReadToDeleteTime
        {
            get => readToDeleteTime;
            set
            {
                if (readToDeleteTime != value)
                {
                    readToDeleteTime = value;
                    NotifyPropertyChanged(nameof(ReadToDeleteTime));
                }
            }
        }

        public virtual long QuoteGlobalId { get; set; }

        /// <summary>
        /// Starts as an empty collection, so Count can be read at once. The setter still accepts
        /// null; SetFeedbackListPlay and CheckLoadEmoji check for it, while ShowFeedbackUsers reads
        /// Count directly and so expects a list.
        /// </summary>
        private ObservableCollection<FeedbackData> feedbackList = new();

        public virtual ObservableCollection<FeedbackData> FeedbackList
        {
            get => feedbackList;
            set
            {
                if (feedbackList != value)
                {
                    feedbackList = value;
                    NotifyPropertyChanged(nameof(FeedbackList));
                }
            }
        }
        public virtual long NoteId { get; set; }
        public virtual string NoteCreatorName { get; set; }

        private bool playFeedback = false;

        /// <summary>
        /// Raises no notification of its own. On a change it hands the new value down to every
        /// feedback item and then to every album media item, so the value reaches both collections.
        /// </summary>
        public virtual bool PlayFeedback
        {
            get => playFeedback;

            set
            {
                if (playFeedback != value)
                {
                    playFeedback = value;

                    // The feedback pass comes first and is guarded against a null list, an empty
                    // list and exceptions. The album loop that follows has no such guard, so
                    // AlbumMedias must not be null when this value changes.
                    SetFeedbackListPlay(playFeedback);

                    foreach (AlbumMediaData item in albumMedias)
                    {
                        item.PlayFeedback = value;
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to 14 until assigned and notifies on change.
        /// </summary>
        private int customSize = 14;

        public virtual int CustomSize
        {
            get => customSize;
            set
            {
                if (customSize != value)
                {
                    customSize = value;
                    NotifyPropertyChanged(nameof(CustomSize));
                }
            }
        }

        /// <summary>
        /// Raises no notification for BurnTime itself. It recomputes IsBurn instead: any positive
        /// value turns burn mode on, and 0 or a negative value turns it off. Its backing field,
        /// burnTime, is declared at the end of the class.
        /// </summary>
        public virtual long BurnTime
        {
            get => burnTime;
            set
            {
                if (burnTime != value)
                {
                    burnTime = value;
                    // Reads back the value just stored, so IsBurn always matches the latest
                    // BurnTime set through this property.
                    IsBurn = BurnTime > 0;
                }
            }
        }

        private bool isBurn = false;

        /// <summary>
        /// Can be set directly, which changes burn mode without touching BurnTime.
        /// RefreshBurnTimeCountText decides on BurnTime, not on this flag.
        /// </summary>
        public bool IsBurn
        {
            get => isBurn;
            set
            {
                if (isBurn != value)
                {
                    // The new value is stored before DisplayState is assigned, so the DisplayState
                    // setter below already sees IsBurn as true.
                    isBurn = value;
                    // Announces the change under the Status name, so anything bound to Status is
                    // re-read. No notification is raised under IsBurn.
                    NotifyPropertyChanged(nameof(Status));

                    // Only the switch to true clears DisplayState and hides ShowRead. Turning burn
                    // mode off leaves both as they are, and DisplayState keeps its empty text
                    // until it is assigned again.
                    if (isBurn)
                    {
                        DisplayState = "";

                        ShowRead = false;
                    }
                }
            }
        }

        private bool isCall = false;

        public bool IsCall
        {
            get => isCall;
            set
            {
                if (isCall != value)
                {
                    isCall = value;
                    // Like IsBurn and the Label setters, this raises the change under the Status
                    // name instead of IsCall.
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private string callIcon = "\ue82e";

        public string CallIcon
        {
            get => callIcon;
            set
            {
                if (callIcon != value)
                {
                    callIcon = value;

                    NotifyPropertyChanged(nameof(CallIcon));
                }
            }
        }

        private bool isCallCancel = false;

        public bool IsCallCancel
        {
            get => isCallCancel;
            set
            {
                if (isCallCancel != value)
                {
                    isCallCancel = value;
                    NotifyPropertyChanged(nameof(IsCallCancel));
                }
            }
        }

        private bool isForward = false;

        public virtual bool IsForward
        {
            get => isForward;
            set
            {
                if (isForward != value)
                {
                    isForward = value;
                    NotifyPropertyChanged(nameof(IsForward));
                }
            }
        }

        private string forwardTitle = "";

        public virtual string ForwardTitle
        {
            get => forwardTitle;
            set
            {
                if (forwardTitle != value)
                {
                    forwardTitle = value;
                    NotifyPropertyChanged(nameof(ForwardTitle));
                }
            }
        }

        private bool isBroadcast = false;

        public virtual bool IsBroadcast
        {
            get => isBroadcast;
            set
            {
                if (isBroadcast != value)
                {
                    isBroadcast = value;
                    NotifyPropertyChanged(nameof(IsBroadcast));
                }
            }
        }

        private bool isUnsend = false;

        public virtual bool IsUnsend
        {
            get => isUnsend;
            set
            {
                if (isUnsend != value)
                {
                    isUnsend = value;
                    NotifyPropertyChanged(nameof(IsUnsend));
                }
            }
        }

        private int textBubbleColor = 0;

        /// <summary>
        /// Not virtual and defaults to 0; it notifies under its own name on change.
        /// </summary>
        public int TextBubbleColor
        {
            get => textBubbleColor;
            set
            {
                if (textBubbleColor != value)
                {
                    textBubbleColor = value;
                    NotifyPropertyChanged(nameof(TextBubbleColor));
                }
            }
        }

        private bool isKanbanExpired = false;

        public bool IsKanbanExpired
        {
            get => isKanbanExpired;
            set
            {
                if (isKanbanExpired != value)
                {
                    isKanbanExpired = value;
                    NotifyPropertyChanged(nameof(IsKanbanExpired));
                }
            }
        }

        private bool isKanbanExpireMsg = false;

        public bool IsKanbanExpireMsg
        {
            get => isKanbanExpireMsg;
            set
            {
                if (isKanbanExpireMsg != value)
                {
                    isKanbanExpireMsg = value;
                    NotifyPropertyChanged(nameof(IsKanbanExpireMsg));
                }
            }
        }

        private string label1 = "";

        /// <summary>
        /// Like Label2 to Label6, a change here raises PropertyChanged for Status, not for the
        /// label itself, so bindings keyed to Status are the ones refreshed.
        /// </summary>
        public string Label1
        {
            get => label1;
            set
            {
                if (label1 != value)
                {
                    label1 = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private string label2 = "";

        public string Label2
        {
            get => label2;
            set
            {
                if (label2 != value)
                {
                    label2 = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private string label3 = "";

        public string Label3
        {
            get => label3;
            set
            {
                if (label3 != value)
                {
                    label3 = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private string label4 = "";

        public string Label4
        {
            get => label4;
            set
            {
                if (label4 != value)
                {
                    label4 = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private string label5 = "";

        public string Label5
        {
            get => label5;
            set
            {
                if (label5 != value)
                {
                    label5 = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        private string label6 = "";

        public string Label6
        {
            get => label6;
            set
            {
                if (label6 != value)
                {
                    label6 = value;
                    NotifyPropertyChanged(nameof(Status));
                }
            }
        }

        /// <summary>
        /// Returns true only for a message whose Owner equals the current account and whose
        /// FromUUID equals the stored UUID setting, and whose Status is below 11. For example, an
        /// own message with Status 10 gives true and one with Status 11 gives false. Messages from
        /// any other owner or UUID always give false.
        /// </summary>
        public bool IsUnsent()
        {
            bool result = false;
            if (Owner == DataManager.GetInstance().GetAccount() && FromUUID == DataManager.GetInstance().GetSetting(SettingKeys.UUID))
            {
                result = Status < 11;
            }
            return result;
        }

        /// <summary>
        /// Recomputes the countdown label from BurnTime and ReadToDeleteTime and stores it in
        /// BurnTimeCountText, which notifies when the text changes. The caller must call this again
        /// to advance the countdown.
        /// </summary>
        public void RefreshBurnTimeCountText()
        {
            // Without a burn deadline, the full ReadToDeleteTime is shown. For example, 3,600,000
            // ms gives "1h".
            if (BurnTime == 0)
            {
                BurnTimeCountText = GetBurnTimeCountDisplayText(ReadToDeleteTime);
            }
            else
            {
                // Milliseconds remaining until the BurnTime deadline, measured against the current
                // clock.
                var leftTime = BurnTime - TimeUtil.GetCurrentMilliseconds();
                if (leftTime > 0)
                {
                    // The remaining time is never shown larger than ReadToDeleteTime. For example,
                    // with BurnTime 90,000 ms ahead and ReadToDeleteTime 60,000, leftTime becomes
                    // 60,000 and the label reads "1m".
                    if (leftTime > ReadToDeleteTime)
                    {
                        leftTime = ReadToDeleteTime;
                    }
                }
                else
                {
                    // A deadline that has passed is shown as "0s" instead of a negative time.
                    leftTime = 0;
                }
                BurnTimeCountText = GetBurnTimeCountDisplayText(leftTime);
            }

        }

        /// <summary>
        /// Formats a millisecond span as one truncated unit using integer division. Spans under a
        /// minute become seconds, under an hour minutes, under a day hours, and anything from a day
        /// up becomes days, except the range from 7 days up to 8 days, which becomes "W".
        /// </summary>
        private string GetBurnTimeCountDisplayText(long leftTime)
        {
            var result = "";
            // The threshold products are int constants. The largest, 8 days or 691,200,000 ms,
            // still fits in an int, and each is compared against the long argument.
            if (leftTime < 60 * 1000)
            {
                // Covers 0 and any negative input as well. For example, 59,999 gives "59s", 0
                // gives "0s" and -5,000 gives "-5s".
                result = leftTime / 1000 + "s";
            }
            else if (leftTime < 60 * 60 * 1000)
            {
                // For example, 150,000 ms gives 2 because the division truncates, so the label is
                // "2m".
                result = leftTime / (60 * 1000) + "m";
            }
            else if (leftTime < 24 * 60 * 60 * 1000)
            {
                // For example, 86,399,999 ms, just under a day, gives "23h".
                result = leftTime / (60 * 60 * 1000) + "h";
            }
            else if (leftTime >= 7 * 24 * 60 * 60 * 1000 && leftTime < 8 * 24 * 60 * 60 * 1000)
            {
                // Only spans of at least 7 days and under 8 days reach this branch. For example,
                // 7.5 days shows "W", while 6.9 days shows "6d".
                result = "W";
            }
            else
            {
                // Covers 1 to just under 7 days and anything from 8 days up. For example, 3 days 5
                // hours gives "3d" and 9 days gives "9d".
                result = leftTime / (24 * 60 * 60 * 1000) + "d";
            }

            return result;
        }

        public virtual bool IsLocation { get; set; }

        /// <summary>
        /// Defaults to 350 until assigned and notifies on change.
        /// </summary>
        private int msgMaxWidth = 350;
        public virtual int MsgMaxWidth
        {
            get => msgMaxWidth;
            set
            {
                if (msgMaxWidth != value)
                {
                    msgMaxWidth = value;
                    NotifyPropertyChanged(nameof(MsgMaxWidth));
                }
            }
        }

        /// <summary>
        /// The six numbered groups of ThumbPath, DisplayName and CreatorName properties carry
        /// JsonIgnore, so System.Text.Json leaves them out when the object is serialized or
        /// deserialized.
        /// </summary>
        [JsonIgnore]
        private string thumbPath1 = "";

        [JsonIgnore]
        public string ThumbPath1
        {
            get => thumbPath1;
            set
            {
                if (thumbPath1 != value)
                {
                    thumbPath1 = value;
                    NotifyPropertyChanged(nameof(ThumbPath1));
                }
            }
        }

        [JsonIgnore]
        private string displayName1 = "";

        [JsonIgnore]
        public string DisplayName1
        {
            get => displayName1;
            set
            {
                if (displayName1 != value)
                {
                    displayName1 = value;
                    NotifyPropertyChanged(nameof(DisplayName1));
                }
            }
        }

        [JsonIgnore]
        private string creatorName1 = "";

        [JsonIgnore]
        public string CreatorName1
        {
            get => creatorName1;
            set
            {
                if (creatorName1 != value)
                {
                    creatorName1 = value;
                    NotifyPropertyChanged(nameof(CreatorName1));
                }
            }
        }

        [JsonIgnore]
        private string thumbPath2 = "";

        [JsonIgnore]
        public string ThumbPath2
        {
            get => thumbPath2;
            set
            {
                if (thumbPath2 != value)
                {
                    thumbPath2 = value;
                    NotifyPropertyChanged(nameof(ThumbPath2));
                }
            }
        }

        [JsonIgnore]
        private string displayName2 = "";

        [JsonIgnore]
        public string DisplayName2
        {
            get => displayName2;
            set
            {
                if (displayName2 != value)
                {
                    displayName2 = value;
                    NotifyPropertyChanged(nameof(DisplayName2));
                }
            }
        }

        [JsonIgnore]
        private string creatorName2 = "";

        [JsonIgnore]
        public string CreatorName2
        {
            get => creatorName2;
            set
            {
                if (creatorName2 != value)
                {
                    creatorName2 = value;
                    NotifyPropertyChanged(nameof(CreatorName2));
                }
            }
        }

        [JsonIgnore]
        private string thumbPath3 = "";

        [JsonIgnore]
        public string ThumbPath3
        {
            get => thumbPath3;
            set
            {
                if (thumbPath3 != value)
                {
                    thumbPath3 = value;
                    NotifyPropertyChanged(nameof(ThumbPath3));
                }
            }
        }

        [JsonIgnore]
        private string displayName3 = "";

        [JsonIgnore]
        public string DisplayName3
        {
            get => displayName3;
            set
            {
                if (displayName3 != value)
                {
                    displayName3 = value;
                    NotifyPropertyChanged(nameof(DisplayName3));
                }
            }
        }

        [JsonIgnore]
        private string creatorName3 = "";

        [JsonIgnore]
        public string CreatorName3
        {
            get => creatorName3;
            set
            {
                if (creatorName3 != value)
                {
                    creatorName3 = value;
                    NotifyPropertyChanged(nameof(CreatorName3));
                }
            }
        }

        [JsonIgnore]
        private string thumbPath4 = "";

        [JsonIgnore]
        public string ThumbPath4
        {
            get => thumbPath4;
            set
            {
                if (thumbPath4 != value)
                {
                    thumbPath4 = value;
                    NotifyPropertyChanged(nameof(ThumbPath4));
                }
            }
        }

        [JsonIgnore]
        private string displayName4 = "";

        [JsonIgnore]
        public string DisplayName4
        {
            get => displayName4;
            set
            {
                if (displayName4 != value)
                {
                    displayName4 = value;
                    NotifyPropertyChanged(nameof(DisplayName4));
                }
            }
        }

        [JsonIgnore]
        private string creatorName4 = "";

        [JsonIgnore]
        public string CreatorName4
        {
            get => creatorName4;
            set
            {
                if (creatorName4 != value)
                {
                    creatorName4 = value;
                    NotifyPropertyChanged(nameof(CreatorName4));
                }
            }
        }

        [JsonIgnore]
        private string thumbPath5 = "";

        [JsonIgnore]
        public string ThumbPath5
        {
            get => thumbPath5;
            set
            {
                if (thumbPath5 != value)
                {
                    thumbPath5 = value;
                    NotifyPropertyChanged(nameof(ThumbPath5));
                }
            }
        }

        [JsonIgnore]
        private string displayName5 = "";

        [JsonIgnore]
        public string DisplayName5
        {
            get => displayName5;
            set
            {
                if (displayName5 != value)
                {
                    displayName5 = value;
                    NotifyPropertyChanged(nameof(DisplayName5));
                }
            }
        }

        [JsonIgnore]
        private string creatorName5 = "";

        [JsonIgnore]
        public string CreatorName5
        {
            get => creatorName5;
            set
            {
                if (creatorName5 != value)
                {
                    creatorName5 = value;
                    NotifyPropertyChanged(nameof(CreatorName5));
                }
            }
        }

        [JsonIgnore]
        private string thumbPath6 = "";

        [JsonIgnore]
        public string ThumbPath6
        {
            get => thumbPath6;
            set
            {
                if (thumbPath6 != value)
                {
                    thumbPath6 = value;
                    NotifyPropertyChanged(nameof(ThumbPath6));
                }
            }
        }

        [JsonIgnore]
        private string displayName6 = "";

        [JsonIgnore]
        public string DisplayName6
        {
            get => displayName6;
            set
            {
                if (displayName6 != value)
                {
                    displayName6 = value;
                    NotifyPropertyChanged(nameof(DisplayName6));
                }
            }
        }

        [JsonIgnore]
        private string creatorName6 = "";

        [JsonIgnore]
        public string CreatorName6
        {
            get => creatorName6;
            set
            {
                if (creatorName6 != value)
                {
                    creatorName6 = value;
                    NotifyPropertyChanged(nameof(CreatorName6));
                }
            }
        }

        private string moreCountText = "";

        public string MoreCountText
        {
            get => moreCountText;
            set
            {
                if (moreCountText != value)
                {
                    moreCountText = value;
                    NotifyPropertyChanged(nameof(MoreCountText));
                }
            }
        }

        private bool isHtml = false;
        public bool IsHtml
        {
            get => isHtml;
            set
            {
                if (isHtml != value)
                {
                    isHtml = value;
                    NotifyPropertyChanged(nameof(IsHtml));
                }
            }
        }

        private string htmlMsg = "";

        public string HtmlMsg
        {
            get => htmlMsg;
            set
            {
                if (htmlMsg != value)
                {
                    htmlMsg = value;
                    NotifyPropertyChanged(nameof(HtmlMsg));
                }
            }
        }

        /// <summary>
        /// Storage-only; changing it raises no notification.
        /// </summary>
        public string FeedbackRecord { get; set; }

        private bool isMouseOverGrid = false;

        public bool IsMouseOverGrid
        {
            get => isMouseOverGrid;
            set
            {
                if (isMouseOverGrid != value)
                {
                    isMouseOverGrid = value;
                    NotifyPropertyChanged(nameof(IsMouseOverGrid));
                }
            }
        }

        private bool showFeedback = false;

        public bool ShowFeedback
        {
            get => showFeedback;
            set
            {
                if (showFeedback != value)
                {
                    showFeedback = value;
                    NotifyPropertyChanged(nameof(ShowFeedback));
                }
            }
        }

        private int agreeCount = 0;

        private int disagreeCount = 0;

        private int heartCount = 0;

        private string agreeText = "";

        private string disagreeText = "";

        private string heartText = "";

        private string stickerGifImage = "";

        public string StickerGifImage
        {
            get => stickerGifImage;
            set
            {
                if (stickerGifImage != value)
                {
                    stickerGifImage = value;
                    NotifyPropertyChanged(nameof(StickerGifImage));
                }
            }
        }

        private bool isChecked = false;

        public bool IsChecked
        {
            get => isChecked;

            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    NotifyPropertyChanged(nameof(IsChecked));
                }
            }
        }

        private bool showSchedule = false;

        public virtual bool ShowSchedule
        {
            get => showSchedule;
            set
            {
                if (showSchedule != value)
                {
                    showSchedule = value;
                    NotifyPropertyChanged(nameof(ShowSchedule));
                    // Runs on every change of ShowSchedule, whether to true or to false, so
                    // toggling the schedule view always ends with ShowRead hidden. This happens
                    // after ShowSchedule has already notified.
                    ShowRead = false;
                }
            }
        }

        /// <summary>
        /// Starts at -1 until an order number is assigned, and notifies on change.
        /// </summary>
        private int multiSelectOrder = -1;

        public int MultiSelectOrder
        {
            get => multiSelectOrder;
            set
            {
                if (multiSelectOrder != value)
                {
                    multiSelectOrder = value;
                    NotifyPropertyChanged(nameof(MultiSelectOrder));
                }
            }
        }

        public bool IsCheckedKeyword { get; set; } = false;

        public bool NeedPlayAnimation { get; set; } = false;

        /// <summary>
        /// Set only by the AlbumMedias setter, as a snapshot of the new collection's Count. Adding
        /// items to or removing items from the current collection does not update it, and it stays
        /// 0 until the setter runs.
        /// </summary>
        public int AlbumMediaCount { get; set; } = 0;

        /// <summary>
        /// Starts as an empty collection, so PlayFeedback and the album helpers can enumerate it
        /// before any assignment.
        /// </summary>
        private ObservableCollection<AlbumMediaData> albumMedias = new ObservableCollection<AlbumMediaData>();

        public ObservableCollection<AlbumMediaData> AlbumMedias
        {
            get => albumMedias;
            set
            {
                if (albumMedias != value)
                {
                    albumMedias = value;
                    NotifyPropertyChanged(nameof(AlbumMedias));

                    // Reads Count from the collection just stored, so assigning null here throws
                    // after the notification has already been raised.
                    AlbumMediaCount = albumMedias.Count;
                }
            }
        }

        public virtual string UniqueId { get; set; } = "";

        /// <summary>
        /// Defaults to null, unlike the other string fields, which start as empty text.
        /// </summary>
        private string feedbackUsers = null;

        public string FeedbackUsers
        {
            get => feedbackUsers;
            set
            {
                if(feedbackUsers != value)
                {
                    feedbackUsers = value;
                    NotifyPropertyChanged(nameof(FeedbackUsers));
                }
            }
        }

        /// <summary>
        /// Returns true when the feedback counts add up to between 1 and 10 inclusive. An empty
        /// list gives 0 and therefore false.
        /// </summary>
        public bool ShowFeedbackUsers()
        {
            int countTxt = 0;
            if (FeedbackList.Count > 0)
            {
                for (int i=0; i<FeedbackList.Count; i++)
                {
                    // Each item's FeedbackText is parsed as a count, with 1 passed as the fallback
                    // value for the parse.
                    countTxt += CommonUtil.ParseToInt(FeedbackList[i].FeedbackText, 1);

                    // Stops once the total passes 10, because the result is already false from
                    // that point. For example, counts "4", "5" and "2" add up to 4, then 9, then
                    // 11, so the loop stops and the method returns false.
                    if (countTxt > 10)
                    {
                        break;
                    }
                }
            }

            return countTxt > 0 && countTxt <= 10;
        }

        private bool isDrawSelected = false;

        public bool IsDrawSelected
        {
            get => isDrawSelected;
            set
            {
                if (isDrawSelected != value)
                {
                    isDrawSelected = value;
                    NotifyPropertyChanged(nameof(IsDrawSelected));
                }
            }
        }

        /// <summary>
        /// Returns true only when AlbumMedias has at least one item and every item has the
        /// AlbumMediaSendFailed status. An empty collection returns false because the loop never
        /// runs.
        /// </summary>
        public bool IsAllFailed()
        {
            bool result = false;

            try
            {
                foreach (AlbumMediaData item in AlbumMedias)
                {
                    // The result is overwritten on each pass, and the break below makes the first
                    // item that has not failed end the loop with false.
                    result = item.Status == (int)RequestResult.AlbumMediaSendFailed;

                    if (item.Status != (int)RequestResult.AlbumMediaSendFailed)
                    {
                        result = false;
                        break;
                    }
                }
            }
            catch (Exception)
            {

            }

            // Any exception is swallowed and the result keeps its last value, which is false when
            // AlbumMedias is null.
            return result;
        }

        /// <summary>
        /// Sets each album item's BindingGifUrl to that item's GifUrl when isShowing is true and to
        /// empty text otherwise. The items' GifUrl values are never changed.
        /// </summary>
        public void SetAlbumsBindingGifUrl(bool isShowing)
        {
            foreach (AlbumMediaData item in AlbumMedias)
            {
                item.BindingGifUrl = isShowing ? item.GifUrl : "";
            }
        }

        /// <summary>
        /// Returns true only when AlbumMedias has items and each item either has a nonzero GlobalID
        /// or has the AlbumMediaSendFailed status. A null or empty collection returns false.
        /// </summary>
        public bool CanUnsendAlbum()
        {
            if (AlbumMedias == null || AlbumMedias.Count == 0) return false;

            bool result = true;

            try
            {
                foreach (AlbumMediaData item in AlbumMedias)
                {
                    // For example, one item with GlobalID 0 that is not marked failed makes the
                    // whole album not unsendable, even if every other item has an ID.
                    if (item.GlobalID == 0 && item.Status != (int)RequestResult.AlbumMediaSendFailed)
                    {
                        result = false;
                        break;
                    }
                }
            }
            catch (Exception)
            {

            }

            // An exception during the loop is swallowed and returns the value at that moment,
            // which is still true if no blocking item had been found.
            return result;
        }

        /// <summary>
        /// Maps MsgType to a note-type name text. Text notes and the four audio variants are
        /// resolved here; every other type is resolved from OriMsg through CommonUtil.
        /// </summary>
        public string GetNoteType()
        {
            string noteType;
            switch (MsgType)
            {
                case (int)MessageType.MSG_TEXT_NOTE:
                    noteType = nameof(MessageType.MSG_TEXT_NOTE);
                    break;
                case (int)MessageType.MSG_AUDIO_NOTE:
                case (int)MessageType.MSG_AUDIO_NOTE_LIVE:
                case (int)MessageType.MSG_AUDIO_NOTE_SHARE:
                case (int)MessageType.MSG_AUDIO_NOTE_LIVE_SHARE:
                    // nameof yields the constant's name as text, so all four audio variants,
                    // including the live and share ones, return the same "MSG_AUDIO_NOTE" name.
                    noteType = nameof(MessageType.MSG_AUDIO_NOTE);
                    break;
                default:
                    noteType = CommonUtil.GetNoteType(OriMsg);
                    break;
            }
            return noteType;
        }

        /// <summary>
        /// True once ReadCount is above 0. ReadCount is a plain auto-property, so a change in read
        /// state raises no notification.
        /// </summary>
        public bool IsRead()
        {
            return ReadCount > 0;
        }
        /// <summary>
        /// Copies the flag to every feedback item. It skips a null or empty list and swallows
        /// exceptions, so a failure partway leaves the earlier items already updated.
        /// </summary>
        private void SetFeedbackListPlay(bool playFeedback)
        {
            if (FeedbackList != null && FeedbackList.Count != 0)
            {
                try
                {
                    for (int i = 0; i < FeedbackList.Count; i++)
                    {
                        FeedbackList[i].PlayFeedback = playFeedback;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Finds the first feedback item whose Value equals the argument and gives it the image
        /// text that FeedbackEmojiManager returns for that value. A null list or a missing value
        /// changes nothing, and exceptions are swallowed.
        /// </summary>
        public void CheckLoadEmoji(int value)
        {
            try
            {
                if (FeedbackList == null)
                {
                    return;
                }

                foreach (FeedbackData data in FeedbackList)
                {
                    if (data.Value == value)
                    {
                        string emojiImg = FeedbackEmojiManager.GetInstance().GetFeedBackImg(value);
                        data.SetFeedbackImg(emojiImg);
                        // Only the first matching item is updated. Any later items with the same
                        // Value keep their current image.
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual int ReadCount { get; set; }

        /// <summary>
        /// Backing field for BurnTime. It starts at 0, which matches IsBurn starting as false.
        /// </summary>
        private long burnTime = 0;


    }
}
