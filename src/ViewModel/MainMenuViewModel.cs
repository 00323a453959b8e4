/*
 * Drives the main menu: the chat list, filtered by tag, plus contacts, enterprise and recommended
 * contacts, filter entries, global search and the user's own profile header. The constructor reads
 * account settings from DataManager and DBManager, fills the lists through InitData, hooks up the
 * DispatcherTimers and subscribes to MqttEvent events before it loads the portrait.
 * SetFilterTagNum narrows AllChatList to the chosen tag and pushes the result, the title and the
 * selection state to bound properties on the dispatcher. FilterTagNum and AllChatList are the
 * state that filtering, titles and the list views all depend on.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using static CommunityToolkit.Mvvm.Messaging.__Internals.dbzi;
using static LorraRex.ViewModel.MainMenuViewModel;

namespace LorraRex.ViewModel
{
    public partial class MainMenuViewModel : BindableBase, IDisposable
        , IRecipient<MainMenuAction>
        , IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
        , IRecipient<EditContactWindowViewModel.EditContactWindowAction>
        , IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>
        , IRecipient<CreateGroupWindowAction>



    {
        /// <summary>
        /// Built once per instance. The grouping and sort keys are fixed property paths resolved
        /// through ro9grkz0.
        /// </summary>
        PropertyGroupDescription groupDescription = new PropertyGroupDescription(ro9grkz0("", "", 2, 13));
        PropertyGroupDescription groupDescription2 = new PropertyGroupDescription(ro9grkz0("", "", 1, 8));
        SortDescription sortDescription1 = new SortDescription(ro9grkz0("", "", 1, 7), ListSortDirection.Ascending);
        SortDescription sortDescription2 = new SortDescription(ro9grkz0("", "", 2, 11), ListSortDirection.Ascending);

        /// <summary>
        /// The chat ordering has two keys: ascending on the first key, then descending on the
        /// second key for entries that tie on the first.
        /// </summary>
        SortDescription chatSortDescription1 = new SortDescription(ro9grkz0("", "", 1, 7), ListSortDirection.Ascending);
        SortDescription chatSortDescription2 = new SortDescription(ro9grkz0("", "", 2, 14), ListSortDirection.Descending);
        SortDescription sortDescription3 = new SortDescription(ro9grkz0("", "", 2, 10), ListSortDirection.Ascending);
        /// <summary>
        /// Search results are sorted ascending on two keys, the second breaking ties in the first.
        /// </summary>
        SortDescription searchSortDescription = new SortDescription(ro9grkz0("", "", 1, 4), ListSortDirection.Ascending);
        SortDescription searchSortDescription2 = new SortDescription(ro9grkz0("", "爢竚濞矤뫠태⟆꫞", 1, 7), ListSortDirection.Ascending);

        bool NeedInitData = false;
        bool IsBusy = false;
        private object ListLockObj = new object();

        /// <summary>
        /// Set once in the constructor from the stored version setting. It decides whether
        /// enterprise contacts and their sync timer exist at all.
        /// </summary>
        private bool IsOpUser = false;
        private long LastSyncTime = 0;
        /// <summary>
        /// Order matters here: the language is set, the lists are built and the timers are wired
        /// before messaging is registered and the profile header is filled.
        /// </summary>
        public MainMenuViewModel()
        {
            // Runs before any Application resource lookup below, so those lookups come after the
            // language step.
            LanguageUtil.SetLanguage();
            IsOpUser = DataManager.GetInstance().GetSetting(SettingKeys.IsOPVersion) == ro9grkz0("", "", 1, 1);
            // The enterprise list and its 10-second sync timer are set up only for OP-version
            // users whose account does not pass IsCSDAccount. For any other user, EnterpriseList
            // stays null and OpListSyncTimer is never started here.
            if (IsOpUser && !IsCSDAccount(DataManager.GetInstance().GetAccount()))
            {
                // Assigned before InitEnterpriseList runs, so that call sees a non-null list.
                EnterpriseList = new List<CompoundContact>();
                InitEnterpriseList();
                OpListSyncTimer.Tick += OpListSyncTimer_Tick;
                OpListSyncTimer.Start();
            }
            RecommendList = new List<CompoundContact>();
            // The filter list starts with a single default FilterTypeData entry.
            FilterTypeList = new ObservableCollection<FilterTypeData>() { new FilterTypeData { } };

            // FilterTagNum is still -1 at this point, so the title comes from the first resource
            // branch of SetFileterTitle.
            SetFileterTitle();
            InitData();
            FilterAll = true;
            // All three Tick handlers are attached, but only getSyncReadTimer is started here, on
            // its 5-minute interval. searchDebounceTimer (0.5 s) and dataSyncTimer (1 s) do not
            // tick until something calls Start on them.
            searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
            dataSyncTimer.Tick += DataSyncTimer_Tick;
            getSyncReadTimer.Tick += getSyncReadTimer_Tick;
            getSyncReadTimer.Start();
            // Subscribes only after InitData has run, so incoming events find the lists already
            // built.
            RegisterMessenger();
            IsSearchMode = false;
            CancelSearchCommand = new LorraRex.Command.SimpleCommand(CancelSearch);
            BackCollapsedSearchCommand = new LorraRex.Command.SimpleCommand(BackCollapsedSearch);
            CheckKanbanUnread();
            GetRecommendFriend();
            SeedText = DataManager.GetInstance().GetAccount();
            DisplayText = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
            UserStatus = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
            string mAccount = DataManager.GetInstance().GetAccount();
            // The portrait key is read from DBManager, while the other profile settings come from
            // DataManager.
            string photoKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
            // With an empty photo key the header shows no image, because ThumbPath is set to "".
            if (ProfileHandler.IsEmptyPhotoKey(photoKey))
            {
                ThumbPath = "";
            }
            else
            {
                // The cached portrait path is the data folder, then a fixed segment, then the
                // account, then photoKey with a fixed file suffix.
                string profileFolder = DataManager.GetInstance().GetFolder() + ro9grkz0("", "", 2, 10) + mAccount;
                string path2 = Path.Combine(profileFolder, photoKey + ro9grkz0("", "", 1, 4));
                // A file already on disk is used at once. Otherwise ThumbPath stays "" until the
                // download callback sets it.
                if (File.Exists(path2))
                {
                    ThumbPath = path2;
                }
                else
                {
                    new FileManager().DownloadPortrait(mAccount, DataManager.GetInstance().GetSetting(SettingKeys.Token), path2, photoKey, (object data) =>
                    {
                        // The callback's assignment is routed through DispatcherUtil.BeginInvoke
                        // so that the bound ThumbPath changes on the dispatcher.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ThumbPath = path2;
                        }));
                    }, null, null, null, false);
                }
            }

            NotiStatus = DBManager.GetInstance().NotificationUnreadStatus();

            // The indexer result is converted with ToString, so a missing resource key throws here
            // instead of leaving the title empty.
            SocialTitle = System.Windows.Application.Current.Resources[ro9grkz0("", "", 2, 12)].ToString();
            EnableMoment = ConstantUtil.EnableMoment(DataManager.GetInstance().GetAccount());
            EnableAnonymous = true;
            EnableKanban = true;

            ShowNewLastVer = DataManager.GetInstance().HasNewLastVer;
        }

        #region 主列表欄位

        private ObservableCollection<CompoundChatRoom> chatList;
        private ObservableCollection<CompoundContact> contactList;
        private ObservableCollection<FilterTypeData> filterTypeList;
        /// <summary>
        /// Unfiltered source of every chat room. SetFilterTagNum derives chatList from it and
        /// refuses to filter while it is null.
        /// </summary>
        public ObservableCollection<CompoundChatRoom> AllChatList;
        private List<TagData> TagList;
        private List<CompoundContact> EnterpriseList;
        private List<CompoundContact> RecommendList;
        private CompoundChatRoom currentChatListItem;
        private CompoundContact currentContactListItem;

        /// <summary>
        /// Recomputed after each filter, so it is true for both a null result and an empty one.
        /// </summary>
        private bool isChatEmpty;

        private bool isContactEmpty;

        private bool isTagEmpty;

        #endregion


        #region 群組、聯絡人 數量

        string unreadCount;

        bool showCancelSearch;

        #endregion

        #region 全局搜索
        ObservableCollection<TagContactData> allTagContactList;

        TagContactData currentTagContact;

        private string searchText = "";
        bool isSearching = false;
        CancellationTokenSource searchCts;
        private GlobalSearchData currentSearchListItem;
        private ObservableCollection<GlobalSearchData> searchList;
        private ObservableCollection<GlobalSearchData> searchListLevel2;
        private GlobalSearchData currentSeatchLevel2Item;
        #endregion




        #region 主列表重新整理
        private long lastSyncTime = 0;
        #endregion

        #region 跑馬燈
        private bool dataSyncing = false;
        #endregion

        private CompoundChatRoom lastCompoundChatroomOnSync = null;
        private bool flashOnSync = false;

        private bool hasUnread = false;
        private bool hasNewContact = false;
        private bool showNewLastVer = false;
        private bool showSearch = true;

        /// <summary>
        /// All four are DispatcherTimers, so their Tick handlers run on the dispatcher thread that
        /// created this view model.
        /// </summary>
        private DispatcherTimer OpListSyncTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(10) };
        private DispatcherTimer getSyncReadTimer = new DispatcherTimer() { Interval = TimeSpan.FromMinutes(5) };
        private DispatcherTimer dataSyncTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        private DispatcherTimer searchDebounceTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.5) };


        private bool IsRefreshingChat = false;
        private List<string> NeedRefreshList = new List<string>();

        public int IntZero = 0;
        private long highlightChatRoomID = 0;



        private bool isSearchMode = false;
        private bool showChatSearchResult = false;

        private string searchedChatRoom = "";
        private string searchedText = "";
        bool hasInit = false;
        bool showSearchListLevel2 = false;
        bool showTag = false;
        bool hasUnreadKanban = false;
        public bool HasLoaded = false;
        bool contactMode = false;
        bool filterAll = true;

        string filterTitle = "";
        /// <summary>
        /// -1 means no filter. -2, -3 and -4 are special filters with titles taken from resources.
        /// Any other value is looked up as a tag id through GetTagInfo.
        /// </summary>
        public long FilterTagNum = -1;

        bool showFilterList = false;

        Thread SearchThread = null;
        Thread SearchMsgThread = null;
        bool isCancelSearch = false;
        bool needRefreshContact = false;
        bool isRefreshingContact = false;
        string SearchingText = "";
        private string thumbPath = "";
        private string displayText = "";
        private string seedText = "";
        private string userStatus = "";
        private bool statusVisible = false;
        private bool notiStatus = false;
        private bool hasUnreadMe = false;
        private string currentRoomIdentifyId = "";

        private bool enableMoment;

        /// <summary>
        /// Filters off the caller's thread, then applies every UI-bound change in one dispatcher
        /// call. If AllChatList is still null, it calls RefreshChatList and returns without storing
        /// num.
        /// </summary>
        public void SetFilterTagNum(long num)
        {
            if (AllChatList == null)
            {
                RefreshChatList();
                return;
            }
            FilterTagNum = num;
            // The filtered copy is built before dispatching, so the UI thread only swaps the
            // collection and reapplies the sort descriptions.
            ObservableCollection<CompoundChatRoom> tempChatList = GetFilterList(AllChatList, FilterTagNum);


            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                ChatList = tempChatList;
                SetChatDescriptions();
                SetFileterTitle();
                IsChatEmpty = chatList == null || chatList.Count == 0;
                // Brings selection in line with num. Entries whose FilterTagNum equals num become
                // selected and all others are cleared, while create-tag entries are skipped. For
                // example, with num = 5 and entries -1 (selected) and 5 (not selected), the first
                // is cleared and the second selected. IsSelected is written only when it actually
                // changes.
                for (int i = 0; i < FilterTypeList.Count; i++)
                {
                    FilterTypeData typeData = FilterTypeList[i];
                    if (typeData.IsCreateTag == true)
                    {
                        continue;
                    }
                    else if (typeData.FilterTagNum == num && typeData.IsSelected == false)
                    {
                        typeData.IsSelected = true;
                    }
                    else if (typeData.FilterTagNum != num && typeData.IsSelected == true)
                    {
                        typeData.IsSelected = false;
                    }
                }
                ShowFilterList = false;
                // FilterAll is true only for -1. A special filter such as -2 counts as filtered.
                if (num == -1)
                {
                    FilterAll = true;
                }
                else
                {
                    FilterAll = false;
                }
            }));
        }

        /// <summary>
        /// Maps FilterTagNum to FilterTitle. If a tag id is no longer found by GetTagInfo,
        /// FilterTitle keeps its previous text.
        /// </summary>
        private void SetFileterTitle()
        {
            if (FilterTagNum == -1)
            {
                FilterTitle = System.Windows.Application.Current.Resources[ro9grkz0("", "", 3, 17)].ToString();
            }
            else if (FilterTagNum == -2)
            {
                FilterTitle = System.Windows.Application.Current.Resources[ro9grkz0("", "", 2, 11)].ToString();
            }
            else if (FilterTagNum == -3)
            {
                FilterTitle = System.Windows.Application.Current.Resources[ro9grkz0("", "", 3, 19)].ToString();
            }
            else if (FilterTagNum == -4)
            {
                FilterTitle = System.Windows.Application.Current.Resources[ro9grkz0("", "", 2, 16)].ToString();
            }
            else
            {
                TagData tagData = DBManager.GetInstance().GetTagInfo(FilterTagNum);
                if (tagData != null)
                {
                    FilterTitle = tagData.TagName;
                }
            }
        }

        /// <summary>
        /// Attaches one handler to each MqttEvent event. Because these are ordinary events on a
        /// singleton, they hold a reference to this instance for as long as the handlers stay
        /// attached.
        /// </summary>
        private void RegisterMessenger()
        {
            MqttEvent.GetInstance().OnDataSync += MainMenuViewModel_OnDataSync;
            MqttEvent.GetInstance().OnNewMessage += MainMenuViewModel_OnNewMessage;
            MqttEvent.GetInstance().OnMessageChange += MainMenuViewModel_OnMessageChange;
            MqttEvent.GetInstance().OnNewGroupMessage += MainMenuViewModel_OnOnNewGroupMessage;
            MqttEvent.GetInstance().OnGroupMessageChange += MainMenuViewModel_OnGroupMessageChange;
            MqttEvent.GetInstance().OnGroupTitleChanged += MainMenuViewModel_OnGroupTitleChanged;
            MqttEvent.GetInstance().OnContactChange += MainMenuViewModel_OnContactChange;
            MqttEvent.GetInstance().OnUserAliveChanged += MainMenuViewModel_OnUserAliveChanged;
            MqttEvent.GetInstance().OnUserPhotoChanged += MainMenuViewModel_OnUserPhotoChanged;
            MqttEvent.GetInstance().OnRefreshLastMessage += MainMenuViewModel_OnRefreshLastMessage;
            MqttEvent.GetInstance().OnRefreshGroupLastMessage += MainMenuViewModel_OnRefreshGroupLastMessage;
            MqttEvent.GetInstance().OnMessageDelete += MainMenuViewModel_OnMessageDelete;
            MqttEvent.GetInstance().OnGroupMessageDelete += MainMenuViewModel_OnGroupMessageDelete;
            MqttEvent.GetInstance().OnDeletedChatroom += MainMenuViewModel_OnDeletedChatroom;
            MqttEvent.GetInstance().OnTagChange += MainMenuViewModel_OnTagChange;
            MqttEvent.GetInstance().OnThumbLoaded += MainMenuViewModel_OnThumbLoaded;
            MqttEvent.GetInstance().OnKanbanReadTimeChanged += MainMenuViewModel_OnKanbanReadTimeChanged;
            MqttEvent.GetInstance().OnContactBlockChange += MainMenuViewModel_OnContactBlockChange;
            MqttEvent.GetInstance().OnChatroomChange += MainMenuViewModel_OnChatroomChange;
            MqttEvent.GetInstance().OnInputTextChanged += MainMenuViewModel_OnInputTextChanged;
            MqttEvent.GetInstance().OnChatRoomLoaded += MainMenuViewModel_OnChatRoomLoaded;
            MqttEvent.GetInstance().OnSelfGroupMessageRead += MainMenuViewModel_OnSelfGroupMessageRead;
            MqttEvent.GetInstance().OnSelfMessageRead += MainMenuViewModel_OnSelfMessageRead;
            MqttEvent.GetInstance().OnCountryChanged += MainMenuViewModel_OnCountryChanged;
            MqttEvent.GetInstance().OnGetMessageFinish += MainMenuViewModel_OnGetMessageFinish;
            MqttEvent.GetInstance().OnNickNameChange += MainMenuViewModel_OnNickNameChange;
            MqttEvent.GetInstance().OnRemarkChange += MainMenuViewModel_OnRemarkChange;
            MqttEvent.GetInstance().OnLeaveGroup += MainMenuViewModel_OnLeaveGroup;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += MainMenuViewModel_OnCreateTagOrRefreshTag;
            MqttEvent.GetInstance().OnDeleteBroadcastTag+= MainMenuViewModel_OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnHasNewLastVer+= MainMenuViewModel_OnHasNewLastVer;
            MqttEvent.GetInstance().OnPortraitChange+= MainMenuViewModel_OnPortraitChange;
            MqttEvent.GetInstance().OnToastNotiAction+= MainMenuViewModel_OnToastNotiAction;
            MqttEvent.GetInstance().OnGroupChange+= MainMenuViewModel_OnGroupChange;
            // Registers this instance for each message type it implements through IRecipient.
            // WeakReferenceMessenger holds only a weak reference to it.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }
    }
}
