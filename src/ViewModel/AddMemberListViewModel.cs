/*
 * Holds the candidate list for adding members to a group, loading and updating it from messages on
 * the default WeakReferenceMessenger. Load messages rebuild two collections: ContactList holds
 * plain contacts, and CompoundContactList holds tagged entries (contacts, partner bots, enterprise
 * users, tags). Each load finishes on the dispatcher, where both collections get the shared
 * SearchFilter and the compound list is grouped by GroupName. Toggle and remove messages flip
 * IsSelected on matching entries and adjust memberCount. MainGroupId switches every path between
 * the members of one existing group (greater than zero) and the full contact set (zero). Dispose
 * unregisters the instance from the messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace LorraRex.ViewModel
{
    public class AddMemberListViewModel : BindableBase,
        IRecipient<CreateGroupWindowAction>,
        IRecipient<AddGroupMemberWindowViewModel.AddGroupMemberWindowAction>
    {
        /// <summary>
        /// Zero means the full contact set; a positive value is set from Param2 by
        /// LoadDataWithGroupMember and changes how loading, toggling and removing behave.
        /// </summary>
        public long MainGroupId { get; set; } = 0;

        public enum AddMemberActionType
        {
            ShowAddError,
        }

        public class AddMemberAction
        {
            public AddMemberActionType Type { get; set; }
            public object Param { get; set; }
        }

        /// <summary>
        /// One instance is reused, so each call to SetContactDescriptions adds this same
        /// description to the compound list's default view.
        /// </summary>
        private PropertyGroupDescription groupDescription = new PropertyGroupDescription("GroupName");

        private ObservableCollection<Contact> contactList = null;
        private ObservableCollection<CompoundContact> compoundContactList = null;
        private string searchText = "";
        /// <summary>
        /// Running count of selected members: reset to 0 at the start of each load, set from group
        /// JSON by InitMemberCount, and moved by one on each toggle or removal. It raises no change
        /// notification.
        /// </summary>
        public int memberCount = 0;
        /// <summary>
        /// Read once in the constructor; when true, LoadContact also adds enterprise members in
        /// full-contact mode.
        /// </summary>
        private bool IsOpUser = false;

        private bool showCancelSearch = false;
        private bool isSelectAll = false;
        /// <summary>
        /// Members of the tag last opened through SetTagContactList, each carrying the selection
        /// state copied from the compound list.
        /// </summary>
        private ObservableCollection<TagContactData> nowTagContactList = new ObservableCollection<TagContactData>();
        private string tagName = "";
        private bool subGroupSelectAll = false;
        /// <summary>
        /// Replaced by SetTagContactList with the tag it is given.
        /// </summary>
        public TagData NowTagData = new TagData();

        public AddMemberListViewModel()
        {
            LanguageUtil.SetLanguage();

            // Only the exact setting value "1" enables enterprise-member loading.
            IsOpUser = DataManager.GetInstance().GetSetting(SettingKeys.IsOPVersion) == "1";

            // Registers this instance for both message types it implements, so it receives
            // messages until Dispose unregisters it.
            WeakReferenceMessenger.Default.RegisterAll(this);

        }

        /// <summary>
        /// Only LoadData is handled; Param is cast with "as", so a value of any other type reaches
        /// LoadAddMemberContact as null.
        /// </summary>
        public void Receive(AddGroupMemberWindowViewModel.AddGroupMemberWindowAction obj)
        {
            switch (obj.Type)
            {
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.LoadData:
                    LoadAddMemberContact(obj.Param as ObservableCollection<CompoundContact>);
                    break;
            }
        }

        /// <summary>
        /// Builds both collections from a prepared compound list without querying storage. The work
        /// runs on the dispatcher at DataBind priority because the collections are bound to the UI.
        /// Example: three compound entries, one a tag with no Contact, give a CompoundContactList
        /// of 3 and a ContactList of 2.
        /// </summary>
        private void LoadAddMemberContact(ObservableCollection<CompoundContact> list)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {

                ObservableCollection<CompoundContact> temp = new ObservableCollection<CompoundContact>(list);
                ObservableCollection<Contact> contacts = new ObservableCollection<Contact>();
                 foreach (var item in list)
                {
                    if (item.Contact != null)
                    {
                        contacts.Add(item.Contact);
                    }
                }
                ContactList = contacts;
                CompoundContactList = temp;

                SetContactDescriptions();

            }), DispatcherPriority.DataBind);
        }

        /// <summary>
        /// Matches by AccountName and changes memberCount before flipping IsSelected, so the count
        /// follows the new state. In group mode it stops at the first match and sets
        /// SubGroupSelectAll; otherwise the loop goes on and toggles every contact with that
        /// account name. Example: 4 group members with 3 selected; toggling the fourth makes
        /// memberCount 4, equal to ContactList.Count, so SubGroupSelectAll becomes true and the
        /// hint label switches.
        /// </summary>
        private void ToggleAddMember(Contact param)
        {

            foreach (Contact item in ContactList)
            {
                if (item.AccountName == param.AccountName)
                {
                    if (item.IsSelected)
                    {
                        memberCount--;
                    }
                    else
                    {
                        memberCount++;
                    }

                    item.IsSelected = !item.IsSelected;

                    if(MainGroupId > 0)
                    {
                        if (memberCount == ContactList.Count)
                        {
                            SubGroupSelectAll = true;
                        }
                        else
                        {
                            SubGroupSelectAll = false;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// In group mode this deselects only the first ContactList match, clears SubGroupSelectAll
        /// and returns. When nothing matches in group mode, control falls through to the compound
        /// list. That scan deselects and decrements once for every type 0 or 3 entry with the
        /// account name, and it reads Contact on those entries, so they must carry one.
        /// </summary>
        private void RemoveMember(Contact param)
        {
            if (MainGroupId > 0)
            {
                foreach (var c in ContactList)
                {
                    if (c.AccountName == param.AccountName)
                    {
                        c.IsSelected = false;
                        SubGroupSelectAll = false;
                        memberCount--;
                        
                        return;
                    }
                }
            }
 
            foreach (var c in CompoundContactList)
            {
                if ((c.Type == 0 || c.Type == 3) && c.Contact.AccountName == param.AccountName)
                {
                    c.IsSelected = false;
                    memberCount--;
                }
            }
        }

        public void Receive(CreateGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case CreateGroupWindowActionType.LoadData:
                    // A null Param becomes an empty list, so the full-contact branch of
                    // LoadContact always has a list to iterate.
                    if (obj.Param == null)
                    {
                        LoadContact(new List<Contact>());
                    }
                    else
                    {
                        LoadContact(obj.Param as List<Contact>);
                    }

                    break;

                case CreateGroupWindowActionType.ToggleAddMember:
                    ToggleAddMember(obj.Param as Contact);
                    break;

                case CreateGroupWindowActionType.RemoveMember:
                    RemoveMember(obj.Param as Contact);
                    break;
                case CreateGroupWindowActionType.InitMemberCount:

                    InitMemberCount(obj.Param as GroupInfo);

                    break;

                // 가져오기 할때 선택 취소했을 때
                case CreateGroupWindowActionType.ClearSelect:
                    // Only the IsSelected flags are cleared; memberCount and SubGroupSelectAll are
                    // left unchanged.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        foreach (Contact c in ContactList)
                        {
                            if (c.IsSelected)
                            {
                                c.IsSelected = false;
                            }
                        }

                        foreach (CompoundContact cc in CompoundContactList)
                        {
                            if (cc.IsSelected)
                            {
                                cc.IsSelected = false;
                            }
                        }

                    }), DispatcherPriority.DataBind);
                    break;

                case CreateGroupWindowActionType.LoadDataWithGroupMember:
                    // Passing null is enough here: in group mode LoadContact skips the
                    // default-selection loop for ordinary contacts and null-checks the list for
                    // partners.
                    MainGroupId = Convert.ToInt64(obj.Param2);
                    LoadContact(null);
                    break;

                // These two message types are received and ignored.
                case CreateGroupWindowActionType.CreateAnonymousGroupSuccess:
                    break;

                case CreateGroupWindowActionType.OverLimit:                 
                    break;
            }
        }

        /// <summary>
        /// Counts distinct member account names in the group's MemberList JSON array. Elements that
        /// are not JSON objects are skipped. Example: entries for a, b and a again give memberCount
        /// 2.
        /// </summary>
        private void InitMemberCount(GroupInfo groupInfo)
        {
            List<string> members = new List<string>();
            JsonArray j = CommonUtil.GetJArray(groupInfo.MemberList);

            foreach (JsonObject obj in j.OfType<JsonObject>())
            {
                string accountName = obj[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                if (members.IndexOf(accountName) == -1)
                {
                    members.Add(accountName);
                }
                
            }

            
            memberCount = members.Count;
        }

        private void LoadContact(List<Contact> defaultContact)
        {
            // Queries and list building run on a thread-pool thread. Only the final assignment of
            // the bound collections is marshalled to the dispatcher.
            ThreadPool.QueueUserWorkItem(o =>
            {
                ObservableCollection<Contact> getAllContacts;
                memberCount = 0;

                List<string> contactUserNames = new List<string>();
                List<CompoundContact> TempContacts = new List<CompoundContact>();
                List<CompoundContact> TempTagContacts = new List<CompoundContact>();

                ObservableCollection<Contact> partnerContacts = new ObservableCollection<Contact>();

                // Group mode takes only the members of MainGroupId; otherwise every contact comes
                // from the database.
                if (MainGroupId > 0)
                {
                    GroupInfo g = DataManager.GetInstance().GetGroupInfo(MainGroupId);

                    getAllContacts = new ObservableCollection<Contact>(DataManager.GetInstance().GetGroupMember(g));
                }
                else
                {
                    getAllContacts = DBManager.GetInstance().GetAllContacts(true);
                }

                foreach (Contact c in getAllContacts)
                {
                    // Deleted contacts get no compound entry and are not added to
                    // contactUserNames, but they stay in getAllContacts, which becomes
                    // ContactList.
                    if (c.IsDelete)
                    {
                        continue;
                    }

                    // Selection is cleared first, then set again only for contacts named in
                    // defaultContact, in full-contact mode.
                    c.IsSelected = false;

                    if (MainGroupId == 0)
                    {
                        foreach (var d in defaultContact)
                        {
                            if (d.AccountName == c.AccountName)
                            {
                                c.IsSelected = true;
                                break;
                            }
                        }
                    }


                    // Bot accounts are held back and appended after the loop as partner entries.
                    // They are not added to contactUserNames.
                    if (c.IsBotAccount())
                    {
                        partnerContacts.Add(c);
                        continue;
                    }
                    else
                    {
                        if (MainGroupId == 0)
                        {
                            // In group mode ordinary contacts get no compound entry, so
                            // CompoundContactList ends up holding only the partner entries.
                            TempContacts.Add(new CompoundContact(0, c, null));
                        }

                        contactUserNames.Add(c.AccountName);
                    }
                }

                foreach (var ppc in partnerContacts)
                {
                    ppc.IsSelected = false;

                    // This null check matters because group mode passes a null list; partners are
                    // preselected in both modes.
                    if (defaultContact != null)
                    {
                        foreach (var d in defaultContact)
                        {
                            if (d.AccountName == ppc.AccountName)
                            {
                                ppc.IsSelected = true;
                                break;
                            }
                        }
                    }

                    var cc = new CompoundContact(0, ppc, null);
                    // Partner entries are labelled with the PartnerUserGroup resource string.
                    cc.DisplayStatus = Application.Current.Resources["PartnerUserGroup"].ToString();
                    TempContacts.Add(cc);
                }

                if (MainGroupId == 0)
                {
                    if (IsOpUser)
                    {
                        List<Contact> enterpriseUserList = new List<Contact>();
                        // Enterprise members whose account already appears among the non-bot
                        // contacts are skipped. The rest become type 4 entries and are also
                        // appended to getAllContacts, so ContactList and the search filter include
                        // them.
                        DBManager.GetInstance().GetEnterpriseMemberList(ref enterpriseUserList);
                        foreach (Contact contact in enterpriseUserList)
                        {
                            // 개인 대화방에 존재하는 유저는 패스.
                            if (contactUserNames.Contains(contact.AccountName))
                            {
                                continue;
                            }

                            CompoundContact cpContact = new CompoundContact(4, contact, null, null);
                            TempContacts.Add(cpContact);

                            getAllContacts.Add(contact);
                        }
                        enterpriseUserList.Clear();
                    }

                    // Each tag's member records are matched against the first fitting entry of
                    // TempContacts. A type 0 entry matches by account name and a type 1 entry by
                    // group id. Blocked contacts and groups with Relation 0 end the search without
                    // adding the record. Matched records copy the display name and thumbnail
                    // fields, and the tag is then wrapped as a type 2 entry.
                    List<TagData> tagList = DBManager.GetInstance().GetTagInfo();

                    foreach (TagData tagdt in tagList)
                    {
                        // Tag에 속한 멤버들 불러오기
                        List<TagContactData> tagMember = DBManager.GetInstance().GetTagContactInfo(tagdt.TagId);
                        tagdt.TagMembers = new List<TagContactData>();
                        foreach (TagContactData tagCDt in tagMember)
                        {
                            foreach (CompoundContact cd in TempContacts)
                            {
                                if (cd.Type == 0 && cd.Contact.AccountName.Equals(tagCDt.UserName))
                                {
                                    if (cd.Contact.Block)
                                    {
                                        break;
                                    }

                                    tagCDt.DisplayName = cd.Contact.GetDisplayName();
                                    tagCDt.IsGroup = "1";
                                    tagCDt.ThumbPath = cd.ThumbPath;
                                    tagCDt.DefaultThumbColor = cd.DefaultThumbColor;
                                    tagCDt.DefaultThumbText = cd.DefaultThumbText;
                                    tagCDt.ThumbBmp = cd.ThumbBmp;


                                    tagdt.TagMembers.Add(tagCDt);
                                    break;
                                }
                                else if (cd.Type == 1 && cd.GroupInfo.ID == tagCDt.UserId)
                                {
                                    // 나간 그룹인 경우.. 패스

                                    if (cd.GroupInfo.Relation == 0)
                                    {
                                        break;
                                    }

                                    tagCDt.DisplayName = cd.GroupInfo.DisplayGroupTitle;
                                    tagCDt.IsGroup = "1";
                                    tagCDt.GroupType = cd.GroupInfo.GroupType;
                                    tagCDt.ThumbPath = cd.ThumbPath;
                                    tagCDt.DefaultThumbColor = cd.DefaultThumbColor;
                                    tagCDt.DefaultThumbText = cd.DefaultThumbText;
                                    tagCDt.ThumbBmp = cd.ThumbBmp;

                                    tagdt.TagMembers.Add(tagCDt);
                                    break;
                                }
                            }
                        }

                        TempTagContacts.Add(new CompoundContact(2, null, null, tagdt));
                    }

                }

                // Tag entries are placed ahead of the contact entries in CompoundContactList.
                // Filter and grouping are applied again because each load creates new collection
                // instances.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ContactList = getAllContacts;

                    if (TempTagContacts != null)
                    {
                        TempTagContacts.AddRange(TempContacts);
                        CompoundContactList = new ObservableCollection<CompoundContact>(TempTagContacts);
                    }
                    else
                    {
                        CompoundContactList = new ObservableCollection<CompoundContact>(TempContacts);
                    }
                    SetContactDescriptions();

                    // Broadcast after every load; this class also receives this message type, but
                    // its switch has no CancelAll case.
                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction { Type = CreateGroupWindowActionType.CancelAll });

                }), DispatcherPriority.DataBind);
            });
        }

        /// <summary>
        /// Filters and groupings belong to the default view of a specific collection instance, so
        /// this must run after each assignment of new collections.
        /// </summary>
        private void SetContactDescriptions()
        {
            CollectionViewSource.GetDefaultView(ContactList).Filter = SearchFilter;
            CollectionViewSource.GetDefaultView(CompoundContactList).Filter = SearchFilter;
            CollectionViewSource.GetDefaultView(CompoundContactList).GroupDescriptions.Add(groupDescription);
        }

        /// <summary>
        /// Empty text lets everything through; otherwise the match is a case-insensitive substring.
        /// A CompoundContact matches on DisplayName or its Contact's AccountName, and a Contact on
        /// NameForDisplay or AccountName. Example: "kim" matches the display name "Kim Lee". Items
        /// of any other type are hidden.
        /// </summary>
        private bool SearchFilter(object item)
        {
            if (String.IsNullOrEmpty(searchText))
                return true;

            else if (item is CompoundContact)
                return ((item as CompoundContact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ((item as CompoundContact).Contact != null && ((item as CompoundContact).Contact.AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)));
            else if (item is Contact)
                return ((item as Contact).NameForDisplay.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ((item as Contact).AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0));
            else
                return false;
        }

        public string SearchText
        {
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    // The cancel-search button is shown whenever the text is non-empty, and both
                    // views are then refreshed so the filter runs again.
                    ShowCancelSearch = searchText.Length > 0;
                    OnPropertyChanged("SearchText");

                    SearchTextChange();
                }
            }
        }

        private void SearchTextChange()
        {
            // Views are refreshed only for collections that exist and have items.
            if (compoundContactList != null && compoundContactList.Count > 0)
            {
                CollectionViewSource.GetDefaultView(compoundContactList).Refresh();
            }

            if (contactList != null && contactList.Count > 0)
            {
                CollectionViewSource.GetDefaultView(contactList).Refresh();
            }
        }

        public ObservableCollection<Contact> ContactList
        {
            get { return contactList; }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    // Bindings are notified under the name "MemberList".
                    OnPropertyChanged("MemberList");
                }
            }
        }

        public ObservableCollection<CompoundContact> CompoundContactList
        {
            get { return compoundContactList; }
            set
            {
                if (compoundContactList != value)
                {
                    compoundContactList = value;
                    OnPropertyChanged("CompoundContactList");
                }
            }
        }

        public bool ShowCancelSearch
        {
            get { return showCancelSearch; }
            set
            {
                if (showCancelSearch != value)
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }

            }
        }

        // 리스트 전체 선택
        public bool IsSelectAll
        {
            get { return isSelectAll; }
            set
            {
                // Set by SetTagContactList from the selection state of the open tag's members.
                if (isSelectAll != value)
                {
                    isSelectAll = value;
                    OnPropertyChanged("MemberList");
                }

            }
        }

        public ObservableCollection<TagContactData> NowTagContactList
        {
            get { return nowTagContactList; }
            set
            {
                if (nowTagContactList != value)
                {
                    nowTagContactList = value;

                    OnPropertyChanged("NowTagContactList");
                }
            }

        }

        public string TagName
        {
            get { return tagName; }
            set
            {
                if (tagName != value)
                {
                    tagName = value;
                    OnPropertyChanged("TagName");
                }
            }
        }

        // Label
        public string SelectAllHint
        {
            get
            {
                // The label depends only on SubGroupSelectAll; the setter ignores its value and
                // only raises the change notification.
                return SubGroupSelectAll ? Application.Current.Resources["Release_Partner_Group_User"].ToString() : Application.Current.Resources["Select_Partner_User"].ToString();
            }

            set { OnPropertyChanged("SelectAllHint"); }
        }

        public bool SubGroupSelectAll
        {
            get { return subGroupSelectAll; }
            set
            {
                if (subGroupSelectAll != value)
                {
                    subGroupSelectAll = value;
                    // Raises SelectAllHint rather than its own name so the bound label text is
                    // refreshed.
                    OnPropertyChanged("SelectAllHint");
                }
            }
        }

        /// <summary>
        /// Copies each tag member's selection from the compound entries with the same account name
        /// (type 0) or group id (type 1). There is no break, so the last match wins. The members
        /// are then published and IsSelectAll set when all are selected, which also holds for a tag
        /// with no members (0 equals 0). Any exception, such as a null data, is logged and returns
        /// false.
        /// </summary>
        public bool SetTagContactList(TagData data)
        {
            bool ret = false;
            try
            {
                NowTagData = data;
                TagName = data.TagName;

                foreach (TagContactData tagdt in data.TagMembers)
                {
                    foreach (var td in CompoundContactList)
                    {
                        if (td.Type == 0 && td.Contact.AccountName.Equals(tagdt.UserName))
                        {
                            tagdt.IsSelected = td.IsSelected;
                        }
                        else if(td.Type == 1 && td.GroupInfo.ID == tagdt.UserId)
                        {
                            tagdt.IsSelected = td.IsSelected;
                        }
                    }
                }

                NowTagContactList = new ObservableCollection<TagContactData>(data.TagMembers);

                if (NowTagContactList.Where(x => x.IsSelected).Count() == NowTagContactList.Count)
                {
                    IsSelectAll = true;
                }
                else
                {
                    IsSelectAll = false;
                }

                ret = true;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(AddMemberListViewModel), "SetTagContactList Error : " + e.Message);
            }

            return ret;
        }

        public void Dispose()
        {
            // Stops all messages to this instance; without this call it stays registered until it
            // is collected.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }
    }
}
