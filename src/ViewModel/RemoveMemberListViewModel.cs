/*
 * Backs a group-member list that is filled from a group's JSON member list and the group's bots,
 * and trimmed when a member is kicked. Loading starts when an EditGroupWindowAction message
 * arrives: LoadGroup builds Contact rows, resolves avatars and queues missing thumbnails, then on
 * the dispatcher swaps in the new collection, appends two ContactSection headers and attaches a
 * search filter and a three-key sort to its default view. Thumbnail-loaded events later update
 * matching rows, and SearchText or CancelSearch refresh the view. The constructor subscribes to
 * the messenger and the thumbnail event, and Dispose removes both.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Receives edit-group messages through WeakReferenceMessenger, which delivers them to Receive.
    /// </summary>
    class RemoveMemberListViewModel : BindableBase, IDisposable, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Sort keys applied in order by MemberSort: higher Position first, ties broken by
        /// EditDisplayName descending and then DisplayName ascending.
        /// </summary>
        private SortDescription SortDescription1 = new SortDescription("Position", ListSortDirection.Descending);
        private SortDescription SortDescription2 = new SortDescription("EditDisplayName", ListSortDirection.Descending);
        private SortDescription SortDescription3 = new SortDescription("DisplayName", ListSortDirection.Ascending);

        /// <summary>
        /// Set from the current user's member entry during LoadGroup. It stays 0 when that entry is
        /// skipped in confirm mode.
        /// </summary>
        public int SelfPosition = 0;
        /// <summary>
        /// Counts members whose position is at or above ConstantUtil.GROUP_ADMIN_POS. LoadGroup
        /// only increments it and never resets it.
        /// </summary>
        public int AdminCount = 0;
        public string MyUserName = "";
        public ICommand CancelSearchCommand { get; set; }

        /// <summary>
        /// The group last passed to LoadGroup.
        /// </summary>
        public GroupInfo GroupInfo;

        private string searchText = "";
        /// <summary>
        /// Set by CancelSearch just before it clears SearchText, so the setter skips its own
        /// refresh.
        /// </summary>
        private bool isCancelSearch = false;
        public bool CheckSearch = false;
        private bool showCancelSearch = false;
        private bool tobeConfirm = false;
        private int winHeight = 512;


        /// <summary>
        /// Holds Contact rows followed by ContactSection headers. The view sorts and filters the
        /// default collection view, not this list.
        /// </summary>
        private ObservableCollection<BindableBase> contactList;

        public RemoveMemberListViewModel()
        {
            LanguageUtil.SetLanguage();
            RegisterMessenger();
            this.CancelSearchCommand = new SimpleCommand(CancelSearch);
        }

        private void RegisterMessenger()
        {
            MqttEvent.GetInstance().OnThumbLoaded += RemoveMemberListViewModel_OnThumbLoaded;
            WeakReferenceMessenger.Default.Register<EditGroupWindowViewModel.EditGroupWindowAction>(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<EditGroupWindowViewModel.EditGroupWindowAction>(this);
            MqttEvent.GetInstance().OnThumbLoaded -= RemoveMemberListViewModel_OnThumbLoaded;
        }

        /// <summary>
        /// Runs when thumbnail files have loaded and updates each row whose ThumbPath matches a
        /// loaded path.
        /// </summary>
        private void RemoveMemberListViewModel_OnThumbLoaded(List<string> imagePathMap)
        {
            if (ContactList == null) return;   //close self

            // ContactList is checked again inside the dispatched action because it can become null
            // before the action runs.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (ContactList == null) return; //close self
                foreach(string path in imagePathMap)
                {
                    // LoadGroup appends the sections after every contact, so reaching the first
                    // ContactSection ends the whole scan.
                    for (int i=0; i<=ContactList.Count; i++)
                    {
                        if (ContactList[i] is ContactSection) return;
                        if (ContactList.Count > i && (ContactList[i] as Contact).ThumbPath != null && (ContactList[i] as Contact).ThumbPath.Equals(path) && !(ContactList[i] as Contact).ThumbBmp.Equals(path))
                        {
                            SetThumbBmp(ContactList[i] as Contact);
                            // Only the first matching row is updated for each path.
                            break;
                        }
                    }
                }

            }), 0);
        }

        /// <summary>
        /// Handles the three action types and checks that Param has the expected type. Any other
        /// type or mismatched parameter is ignored.
        /// </summary>
        public void Receive(EditGroupWindowViewModel.EditGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditGroupWindowViewModel.EditGroupWindowActionType.LoadData:
                    if (obj.Param is GroupInfo)
                    {
                        LoadGroup(obj.Param as GroupInfo);
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.LoadDataWithoutMe:
                    if (obj.Param is GroupInfo)
                    {
                        // The without-me variant makes the window taller and loads in confirm
                        // mode, which leaves the current user out of the list.
                        WinHeight = 576;
                        LoadGroup(obj.Param as GroupInfo, true);
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.KickContactSuccess:
                    if (obj.Param is Contact)
                    {
                        HandleKickContact(obj.Param as Contact);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a new collection without the contact whose AccountName matches and keeps every
        /// ContactSection, then swaps it in on the dispatcher.
        /// </summary>
        private void HandleKickContact(Contact contact)
        {
            ObservableCollection<BindableBase> newContactList = new ObservableCollection<BindableBase>();

            foreach( BindableBase bContact in ContactList)
            {
                if (bContact is Contact )
                {
                    Contact memberContact = (bContact as Contact);
                    if (memberContact.AccountName == contact.AccountName)
                    {
                        //Do nothing
                    }
                    else
                    {
                        newContactList.Add(bContact);
                    }
                }
                else
                {
                    newContactList.Add(bContact);
                }
            }

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                this.ContactList = newContactList;
                // The new collection gets its own default view with no sort descriptions, so the
                // sort is added again here.
                MemberSort();
            }), 0);
        }

        /// <summary>
        /// Reads every member entry from groupInfo.MemberList into a Contact, then appends bots
        /// that exist in the local database. The list is built first and only assigned to
        /// ContactList inside the dispatched action. Member thumbnails that have to be fetched are
        /// collected in profileList and handed to LoadImageUtil after that action is scheduled.
        /// </summary>
        private void LoadGroup(GroupInfo groupInfo , bool toBeConfirm = false )
        {
            this.GroupInfo = groupInfo;
            this.ToBeConfirm = toBeConfirm;

            MyUserName = CommonUtil.GetMyUserName(groupInfo, true);
            var memberArray = CommonUtil.GetJArray(groupInfo.MemberList);
            ObservableCollection<BindableBase> tempList = new ObservableCollection<BindableBase>();
            List<string> profileList = new List<string>();
            int count = memberArray.Count;
            for (int i = 0; i < count; i++) {   //member list
                var member = memberArray[i] as JsonObject;
                // The account and position keys are read without a null check, so every entry must
                // contain them.
                string accountName = member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                int position = (int)member[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
                // Without a name key the account name is shown. For example, an entry with account
                // "amy01" and no name displays as "amy01".
                string displayName = member[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] != null ? CommonUtil.GetStringFromJson(member, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "") : accountName;

                string photoKey = member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT] != null ? member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString() : "";
                long memberUserId = member[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] != null ? (long)member[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] : 0;
                // editDisplayName and photoKey are both taken from the account key.
                string editDisplayName = CommonUtil.GetStringFromJson(member, GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT, "");

                // Counted before the self check, so the current user is included even when skipped
                // in confirm mode.
                if (position >= ConstantUtil.GROUP_ADMIN_POS)
                {
                    AdminCount++;
                }

                
                if (accountName.Equals(MyUserName))
                {
                    //Me
                    if (toBeConfirm) continue;
                    SelfPosition = position;
                    // The current user's row is built only from the JSON entry and is not looked
                    // up in DataManager.
                    Contact me = new Contact(0, accountName, editDisplayName, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, memberUserId);
                    me.Position = this.SelfPosition;

                    // A non-empty photo key with no local thumbnail file uses the remote URL,
                    // built from the photo domain, the user folder and the key. Otherwise a local
                    // or default avatar is chosen, and the path is queued for download when that
                    // leaves ThumbBmp empty despite a key.
                    if ( !ProfileHandler.IsEmptyPhotoKey(me.PhotoKey) && !File.Exists(me.ThumbPath) ) {
                        me.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + me.PhotoKey;    //use server
                    } else {
                        SetThumbBmp(me);
                        if (me.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(me.PhotoKey)) {
                            profileList.Add(me.ThumbPath);
                        }
                    }
                    me.Self = true;
                    tempList.Add(me);
                }
                else
                {
                    Contact member2;
                    // For GroupType 1, rows are built only from the JSON entry. Otherwise a known
                    // contact is reused, and its display name, photo key and user ID are synced to
                    // the JSON values in memory and in the database.
                    if (groupInfo.GroupType == 1)
                    {
                        member2 = new Contact(0, accountName, editDisplayName, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, memberUserId);
                    } else
                    {
                        member2 = DataManager.GetInstance().GetContact(accountName, false);
                        if (member2 == null)
                        {
                            member2 = new Contact(0, accountName, editDisplayName, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, memberUserId);
                        }
                        else {
                            // An empty JSON name never overwrites a stored display name.
                            if (displayName.Length > 0 && member2.DisplayName != displayName) {
                                member2.DisplayName = displayName;
                                DBManager.GetInstance().UpdateDisplayName(member2, displayName);
                            }

                            if (member2.PhotoKey != photoKey)
                            {
                                member2.PhotoKey = photoKey;
                                DBManager.GetInstance().UpdatePhotoKey(member2, photoKey);
                            }

                            if (member2.UserId != memberUserId)
                            {
                                member2.UserId = memberUserId;
                                DBManager.GetInstance().UpdateUserId(member2.AccountName, memberUserId);
                            }
                        }
                    }
                    
                    if (!ProfileHandler.IsEmptyPhotoKey(member2.PhotoKey) && !File.Exists(member2.ThumbPath)) {
                        member2.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + member2.PhotoKey;    //use server
                    } else {
                        SetThumbBmp(member2);
                        if (member2.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(member2.PhotoKey)) {
                            profileList.Add(member2.ThumbPath);
                        }
                    }

                    member2.Position = position;
                    tempList.Add(member2);
                }
            }

            // A bot that is not in the local database triggers a fetch by ID and is left out of
            // this load. Bots that are found take their position from the group.
            List<long> botIds = groupInfo.GetBotIds();
            foreach(long botId in botIds)
            {
                Contact botContact = DBManager.GetInstance().GetContactByUserId(botId, true);
                if (botContact == null)
                {
                    GetMessageManager.GetInstance().GetBotInfoById(botId);
                } else
                {
                    botContact.Position = groupInfo.GetBotPosition(botId);
                    SetThumbBmp(botContact);
                    tempList.Add(botContact);
                }
                
            }

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                this.ContactList = tempList;

                // The section headers have no account fields. Under the descending Position sort,
                // each header appears above every row whose position is lower than its own (11 for
                // bots, 8 for members).
                this.ContactList.Add(new ContactSection() { NameForDisplay = ((string)Application.Current.Resources["Buddy_Add_BOT"]).ToString(), Position = 11 });
                this.ContactList.Add(new ContactSection() { NameForDisplay = ((string)Application.Current.Resources["ContactView_Member"]).ToString(), Position = 8 });
                // The filter is attached before MemberSort, so both act on the view of the newly
                // assigned collection.
                SetContactDescriptions();
                MemberSort();

            }), 0);

            if (profileList.Count > 0)
            {
                LoadImageUtil.GetInstance().Add(profileList);
            }
        }

        /// <summary>
        /// Sets the fallback avatar text and colour, then chooses ThumbBmp. Either the contact's
        /// ThumbPath is used, or the bot default resource for bots, or an empty string.
        /// </summary>
        private void SetThumbBmp(Contact contact)
        {
            // Takes the first character of the display name, or an empty string if the name is
            // empty. "Ben" gives "B".
            contact.DefaultThumbText = contact.DisplayName.Substring(0, contact.DisplayName.Length > 1 ? 1 : contact.DisplayName.Length);
            // The colour depends only on the account name, so a given account always gets the same
            // background.
            var color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
            var drawingColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
            contact.DefaultThumbColor = drawingColor;

            // A path beginning with "/" or "http" is accepted without a file check. Any other path
            // must exist on disk.
            bool noPath = contact.ThumbPath == null || (!contact.ThumbPath.StartsWith("/") && !contact.ThumbPath.StartsWith("http") && !File.Exists(contact.ThumbPath));
            if (noPath) {
                if (contact != null && contact.IsBotAccount())
                {
                    contact.ThumbBmp = (string)Application.Current.Resources["Bot_Default"];
                }
                else
                {
                    contact.ThumbBmp = "";
                }
            } else {
                contact.ThumbBmp = contact.ThumbPath;
            }

            
        }
        private void SetContactDescriptions()
        {
            CollectionViewSource.GetDefaultView(ContactList).Filter = SearchFilter;
        }

        private void SearchTextChange()
        {
            System.Windows.Data.CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        /// <summary>
        /// With empty search text every item passes. Otherwise a Contact passes when its
        /// DisplayName, EditDisplayName or AccountName contains the text, ignoring case. Section
        /// headers are hidden while searching.
        /// </summary>
        private bool SearchFilter(object item)
        {
            if (String.IsNullOrEmpty(searchText)) return true;
            else
            {

                if (item is Contact)
                {
                    return !(((item as Contact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0) && ((item as Contact).EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)) || ((item as Contact).AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                } else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the flags before clearing the text, so the setter resets them instead of
        /// refreshing, and then refreshes the view itself.
        /// </summary>
        private void CancelSearch(object obj)
        {
            CheckSearch = true;
            isCancelSearch = true;
            SearchText = string.Empty;
            CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        public void Dispose()
        {
            UnregisterMessenger();
        }

        /// <summary>
        /// The cancel button shows while any text is present. A normal edit marks CheckSearch and
        /// refreshes the filter, while a clear started by CancelSearch only resets the flags.
        /// </summary>
        public String SearchText
        {
            get
            {
                return searchText;
            }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    ShowCancelSearch = searchText.Length > 0;
                    OnPropertyChanged("SearchText");
                    if (isCancelSearch)
                    {
                        isCancelSearch = false;
                        CheckSearch = false;
                    }
                    else
                    {
                        CheckSearch = true;
                        SearchTextChange();

                    }
                }
            }
        }

        public bool ShowCancelSearch {
            get
            {
                return showCancelSearch;
            }
            set
            {
                if ( showCancelSearch != value )
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }
            }
              
        }

        public ObservableCollection<BindableBase> ContactList
        {
            get
            {
                return contactList;
            }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    OnPropertyChanged("ContactList");
                }
            }
        }

        public bool ToBeConfirm
        {
            get
            {
                return tobeConfirm;
            }
            set
            {
                if (tobeConfirm != value)
                {
                    tobeConfirm = value;
                    OnPropertyChanged("ToBeConfirm");
                }
            }
        }



        /// <summary>
        /// Each call appends the three descriptions to the view's existing SortDescriptions.
        /// </summary>
        public void MemberSort()
        {
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(SortDescription1);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(SortDescription2);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(SortDescription3);
        }

        /// <summary>
        /// On the dispatcher, moves the contact to the end of the underlying collection by removing
        /// it and adding it back.
        /// </summary>
        public void SortContactByRemove(Contact contact)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                ContactList.Remove(contact);
                ContactList.Add(contact);
            }), 0);
        }

        public int WinHeight
        {
            get
            {
                return winHeight;
            }
            set
            {
                if (winHeight != value)
                {
                    winHeight = value;
                    OnPropertyChanged("WinHeight");
                }
            }
        }
    }

    /// <summary>
    /// Header row placed in ContactList. Its Position decides where the header lands in the sorted
    /// view.
    /// </summary>
    public class ContactSection : BindableBase {
        public bool Self{ get; set; } = false;
        public string NameForDisplay { get; set; }
        public int Position { get; set; }
    }
}
