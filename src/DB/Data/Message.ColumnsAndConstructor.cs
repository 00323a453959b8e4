/*
 * Holds one chat message as read from a table row. The constructor copies every column, keeps the
 * raw text and type in OriMsg and OriMsgType, and then builds the view state. SetMsgTypeTemplate
 * fills type-specific text from the parsed raw message. Delete reruns it after switching the type,
 * so one method drives both first display and later changes. The change-notifying properties let a
 * bound chat list redraw when text, thumbnails or post summaries change.
 */
using LorraRex.Data;
using System;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A message of a one-to-one chat (table message): its columns, and what the chat list shows of it.
    /// </summary>
    public partial class Message
    {
        /// <summary>
        /// TABLE_NAME and MESSAGE_TABLE hold the same table name; GROUP_MESSAGE_TABLE names the
        /// group table.
        /// </summary>
        public const string TABLE_NAME = DBSchema.MESSAGE_TABLE_NAME;
        public const string MESSAGE_TABLE = DBSchema.MESSAGE_TABLE_NAME;
        public const string GROUP_MESSAGE_TABLE = DBSchema.GROUP_MESSAGE_TABLE_NAME;

        // values a new message is saved with
        public const int MSG_IS_ALBUM = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM;
        public const int MSG_IS_IMAGE = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE;
        /// <summary>
        /// Both are 0, so a freshly saved message gets send flag 0 and status 0.
        /// </summary>
        public const int MSG_IS_SEND = 0;
        public const int MSG_STATUS_SENDING = 0;

        // who a deleted message is deleted for
        public enum DeleteType
        {
            NONE = 0,
            ALL = 1,
            EXIT_READER = 2,
        }

        public Message(long id, int show, long chatRoomId, string msg, string owner, long time, int status, int readCount,
            int msgType, long duedate, long trId, long trTime, int hashType, string hashContentKey, long hashId, int fromDevice,
            long sendTime, bool edit, long globalId, long serverTime, string uuid, long readToDeleteMillisecond, long burnTime,
            string feedbackRecord, string uniqueId, long topicSequenceId, bool isCheckedKeyword) : base()
        {
            ID = id;
            Show = show;
            ChatRoomID = chatRoomId;
            Msg = msg;
            // OriMsg keeps the raw text that the parsing below reads, even if Msg changes later.
            OriMsg = msg;
            Owner = owner;
            Time = time;
            Status = status;
            ReadCount = readCount;
            OriMsgType = msgType;
            // A status of -2 shows the message as a decode failure while OriMsgType keeps the real
            // type; e.g. status -2 with an image type gives a decode-fail MsgType but an image
            // OriMsgType.
            MsgType = status == -2 ? (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DECODE_FAIL : msgType;
            Duedate = duedate;
            TrId = trId;
            TrTime = trTime;
            HashType = hashType;
            HashContentKey = hashContentKey;
            HashID = hashId;
            FromDevice = fromDevice;
            SendTime = sendTime;
            Edit = edit;
            GlobalID = globalId;
            ServerTime = serverTime;
            FromUUID = uuid;
            ReadToDeleteTime = readToDeleteMillisecond;
            BurnTime = burnTime;
            FeedbackRecord = feedbackRecord;
            UniqueId = uniqueId;
            TopicSequenceId = topicSequenceId;
            IsCheckedKeyword = isCheckedKeyword;
            // These fields are set to empty strings before the template methods run, so those
            // methods never see null in them.
            QuoteTitle = "";
            QuoteContent = "";
            GifUrl = "";
            OriPath = "";
            MsgHeader = "";
            ShowMessage = true;
            Opacity = 1;
            // The order matters: the type template is set first, then the quote is read from the
            // raw JSON, then the feedback view is built from FeedbackRecord.
            SetMsgTypeTemplate();
            HandleQuote(LorraRex.Util.CommonUtil.GetJsonObjectFromString(OriMsg));
            SetFeedbackView(FeedbackRecord);
        }

        // a board message shows what its view setter (Message.KanbanNotices/Message.ShareKanbanCard) reads from it; a new or shared post its text and note
        // under the keys the group's post views read (GroupMessage.SetNewPostView, SetSharePostView)
        public override void SetMsgTypeTemplate()
        {
            // The base class sets its own template state first; the cases below only add
            // type-specific fields.
            base.SetMsgTypeTemplate();
            // Parsed from OriMsg, not Msg, so the raw payload is still used after Msg is cleared.
            JsonObject post = LorraRex.Util.CommonUtil.GetJsonObjectFromString(OriMsg);
            switch ((DBSchema.MessageType)MsgType)
            {
                // Types not listed keep only what the base call set.
                case DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_POST: NewPostContent = LorraRex.Util.CommonUtil.GetStringFromJson(post, "content", ""); break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_SHARE_POST:
                    NoteId = LorraRex.Util.CommonUtil.GetLongFromJson(post, "noteId", 0);
                    SharePostContent = LorraRex.Util.CommonUtil.GetStringFromJson(post, "content", "");
                    break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_NEW_CARD: SetKanbanNewCardView(); break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_MOVE_BOARD: SetKanbanMoveBoardView(); break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_EXPIRE_SOON: SetKanbanExpireSoonView(); break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_EXPIRED: SetKanbanExpireView(); break;
                case DBSchema.MessageType.DB_MESSAGE_TYPE_KANBAN_EDIT_EXPIRE_DATE: SetKanbanSetExpireDateView(); break;
            }
            // Checked after the switch for every message type, so a shared card view is added on
            // top of whatever the type case set.
            if (IsShareKanbanCard)
            {
                SetShareKanbanCardView();
            }
        }

        public long SendTime { get; set; }
        public PostFileData PreviewFile { get; set; }

        private string displayText = "";
        public string DisplayText
        {
            get { return displayText; }
            // Setters like this one raise PropertyChanged only when the value differs, so
            // assigning the same text causes no redraw.
            set { if (displayText != value) { displayText = value; NotifyPropertyChanged(nameof(DisplayText)); } }
        }

        private string seedText = "";
        public string SeedText
        {
            get { return seedText; }
            set { if (seedText != value) { seedText = value; NotifyPropertyChanged(nameof(SeedText)); } }
        }

        private string isGroup = "";
        public string IsGroup
        {
            get { return isGroup; }
            set { if (isGroup != value) { isGroup = value; NotifyPropertyChanged(nameof(IsGroup)); } }
        }

        private string thumbPath = "";
        public string ThumbPath
        {
            get { return thumbPath; }
            set { if (thumbPath != value) { thumbPath = value; NotifyPropertyChanged(nameof(ThumbPath)); } }
        }

        private string newPostTitle = "";
        public string NewPostTitle
        {
            get { return newPostTitle; }
            set { if (newPostTitle != value) { newPostTitle = value; NotifyPropertyChanged(nameof(NewPostTitle)); } }
        }

        private string newPostContent = "";
        public string NewPostContent
        {
            get { return newPostContent; }
            set { if (newPostContent != value) { newPostContent = value; NotifyPropertyChanged(nameof(NewPostContent)); } }
        }

        private bool newPostHasFile;
        public bool NewPostHasFile
        {
            get { return newPostHasFile; }
            set { if (newPostHasFile != value) { newPostHasFile = value; NotifyPropertyChanged(nameof(NewPostHasFile)); } }
        }

        private string newCommentTitle2 = "";
        public string NewCommentTitle2
        {
            get { return newCommentTitle2; }
            set { if (newCommentTitle2 != value) { newCommentTitle2 = value; NotifyPropertyChanged(nameof(NewCommentTitle2)); } }
        }

        private string newCommentTitle3 = "";
        public string NewCommentTitle3
        {
            get { return newCommentTitle3; }
            set { if (newCommentTitle3 != value) { newCommentTitle3 = value; NotifyPropertyChanged(nameof(NewCommentTitle3)); } }
        }

        // the name an account shows under, or defaultName when it is not a contact
        private string getDisplayName(string account, string defaultName)
        {
            // An empty defaultName falls back to the account itself; e.g. ("bob", "") asks
            // DataManager for "bob" with default "bob".
            return DataManager.GetInstance().GetDisplayName(account, string.IsNullOrEmpty(defaultName) ? account : defaultName);
        }

        // the message is deleted here: it shows as deleted from now on
        public void Delete()
        {
            // The type is changed before the template rerun so that the rerun works with the
            // deleted type. OriMsg and OriMsgType keep the earlier content.
            MsgType = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE;
            Msg = "";
            SetMsgTypeTemplate();
        }
    }
}
