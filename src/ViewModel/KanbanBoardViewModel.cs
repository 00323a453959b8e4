/*
 * Holds the bindable state for a Kanban board window: the board list, activity log, window flags,
 * alert text, filter mode and a search panel. Most scalar setters raise PropertyChanged only when
 * the value differs, while collection setters always raise it, so assigning even the same instance
 * makes bindings re-read it. Search runs through WPF default collection views.
 * SetSearchDataDescriptions puts SearchFilter on KanbanSearchList, and SetSearchTagDescriptions
 * puts SearchLabelFilter on an entry's LabelList. Each change to SearchText refreshes the outer
 * view, and its filter then refreshes the nested label views.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Data;
using LorraRex.DB.Data;

namespace LorraRex.ViewModel
{
    class KanbanBoardViewModel : BindableBase
    {
        // KanbanSearchData.SearchDataType: the kinds SearchDataTemplateSelector shows (0 card, 1 period, 2 tag, 4 its label list) and the typed text (3)
        public enum EnumSearchData
        {
            CARD = 0,
            PERIOD = 1,
            LABEL = 2,
            TEXT = 3,
            LABELTITLE = 4
        }

        /// <summary>
        /// An auto-property with no change notification, so bindings do not see values assigned
        /// after they first read it.
        /// </summary>
        public string RoomTitle { get; set; } = "";

        public enum EnumFilterMode
        {
            Union,
            Intersect
        }

        public KanbanBoardViewModel()
        {
            // AppIcon raises no change notification, so it is set here before any binding reads
            // it.
            AppIcon = "BellOn.ico";
        }

        private string titleTxt;
        public string TitleTxt
        {
            get => titleTxt;
            set
            {
                if (titleTxt != value) { titleTxt = value; OnPropertyChanged(nameof(TitleTxt)); }
            }
        }

        private ObservableCollection<KanbanBoardData> kanbanBoardList;
        public ObservableCollection<KanbanBoardData> KanbanBoardList
        {
            get => kanbanBoardList;
            set
            {
                // There is no equality check, so assigning the same collection still raises
                // PropertyChanged and bound lists re-read it.
                kanbanBoardList = value;
                OnPropertyChanged(nameof(KanbanBoardList)); 
            }
        }

        private string kanbanBackground;
        public string KanbanBackground
        {
            get => kanbanBackground;
            set
            {
                if (kanbanBackground != value) { kanbanBackground = value; OnPropertyChanged(nameof(KanbanBackground)); }
            }
        }

        private bool showActivity;
        public bool ShowActivity
        {
            get => showActivity;
            set
            {
                if (showActivity != value) { showActivity = value; OnPropertyChanged(nameof(showActivity)); }
            }
        }

        private ObservableCollection<KanbanCardDetailData> kanbanLogs;
        public ObservableCollection<KanbanCardDetailData> KanbanLogs
        {
            get => kanbanLogs;
            set
            {
                kanbanLogs = value;
                OnPropertyChanged(nameof(KanbanLogs));
            }
        }

        private bool hasUnreadKanban;
        public bool HasUnreadKanban
        {
            get => hasUnreadKanban;
            set
            {
                if (hasUnreadKanban != value) { hasUnreadKanban = value; OnPropertyChanged(nameof(HasUnreadKanban)); }
            }
        }

        private bool isSearchMode = false;
        public bool IsSearchMode
        {
            get => isSearchMode;
            set
            {
                if (isSearchMode != value) { isSearchMode = value; OnPropertyChanged(nameof(IsSearchMode)); }
            }
        }

        private bool showSearchPanel = false;
        public bool ShowSearchPanel
        {
            get => showSearchPanel;
            set
            {
                if (showSearchPanel != value) { showSearchPanel = value; OnPropertyChanged(nameof(ShowSearchPanel)); }
            }
        }

        private bool isKanbanViewer;
        public bool IsKanbanViewer
        {
            get => isKanbanViewer;
            set
            {
                if (isKanbanViewer != value) { isKanbanViewer = value; OnPropertyChanged(nameof(IsKanbanViewer)); }
            }
        }

        #region Search

        private string searchText;
        public string SearchText
        {
            get => searchText;
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    // Re-runs the filter on the default view of the current KanbanSearchList,
                    // which only narrows the list once SetSearchDataDescriptions has attached
                    // SearchFilter. For example, "bug" keeps a card titled "Fix Bug" because the
                    // case-insensitive IndexOf returns 4.
                    CollectionViewSource.GetDefaultView(KanbanSearchList).Refresh();
                }
            }
        }

        /// <summary>
        /// Starts non-null so that SearchText's setter has a collection to get a view of. A
        /// replaced collection gets a new default view without the filter, so
        /// SetSearchDataDescriptions has to run again.
        /// </summary>
        private ObservableCollection<KanbanSearchData> kanbanSearchList = new ObservableCollection<KanbanSearchData>();
        public ObservableCollection<KanbanSearchData> KanbanSearchList
        {
            get => kanbanSearchList;
            set
            {
                kanbanSearchList = value;
                OnPropertyChanged(nameof(KanbanSearchList));
            }
        }
        private ObservableCollection<object> searchDataList = new ObservableCollection<object>();
        public ObservableCollection<object> SearchDataList
        {
            get => searchDataList;
            set
            {
                searchDataList = value;
                OnPropertyChanged(nameof(SearchDataList));
            }
        }

        private ObservableCollection<object> searchSelectedList = new ObservableCollection<object>();
        public ObservableCollection<object> SearchSelectedList
        {
            get => searchSelectedList;
            set
            {
                searchSelectedList = value;

                OnPropertyChanged(nameof(SearchSelectedList));
            }
        }

        /// <summary>
        /// The filter sits on the collection's shared default view, so every control bound to
        /// KanbanSearchList without its own view sees the same filtering.
        /// </summary>
        public void SetSearchDataDescriptions()
        {
            CollectionViewSource.GetDefaultView(KanbanSearchList).Filter = SearchFilter;
        }

        /// <summary>
        /// SearchFilter refreshes a LabelList view only for entries of type 4, so this filter
        /// follows typing only when it is attached to such an entry.
        /// </summary>
        public void SetSearchTagDescriptions(KanbanSearchData labelSearchData)
        {
            CollectionViewSource.GetDefaultView(labelSearchData.LabelList).Filter = SearchLabelFilter;
        }

        /// <summary>
        /// Null or empty text shows every item. Otherwise a KanbanCardTag passes only if its Title
        /// contains the text, ignoring case, so "bug" keeps "Debug" and hides "Design". Any other
        /// item type is hidden.
        /// </summary>
        private bool SearchLabelFilter(object item)
        {
            if (string.IsNullOrEmpty(searchText))
                return true;
            else
            {
                if (item is KanbanCardTag)
                {
                    KanbanCardTag tag = item as KanbanCardTag;
                    return (tag.Title.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                return false;
            }
        }

        private bool SearchFilter(object item)
        {
            // With no text every entry stays, but type 4 label views are still refreshed, so tags
            // hidden by an earlier search come back when the box is cleared.
            if (string.IsNullOrEmpty(searchText))
            {
                if (item is KanbanSearchData)
                {
                    KanbanSearchData data = item as KanbanSearchData;
                    if (data.SearchDataType == 4) CollectionViewSource.GetDefaultView(data.LabelList).Refresh();
                }
                return true;
            }   
            else
            {
                if (item is KanbanSearchData)
                {
                    KanbanSearchData data = item as KanbanSearchData;
                    // SearchText's setter refreshes only the outer view, so this line carries that
                    // refresh down into the nested tag list.
                    if (data.SearchDataType == 4) CollectionViewSource.GetDefaultView(data.LabelList).Refresh();

                    // LABEL and LABELTITLE entries always pass, so the tag group stays visible
                    // while SearchLabelFilter narrows its LabelList. CARD, PERIOD and TEXT entries
                    // pass only when SearchTitle contains the text, so "week" hides a period
                    // titled "Today".
                    return (data.SearchDataType == (int)EnumSearchData.LABEL)
                        || (data.SearchDataType == (int)EnumSearchData.LABELTITLE)
                        || (data.SearchTitle.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                return false;
            }
        }

        #endregion

        private bool favorite;
        public bool Favorite
        {
            get => favorite;
            set
            {
                if (favorite != value) { favorite = value; OnPropertyChanged(nameof(Favorite)); }
            }
        }

        private bool isMaximized;
        public bool IsMaximized
        {
            get => isMaximized;
            set
            {
                if (isMaximized != value) { isMaximized = value; OnPropertyChanged(nameof(IsMaximized)); }
            }
        }

        public string AppIcon { get; set; }

        private string alertMsg = "";
        public string AlertMsg
        {
            get => alertMsg;
            set
            {
                if (alertMsg != value) { alertMsg = value; OnPropertyChanged(nameof(AlertMsg)); }
            }
        }

        /// <summary>
        /// Field initializers run before the constructor, so Application.Current must exist and
        /// hold the mainFilterUnion resource when this view model is created. The starting text
        /// matches FilterMode's Union default.
        /// </summary>
        private string strFilterMode = System.Windows.Application.Current.Resources["mainFilterUnion"].ToString();
        public string StrFilterMode
        {
            get => strFilterMode;
            set
            {
                if (strFilterMode != value) { strFilterMode = value; OnPropertyChanged(nameof(StrFilterMode)); }
            }
        }
        /// <summary>
        /// This has no notification and no link to StrFilterMode, so code that switches modes sets
        /// both to keep the label and the mode in step.
        /// </summary>
        public EnumFilterMode FilterMode { get; set; } = EnumFilterMode.Union;
    }
}
