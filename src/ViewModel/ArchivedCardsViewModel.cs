/*
 * Holds the bindable state for the archived-cards view: a title, the archived card list, a
 * background string, multi-select state and search state. Each setter stores a new value and
 * raises OnPropertyChanged only when that value differs from the current one. Two setters also
 * derive another property: assigning ArchivedCardsList recomputes SearchEmpty from the list size
 * and SearchMode, and assigning SearchText recomputes ShowCancelSearch. These derived values are
 * set only at assignment, so SearchMode must already hold its final value before a result list is
 * assigned.
 */
using System.Collections.ObjectModel;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel;

internal class ArchivedCardsViewModel : BindableBase
{
    private string titleTxt;
    private ObservableCollection<KanbanCardData> archivedCardsList;
    private string kanbanBackground;

    public ArchivedCardsViewModel()
    {
        // AppIcon is a plain auto-property that raises no change notification, so its value is
        // fixed here in the constructor.
        AppIcon = ImageUtil.GetAppIconT2();   
    }
    
    public string TitleTxt
    {
        get
        {
            return titleTxt;
        }
        set
        {
            if (titleTxt != value)
            {
                titleTxt = value;
                OnPropertyChanged(nameof(TitleTxt));
            }
        }
    }
    
    public ObservableCollection<KanbanCardData> ArchivedCardsList
    {
        get
        {
            return archivedCardsList;
        }
        set
        {
            if (archivedCardsList != value)
            {
                archivedCardsList = value;
                // SearchEmpty is computed once per assignment. It is not updated when items are
                // later added to or removed from the same collection, or when SearchMode changes
                // afterwards. For example, SearchMode true with an empty list gives SearchEmpty
                // true, while SearchMode false with an empty list gives false. The assigned list
                // must not be null, because its Count is read.
                if(archivedCardsList.Count <= 0 && SearchMode)
                {
                    SearchEmpty = true;
                }
                else
                {
                    SearchEmpty = false;
                }
                OnPropertyChanged(nameof(ArchivedCardsList));
            }
        }
    }

    public string KanbanBackground
    {
        get
        {
            return kanbanBackground;
        }
        set
        {
            if (kanbanBackground != value)
            {
                kanbanBackground = value;
                OnPropertyChanged(nameof(KanbanBackground));
            }
        }
    }
    
    public string AppIcon { get; set; }
    
    private bool multiSelect = false;
    public bool MultiSelect
    {
        get { return multiSelect; }
        set
        {
            if (multiSelect != value)
            {
                multiSelect = value;
                OnPropertyChanged(nameof(MultiSelect));
            }
        }
    }
    
    /// <summary>
    /// -1 is the starting value and is also the value that the parameterless CancelMultiSelect
    /// restores.
    /// </summary>
    private int multiMode = -1;
    public int MultiMode
    {
        get { return multiMode; }
        set
        {
            if (multiMode != value)
            {
                multiMode = value;
                OnPropertyChanged(nameof(MultiMode));
            }
        }
    }

    private string textBtnOK = "";
    public string TextBtnOK
    {
        get { return textBtnOK; }
        set
        {
            if (textBtnOK != value)
            {
                textBtnOK = value;
                OnPropertyChanged(nameof(TextBtnOK));
            }
        }
    }
    
    /// <summary>
    /// Leaves multi-select, returns MultiMode to -1 and clears the OK button text.
    /// </summary>
    public void CancelMultiSelect()
    {
        MultiSelect = false;
        MultiMode = -1;
        
        textBtnOK = "";
    }

    private bool windowCanRun = true;
    public bool WindowCanRun 
    {
        get { return windowCanRun; }
        set
        {
            if (windowCanRun != value)
            {
                windowCanRun = value;
                OnPropertyChanged(nameof(WindowCanRun));
            }
        }
    }
    
    private bool kanbanViewer = false;
    
    public bool KanbanViewer
    {
        get { return kanbanViewer; }
        set
        {
            if (kanbanViewer != value)
            {
                kanbanViewer = value;
                OnPropertyChanged(nameof(KanbanViewer));
            }
        }
    }
    
    private string searchText = "";
    public string SearchText
    {
        get { return searchText; }
        set
        {
            if (searchText != value)
            {
                searchText = value;
                // ShowCancelSearch follows whether any text is entered: "" gives false and "a"
                // gives true. The value must not be null, because its Length is read.
                ShowCancelSearch = searchText.Length > 0;
                OnPropertyChanged(nameof(SearchText));
            }
        }
    }

    private bool showCancelSearch = false;
    public bool ShowCancelSearch
    {
        get { return showCancelSearch; }
        set
        {
            if (showCancelSearch != value)
            {
                showCancelSearch = value;
                OnPropertyChanged(nameof(ShowCancelSearch));
            }
        }
    }

    private bool isSearching = false;
    
    public bool IsSearching
    {
        get { return isSearching; }
        set
        {
            if (isSearching != value)
            {
                isSearching = value;
                OnPropertyChanged(nameof(IsSearching));
            }
        }
    }
    
    private bool searchMode = false;
    public bool SearchMode
    {
        get { return searchMode; }
        set
        {
            if (searchMode != value)
            {
                searchMode = value;
                OnPropertyChanged(nameof(SearchMode));
            }
        }
    }
    
    private bool searchEmpty = false;

    public bool SearchEmpty
    {
        get { return searchEmpty; }
        set
        {
            if (searchEmpty != value)
            {
                searchEmpty = value;
                OnPropertyChanged(nameof(SearchEmpty));
            }
        }
    }
    
    /// <summary>
    /// Behaves like the parameterless overload, except that MultiMode is left at 6 instead of -1.
    /// </summary>
    public void CancelMultiSelect(int value)
    {
        MultiSelect = false;
        MultiMode = 6;
        
        textBtnOK = "";
    }
}
