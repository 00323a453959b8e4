/*
 * Holds one line of the card window, built only from JSON, with change notification on its display
 * fields. The constructor reads the card's fields, the log ids and the payload, replaces the plain
 * content with the decoded payload when there is one, computes expiry, and fills the file,
 * checklist, tag and delegate lists from their arrays, counting checked items on the way.
 * GetPayloadContent is static, and KanbanCardData uses it for the same decoding. SetExpireTime can
 * be rerun after Expire changes, and it notifies through the setters.
 */
using LorraRex.Data;
using LorraRex.Util;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A line of the card window: the card itself (DataType 0) or one entry of its activity log (1, 2: a new entry).
    /// </summary>
    public class KanbanCardDetailData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// These two keys are read by literal name here rather than from KanbanKeys.
        /// </summary>
        private const string KEY_LOG_CARD_ID = "log_card_id";
        private const string KEY_PAYLOAD = "payload";

        /// <summary>
        /// dataType is stored as given; nothing in the constructor branches on it, so card lines
        /// and log lines are parsed the same way.
        /// </summary>
        public KanbanCardDetailData(string roomId, JsonObject jsonObject, int dataType)
        {
            RoomId = roomId ?? "";
            DataType = dataType;
            CardId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.CARD_ID, 0);
            BoardId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.BOARD_ID, 0);
            Position = CommonUtil.GetDoubleFromJson(jsonObject, KanbanKeys.POSITION, 0);
            title = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.TITLE, "");
            // The CONTENT value is read here only to serve as the fallback for GetPayloadContent
            // further down, which overwrites displayContent.
            displayContent = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.CONTENT, "");
            color = CommonUtil.GetIntFromJson(jsonObject, KanbanKeys.COLOR, 0);
            coverObject = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.COVER_OBJECT, "");
            IsArchive = CommonUtil.GetIntFromJson(jsonObject, KanbanKeys.ARCHIVE, 0);
            Owner = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.OWNER, "");
            ModifyTime = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.MODIFY_TIME, 0);
            LastLogTime = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.LAST_LOG_TIME, 0);
            LogId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.LOG_ID, 0);
            LogCardId = CommonUtil.GetLongFromJson(jsonObject, KEY_LOG_CARD_ID, 0);
            ReplyId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.REPLY_ID, 0);
            // Payload keeps the raw payload object; GetPayloadContent reads the same key from
            // jsonObject again and decodes it with RoomId, which must already be set.
            Payload = CommonUtil.GetJsonObjectFromJson(jsonObject, KEY_PAYLOAD);
            displayContent = GetPayloadContent(jsonObject, RoomId, displayContent);
            // expire is written to the field so that no notification fires, but SetExpireTime,
            // which reads Expire, then assigns IsExpired and DisplayExpireTime through their
            // setters.
            expire = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.EXPIRE, 0);
            SetExpireTime();
            // Only JSON objects become entries, so fileCount can be smaller than the array: FILES
            // with two objects and a null gives 1, unlike KanbanCardData, which counts the raw
            // array.
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.FILES))
            {
                if (node is JsonObject file)
                {
                    FileList.Add(new KanbanFileData(file));
                }
            }
            fileCount = FileList.Count;
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.CHECK_LIST))
            {
                if (node is JsonObject item)
                {
                    CheckListItemData checkItem = new CheckListItemData(item);
                    CheckItemList.Add(checkItem);
                    // CheckedItem starts at 0 and is only incremented here: four items of which
                    // one is checked give CheckItemCount 4 and CheckedItem 1, and nothing in this
                    // class recomputes it later.
                    if (checkItem.IsChecked)
                    {
                        CheckedItem++;
                    }
                }
            }
            checkItemCount = CheckItemList.Count;
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.TAGS))
            {
                if (node is JsonObject tag)
                {
                    TagList.Add(new KanbanCardTag(tag, false));
                }
            }
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.DELEGATES))
            {
                if (node is JsonObject member)
                {
                    DelegateList.Add(new KanbanDelegateData(member, false));
                }
            }
        }

        public string RoomId { get; set; }
        public int DataType { get; set; }
        public long CardId { get; set; }
        public long BoardId { get; set; }
        public double Position { get; set; }
        public int IsArchive { get; set; }
        public string Owner { get; set; }
        public long ModifyTime { get; set; }
        public long LastLogTime { get; set; }
        public long LogId { get; set; }
        public long LogCardId { get; set; }
        public long ReplyId { get; set; }
        public JsonObject Payload { get; set; }
        /// <summary>
        /// CheckedItem is a plain property with no notification, unlike CheckItemCount.
        /// </summary>
        public int CheckedItem { get; set; }
        /// <summary>
        /// The lists start out empty so that the constructor can add to them directly.
        /// </summary>
        public ObservableCollection<CheckListItemData> CheckItemList { get; set; } = new ObservableCollection<CheckListItemData>();
        public ObservableCollection<KanbanFileData> FileList { get; set; } = new ObservableCollection<KanbanFileData>();
        public ObservableCollection<KanbanCardTag> TagList { get; set; } = new ObservableCollection<KanbanCardTag>();
        public ObservableCollection<KanbanDelegateData> DelegateList { get; set; } = new ObservableCollection<KanbanDelegateData>();

        /// <summary>
        /// Compared against DataManager's account on every read, so the value follows an account
        /// change without raising PropertyChanged.
        /// </summary>
        public bool IsOwnerAccount
        {
            get { return Owner == DataManager.GetInstance().GetAccount(); }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set { if (title != value) { title = value; NotifyPropertyChanged(nameof(Title)); } }
        }

        private string displayContent;
        public string DisplayContent
        {
            get { return displayContent; }
            set { if (displayContent != value) { displayContent = value; NotifyPropertyChanged(nameof(DisplayContent)); } }
        }

        private int color;
        public int Color
        {
            get { return color; }
            set { if (color != value) { color = value; NotifyPropertyChanged(nameof(Color)); } }
        }

        private string coverObject;
        public string CoverObject
        {
            get { return coverObject; }
            set { if (coverObject != value) { coverObject = value; NotifyPropertyChanged(nameof(CoverObject)); } }
        }

        private long expire;
        public long Expire
        {
            get { return expire; }
            set { if (expire != value) { expire = value; NotifyPropertyChanged(nameof(Expire)); } }
        }

        private bool isExpired;
        public bool IsExpired
        {
            get { return isExpired; }
            set { if (isExpired != value) { isExpired = value; NotifyPropertyChanged(nameof(IsExpired)); } }
        }

        private string displayExpireTime = "";
        public string DisplayExpireTime
        {
            get { return displayExpireTime; }
            set { if (displayExpireTime != value) { displayExpireTime = value; NotifyPropertyChanged(nameof(DisplayExpireTime)); } }
        }

        private int fileCount;
        public int FileCount
        {
            get { return fileCount; }
            set { if (fileCount != value) { fileCount = value; NotifyPropertyChanged(nameof(FileCount)); } }
        }

        private int checkItemCount;
        public int CheckItemCount
        {
            get { return checkItemCount; }
            set { if (checkItemCount != value) { checkItemCount = value; NotifyPropertyChanged(nameof(CheckItemCount)); } }
        }

        /// <summary>
        /// DisplayActivity starts true, while the other view flags below start false.
        /// </summary>
        private bool displayActivity = true;
        public bool DisplayActivity
        {
            get { return displayActivity; }
            set { if (displayActivity != value) { displayActivity = value; NotifyPropertyChanged(nameof(DisplayActivity)); } }
        }

        private bool isAddNewItem;
        public bool IsAddNewItem
        {
            get { return isAddNewItem; }
            set { if (isAddNewItem != value) { isAddNewItem = value; NotifyPropertyChanged(nameof(IsAddNewItem)); } }
        }

        private bool isEditingTitle;
        public bool IsEditingTitle
        {
            get { return isEditingTitle; }
            set { if (isEditingTitle != value) { isEditingTitle = value; NotifyPropertyChanged(nameof(IsEditingTitle)); } }
        }

        private bool isEditingContent;
        public bool IsEditingContent
        {
            get { return isEditingContent; }
            set { if (isEditingContent != value) { isEditingContent = value; NotifyPropertyChanged(nameof(IsEditingContent)); } }
        }

        // The card's content as it is written: CreateKanbanContentPayload's payload, encrypted with the room's post key
        // ({"content": ...}); a payload that is no such (a reply's text) leaves the plain content.
        public static string GetPayloadContent(JsonObject jsonObject, string roomId, string plainContent)
        {
            string decoded = CommonUtil.DecodePost(CommonUtil.GetJsonObjectFromJson(jsonObject, KEY_PAYLOAD), roomId);
            return decoded.Length == 0 ? plainContent : CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(decoded), KanbanKeys.CONTENT, plainContent);
        }

        /// <summary>
        /// The Expire setter does not call this, so it must be rerun after Expire changes; because
        /// it goes through the setters, bound views refresh only when a value actually changes.
        /// </summary>
        public void SetExpireTime()
        {
            // Expire 0 means no due time, giving false and empty text; a positive Expire at or
            // before the current millisecond count marks the card expired.
            IsExpired = Expire > 0 && Expire <= TimeUtil.GetCurrentMilliseconds();
            DisplayExpireTime = Expire == 0 ? "" : MessageDateTimeConverter.GetKanbanCardExpireWithTimeString(Expire);
        }
    }
}
