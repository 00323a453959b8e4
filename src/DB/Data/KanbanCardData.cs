/*
 * Holds one card as a board list shows it, with change notification on each display property. It
 * is built either from the card's JSON or from an already loaded KanbanCardDetailData, and both
 * constructors write the backing fields directly. Content is decoded through
 * KanbanCardDetailData.GetPayloadContent in the JSON path, and SetExpire turns the due time into
 * IsExpired and a display string. HasCover and HasDelegate stay false until the caller runs
 * SetFilesView and SetDelegateView.
 */
using LorraRex.Util;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A card as a list of a board shows it.
    /// </summary>
    public class KanbanCardData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Missing keys fall back to 0 or an empty string; because only fields are written,
        /// building the card raises no PropertyChanged.
        /// </summary>
        public KanbanCardData(string roomId, JsonObject jsonObject)
        {
            // RoomId is set first because the content line below passes it to GetPayloadContent to
            // decode the payload.
            RoomId = roomId ?? "";
            CardId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.CARD_ID, 0);
            BoardId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.BOARD_ID, 0);
            Position = CommonUtil.GetDoubleFromJson(jsonObject, KanbanKeys.POSITION, 0);
            title = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.TITLE, "");
            // The plain CONTENT value is only the fallback here; a payload that decodes to content
            // replaces it.
            displayContent = KanbanCardDetailData.GetPayloadContent(jsonObject, RoomId, CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.CONTENT, ""));
            ArchiveTime = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.ARCHIVE_TIME, 0);
            coverObject = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.COVER_OBJECT, "");
            SetExpire(CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.EXPIRE, 0));
            // fileCount counts every entry of FILES, while tagCount below counts only entries that
            // are JSON objects: FILES with three entries and TAGS with two objects plus one string
            // give 3 and 2.
            files = CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.FILES);
            fileCount = files.Count;
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.TAGS))
            {
                if (node is JsonObject tag)
                {
                    tagList.Add(new KanbanCardTag(tag, false));
                }
            }
            tagCount = tagList.Count;
            // Delegate entries that are not JSON objects are skipped, and no count field is kept
            // for them; HasDelegate waits for SetDelegateView.
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.DELEGATES))
            {
                if (node is JsonObject member)
                {
                    delegateList.Add(new KanbanDelegateData(member, false));
                }
            }
        }

        /// <summary>
        /// Copies an already loaded detail; ArchiveTime and Files are not taken from it, so they
        /// stay 0 and an empty array, while FileCount still comes from the detail's FileList.
        /// </summary>
        public KanbanCardData(string roomId, KanbanCardDetailData detail)
        {
            RoomId = roomId ?? "";
            CardId = detail.CardId;
            BoardId = detail.BoardId;
            Position = detail.Position;
            title = detail.Title;
            displayContent = detail.DisplayContent;
            coverObject = detail.CoverObject;
            SetExpire(detail.Expire);
            fileCount = detail.FileList.Count;
            // The new collections hold the same tag and delegate objects as the detail, so adding
            // to or removing from one list does not touch the other, but changes to an item show
            // in both.
            tagList = new ObservableCollection<KanbanCardTag>(detail.TagList);
            tagCount = tagList.Count;
            delegateList = new ObservableCollection<KanbanDelegateData>(detail.DelegateList);
        }

        /// <summary>
        /// Sets the three expiry fields without notifying: an expire of 0 means no due time, giving
        /// false and empty text, and a positive time at or before the current millisecond count
        /// marks the card expired.
        /// </summary>
        private void SetExpire(long expire)
        {
            this.expire = expire;
            isExpired = expire > 0 && expire <= TimeUtil.GetCurrentMilliseconds();
            displayExpireTime = expire == 0 ? "" : MessageDateTimeConverter.GetKanbanCardExpireWithTimeString(expire);
        }

        public string RoomId { get; set; }
        public long CardId { get; set; }
        public long BoardId { get; set; }
        public double Position { get; set; }
        public double BoardPosition { get; set; }
        public long ArchiveTime { get; set; }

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

        private JsonArray files = new JsonArray();
        public JsonArray Files
        {
            get { return files; }
            // Every assignment notifies, even of the same array, and null is replaced by an empty
            // array.
            set { files = value ?? new JsonArray(); NotifyPropertyChanged(nameof(Files)); }
        }

        private int fileCount;
        public int FileCount
        {
            get { return fileCount; }
            set { if (fileCount != value) { fileCount = value; NotifyPropertyChanged(nameof(FileCount)); } }
        }

        private string coverObject = "";
        public string CoverObject
        {
            get { return coverObject; }
            set { if (coverObject != value) { coverObject = value; NotifyPropertyChanged(nameof(CoverObject)); } }
        }

        private ObservableCollection<KanbanDelegateData> delegateList = new ObservableCollection<KanbanDelegateData>();
        public ObservableCollection<KanbanDelegateData> DelegateList
        {
            get { return delegateList; }
            set { delegateList = value ?? new ObservableCollection<KanbanDelegateData>(); NotifyPropertyChanged(nameof(DelegateList)); }
        }

        private ObservableCollection<KanbanCardTag> tagList = new ObservableCollection<KanbanCardTag>();
        public ObservableCollection<KanbanCardTag> TagList
        {
            get { return tagList; }
            // Replacing the list does not recompute TagCount; it keeps its old value until it is
            // set on its own.
            set { tagList = value ?? new ObservableCollection<KanbanCardTag>(); NotifyPropertyChanged(nameof(TagList)); }
        }

        private int tagCount;
        public int TagCount
        {
            get { return tagCount; }
            set { if (tagCount != value) { tagCount = value; NotifyPropertyChanged(nameof(TagCount)); } }
        }

        /// <summary>
        /// Neither constructor fills the checklist counts or their text, so they stay 0 and empty
        /// until set from outside.
        /// </summary>
        private int totalCheckListCount;
        public int TotalCheckListCount
        {
            get { return totalCheckListCount; }
            set { if (totalCheckListCount != value) { totalCheckListCount = value; NotifyPropertyChanged(nameof(TotalCheckListCount)); } }
        }

        private int checkedCheckListCount;
        public int CheckedCheckListCount
        {
            get { return checkedCheckListCount; }
            set { if (checkedCheckListCount != value) { checkedCheckListCount = value; NotifyPropertyChanged(nameof(CheckedCheckListCount)); } }
        }

        private string checkListCountText = "";
        public string CheckListCountText
        {
            get { return checkListCountText; }
            set { if (checkListCountText != value) { checkListCountText = value; NotifyPropertyChanged(nameof(CheckListCountText)); } }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set { if (isSelected != value) { isSelected = value; NotifyPropertyChanged(nameof(IsSelected)); } }
        }

        private bool hasCover;
        public bool HasCover
        {
            get { return hasCover; }
            set { if (hasCover != value) { hasCover = value; NotifyPropertyChanged(nameof(HasCover)); } }
        }

        private bool hasDelegate;
        public bool HasDelegate
        {
            get { return hasDelegate; }
            set { if (hasDelegate != value) { hasDelegate = value; NotifyPropertyChanged(nameof(HasDelegate)); } }
        }

        /// <summary>
        /// HasCover is not tied to CoverObject and changes only when this runs; a non-empty cover
        /// name makes it true.
        /// </summary>
        public void SetFilesView()
        {
            HasCover = CoverObject.Length > 0;
        }

        /// <summary>
        /// SetThumb runs on every delegate first; HasDelegate then follows the list size and is
        /// false for an empty list.
        /// </summary>
        public void SetDelegateView()
        {
            foreach (KanbanDelegateData member in DelegateList)
            {
                member.SetThumb();
            }
            HasDelegate = DelegateList.Count > 0;
        }
    }
}
