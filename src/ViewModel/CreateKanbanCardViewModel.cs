/*
 * View model for the card creation screen, holding the values the form binds to. Most setters
 * store the value and raise PropertyChanged only when it differs, and several also update a
 * dependent property. The title and content setters enforce length limits and build "n/limit"
 * counters. The title also decides whether the OK button is enabled. CoverPath loads the cover
 * bitmap, and ViewCoverObject sets the cover area height.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;


namespace LorraRex.ViewModel
{
    /// <summary>
    /// カード作成画面のViewModel
    /// 
    /// </summary>
    internal class CreateKanbanCardViewModel : BindableBase
    {
        ObservableCollection<KanbanDelegateData> delegateList;

        ObservableCollection<AppColorData> colorList;

        // 選択されたリストの表示部分
        string inListTxt;
        public string InListTxt
        {
            get { return inListTxt; }
            set
            {
                if (inListTxt != value)
                {
                    inListTxt = value;
                    OnPropertyChanged(nameof(InListTxt));
                }
            }
        }

        string expireTxt;

        /// <summary>
        /// Unlike most setters here, this one raises PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public string ExpireTxt
        {
            get { return expireTxt; }
            set
            {
                expireTxt = value;
                OnPropertyChanged(nameof(ExpireTxt));
            }
        }

        bool overDueDate = false;
        public bool OverDueDate
        {
            get { return overDueDate; }
            set
            {
                if (!overDueDate.Equals(value))
                {
                    overDueDate = value;
                    OnPropertyChanged(nameof(OverDueDate));
                }
            }
        }

        int fileCount = 0;
        public int FileCount
        {
            get { return fileCount; }
            set
            {
                if (!fileCount.Equals(value))
                {
                    fileCount = value;
                    OnPropertyChanged(nameof(FileCount));
                }
            }
        }

        ObservableCollection<EditPostFile> fileList;

        public ObservableCollection<EditPostFile> FileList
        {
            get { return fileList; }
            set
            {
                if (fileList != value)
                {
                    fileList = value;
                    OnPropertyChanged(nameof(FileList));
                    // FileCount is read only when the whole collection is replaced; adding or
                    // removing items inside the collection does not update it.
                    FileCount = fileList.Count;
                }
            }
        }
        ObservableCollection<KanbanCardTag> tagList;
        public ObservableCollection<KanbanCardTag> TagList
        {
            get { return tagList; }
            set
            {
                tagList = value;
                OnPropertyChanged(nameof(TagList));
            }
        }

        /// <summary>
        /// Starts as an empty collection, so CheckItemList is never null before the first
        /// assignment.
        /// </summary>
        ObservableCollection<CheckListItemData> checkItemList = new ObservableCollection<CheckListItemData>();
        int checkItemCount = 0;
        public int CheckItemCount
        {
            get { return checkItemCount; }
            set
            {
                if (!checkItemCount.Equals(value))
                {
                    checkItemCount = value;
                    OnPropertyChanged(nameof(CheckItemCount));
                }
            }
        }
        public ObservableCollection<CheckListItemData> CheckItemList
        {
            get { return checkItemList; }
            set
            {
                if (checkItemList != value)
                {
                    checkItemList = value;
                    OnPropertyChanged(nameof(CheckItemList));
                    // As with FileCount, the count is refreshed only when the collection is
                    // replaced, not when its items change.
                    CheckItemCount = CheckItemList.Count;
                }
            }
        }

        bool isAddNewItem = false;
        public bool IsAddNewItem
        {
            get { return isAddNewItem; }
            set
            {
                if (!isAddNewItem.Equals(value))
                {
                    isAddNewItem = value;
                    OnPropertyChanged(nameof(IsAddNewItem));
                }
            }
        }

        public string AppIcon { get; set; }

        /// <summary>
        /// These are public fields, not bindable properties; the setters read them on each
        /// assignment, so changing a limit affects later checks and the counter text.
        /// </summary>
        public int TitleLimit = 100;
        public int TodoLimit = 100;
        public int ContentLimit = 5000;

        private string viewCoverObject = "";
        public string ViewCoverObject
        {
            get { return viewCoverObject; }
            set
            {
                if (viewCoverObject != value)
                {
                    viewCoverObject = value;

                    // Chooses the cover height from the string length: "" gives 0, "ab" gives 56,
                    // and "abc" gives 120.
                    if (ViewCoverObject != "")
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

        int coverHeight = 0;
        public int CoverHeight
        {
            get { return coverHeight; }
            set
            {
                if (!coverHeight.Equals(value))
                {
                    coverHeight = value;
                    OnPropertyChanged(nameof(CoverHeight));
                }
            }
        }

        string coverPath = "";

        public BitmapImage CoverImg { get; set; } = null;

        public string CoverPath
        {
            get { return coverPath; }
            set
            {
                if (coverPath != value)
                {
                    // An empty path clears the image instead of loading one.
                    if (value == "")
                    {
                        CoverImg = null;
                    }
                    else
                    {
                        // "/img/card.png" is passed to GetBitmapImage alongside the path.
                        CoverImg = DataManager.GetInstance().GetBitmapImage(value, "/img/card.png", 0);
                    }

                    coverPath = value;
                    OnPropertyChanged(nameof(CoverPath));
                    // CoverImg is an auto-property with no notification of its own, so its change
                    // is announced here together with CoverPath.
                    OnPropertyChanged(nameof(CoverImg));
                }
            }
        }

        string titleTxt = "";

        public string TitleTxt
        {
            get { return titleTxt; }
            set
            {
                if (titleTxt != value)
                {

                    // An over-limit value is dropped without changing the stored title or raising
                    // PropertyChanged; with TitleLimit 100, a 101-character value is ignored.
                    if (value.Length > TitleLimit)
                    {
                        return;
                    }

                    titleTxt = value;

                    // An empty title clears the counter and disables OK.
                    if (titleTxt == "")
                    {
                        TitleCount = "";
                        BtnOkEnabled = false;
                    }
                    else
                    {
                        // A whitespace-only title keeps its counter but cannot be submitted; "   "
                        // gives TitleCount "3/100" and BtnOkEnabled false.
                        if (titleTxt.Trim() == "")
                        {
                            BtnOkEnabled = false;
                        }
                        else
                        {
                            BtnOkEnabled = true;
                        }
                        // For example, "abc" produces "3/100".
                        TitleCount = titleTxt.Length + "/" + TitleLimit;
                    }

                    OnPropertyChanged(nameof(TitleTxt));

                }
            }
        }

        string titleCount = "";
        public string TitleCount
        {
            get { return titleCount; }
            set
            {
                if (titleCount != value)
                {
                    titleCount = value;
                    OnPropertyChanged(nameof(TitleCount));
                }
            }
        }

        string contentTxt = "";

        public string ContentTxt
        {
            get { return contentTxt; }
            set
            {
                if (contentTxt != value)
                {

                    // Same rule as the title: a value longer than ContentLimit (5000) is silently
                    // ignored.
                    if (value.Length > ContentLimit)
                    {
                        return;
                    }

                    contentTxt = value;

                    if (contentTxt == "")
                    {
                        ContentCount = "";
                    }
                    else
                    {
                        // Content never affects BtnOkEnabled; only the counter text is updated,
                        // for example "hello" gives "5/5000".
                        ContentCount = contentTxt.Length + "/" + ContentLimit;
                    }

                    OnPropertyChanged(nameof(ContentTxt));

                }
            }
        }

        string contentCount = "";
        public string ContentCount
        {
            get { return contentCount; }
            set
            {
                if (contentCount != value)
                {
                    contentCount = value;
                    OnPropertyChanged(nameof(ContentCount));
                }
            }
        }

        string alertMsg = "";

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

        bool btnOkEnabled = false;

        public bool BtnOkEnabled
        {
            get { return btnOkEnabled; }
            set
            {
                if (!btnOkEnabled.Equals(value))
                {
                    btnOkEnabled = value;
                    OnPropertyChanged(nameof(BtnOkEnabled));
                }
            }
        }

        /// <summary>
        /// These setters raise PropertyChanged on every assignment, even when the same collection
        /// is assigned again.
        /// </summary>
        public ObservableCollection<KanbanDelegateData> DelegateList { get => delegateList; set { delegateList = value; OnPropertyChanged(nameof(DelegateList)); } }
        public ObservableCollection<AppColorData> ColorList { get => colorList; set { colorList = value; OnPropertyChanged(nameof(ColorList)); } }

        /// <summary>
        /// Only the icon name is set here; the lists and texts are filled through their setters
        /// after construction.
        /// </summary>
        public CreateKanbanCardViewModel()
        {
            AppIcon = AppUtil.GetAppIconName();
        }
    }
}
