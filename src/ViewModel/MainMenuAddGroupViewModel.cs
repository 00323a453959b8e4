/*
 * Backs the add-contact window: a typed id or phone number is sent as a search through
 * AccountManager, the answer becomes SearchResult or a fail flag, and the found account can then
 * be invited as a friend. The window learns which dialogs to show through the
 * HandleAddContactAction command, called via SendAction, and the add's outcome is broadcast on
 * WeakReferenceMessenger as a MainMenuAddGroupAction. The searchType and AccountName fields are
 * shared along this path: SetSearchType picks the kind, Search uses it and fills AccountName, and
 * Add needs that name and sends the same kind. It also fills the list of official accounts and
 * recommended rooms from JSON records, and Dispose undoes the messenger registration made in the
 * constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The add-contact window: search a member by id or phone and add him, or add an official account.
    /// </summary>
    public class MainMenuAddGroupViewModel : BindableBase, IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>
    {
        // the search kinds the search request takes (Mode 0: by id, 1: by phone)
        private const string SEARCH_TYPE_ID = "id";
        private const string SEARCH_TYPE_MOBILE = "mobile";

        /// <summary>
        /// Never null: the SearchText setter turns a null into an empty string, so Search can call
        /// Trim on it without a check.
        /// </summary>
        private string searchText = "";
        private string countryCode = "";
        private string country = "";
        private int mode = 0;
        private bool officalAccount = false;
        private bool hasOfficial = false;
        private bool showSearchFail = false;
        private CompoundContact searchResult = null;
        private ObservableCollection<Blocked> listOfficalAccount = new ObservableCollection<Blocked>();
        private ObservableCollection<CountryData> listCountry = new ObservableCollection<CountryData>();
        /// <summary>
        /// Chosen by SetSearchType and read both by Search and by Add, so the invite always states
        /// the kind of the most recent search.
        /// </summary>
        private string searchType = SEARCH_TYPE_ID;

        public MainMenuAddGroupViewModel()
        {
            // Country code and name come from the stored settings; LoadCountryList and phone
            // searches both depend on these being read here.
            CountryCode = DataManager.GetInstance().GetSetting(SettingKeys.CountryCode);
            Country = DataManager.GetInstance().GetSetting(SettingKeys.Country);
            // Registration lets Receive hear messenger actions; Dispose removes it, so a caller
            // that drops the view model should call Dispose.
            WeakReferenceMessenger.Default.Register<MainMenuAddGroupAction>(this);
        }

        /// <summary>
        /// Set by the window: it shows the dialogs the search and the add ask for.
        /// </summary>
        public ICommand HandleAddContactAction { get; set; }

        /// <summary>
        /// Filled only when a search finds a member and cleared on a failed search; Add does
        /// nothing while it is empty.
        /// </summary>
        public string AccountName { get; private set; } = "";

        public string SearchText
        {
            get => searchText;
            set
            {
                SetProperty(ref searchText, value ?? "");
                // Any write, even one that leaves the text unchanged, hides the failure notice, so
                // typing clears a stale "not found".
                ShowSearchFail = false;
            }
        }

        public string CountryCode { get => countryCode; set => SetProperty(ref countryCode, value); }

        public string Country { get => country; set => SetProperty(ref country, value); }

        public int Mode { get => mode; set => SetProperty(ref mode, value); }

        public bool OfficalAccount { get => officalAccount; set => SetProperty(ref officalAccount, value); }

        public bool HasOfficial { get => hasOfficial; set => SetProperty(ref hasOfficial, value); }

        public bool ShowSearchFail { get => showSearchFail; set => SetProperty(ref showSearchFail, value); }

        public CompoundContact SearchResult { get => searchResult; set => SetProperty(ref searchResult, value); }

        public ObservableCollection<Blocked> ListOfficalAccount { get => listOfficalAccount; set => SetProperty(ref listOfficalAccount, value); }

        public ObservableCollection<CountryData> ListCountry { get => listCountry; set => SetProperty(ref listCountry, value); }

        /// <summary>
        /// Handles only CancelSearchByMainMenu; the AddContact action this class broadcasts itself
        /// falls through the switch untouched.
        /// </summary>
        public void Receive(MainMenuAddGroupAction obj)
        {
            switch (obj.Type)
            {
                case MainMenuAddGroupActionType.CancelSearchByMainMenu:
                    SearchText = "";
                    SearchResult = null;
                    break;
            }
        }

        /// <summary>
        /// The country list holds the country of the account's setting.
        /// </summary>
        public void LoadCountryList()
        {
            // A fresh collection is built and assigned, so the view is notified once instead of
            // per item.
            ObservableCollection<CountryData> list = new ObservableCollection<CountryData>();
            if (!string.IsNullOrEmpty(CountryCode))
            {
                // Holds at most one entry, with id 0 and the code stripped of leading '+', e.g.
                // "+44" becomes "44"; with no stored code the list is empty.
                list.Add(new CountryData(0, CountryCode.TrimStart('+'), Country));
            }
            ListCountry = list;
        }

        public void SetSearchType(int type)
        {
            // Only 1 selects a phone search; 0 or any other number falls back to an id search.
            searchType = type == 1 ? SEARCH_TYPE_MOBILE : SEARCH_TYPE_ID;
            // Clearing the text and result keeps a result found under the other search kind from
            // staying on screen.
            SearchText = "";
            SearchResult = null;
        }

        /// <summary>
        /// If the window has not set HandleAddContactAction, the action is silently dropped.
        /// </summary>
        private void SendAction(AddContactActionType type, object param = null, object param2 = null)
        {
            HandleAddContactAction?.Execute(new AddContactAction { Type = type, Param = param, Param2 = param2 });
        }

        /// <summary>
        /// Searches the member of the typed id or phone number.
        /// </summary>
        public void Search()
        {
            string key = SearchText.Trim();
            // Empty or whitespace-only input sends no request.
            if (key.Length == 0)
            {
                return;
            }
            if (searchType == SEARCH_TYPE_MOBILE)
            {
                // The stored country code is put in front exactly as saved, e.g. "44" and "12345"
                // give "4412345"; LoadCountryList's '+' trimming does not apply here.
                key = CountryCode + key;
            }
            string type = searchType;
            // The success callback splits three ways: code 1 shows the member, a response carrying
            // "ttl" asks for the block dialog, anything else counts as not found; a request error
            // also counts as not found.
            AccountManager.GetInstance().GetSearchContactV4(data =>
            {
                JsonObject response = data as JsonObject;
                int code = CommonUtil.GetIntFromJson(response, "code", 0);
                if (code == 1)
                {
                    // The member handling and failure handling touch bound properties, so they are
                    // marshalled to the UI thread with DispatcherUtil.BeginInvoke.
                    DispatcherUtil.BeginInvoke(() => HandleSearchMember(response));
                }
                else if (response != null && response["ttl"] != null)
                {
                    // The ttl is passed as a long (0 if unreadable), and this branch calls the
                    // command straight from the callback without DispatcherUtil.
                    SendAction(AddContactActionType.ShowSearchBlockDialog, CommonUtil.GetLongFromJson(response, "ttl", 0));
                }
                else
                {
                    DispatcherUtil.BeginInvoke(() => SerachException(null));
                }
            }, e =>
            {
                DispatcherUtil.BeginInvoke(() => SerachException(e));
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), type, key);
        }

        /// <summary>
        /// Shows the member the search found (the response or its "response" object holds userId, uid, display).
        /// </summary>
        public void HandleSearchMember(JsonObject response)
        {
            // The member object is looked for under "response", then "data", and otherwise the
            // whole response is taken as the member.
            JsonObject member = response["response"] as JsonObject ?? response["data"] as JsonObject ?? response;
            UserData user = new UserData(member, "");
            // A response with no user name is treated exactly like a failed search.
            if (string.IsNullOrEmpty(user.UserName))
            {
                SerachException(null);
                return;
            }
            AccountName = user.UserName;
            ShowSearchFail = false;
            // The result is typed as a public user; AccountName set above is what Add later sends.
            SearchResult = new CompoundContact(user.UserName, user.DisplayName, user.ThumbPath, "", user.UserId, (int)ConstantUtil.SearchType.PUBLIC_USER);
        }

        public void SerachException(Exception e)
        {
            // Only request errors are logged; a "not found" answer reaches here with null and is
            // not logged.
            if (e != null)
            {
                LogUtil.GetInstance().Debug(typeof(MainMenuAddGroupViewModel), "search error : " + e.Message);
            }
            AccountName = "";
            SearchResult = null;
            ShowSearchFail = true;
        }

        /// <summary>
        /// Invites the searched member as a friend (as the contact card adds a person), from the kind of search that
        /// found him; an answer asking for a captcha (16) has the window ask for it and add again with its answer.
        /// </summary>
        public void Add(string hCaptchaResponse)
        {
            if (string.IsNullOrEmpty(AccountName))
            {
                return;
            }
            AccountManager.GetInstance().InviteFriendV4(data =>
            {
                JsonObject response = data as JsonObject;
                // A missing or unreadable result field reads as 0 and ends in ShowAddError with 0.
                int result = CommonUtil.GetIntFromJson(response, AccountManager.RequestField.result.ToString(), 0);
                if (result == 1)
                {
                    AddFriendSuccess();
                }
                else if (result == 16)
                {
                    // The window is expected to show the captcha and call Add again, passing the
                    // answer as hCaptchaResponse.
                    SendAction(AddContactActionType.ShowHCaptchaVerify);
                }
                else
                {
                    SendAction(AddContactActionType.ShowAddError, result);
                }
            }, e =>
            {
                LogUtil.GetInstance().Debug(typeof(MainMenuAddGroupViewModel), "AddFriend error : " + e.Message);
                // -1 marks a request that failed outright, as opposed to a result code from the
                // server.
                SendAction(AddContactActionType.ShowAddError, -1);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), AccountName, searchType, hCaptchaResponse ?? "");
        }

        public void AddFriendSuccess()
        {
            // Reuses the cached contact when one exists; otherwise a database record is created
            // from the search result, falling back to the account name and user id 0.
            Contact contact = DataManager.GetInstance().GetContact(AccountName, false)
                ?? DBManager.GetInstance().AddContact(AccountName, SearchResult?.DisplayName ?? AccountName, SearchResult?.UserId ?? 0, "");
            // Stores status 1, unblocked, and the new-contact flag in the database, then mirrors
            // the same values on the in-memory contact so both agree before the refresh.
            DBManager.GetInstance().UpdateContactStatusAndBlock(AccountName, 1, false);
            DBManager.GetInstance().UpdateNewContact(AccountName, true);
            contact.Friend = true;
            contact.Block = false;
            contact.NewFriend = true;
            DataManager.GetInstance().RefreshContact(AccountName);
            // After the local data is updated, the profile is requested so the display data can be
            // filled in.
            GetMessageManager.GetInstance().GetUserProfile(AccountName);
            // Other listeners get the contact as Param; this class's own Receive ignores this
            // action type.
            WeakReferenceMessenger.Default.Send(new MainMenuAddGroupAction { Type = MainMenuAddGroupActionType.AddContact, Param = contact });
        }

        /// <summary>
        /// Fills the official accounts (records with uid, display, userId, photo).
        /// </summary>
        public void MakeOAList(JsonArray records)
        {
            // The group label is read from application resources and becomes empty if the key is
            // missing.
            string group = Application.Current.Resources[ResourceKeys.Contact]?.ToString() ?? "";
            foreach (JsonNode node in records)
            {
                if (node is not JsonObject record)
                {
                    continue;
                }
                string account = CommonUtil.GetStringFromJson(record, "uid", "");
                Contact contact = DataManager.GetInstance().GetContact(account, false);
                // Records with no uid, and accounts already stored as friends, are skipped.
                if (account == "" || (contact != null && contact.Friend))
                {
                    continue;
                }
                // The display name falls back to the uid when "display" is absent.
                string displayName = CommonUtil.GetStringFromJson(record, "display", account);
                // Entries are appended without clearing the list, and HasOfficial is not updated
                // here; only MakeOAList_Recommand sets it.
                ListOfficalAccount.Add(new Blocked
                {
                    Title = displayName,
                    DisplayName = displayName,
                    ChatroomId = account,
                    DefaultThumbText = account,
                    UserId = CommonUtil.GetLongFromJson(record, "userId", 0),
                    PhotoKey = CommonUtil.GetStringFromJson(record, "photo", ""),
                    GroupItemDisplay = group,
                });
            }
        }

        /// <summary>
        /// Adds the recommended chat rooms (records with chatroomId, title, memberCount, photo, qrToken, introduction).
        /// </summary>
        public void MakeOAList_Recommand(JsonArray records)
        {
            string group = Application.Current.Resources[ResourceKeys.Group]?.ToString() ?? "";
            foreach (JsonNode node in records)
            {
                if (node is not JsonObject record)
                {
                    continue;
                }
                long groupId = CommonUtil.GetLongFromJson(record, "chatroomId", 0);
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
                // Skips records with a missing or non-positive id and rooms whose stored relation
                // is 1.
                if (groupId <= 0 || (groupInfo != null && groupInfo.Relation == 1))
                {
                    continue;
                }
                string title = CommonUtil.GetStringFromJson(record, "title", "");
                Blocked item = new Blocked
                {
                    Title = title,
                    DisplayName = title,
                    ChatroomId = groupId.ToString(),
                    IsGroup = true,
                    PhotoKey = CommonUtil.GetStringFromJson(record, "photo", ""),
                    QRToken = CommonUtil.GetStringFromJson(record, "qrToken", ""),
                    Introduction = CommonUtil.GetStringFromJson(record, "introduction", ""),
                    DefaultThumbText = title.Substring(0, Math.Min(title.Length, 2)),
                    GroupItemDisplay = group,
                };
                item.MemberCount = CommonUtil.GetIntFromJson(record, "memberCount", 0);
                ListOfficalAccount.Add(item);
            }
            // Counts every entry in the shared list, including ones MakeOAList added earlier.
            HasOfficial = ListOfficalAccount.Count > 0;
        }

        public void Dispose()
        {
            // Undoes the constructor's registration; afterwards Receive no longer gets cancel
            // actions.
            WeakReferenceMessenger.Default.Unregister<MainMenuAddGroupAction>(this);
        }

        /// <summary>
        /// Message carried on WeakReferenceMessenger in both directions: received for cancel and
        /// sent after a successful add.
        /// </summary>
        public class MainMenuAddGroupAction
        {
            public MainMenuAddGroupActionType Type { get; set; }
            public object Param { get; set; }
        }

        public enum MainMenuAddGroupActionType
        {
            AddContact,
            CancelSearchByMainMenu,
        }

        /// <summary>
        /// Payload handed to HandleAddContactAction; Param is the ttl long for
        /// ShowSearchBlockDialog and the int result code for ShowAddError.
        /// </summary>
        public class AddContactAction
        {
            public AddContactActionType Type { get; set; }
            public object Param { get; set; }
            public object Param2 { get; set; }
        }

        public enum AddContactActionType
        {
            SearchShowVerifyCode,
            ShowSearchBlockDialog,
            ShowHCaptchaVerify,
            ShowAddError,
        }
    }
}
