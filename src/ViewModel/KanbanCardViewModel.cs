using System;
using System.Collections.ObjectModel;
using log4net.Plugin;
using System.Text.Json.Nodes;

using LorraRex.Data;
using LorraRex.DB.Data;

using LorraRex.Util;
using System.Windows.Media.Imaging;
using LorraRex.DB;
using System.Linq;
using System.Windows;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Setters that compare before assigning raise a notification only on a real change; the
    /// collection and string setters without that check notify on every assignment.
    /// </summary>
    class KanbanCardViewModel : BindableBase
    {

        /// <summary>
        /// These three ids fill the placeholders of Constants.KEY_KANBAN_DRAFT, so they must be set
        /// before GetDraft or SaveDraft builds a key; left at zero, every card shares the same key.
        /// </summary>
        public long KanbanId = 0;
        public long BoardId = 0;
        public long CardId = 0;

        public enum CardDraftType
        {
            Title,
            Content,
            Todo,
            Reply
        }
        public JsonObject Draft = null;
        private bool HaveDraft = false;

        /// <summary>
        /// Deep copy of the draft as it was read from storage; SaveDraft passes whether it is
        /// non-null as the first argument of SetDraft and uses it to decide whether an emptied
        /// draft must be deleted.
        /// </summary>
        private JsonObject OriDraft = null;

        public KanbanCardViewModel()
        {
            AppIcon = "APP_ICON_PLACEHOLDER";
        }

        //--------------------- binding variable ---------------------//
        private ObservableCollection<KanbanCardDetailData> kanbanCardDetailMessages;
        /// <summary>
        /// GetDraft treats element 0 of this collection as the card itself, reading its ModifyTime
        /// and CheckItemList, so it must hold at least one item before the draft is loaded.
        /// </summary>
        public ObservableCollection<KanbanCardDetailData> KanbanCardDetailMessages
        {
            get => kanbanCardDetailMessages;
            set
            {
                kanbanCardDetailMessages = value;
                OnPropertyChanged(nameof(KanbanCardDetailMessages));
            }
        }


        private ObservableCollection<KanbanDelegateData> delegateList;
        public ObservableCollection<KanbanDelegateData> DelegateList
        {
            get => delegateList;
            set
            {
                delegateList = value;
                OnPropertyChanged(nameof(DelegateList));

            }
        }

        private ObservableCollection<AppColorData> colorList;
        public ObservableCollection<AppColorData> ColorList
        {
            get => colorList;
            set
            {
                colorList = value;
                OnPropertyChanged(nameof(ColorList));
            }
        }

        private string titleTxt;
        public string TitleTxt
        {
            get { return titleTxt; }
            set
            {
                titleTxt = value;
                OnPropertyChanged(nameof(TitleTxt));
            }
        }

        private string expireTxt;
        public string ExpireTxt
        {
            get { return expireTxt; }
            set
            {
                expireTxt = value;
                OnPropertyChanged(nameof(ExpireTxt));
            }
        }
        private bool canReply = false;
        /// <summary>
        /// Driven by the Auth and IsArchived setters; it is also settable directly, and either
        /// setter can later overwrite a direct value.
        /// </summary>
        public bool CanReply
        {
            get { return canReply; }
            set
            {
                if (canReply != value)
                {
                    canReply = value;
                    OnPropertyChanged(nameof(CanReply));
                }
            }
        }
        private int auth = 0;
        /// <summary>
        /// A value below 2 always disables replying; 2 or more enables it unless the card is
        /// archived. For example, Auth 3 on a card that is not archived gives CanReply true, and
        /// Auth 1 gives false regardless of archiving.
        /// </summary>
        public int Auth
        {
            get { return auth; }
            set
            {
                if (auth != value)
                {
                    auth = value;
                    if (auth < 2)
                        CanReply = false;
                    else {
                        if (IsArchived == false)
                            CanReply = true;
                    }
                    OnPropertyChanged(nameof(Auth));
                }
            }
        }
        private bool isArchived = false;
        /// <summary>
        /// Archiving always forces CanReply to false, but unarchiving turns it back on only when
        /// Auth equals exactly 2, so a card with Auth 3 keeps CanReply false after being
        /// unarchived.
        /// </summary>
        public bool IsArchived
        {
            get { return isArchived; }
            set
            {
                if (isArchived != value)
                {
                    isArchived = value;
                    if (isArchived == true)
                        CanReply = false;
                    else {
                        if (Auth == 2)
                            CanReply = true;
                    }
                    OnPropertyChanged(nameof(IsArchived));
                }
            }
        }
        private bool useAtSign = false;
        public bool UseAtSign
        {
            get { return useAtSign; }
            set
            {
                if (useAtSign != value)
                {
                    useAtSign = value;
                    OnPropertyChanged(nameof(UseAtSign));
                }
            }
        }
        private int fileCount = 0;
        public int FileCount
        {
            get { return fileCount; }
            set
            {
                if (fileCount != value)
                {
                    fileCount = value;
                    OnPropertyChanged(nameof(FileCount));
                }
            }
        }

        private ObservableCollection<EditPostFile> fileList;
        /// <summary>
        /// Assigning a different collection also copies its Count into FileCount, so a null value
        /// throws at that read; items later added to the same collection do not update FileCount.
        /// </summary>
        public ObservableCollection<EditPostFile> FileList
        {
            get { return fileList; }
            set
            {
                if (fileList != value)
                {
                    fileList = value;
                    OnPropertyChanged(nameof(FileList));
                    FileCount = fileList.Count;
                }
            }
        }
        private ObservableCollection<KanbanCardTag> tagList;
        public ObservableCollection<KanbanCardTag> TagList
        {
            get { return tagList; }
            set
            {
                tagList = value;
                OnPropertyChanged(nameof(TagList));
            }
        }
        public BitmapImage CoverImg { get; set; } = null;

        private string coverPath = "";
        /// <summary>
        /// An empty path clears CoverImg, and any other path loads the bitmap through DataManager.
        /// The notifications raised are for FileCount and FileList, and CoverImg is a plain
        /// auto-property that raises none itself.
        /// </summary>
        public string CoverPath
        {
            get { return coverPath; }
            set
            {
                if (coverPath != value)
                {
                    if (value == "")
                    {
                        CoverImg = null;
                    }
                    else
                    {
                        CoverImg = DataManager.GetInstance().GetBitmapImage(value);
                    }
                    coverPath = value;
                    OnPropertyChanged(nameof(FileCount));
                    OnPropertyChanged(nameof(FileList));
                }
            }
        }

        private string viewCoverObject = "";
        /// <summary>
        /// The cover height follows the string: empty or "[]" gives 0, and longer than two
        /// characters gives 120. Any other short string gives 56, so "[1]" (three characters)
        /// yields 120 and "ab" yields 56.
        /// </summary>
        public string ViewCoverObject
        {
            get { return viewCoverObject; }
            set
            {
                if (viewCoverObject != value)
                {
                    viewCoverObject = value;
                    if (ViewCoverObject != "" && ViewCoverObject != "[]")
                    {
                        if (ViewCoverObject.Length > 2)
                        {
                            CoverHeight = 120;
                        }
                        else
                        {
                            CoverHeight = 56;
                        }
                    }
                    else
                    {
                        CoverHeight = 0;
                    }
                    OnPropertyChanged(nameof(ViewCoverObject));
                }
            }
        }

        private int coverHeight = 0;
        public int CoverHeight
        {
            get { return coverHeight; }
            set
            {
                if (coverHeight != value)
                {
                    coverHeight = value;
                    OnPropertyChanged(nameof(CoverHeight));
                }
            }
        }

        private string windowTitle = "";
        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                if (windowTitle != value)
                {
                    windowTitle = value;
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }

        private bool isMaximized = false;
        public bool IsMaximized
        {
            get { return isMaximized; }
            set
            {
                if (isMaximized != value)
                {
                    isMaximized = value;
                    OnPropertyChanged(nameof(IsMaximized));
                }
            }
        }

        public string AppIcon { get; set; }

        /// <summary>
        /// Maximum length accepted by EditingTitle, and the denominator of the TitleDraftCount
        /// text.
        /// </summary>
        public int TitleLimit = 100;
        private string titleDraft = "";
        public string TitleDraft
        {
            get { return titleDraft; }
            set
            {
                if (titleDraft != value)
                {
                    titleDraft = value;
                    OnPropertyChanged(nameof(TitleDraft));
                }
            }
        }

        private string editingTitle = "";
        /// <summary>
        /// A value longer than TitleLimit is ignored without notice, leaving the previous text and
        /// counter unchanged. Accepted text updates the counter first, so a 12-character title
        /// shows "12/100". A null value throws when its Length is read.
        /// </summary>
        public string EditingTitle
        {
            get { return editingTitle; }
            set
            {
                if (editingTitle != value)
                {
                    if (value.Length > TitleLimit)
                    {
                    }
                    else
                    {
                        editingTitle = value;
                        TitleDraftCount = editingTitle.Length.ToString() + "/" + TitleLimit.ToString(); ;
                        OnPropertyChanged(nameof(EditingTitle));
                    }
                }
            }
        }
        private string titleDraftCount = "";
        public string TitleDraftCount
        {
            get { return titleDraftCount; }
            set
            {
                if (titleDraftCount != value)
                {
                    titleDraftCount = value;
                    OnPropertyChanged(nameof(TitleDraftCount));
                }
            }
        }

        /// <summary>
        /// Maximum length accepted by EditingContent, and the denominator of ContentDraftCount.
        /// </summary>
        public int ContentLimit = 5000;
        private string contentDraft = "";
        public string ContentDraft
        {
            get { return contentDraft; }
            set
            {
                if (contentDraft != value)
                {
                    contentDraft = value;
                    OnPropertyChanged(nameof(ContentDraft));
                }
            }
        }

        private string editingContent = "";
        /// <summary>
        /// Same rule as EditingTitle with ContentLimit: text over 5000 characters is dropped, and
        /// accepted text sets the counter, such as "5000/5000" at the limit.
        /// </summary>
        public string EditingContent
        {
            get { return editingContent; }
            set
            {
                if (editingContent != value)
                {
                    if (value.Length > ContentLimit)
                    {
                    }
                    else
                    {
                        editingContent = value;
                        ContentDraftCount = editingContent.Length.ToString() + "/" + ContentLimit.ToString();
                        OnPropertyChanged(nameof(EditingContent));
                    }
                }
            }
        }
        private string contentDraftCount = "";
        public string ContentDraftCount
        {
            get { return contentDraftCount; }
            set
            {
                if (contentDraftCount != value)
                {
                    contentDraftCount = value;
                    OnPropertyChanged(nameof(ContentDraftCount));
                }
            }
        }

        public JsonArray TodoDraft = new JsonArray();

        private string alertMsg = "";
        public string AlertMsg
        {
            get { return alertMsg; }
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged(nameof(AlertMsg));
                }
            }
        }
        private bool showAlertIcon = false;
        public bool ShowAlertIcon
        {
            get { return showAlertIcon; }
            set
            {
                if (showAlertIcon != value)
                {
                    showAlertIcon = value;
                    OnPropertyChanged(nameof(ShowAlertIcon));
                }
            }
        }
        private string reply = "";
        /// <summary>
        /// Text over 5000 characters is cut by assigning its first 5000 back to Reply. That second
        /// pass takes the else branch and raises the notification, so a 5200-character paste ends
        /// as 5000 characters.
        /// </summary>
        public string Reply
        {
            get { return reply; }
            set
            {
                if (reply != value)
                {
                    if (value.Length > 5000)
                    {
                        Reply = value.Substring(0, 5000);
                    }
                    else
                    {
                        reply = value;
                        OnPropertyChanged(nameof(Reply));
                    }
                }
            }
        }



        /// <summary>
        /// Default layout widths bound by the view; assigning the same value raises no
        /// notification.
        /// </summary>
        private double rightColumnWidth = 152;
        public double RightColumnWidth
        {
            get { return rightColumnWidth; }
            set
            {
                if (rightColumnWidth != value)
                {
                    rightColumnWidth = value;
                    OnPropertyChanged(nameof(RightColumnWidth));
                }
            }
        }

        private double fileWidth = 454;
        public double FileWidth
        {
            get { return fileWidth; }
            set
            {
                if (fileWidth != value)
                {
                    fileWidth = value;
                    OnPropertyChanged(nameof(FileWidth));
                }
            }
        }




        /// <summary>
        /// Loads the stored draft once and spreads it into the bound properties. Every failure,
        /// such as an empty KanbanCardDetailMessages or malformed JSON, is swallowed by the catch,
        /// leaving whatever was applied up to that point.
        /// </summary>
        public void GetDraft()
        {
            try
            {
                // A draft already held in memory may contain unsaved edits, so it is kept instead
                // of being replaced by the stored copy.
                if (Draft != null && Draft.Count > 0)
                {
                    return;
                }
                var key = string.Format(Constants.KEY_KANBAN_DRAFT, KanbanId, BoardId, CardId);
                string json = DBManager.GetInstance().GetDraft(key);

                // An empty result means no draft is stored for this card.
                if (json == "") return;

                // If the stored text is not a JSON object, Draft becomes null and the Count check
                // below throws into the catch.
                Draft = JsonNode.Parse(json) as JsonObject;

                if (Draft.Count > 0)
                {
                    // Keep a separate copy of the stored state before the reply-clearing step
                    // below edits Draft.
                    OriDraft = Draft.DeepClone() as JsonObject;
                    // The staleness check runs only when the card has a modification time.
                    if (KanbanCardDetailMessages[0].ModifyTime > 0)
                    {
                        var draftTime = CommonUtil.GetLongFromJson(Draft, "time");
                        if (draftTime < KanbanCardDetailMessages[0].ModifyTime)
                        {
                            // clear reply draft
                            var replyDraft = CommonUtil.GetStringFromJson(Draft, "reply");
                            if (replyDraft != "")
                            {
                                Draft.Remove("reply");
                                // If other keys remain, the trimmed draft is written back.
                                // Otherwise the stored row is deleted and both objects are reset,
                                // so nothing is applied to the view.
                                if (Draft.Count > 0)
                                {
                                    SaveDraft();
                                }
                                else
                                {
                                    DBManager.GetInstance().DeleteDraft(key);
                                    Draft = null;
                                    OriDraft = null;
                                    return;
                                }
                            }
                        }
                    }

                    // Only non-empty stored values overwrite the bound properties; a missing or
                    // empty field leaves the current value in place.
                    var titleDraft = CommonUtil.GetStringFromJson(Draft, "title");
                    if (titleDraft != "")
                    {
                        TitleDraft = titleDraft;
                    }
                    var replyDraft2 = CommonUtil.GetStringFromJson(Draft, "reply");
                    if (replyDraft2 != "")
                    {
                        // Assigning through the Reply setter applies its 5000-character cut to the
                        // stored text as well.
                        Reply = replyDraft2;
                    }

                    var contentDraft = CommonUtil.GetStringFromJson(Draft, "content");
                    if (contentDraft != "")
                    {
                        ContentDraft = contentDraft;
                    }

                    var todoDraft = JsonNode.Parse(CommonUtil.GetStringFromJson(Draft, "todo")) as JsonArray;
                    if (todoDraft.Count > 0)
                    {
                        TodoDraft = todoDraft;
                    }

                    foreach (JsonObject todo in TodoDraft)
                    {
                        foreach (CheckListItemData cl in KanbanCardDetailMessages[0].CheckItemList)
                        {
                            if ((long)todo["id"] == cl.ItemId)
                            {
                                if (todo["draft"].ToString() != "")
                                    cl.Draft = todo["draft"].ToString();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Writes through the indexer, and if that throws, falls back to Add; the long and
        /// JsonArray overloads below follow the same pattern.
        /// </summary>
        private void TrySetDraftValue(string property, string value)
        {
            try
            {
                Draft[property] = value;
            }
            catch (Exception)
            {
                // draft file is reset, don't have this property
                Draft.Add(property, value);
            }
        }

        private void TrySetDraftValue(string property, long value)
        {
            try
            {
                Draft[property] = value;
            }
            catch (Exception)
            {
                // draft file is reset, don't have this property
                Draft.Add(property, value);
            }
        }

        private void TrySetDraftValue(string property, JsonArray value)
        {
            try
            {
                Draft[property] = value;
            }
            catch (Exception)
            {
                // draft file is reset, don't have this property
                Draft.Add(property, value);
            }
        }

        // this function can use for chat and to do list
        public void changeDraft(CardDraftType type, string value, long serverTime = 0, long todoId = -1)
        {
            // Creating the object here lets edits start on a card that had no stored draft;
            // nothing is persisted until SaveDraft runs.
            if (Draft == null) Draft = new JsonObject();
            // Whitespace-only input is treated as empty, so "   " removes the field instead of
            // storing blanks.
            value = value.Trim() == "" ? "" : value;
            switch (type)
            {
                // A non-empty title is stored, and "time" is updated only when a positive
                // serverTime is given. Clearing the title leaves any existing "time" entry in
                // place.
                case CardDraftType.Title:
                    if (value != "")
                    {
                        TrySetDraftValue("title", value);
                        if (serverTime > 0)
                        {
                            TrySetDraftValue("time", serverTime);
                        }
                    }
                    else
                    {
                        Draft.Remove("title");
                    }
                    break;
                case CardDraftType.Content:
                    if (value != "")
                    {
                        TrySetDraftValue("content", value);
                        if (serverTime > 0)
                        {
                            TrySetDraftValue("time", serverTime);
                        }
                    }
                    else
                    {
                        Draft.Remove("content");
                    }
                    break;
                case CardDraftType.Todo:
                    if (todoId >= 0)
                    {
                        JsonObject t = new JsonObject();
                        // Ids are compared by their string forms, so item 7 matches a stored id
                        // that prints as "7".
                        if (TodoDraft != null && TodoDraft.Count > 0)
                        {
                            try
                            {
                                var todo = TodoDraft.Where(x => x["id"].ToString() == todoId.ToString()).FirstOrDefault();
                                if (todo != null)
                                {
                                    if (value != "")
                                    {
                                        todo["draft"] = value;
                                        TrySetDraftValue("todo", TodoDraft);
                                    }
                                    else
                                    {
                                        TodoDraft.Remove(todo);
                                        TrySetDraftValue("todo", TodoDraft);
                                    }
                                }
                                else
                                {
                                    // An unknown id is added only when there is text; clearing an
                                    // id that has no entry does nothing.
                                    if (value != "")
                                    {
                                        // add new todo
                                        t.Add("id", todoId);
                                        t.Add("draft", value);
                                        TodoDraft.Add(t);
                                        TrySetDraftValue("todo", TodoDraft);
                                        if (serverTime > 0)
                                        {
                                            TrySetDraftValue("time", serverTime);
                                        }
                                    }
                                }

                                if (TodoDraft.Count > 0)
                                {
                                    if (serverTime > 0)
                                    {
                                        TrySetDraftValue("time", serverTime);
                                    }
                                }
                                else
                                {
                                    Draft.Remove("todo");
                                }
                            }
                            catch (Exception)
                            {

                            }
                        }
                        else
                        {
                            if (value != "")
                            {
                                // add new todo
                                t.Add("id", todoId);
                                t.Add("draft", value);
                                TodoDraft.Add(t);
                                TrySetDraftValue("todo", TodoDraft);
                                if (serverTime > 0)
                                {
                                    TrySetDraftValue("time", serverTime);
                                }
                            }
                        }
                    }
                    break;
                // Same rule as the title: store non-empty text and refresh "time" when serverTime
                // is positive, or remove "reply" when the text is empty.
                case CardDraftType.Reply:
                    if (value != "")
                    {
                        TrySetDraftValue("reply", value);
                        if (serverTime > 0)
                        {
                            TrySetDraftValue("time", serverTime);
                        }
                    }
                    else
                    {
                        Draft.Remove("reply");
                    }
                    break;
            }
        }

        /// <summary>
        /// Persists or deletes the in-memory draft, swallowing any exception. It does not update
        /// OriDraft, so a draft first created in this session keeps passing false to SetDraft on
        /// later saves.
        /// </summary>
        public void SaveDraft()
        {
            try
            {
                if (Draft == null) return;
                var key = string.Format(Constants.KEY_KANBAN_DRAFT, KanbanId, BoardId, CardId);
                if (Draft.Count > 0 && OriDraft != Draft)
                {
                    // A draft whose only key is "time" holds no user text, so the stored row is
                    // deleted instead of being written; a single key other than "time" makes the
                    // indexer return null and falls through to the write.
                    if (Draft.Count == 1)
                    {
                        if (Draft["time"]!=null)
                        {
                            DBManager.GetInstance().DeleteDraft(key);
                            return;
                        }
                    }
                    // The first argument tells SetDraft whether a stored draft was loaded for this
                    // card.
                    DBManager.GetInstance().SetDraft(OriDraft != null, key, Draft.ToString());
                }
                else if (OriDraft != null && Draft.Count <= 0)
                {
                    // A draft emptied by edits is removed from storage only if one had been
                    // loaded; an empty draft that never existed in storage needs no action.
                    DBManager.GetInstance().DeleteDraft(key);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
