/*
 * Runs the main menu's search and keeps its list selections in step. Typing into SearchText
 * restarts a debounce timer. StartSearchThread cancels any earlier run and starts SearchHandler on
 * the thread pool. SearchHandler switches the search-mode flags on the dispatcher, then
 * SearchMessages queries the database, AddSearchTags appends members of matching tags, and the
 * combined collection is published on the dispatcher. Every step checks the shared searchCts
 * token, so a newer or cancelled search stops an older one from publishing. Setting a non-null
 * chat, contact or search selection clears the others and sends a SelectionChange message.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.Messaging;

using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.ViewModel

{
    public partial class MainMenuViewModel : BindableBase, IDisposable,
        IRecipient<NewMvvmAction.MainMenuAction>,
        IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>,
        IRecipient<NewMvvmAction.CreateGroupWindowAction>
    {
        /// <summary>
        /// Works only in memory on a snapshot of the list and counts the flags it clears. It then
        /// calls each database reset at most once. A null ContactList returns before ShowNewContact
        /// is hidden.
        /// </summary>
        public void ClearNewContact()
        {
            if (ContactList == null)
                return;

            ShowNewContact = false;

            // 記錄實際修改的數量，用於決定是否需要寫 Database
            int friendCount = 0;
            int groupCount = 0;

            // 複製列表以避免在遍歷時修改 UI 集合
            var copyList = new List<CompoundContact>(ContactList);

            foreach(var item in copyList)
            {
                if (item == null)
                {
                    // Null entries are logged with the snapshot size and skipped, so one bad entry
                    // doesn't stop the other flags from being cleared.
                    LogUtil.GetInstance().Error(this.GetType(), "Count:" + copyList.Count);
                    continue;
                }

                // Type 0 entries carry a Contact and Type 1 entries carry a GroupInfo; entries of
                // any other type are left alone.
                if (item.Type == 0)
                {
                    if (item.Contact != null && item.Contact.NewFriend)
                    {
                        item.Contact.NewFriend = false;
                        friendCount++;
                    }
                }

                else if (item.Type == 1)
                {
                    if (item.GroupInfo != null && item.GroupInfo.NewInvite)
                    {
                        item.GroupInfo.NewInvite = false;
                        groupCount++;
                    }
                }
            }

            // 只有在有修改時才執行寫入動作，並且放在迴圈外
            if (friendCount > 0)
            {
                // ResetNewFriend takes no arguments, so the counts only decide whether the
                // database call runs, not which rows it touches.
                DBManager.GetInstance().ResetNewFriend();
            }
            if (groupCount > 0)
            {
                DBManager.GetInstance().ResetNewInvite();
            }
        }

        /// <summary>
        /// This is the filter predicate for the list view and reads SearchingText, not SearchText.
        /// Chat rooms match on a case-insensitive substring of SearchTitle. Contacts match on their
        /// display name or member list, and items of any other type are hidden while a filter is
        /// set. For contacts it also writes SearchMember and IsInvolvedMember, so the view can show
        /// which member matched.
        /// </summary>
        private bool SearchFilter(object item)
        {
            // 如果使用者沒有過濾文字
            if (string.IsNullOrEmpty(SearchingText))
            {
                return true; // 顯示所有項目
            }
            else
            {
                if (item is CompoundChatRoom)
                {
                    return (item as CompoundChatRoom).SearchTitle.IndexOf(SearchingText, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else if (item is CompoundContact)
                {
                    var t = item as CompoundContact;
                    // The display name matches on a substring, but the account name must equal the
                    // whole text, ignoring case. For example, "ann" matches the display name
                    // "Joanna", but matches an account only if the account is exactly "Ann".
                    bool r = (t.DisplayName.IndexOf(SearchingText, StringComparison.OrdinalIgnoreCase) >= 0 || 
                              (t.Contact != null && t.Contact.AccountName.ToLower().Equals(SearchingText.ToLower())));
                    if (r)
                    {
                        // A direct match clears the member hint so an earlier search's member
                        // doesn't stay on screen.
                        t.SearchMember = "";
                        t.IsInvolvedMember = false;
                    }
                    else
                    {
                        if (t.SearchMemberList != null)
                        {
                            // SearchMemberList is read as names separated by backticks. The hint
                            // runs from the match to the next backtick, not from the start of the
                            // name. For "Amy`Bob`Carol" and "ob", the index is 5, the remainder is
                            // "ob`Carol", and SearchMember becomes "ob". A match in the last name
                            // keeps the rest of the string.
                            var index = (t.SearchMemberList.IndexOf(SearchingText, StringComparison.OrdinalIgnoreCase));
                            if (index >= 0)
                            {
                                r = true;
                                var name = t.SearchMemberList.Substring(index);
                                var index2 = name.IndexOf('`');
                                if (index2 >= 0)
                                {
                                    name = name.Substring(0, index2);
                                }
                                t.SearchMember = name;
                                t.IsInvolvedMember = true;
                            }
                        }
                    }




                    return r;
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Setting the same value does nothing. ShowCancelSearch follows whether the text is
        /// non-empty.
        /// </summary>
        public string SearchText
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
                    OnPropertyChanged("SearchText");

                    ShowCancelSearch = (searchText.Length > 0);

                    // isCancelSearch is a one-shot flag set by CancelSearch, so clearing the box
                    // from there doesn't start a new search. Any other edit stops and restarts the
                    // timer, so a burst of keystrokes waits on the last one.
                    if (this.isCancelSearch == true)
                    {
                        this.isCancelSearch = false;
                    }
                    else
                    {
                        searchDebounceTimer.Stop();
                        searchDebounceTimer.Start();
                    }
                }
            }
        }

        public bool IsSearching
        {
            set
            {
                if (isSearching != value)
                {
                    isSearching = value;
                    OnPropertyChanged("IsSearching");
                }
            }
            get
            {
                return isSearching;
            }
        }

        /// <summary>
        /// The old source is cancelled and disposed before a new one is made, so checks inside an
        /// earlier run see cancellation. The token also goes to Task.Run, so a cancel before the
        /// task starts skips it.
        /// </summary>
        public void StartSearchThread()
        {
            StopSearchThread();

            searchCts = new CancellationTokenSource();
            CancellationToken token = searchCts.Token;

            Task.Run(() => { SearchHandler(token); }, token);
        }

        /// <summary>
        /// Setting the field to null makes repeated calls no-ops. Exceptions from Cancel or Dispose
        /// are swallowed here.
        /// </summary>
        private void StopSearchThread()
        {
            try
            {
                if (searchCts != null)
                {
                    searchCts.Cancel();
                    searchCts.Dispose();
                    searchCts = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs on a pool thread. The text is copied once into a local, so typing during the run
        /// doesn't change what this run searches for. UI flags are set only through the dispatcher.
        /// </summary>
        private void SearchHandler(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested) return;

                string searchText = SearchText;

                DispatcherUtil.Invoke(() =>
                {
                    if (token.IsCancellationRequested) return;
                    // Both result panels are hidden at the start of every run, so results from the
                    // previous text never show next to the new state.
                    ShowChatSearchResult = false;
                    ShowSearchListLevel2 = false;
                    // Empty text leaves search mode. Non-empty text enters it and marks searching,
                    // which SearchMessages clears when it publishes.
                    if (searchText.Length == 0)
                    {
                        IsSearching = false;
                        IsSearchMode = false;
                    }
                    else
                    {
                        IsSearching = true;
                        IsSearchMode = true;
                    }
                });


                if(token.IsCancellationRequested) return;

                // Only non-empty text reaches the database. An empty run ends here with
                // IsSearching already false.
                if (searchText.Length > 0)
                {
                    SearchMessages(searchText, token);

                }
            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// The database query and the tag merge both run on the background thread into the same
        /// collection before it is handed to the UI. A cancelled run returns without touching
        /// IsSearching, leaving it to the run or to CancelSearch that replaced it.
        /// </summary>
        private void SearchMessages(string searchText, CancellationToken token)
        {
            //搜尋所有訊息，回傳搜尋結果
            ObservableCollection<GlobalSearchData> searchDatas = DBManager.GetInstance().GlobalSearch(searchText);

            if (token.IsCancellationRequested) return;

            AddSearchTags(searchDatas, searchText);

            if (token.IsCancellationRequested) return;

            DispatcherUtil.Invoke(() =>
            { 
            
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // SearchList is replaced even when the result is null or empty. The result panel
                // and its descriptions appear only when there is at least one hit.
                SearchList = searchDatas;

                if (SearchList != null && SearchList.Count > 0)
                {
                    ShowChatSearchResult = true;
                    SetSearchDescriptions();
                }

                IsSearching = false;
            });
           
        }

        /// <summary>
        /// Adds tag members to the results for every tag whose name contains the text, matched
        /// case-sensitively. A member whose own name already contains the text is skipped here.
        /// allRecordedIdsList holds only the IDs this method adds, so a member reached through two
        /// matching tags appears once.
        /// </summary>
        private void AddSearchTags(ObservableCollection<GlobalSearchData> searchDatas, string searchText)
        {
            List<string> allRecordedIdsList = new List<string>();

            // Loops over a snapshot of TagList so changes to the tag collection during the loop
            // don't break it.
            foreach (var td in new List<TagData>(TagList))
            {
                if (td.TagName.Contains(searchText))
                {
                    foreach (var ct in td.TagMembers)
                    {
                        // ContactType 2 members are looked up as groups by UserId. All other
                        // members are looked up as contacts by UserName.
                        var isG = (ct.ContactType == 2);
                        if (isG)
                        {
                            var group = DataManager.GetInstance().GetGroupInfo(ct.UserId);
                            if (group == null || group.GroupName.Contains(searchText))
                            {
                                continue;
                            }

                            // Official groups (IsOfficial == 1) get sort 8 and other groups get 9.
                            // The group ID goes in as the string ID, and the numeric slot is
                            // passed as 0.
                            int sort = (group.IsOfficial == 1) ? 8 : 9;
                            int gt = group.GroupType;
                            bool fv = group.Favorite;
                            long gid = 0; 

                            string encodeID = group.ID.ToString();
                            string dpn = group.GroupName;
                            string st = group.GroupName;
                            bool isOfficial = group.IsOfficial == 1;
                            bool isMute = group.Mute;

                            // Group rows carry DisbandTimestamp and MainChatroomId, while contact
                            // rows below pass 0L for both.
                            GlobalSearchData gdata = new GlobalSearchData(sort, isG, gt, fv, 0, gid, encodeID, dpn, st, isOfficial, isMute, group.DisbandTimestamp, group.MainChatroomId);

                            if (allRecordedIdsList.Contains(gdata.IdentifyID))
                            {
                                continue;
                            }
                            allRecordedIdsList.Add(gdata.IdentifyID);

                            // The row text is the "Tag" resource string plus the tag name. A
                            // missing resource leaves just "：" and the name.
                            gdata.Msg = Application.Current.Resources["Tag"]?.ToString() + "：" + td.TagName;
                            searchDatas.Add(gdata);
                        }
                        else
                        {
                            var contact = DataManager.GetInstance().GetContact(ct.UserName, false);
                            if (contact == null || contact.GetDisplayName().Contains(searchText))
                            {
                                continue;
                            }

                            // Bot accounts get sort 7 and other contacts get -1. The string ID
                            // comes from GetOrCreateChatRoom, so this lookup may create a chat
                            // room for a contact that has none.
                            int sort = contact.IsBotAccount()? 7 : -1;
                            var gt = 0;
                            bool fv = contact.Favorite;
                            long gid = contact.ID;

                            string encodeID = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName).ID.ToString();
                            string dpn = contact.GetDisplayName();
                            string st = contact.AccountName;
                            // A contact counts as official if it is a bot or its Official field is
                            // 1.
                            bool isOfficial = contact.IsBotAccount() || contact.Official == 1;
                            bool isMute = contact.Mute;

                            GlobalSearchData gdata = new GlobalSearchData(sort, isG, gt, fv, 0, gid, encodeID, dpn, st, isOfficial, isMute, 0L, 0L);
                            if (allRecordedIdsList.Contains(gdata.IdentifyID))
                            {
                                continue;
                            }

                            allRecordedIdsList.Add(gdata.IdentifyID);

                            gdata.Msg = Application.Current.Resources["Tag"]?.ToString() + "：" + td.TagName; 
                            searchDatas.Add(gdata);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Counts the list entries that refer to the same chat as compound, including compound
        /// itself if it is in the list, so a result of 1 means no duplicate. Types 0 and 3 compare
        /// ChatRoom.Contact.ID only within the same type, and Type 1 compares GroupInfo.ID. For
        /// example, compound plus one other Type 0 entry with the same contact ID gives 2, while a
        /// Type 3 entry with that ID is not counted.
        /// </summary>
        private int CountRepeateCompoundChatRoomList(CompoundChatRoom compound , ObservableCollection<CompoundChatRoom> list)

        {
            int r = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if( (compound.Type == 0 && list[i].Type == 0 || compound.Type == 3 && list[i].Type == 3) && list[i].ChatRoom.Contact.ID == compound.ChatRoom.Contact.ID)
                {
                    r++;
                }
                else if (compound.Type == 1 && list[i].Type == 1 && list[i].GroupInfo.ID == compound.GroupInfo.ID)
                {
                    r++;
                }     
            }
            return r;
        }

        private void CancelSearch(object obj)
        {
            // The running search is stopped first, so it can't turn the result panels back on
            // after they are hidden below.
            StopSearchThread();

            // The flag must be set before SearchText changes so the setter skips the debounce
            // timer. The chained assignment clears SearchingText, then SearchText.
            isCancelSearch = true;
            SearchText =
            SearchingText = string.Empty;

            IsSearching = false;
            // Refreshing the default view reruns SearchFilter with empty text, which shows every
            // contact again.
            CollectionViewSource.GetDefaultView(contactList).Refresh();

            IsSearchMode = false;
            ShowChatSearchResult = false;
            ShowSearchListLevel2 = false;
            WeakReferenceMessenger.Default.Send(new MainMenuAddGroupViewModel.MainMenuAddGroupAction() { Type = MainMenuAddGroupViewModel.MainMenuAddGroupActionType.CancelSearchByMainMenu });
        }

        /// <summary>
        /// Queued on the dispatcher, so the selection is cleared and the second-level list is
        /// hidden after the current UI work finishes.
        /// </summary>
        private void BackCollapsedSearch(object obj)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                CurrentSearchListItem = null;
                ShowSearchListLevel2 = false;
            }));
        }

        private bool IsCSDAccount(string account)
        {
            return CSDList.Contains(account);
        }

       

        public bool IsChatEmpty
        {
            get
            {
                return isChatEmpty;
            }
            set
            {
                if (isChatEmpty != value)
                {
                    isChatEmpty = value;
                    OnPropertyChanged("IsChatEmpty");
                }
            }
        }

        public bool IsContactEmpty
        {
            get
            {
                return isContactEmpty;
            }
            set
            {
                if (isContactEmpty != value)
                {
                    isContactEmpty = value;
                    OnPropertyChanged("IsContactEmpty");
                }
            }
        }


        public bool IsTagEmpty
        {
            get
            {
                return isTagEmpty;
            }
            set
            {
                if (isTagEmpty != value)
                {
                    isTagEmpty = value;
                    OnPropertyChanged("IsTagEmpty");
                }
            }
        }

        /// <summary>
        /// Write-only; every assignment is passed to OnTabSelection, even when the same tab is set
        /// again.
        /// </summary>
        public TabItem CurrentTabItem
        {
            set
            {
                OnTabSelection(value);
            }
        }

        /// <summary>
        /// A non-null value first clears the other selections. Their setters only clear others on
        /// non-null values, so this doesn't loop back. The highlight ID comes from
        /// ChatRoom.ContactID for Types 0 and 3, from GroupInfo.ID for Type 1, and is 0 otherwise.
        /// Setting null leaves the highlight unchanged.
        /// </summary>
        public CompoundChatRoom CurrentChatListItem
        {
            get
            {
                return currentChatListItem;
            }
            set
            {
                if (currentChatListItem != value)
                {
                    if (value != null)
                    {
                        CurrentContactListItem = null;
                        CurrentTagContact = null;
                        CurrentSearchListItem = null;
                        CurrentRoomIdentifyId = value.IdentifyID;
                    }

                    this.currentChatListItem = value;

                    if(value != null)
                    {
                        var t = value;
                        if (t.Type == 0 || t.Type == 3)
						{
							this.highlightChatRoomID = t.ChatRoom.ContactID;
						}
						else if (t.Type == 1)
						{
							this.highlightChatRoomID = t.GroupInfo.ID;
						}
						else
						{
							highlightChatRoomID = 0;
						}
                    }

                    // The message is also sent when the selection becomes null.
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.SelectionChange, Param = value });
                    // The search selection is cleared again on the dispatcher queue, so it runs
                    // after the current dispatcher work.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CurrentSearchListItem = null;
                    }));


                    OnPropertyChanged("CurrentChatListItem");
                }
            }
        }

        /// <summary>
        /// The highlight is zeroed explicitly, because setting CurrentChatListItem to null does not
        /// reset it.
        /// </summary>
        public void UnselectMenulist()
        {
            highlightChatRoomID = 0;
            CurrentChatListItem = null;
            CurrentContactListItem = null;
            CurrentTagContact = null;
            CurrentSearchListItem = null;
            CurrentRoomIdentifyId = null;
        }

        /// <summary>
        /// Follows the same clearing pattern as CurrentChatListItem. UpdateShowStatus also makes
        /// sure the chosen contact or group has an entry in the chat list.
        /// </summary>
        public CompoundContact CurrentContactListItem
        {
            get
            {
                return currentContactListItem;
            }
            set
            {
                if (currentContactListItem != value)
                {
                    if (value != null)
                    {
                        CurrentChatListItem = null;
                        CurrentTagContact = null;
                        CurrentSearchListItem = null;
                        CurrentRoomIdentifyId = value.IdentifyID;
                    }

                    currentContactListItem = value;
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.SelectionChange, Param = value });
                    UpdateShowStatus(currentContactListItem);
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CurrentSearchListItem = null;
                    }));

                    OnPropertyChanged("CurrentContactListItem");
                }
            }
        }

        /// <summary>
        /// Resolves an ID, a group flag, a chat type and an account from a CompoundContact or
        /// TagContactData, then scans ChatList for an existing entry. If none is found, it marks
        /// the chat as shown in the database and the data cache, copies a positive returned
        /// timestamp, and adds an entry under ListLockObj.
        /// </summary>
        private void UpdateShowStatus(object data)
        {
            if (data == null)
                return;

            long id = -1;
            bool isGroup = false;
            int type = -1;
            string account = "";

            if (data is CompoundContact)
            {
                var t = data as CompoundContact;

                // Contact wins over GroupInfo, and the chat type is copied from the compound's own
                // Type.
                if (t.Contact != null)
                {
                    id = t.Contact.ID;
                    type = t.Type;
                    account = t.Contact.AccountName;
                }
                else if (t.GroupInfo != null)
                {
                    id = t.GroupInfo.ID;
                    isGroup = true;
                }

                if (id < 0) return;
            }
            else if (data is TagContactData)
            {
                var tc = data as TagContactData;
                if (tc.ContactType == 1)
                {
                    var contact = DataManager.GetInstance().GetContactByUserId(tc.UserId);
                    if (contact != null)
                    {
                        id = contact.ID;

                        // The chat type is chosen by account prefix: an account starting with
                        // OFFICIAL_ACCOUNT_PREFIX gets type 3, any other gets 0.
                        if(contact.AccountName.StartsWith(DBManager.OFFICIAL_ACCOUNT_PREFIX))
                            type = 3;
                        else
                            type = 0;
                        account = contact.AccountName;
                    }
                }
                else if (tc.ContactType == 2)
                {
                    // For group tag members, UserId is used directly as the group ID.
                    id = tc.UserId;
                    isGroup = true;
                }

                if (id < 0) return;
            }

            var exists = false;
            // Groups are matched by GroupInfo.ID and contacts by ChatRoom.ContactID. Entries
            // without the relevant object are skipped.
            foreach (var cc in ChatList)
            {
                if (isGroup && cc.GroupInfo != null)
                {
                    if (id == cc.GroupInfo.ID)
                    {
                        exists = true;
                        break;
                    }
                }
                else if (!isGroup && cc.ChatRoom != null)
                {
                    if (cc.ChatRoom.ContactID == id)
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                if (isGroup)
                {
                    // The returned value is stored as the group's last timestamp only when it is
                    // greater than 0.
                    var h = DBManager.GetInstance().UpdateGroupShow(id, true);

                    DataManager.GetInstance().SetGroupDetail(id, GroupDetail.UpdateShowInChatlist, true);

                    if(h> 0)
                        DataManager.GetInstance().SetGroupDetail(id, GroupDetail.LastTimestamp, h);

                    lock (ListLockObj)
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "IsG=" + isGroup + " id=" + id);
                        // Groups are added with kind 1 and the group ID. Contacts below are added
                        // with kind 0 and the chat room ID, not the contact ID.
                        AddCompondChatroom(1, id, false);
                    }
                }
                else
                {
                    // A contact without an account name never gets a chat entry added.
                    if (account != "")
                    {
                        var chatroom = DataManager.GetInstance().GetOrCreateChatRoom(account, type);

                        if (chatroom != null)
                        {
                            var h = DBManager.GetInstance().UpdateChatroomShow(id, true);
                        
                            chatroom.ShowInChatList = true;
                            if(h>0)
                                chatroom.LastUpdateTime = h;

                            lock (ListLockObj)
                            {
                                LogUtil.GetInstance().Debug(this.GetType(), "IsG=" + isGroup + " id=" + id);
                                AddCompondChatroom(0, chatroom.ID, false);
                            }
                        }
                    }
                }
            }
        }

        public GlobalSearchData CurrentSearchListItem
        {
            get
            {
                return currentSearchListItem;
            }
            set
            {
                if (currentSearchListItem != value)
                {
                    if (value != null)
                    {
                        // A row with Sort -1 and ContactId -999 is ignored: it isn't stored and no
                        // change is raised.
                        if(value.Sort == -1 && value.ContactId == -999)
                        {
                            return;
                        }
                    }

                    currentSearchListItem = value;

                    // The branch depends on AllMsgList. When it is null, a room is built and a
                    // SelectionChange is sent. When it holds more than one item, the second-level
                    // list opens. When it holds zero or one item, the chat opens at that item's
                    // GlobalId.
                    if (value != null)
                    {
                        if (currentSearchListItem.AllMsgList == null)
                        {
                            CurrentChatListItem = null;
                            CurrentContactListItem = null;
                            CurrentTagContact = null;
                            CurrentRoomIdentifyId = currentSearchListItem.IdentifyID;

                            if (currentSearchListItem.IsGroup)
                            {
                                // Group rooms are built as Type 1 with a null chat room. Contact
                                // rooms below are Type 0 with no group.
                                var groupInfo = DataManager.GetInstance().GetGroupInfo(currentSearchListItem.GroupId);
                                var room = new CompoundChatRoom(1, null, groupInfo);
                                WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.SelectionChange, Param = room });
                            }
                            else
                            {
                                var chatroom = DataManager.GetInstance().GetOrCreateChatRoom(currentSearchListItem.AccountName);
                                var room = new CompoundChatRoom(0, chatroom, null);
                                WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.SelectionChange, Param = room });
                            }
                        }
                        else if (currentSearchListItem.AllMsgList.Count > 1)
                        {
                            // Remaining data is loaded only once, the first time the item is
                            // expanded.
                            if (!currentSearchListItem.DataReady)
                            {
                                currentSearchListItem.SetRestData();
                            }

                            // The second-level list is a copy of AllMsgList. It records the
                            // current SearchText so the header can show what was searched. This
                            // branch does not clear the other selections or CurrentRoomIdentifyId.
                            SearchListLevel2 = new ObservableCollection<GlobalSearchData>(currentSearchListItem.AllMsgList);
                            SearchedChatRoom = currentSearchListItem.DisplayName;
                            SearchedText = SearchText;
                            ShowSearchListLevel2 = true;
                        }
                        else 
                        {
                            CurrentRoomIdentifyId = currentSearchListItem.IdentifyID;
                            CurrentChatListItem = null;
                            CurrentContactListItem = null;
                            CurrentTagContact = null;
                            OpenChatRoom(currentSearchListItem.IsGroup, currentSearchListItem.GroupId, currentSearchListItem.ContactId, currentSearchListItem.GlobalId);
                        }

                    }

                    OnPropertyChanged("CurrentSearchListItem");
                }
            }
        }


        public ObservableCollection<CompoundChatRoom> ChatList
        {
            get
            {
                return chatList;
            }
            set
            {
                if (this.chatList != value)
                {
                    this.chatList = value;
                    OnPropertyChanged("ChatList");
                }
            }
        }

        public ObservableCollection<CompoundContact> ContactList
        {
            get
            {
                return contactList;
            }
            set
            {
                if (this.contactList != value)
                {
                    this.contactList = value;
                    OnPropertyChanged("ContactList");
                }
            }
        }

        public ObservableCollection<GlobalSearchData> SearchList
        {
            get
            {
                return searchList;
            }
            set
            {
                if (this.searchList != value)
                {
                    this.searchList = value;
                    OnPropertyChanged("SearchList");
                }
            }
        }

        public ObservableCollection<GlobalSearchData> SearchListLevel2
        {
            get
            {
                return searchListLevel2;
            }
            set
            {
                if (this.searchListLevel2 != value)
                {
                    this.searchListLevel2 = value;
                    OnPropertyChanged("SearchListLevel2");
                }
            }
        }

        /// <summary>
        /// A chat opens only when the item has a GlobalId above 0. The other selections are cleared
        /// on any change, including a change to null.
        /// </summary>
        public GlobalSearchData CurrentSeatchLevel2Item
        {
            get
            {
                return currentSeatchLevel2Item;
            }
            set
            {
                if (currentSeatchLevel2Item != value)
                {
                    currentSeatchLevel2Item = value;

                    if (CurrentSeatchLevel2Item != null && CurrentSeatchLevel2Item.GlobalId > 0)
                    {
                        CurrentRoomIdentifyId = CurrentSeatchLevel2Item.IdentifyID;
                        OpenChatRoom(CurrentSeatchLevel2Item.IsGroup, CurrentSeatchLevel2Item.GroupId, CurrentSeatchLevel2Item.ContactId, CurrentSeatchLevel2Item.GlobalId);
                    }

                    CurrentChatListItem = null;
                    CurrentContactListItem = null;
                    CurrentTagContact = null;

                    OnPropertyChanged("CurrentSeatchLevel2Item");
                }
            }
        }
    }
}
