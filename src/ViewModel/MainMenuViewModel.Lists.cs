/*
 * Keeps the main menu's chat, contact, tag and search lists in step with the database and with
 * broker events. Full reloads read on a thread-pool thread and hand the new collections to the UI
 * thread through DispatcherUtil.BeginInvoke, where each collection's default view gets its sorts,
 * groups and filter again. A reload asked for while one is running is remembered and run once more
 * when it ends. Event handlers mostly patch the one row they find in AllChatList or ContactList
 * and refresh the view, or fall back to a full reload or an insert at the head. While dataSyncing
 * is set, per-message updates are dropped and everything reloads when the sync ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The lists of the main menu (chats, contacts, tags, search), their refresh from the database, and the broker
    /// events that change them.
    /// </summary>
    public partial class MainMenuViewModel
    {
        private static readonly List<string> CSDList = new List<string>();

        public ICommand CancelSearchCommand { get; set; }

        public ICommand BackCollapsedSearchCommand { get; set; }

        /// <summary>
        /// Text for the unread badge, set only through HandleTotalUnread, which shows any total
        /// over 99 as "99+".
        /// </summary>
        public string UnreadCount
        {
            get => unreadCount;
            set => SetProperty(ref unreadCount, value);
        }

        public bool HasUnread
        {
            get => hasUnread;
            set => SetProperty(ref hasUnread, value);
        }

        public bool ShowNewContact
        {
            get => hasNewContact;
            set => SetProperty(ref hasNewContact, value);
        }

        public bool ShowNewLastVer
        {
            get => showNewLastVer;
            set => SetProperty(ref showNewLastVer, value);
        }

        public bool ShowSearch
        {
            get => showSearch;
            set => SetProperty(ref showSearch, value);
        }

        /// <summary>
        /// HasLoaded is set as soon as the loads are queued, while the chat and contact reads may
        /// still be running on the thread pool.
        /// </summary>
        private void InitData()
        {
            NeedInitData = false;
            RefreshChatList();
            RefreshContactList();
            RefreshTag();
            HasLoaded = true;
        }

        /// <summary>
        /// The chat list always reloads; the contact list reloads only when asked, and chat room
        /// changes pass false.
        /// </summary>
        private void RefreshData(bool refreshContact)
        {
            RefreshChatList();
            if (refreshContact)
            {
                RefreshContactList();
            }
        }

        private void RefreshChatList()
        {
            // A call during a running load only records "chat" once in NeedRefreshList, so any
            // number of calls made during one load collapse into a single extra pass run from the
            // finally block below.
            if (IsRefreshingChat)
            {
                if (!NeedRefreshList.Contains("chat"))
                {
                    NeedRefreshList.Add("chat");
                }
                return;
            }
            IsRefreshingChat = true;
            // The database read and the filtering run off the UI thread; only the swap of the
            // bound collections is posted back.
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    ObservableCollection<CompoundChatRoom> all = DBManager.GetInstance().GetCompoundChatRoom(highlightChatRoomID);
                    // The filter uses FilterTagNum as it is when the worker runs, so a filter
                    // change made after this point needs its own refresh.
                    ObservableCollection<CompoundChatRoom> shown = GetFilterList(all, FilterTagNum);
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Same lock object that the room-adding paths in the broker handlers take
                        // on their worker threads.
                        lock (ListLockObj)
                        {
                            AllChatList = all;
                            ChatList = shown;
                        }
                        // ChatList is a new instance, and CollectionViewSource.GetDefaultView
                        // gives each collection its own view, so the sorts must be set again after
                        // every swap.
                        SetChatDescriptions();
                        IsChatEmpty = ChatList.Count == 0;
                        // The empty-id check keeps a room with no IdentifyID from matching when
                        // CurrentRoomIdentifyId is also empty; the backing field is set and the
                        // change raised by hand instead of going through the CurrentChatListItem
                        // setter.
                        CompoundChatRoom selected = ChatList.FirstOrDefault(r => r.IdentifyID != "" && r.IdentifyID == CurrentRoomIdentifyId);
                        if (selected != null)
                        {
                            currentChatListItem = selected;
                            OnPropertyChanged(nameof(CurrentChatListItem));
                        }
                        // The total is summed over AllChatList, so rooms hidden by the current
                        // filter still count toward the badge.
                        HandleTotalUnread(GetTotalUnreadCount());
                    });
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RefreshChatList error : " + e.Message);
                }
                finally
                {
                    // This runs once the UI work has been posted, not once it has run, so a queued
                    // second pass can start before the first result reaches the screen.
                    IsRefreshingChat = false;
                    // Remove returns true only when a call arrived during this load, which makes
                    // the extra pass run at most once per load.
                    if (NeedRefreshList.Remove("chat"))
                    {
                        RefreshChatList();
                    }
                }
            });
        }

        private void RefreshContactList()
        {
            // Same scheme as the chat list, with a bool flag in place of the NeedRefreshList
            // entry.
            if (isRefreshingContact)
            {
                needRefreshContact = true;
                return;
            }
            isRefreshingContact = true;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    ObservableCollection<CompoundContact> list = new ObservableCollection<CompoundContact>();
                    string myAccount = DataManager.GetInstance().GetAccount();
                    foreach (Contact contact in DBManager.GetInstance().GetAllContacts(true))
                    {
                        // The user's own account and deleted, blocked or non-friend contacts get
                        // no row.
                        if (contact.AccountName == myAccount || contact.IsDelete || contact.Block || !contact.Friend)
                        {
                            continue;
                        }
                        // A favorite contact gets two rows, one built with true as the last
                        // argument and one with false, so it appears twice in the list.
                        if (contact.Favorite)
                        {
                            list.Add(new CompoundContact(0, contact, null, true));
                        }
                        list.Add(new CompoundContact(0, contact, null, false));
                    }
                    foreach (GroupInfo group in DBManager.GetInstance().GetGroupList(true))
                    {
                        // Only groups whose Relation is 1 are listed.
                        if (group.Relation != 1)
                        {
                            continue;
                        }
                        if (group.Favorite)
                        {
                            list.Add(new CompoundContact(1, null, group, true));
                        }
                        list.Add(new CompoundContact(1, null, group, false));
                    }
                    if (EnterpriseList != null)
                    {
                        foreach (CompoundContact item in new List<CompoundContact>(EnterpriseList))
                        {
                            list.Add(item);
                        }
                    }
                    // Runs after contacts, groups and enterprise members are in the list, so the
                    // check below sees all of them.
                    foreach (CompoundContact item in new List<CompoundContact>(RecommendList))
                    {
                        // A recommended user is left out when some contact row already has that
                        // AccountName; rows with no Contact, such as group rows, never block one.
                        if (list.All(c => c.Contact == null || c.Contact.AccountName != item.UserName))
                        {
                            list.Add(item);
                        }
                    }
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // New instance, so SetContactDescriptions must reattach the filter,
                        // grouping and sorts to its fresh default view.
                        ContactList = list;
                        SetContactDescriptions();
                        IsContactEmpty = ContactList.Count == 0;
                        HandleNewGroupCount();
                    });
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RefreshContactList error : " + e.Message);
                }
                finally
                {
                    // As with the chat list, the flag is cleared once the UI update is posted, and
                    // one queued call triggers exactly one more pass.
                    isRefreshingContact = false;
                    if (needRefreshContact)
                    {
                        needRefreshContact = false;
                        RefreshContactList();
                    }
                }
            });
        }

        /// <summary>
        /// The rooms the filter shows: all (-1), friends (-2), groups (-3), anonymous rooms (-4) or the members of a tag.
        /// </summary>
        private ObservableCollection<CompoundChatRoom> GetFilterList(ObservableCollection<CompoundChatRoom> list, long tagNum)
        {
            // A null input gives an empty collection rather than null, so callers can read Count
            // without a check.
            if (list == null)
            {
                return new ObservableCollection<CompoundChatRoom>();
            }
            // Even "all" returns a new collection holding the same row objects, so AllChatList and
            // ChatList are separate lists: inserting into one leaves the other alone, while a
            // change to a row shows in both.
            if (tagNum == ConstantUtil.FILTER_TAG_ALL)
            {
                return new ObservableCollection<CompoundChatRoom>(list);
            }
            if (tagNum == ConstantUtil.FILTER_TAG_FRIEND)
            {
                return new ObservableCollection<CompoundChatRoom>(list.Where(r => r.GroupInfo == null));
            }
            if (tagNum == ConstantUtil.FILTER_TAG_GROUP)
            {
                // GroupType 1 rooms are kept out of the group filter and are exactly what the
                // anonymous filter below selects.
                return new ObservableCollection<CompoundChatRoom>(list.Where(r => r.GroupInfo != null && r.GroupInfo.GroupType != 1));
            }
            if (tagNum == ConstantUtil.FILTER_TAG_ANONYMOUS)
            {
                return new ObservableCollection<CompoundChatRoom>(list.Where(r => r.GroupInfo != null && r.GroupInfo.GroupType == 1));
            }
            // Any other value is taken as a tag id; an unknown tag or a tag with no member list
            // gives an empty list rather than falling back to all rooms.
            TagData tag = TagList?.FirstOrDefault(t => t.TagId == tagNum);
            if (tag == null || tag.TagMembers == null)
            {
                return new ObservableCollection<CompoundChatRoom>();
            }
            // A member with ContactType 2 matches a group room by group ID, any other member
            // matches a one-to-one room by its contact's UserId; for example member {ContactType
            // 2, UserId 15} matches the room whose GroupInfo.ID is 15 and no one-to-one room.
            return new ObservableCollection<CompoundChatRoom>(list.Where(r => tag.TagMembers.Any(m =>
                (m.ContactType == 2 && r.GroupInfo != null && r.GroupInfo.ID == m.UserId)
                || (m.ContactType != 2 && r.ChatRoom != null && r.ChatRoom.Contact != null && r.ChatRoom.Contact.UserId == m.UserId))));
        }

        private void SetChatDescriptions()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(ChatList);
            SetSorts(view, chatSortDescription1, chatSortDescription2);
        }

        // A description whose name reads empty (a hidden name) is left out: WPF would compare the rows themselves,
        // which implement no IComparable, and throw; the list keeps the order it is loaded in.
        private static void SetSorts(ICollectionView view, params SortDescription[] sorts)
        {
            // Cleared first so repeated calls on the same view don't stack duplicate sorts.
            view.SortDescriptions.Clear();
            foreach (SortDescription sort in sorts.Where(s => !string.IsNullOrEmpty(s.PropertyName)))
            {
                view.SortDescriptions.Add(sort);
            }
        }

        /// <summary>
        /// Same rule as SetSorts: cleared first, and an empty PropertyName leaves the view
        /// ungrouped.
        /// </summary>
        private static void SetGroup(ICollectionView view, PropertyGroupDescription group)
        {
            view.GroupDescriptions.Clear();
            if (!string.IsNullOrEmpty(group.PropertyName))
            {
                view.GroupDescriptions.Add(group);
            }
        }

        private void SetContactDescriptions()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(ContactList);
            // SearchFilter decides which contacts show; SearchDebounceTimer_Tick calls Refresh on
            // this view so the filter runs again.
            view.Filter = SearchFilter;
            SetGroup(view, groupDescription);
            SetSorts(view, sortDescription1, sortDescription2, sortDescription3);
        }

        /// <summary>
        /// Groups the tag list by tag; the tags with no member still show as empty groups.
        /// </summary>
        private void SetTagDescriptions(List<string> emptyTags)
        {
            if (AllTagContactList == null)
            {
                return;
            }
            // Cleared before refilling so tags that have since gained members or been removed
            // don't stay behind as empty groups.
            groupDescription2.GroupNames.Clear();
            foreach (string tag in emptyTags)
            {
                groupDescription2.GroupNames.Add(tag);
            }
            ICollectionView view = CollectionViewSource.GetDefaultView(AllTagContactList);
            SetGroup(view, groupDescription2);
            SetSorts(view, sortDescription1);
        }

        private void SetSearchDescriptions()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(SearchList);
            SetSorts(view, searchSortDescription, searchSortDescription2);
        }

        /// <summary>
        /// Muted rooms are left out. Example: unread counts 3, 5 (muted) and 120 give 123, which
        /// HandleTotalUnread shows as "99+".
        /// </summary>
        private int GetTotalUnreadCount()
        {
            int count = 0;
            if (AllChatList != null)
            {
                foreach (CompoundChatRoom room in new List<CompoundChatRoom>(AllChatList))
                {
                    if (!room.IsMute)
                    {
                        count += room.UnreadCount;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Example: 0 gives HasUnread false and "0"; 99 gives "99"; 100 gives "99+".
        /// </summary>
        private void HandleTotalUnread(int count)
        {
            HasUnread = count > 0;
            UnreadCount = count > 99 ? "99+" : count.ToString();
        }

        private void HandleNewGroupCount()
        {
            // Any contact row marked NewFriend or any group row marked NewInvite turns the marker
            // on; a null list turns it off.
            ShowNewContact = ContactList != null && ContactList.Any(c => (c.Contact != null && c.Contact.NewFriend) || (c.GroupInfo != null && c.GroupInfo.NewInvite));
        }

        /// <summary>
        /// Puts a room (0: the chat room of that id, 1: the group of that id) at the head of the chat list.
        /// </summary>
        private void AddCompondChatroom(int type, long id, bool select)
        {
            CompoundChatRoom room = null;
            if (type == 1)
            {
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(id);
                if (groupInfo != null)
                {
                    room = new CompoundChatRoom(1, null, groupInfo);
                }
            }
            else
            {
                ChatRoom chatRoom = DBManager.GetInstance().GetChatRoomByID(id);
                if (chatRoom != null)
                {
                    // The row is built from DataManager's chat room for the account found in the
                    // database, and keeps the passed type.
                    room = new CompoundChatRoom(type, DataManager.GetInstance().GetOrCreateChatRoom(chatRoom.AccountName), null);
                }
            }
            if (room == null)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                // Before the first load there is no list to insert into, so a full reload is done
                // instead.
                if (AllChatList == null)
                {
                    RefreshChatList();
                    return;
                }
                RemoveRoom(AllChatList, room);
                AllChatList.Insert(0, room);
                // The current filter is run on a one-room list to test whether this room would
                // show; only then does it also go to the head of ChatList.
                if (GetFilterList(new ObservableCollection<CompoundChatRoom> { room }, FilterTagNum).Count > 0)
                {
                    RemoveRoom(ChatList, room);
                    ChatList.Insert(0, room);
                }
                IsChatEmpty = ChatList.Count == 0;
                // The handlers in this file all pass false, so adding a room from an event never
                // changes the selection.
                if (select)
                {
                    CurrentChatListItem = room;
                }
                HandleTotalUnread(GetTotalUnreadCount());
            });
        }

        private void ChangeGroupTitle(long groupId, string title)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Only AllChatList is walked: ChatList holds the same row objects, so its rows
                // change too. The empty fallback covers events before the first load.
                foreach (CompoundChatRoom room in AllChatList ?? new ObservableCollection<CompoundChatRoom>())
                {
                    if (room.GroupInfo != null && room.GroupInfo.ID == groupId)
                    {
                        // GroupName is set before DisplayGroupTitle is read for the row's title.
                        room.GroupInfo.GroupName = title;
                        room.RoomTitle = room.GroupInfo.DisplayGroupTitle;
                    }
                }
                foreach (CompoundContact contact in ContactList ?? new ObservableCollection<CompoundContact>())
                {
                    if (contact.GroupInfo != null && contact.GroupInfo.ID == groupId)
                    {
                        contact.GroupInfo.GroupName = title;
                        contact.DisplayName = contact.GroupInfo.DisplayGroupTitle;
                    }
                }
            });
        }

        /// <summary>
        /// Matches rows by AccountName in both lists and gives each the contact's GetDisplayName
        /// text.
        /// </summary>
        private void ChangeContactNickName(Contact contact)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                foreach (CompoundChatRoom room in AllChatList ?? new ObservableCollection<CompoundChatRoom>())
                {
                    if (room.ChatRoom != null && room.ChatRoom.AccountName == contact.AccountName)
                    {
                        room.RoomTitle = contact.GetDisplayName();
                    }
                }
                foreach (CompoundContact item in ContactList ?? new ObservableCollection<CompoundContact>())
                {
                    if (item.Contact != null && item.Contact.AccountName == contact.AccountName)
                    {
                        item.DisplayName = contact.GetDisplayName();
                    }
                }
            });
        }

        private void CheckKanbanUnread()
        {
            // The kanban list is read and checked on the calling thread; only the resulting flag
            // is posted to the UI thread.
            List<KanbanSimpleData> kanbans = DataManager.GetInstance().GetKanbanList();
            bool unread = kanbans != null && new List<KanbanSimpleData>(kanbans).Any(k => k.HasUnread);
            DispatcherUtil.BeginInvoke(() => { HasUnreadKanban = unread; });
        }

        /// <summary>
        /// Each JSON object under "records" becomes a search-style row of the given type; entries
        /// that are not objects are skipped.
        /// </summary>
        private static List<CompoundContact> ParseUserRecords(JsonObject response, int type)
        {
            List<CompoundContact> list = new List<CompoundContact>();
            JsonArray records = CommonUtil.GetJArrayFromJson(response, AccountManager.RequestField.records.ToString());
            foreach (JsonNode node in records)
            {
                if (node is JsonObject record)
                {
                    UserData user = new UserData(record, "");
                    list.Add(new CompoundContact(user.UserName, user.DisplayName, user.ThumbPath, "", user.UserId, type));
                }
            }
            return list;
        }

        private void InitEnterpriseList()
        {
            AccountManager.GetInstance().GetEnterpriseList((data) =>
            {
                // GetEnterpriseList hands on the parsed list; its members are kept for the member pickers and shown from there
                Api.Account.Data.EnterpriseList response = data as Api.Account.Data.EnterpriseList;
                // A response with no member list changes nothing: EnterpriseList and the contact
                // list stay as they were.
                if (response?.enterprise_member != null)
                {
                    foreach (Api.Account.Data.EnterpriseData member in response.enterprise_member)
                    {
                        // Members are stored first and the whole member list is then read back
                        // from the database, so EnterpriseList holds what the database has, not
                        // only this response.
                        DBManager.GetInstance().AddEnterpriseMember(member.user_name, member.nickname, member.photo, member.defaultKey);
                    }
                    List<CompoundContact> list = new List<CompoundContact>();
                    DBManager.GetInstance().GetEnterpriseMemberList(ref list);
                    EnterpriseList = list;
                    RefreshContactList();
                }
            }, (e) =>
            {
                LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "GetEnterpriseList error : " + e.Message);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        private void GetRecommendFriend()
        {
            AccountManager.GetInstance().GetRecommendFriend((data) =>
            {
                JsonObject response = data as JsonObject;
                // Only a result of 1 replaces RecommendList; a missing result reads as 0, so
                // earlier recommendations stay.
                if (CommonUtil.GetIntFromJson(response, AccountManager.RequestField.result.ToString(), 0) == 1)
                {
                    RecommendList = ParseUserRecords(response, (int)ConstantUtil.SearchType.PUBLIC_FRIEND);
                    RefreshContactList();
                }
            }, (e) =>
            {
                LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "GetRecommendFriend error : " + e.Message);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        #region timers

        private void OpListSyncTimer_Tick(object sender, EventArgs e)
        {
            // Stopped before fetching, so the enterprise list is loaded once per start of the
            // timer.
            OpListSyncTimer.Stop();
            InitEnterpriseList();
        }

        private void getSyncReadTimer_Tick(object sender, EventArgs e)
        {
            // Each request asks from the time of the previous tick, and the stamp moves forward
            // before the call; with ticks at 1000 and 6000 ms the second request sends 1000 and
            // stores 6000. The stamp moves on whether or not the request succeeds.
            long syncTime = lastSyncTime;
            lastSyncTime = TimeUtil.GetCurrentMilliseconds();
            AccountManager.GetInstance().GetSyncRead((data) =>
            {
                // The reply itself is not read here; any success reloads the chat list.
                RefreshChatList();
            }, (ex) =>
            {
                LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "GetSyncRead error : " + ex.Message);
            }, DataManager.GetInstance().GetAccount(), syncTime, DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        private void DataSyncTimer_Tick(object sender, EventArgs e)
        {
            // A tick during a sync is ignored and the timer keeps running; the first tick with no
            // sync running stops it and does one full reload.
            if (dataSyncing)
            {
                return;
            }
            dataSyncTimer.Stop();
            RefreshData(true);
        }

        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping here means a burst of typing that keeps restarting the timer ends in one
            // search for the text at the last tick.
            searchDebounceTimer.Stop();
            SearchingText = SearchText;
            if (ContactList != null)
            {
                CollectionViewSource.GetDefaultView(ContactList).Refresh();
            }
            StartSearchThread();
        }

        #endregion

        #region broker events

        /// <summary>
        /// Looks in AllChatList, not the filtered ChatList, so rooms hidden by the filter are still
        /// found; returns null before the first load.
        /// </summary>
        private CompoundChatRoom FindRoom(string accountName)
        {
            return AllChatList?.FirstOrDefault(r => r.ChatRoom != null && r.ChatRoom.AccountName == accountName);
        }

        private CompoundChatRoom FindRoom(long groupId)
        {
            return AllChatList?.FirstOrDefault(r => r.GroupInfo != null && r.GroupInfo.ID == groupId);
        }

        private void MainMenuViewModel_OnDataSync(bool isSync)
        {
            // The flag is set at once on the calling thread, so message events that arrive before
            // the posted timer change already skip their updates.
            dataSyncing = isSync;
            DispatcherUtil.BeginInvoke(() =>
            {
                if (isSync)
                {
                    dataSyncTimer.Start();
                }
                else
                {
                    dataSyncTimer.Stop();
                    // The end of a sync does the reload itself, without waiting for the timer.
                    RefreshData(true);
                }
            });
        }

        private void MainMenuViewModel_OnNewMessage(string account, Message message)
        {
            // The message object isn't used; the row reloads its own last message.
            MainMenuViewModel_OnRefreshLastMessage(account);
        }

        private void MainMenuViewModel_OnMessageChange(string account, Message message)
        {
            MainMenuViewModel_OnRefreshLastMessage(account);
        }

        private void MainMenuViewModel_OnOnNewGroupMessage(long groupId, GroupMessage message)
        {
            MainMenuViewModel_OnRefreshGroupLastMessage(groupId);
        }

        private void MainMenuViewModel_OnGroupMessageChange(long groupId, GroupMessage message, bool needRefreshMenu)
        {
            // Group message changes update the menu only when the sender asks for it.
            if (needRefreshMenu)
            {
                MainMenuViewModel_OnRefreshGroupLastMessage(groupId);
            }
        }

        private void MainMenuViewModel_OnRefreshLastMessage(string account)
        {
            // Skipped during a sync because a full reload follows when it ends.
            if (dataSyncing)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                CompoundChatRoom room = FindRoom(account);
                if (room == null)
                {
                    // A known chat room with no row yet is added at the head; the add reads the
                    // database, so it runs on a worker thread.
                    ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByAccountName(account);
                    if (chatRoom != null)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            lock (ListLockObj)
                            {
                                AddCompondChatroom(0, chatRoom.ID, false);
                            }
                        });
                    }
                    return;
                }
                // The row is updated in place, then Refresh makes the view apply its sorts again
                // so the room can move to its new place.
                room.ChatRoom.RefreshLastMessage();
                room.NotifyPropertyChanged(nameof(CompoundChatRoom.LastMessage));
                room.RefreshUnreadCount();
                CollectionViewSource.GetDefaultView(ChatList).Refresh();
                HandleTotalUnread(GetTotalUnreadCount());
            });
        }

        private void MainMenuViewModel_OnRefreshGroupLastMessage(long groupId)
        {
            // Same as the one-to-one path, except the group row has no RefreshLastMessage call,
            // and an unknown group is passed to AddCompondChatroom without a prior check; that
            // method adds nothing when DataManager has no such group.
            if (dataSyncing)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                CompoundChatRoom room = FindRoom(groupId);
                if (room == null)
                {
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        lock (ListLockObj)
                        {
                            AddCompondChatroom(1, groupId, false);
                        }
                    });
                    return;
                }
                room.NotifyPropertyChanged(nameof(CompoundChatRoom.LastMessage));
                room.RefreshUnreadCount();
                CollectionViewSource.GetDefaultView(ChatList).Refresh();
                HandleTotalUnread(GetTotalUnreadCount());
            });
        }

        private void MainMenuViewModel_OnGroupTitleChanged(Dictionary<long, string> titleMap)
        {
            // Iterates a copy of the map; each title posts its own UI update through
            // ChangeGroupTitle.
            foreach (KeyValuePair<long, string> entry in new Dictionary<long, string>(titleMap))
            {
                ChangeGroupTitle(entry.Key, entry.Value);
            }
        }

        private void MainMenuViewModel_OnContactChange(MqttEvent.MqttEventFrom from, MqttEvent.MqttContactChangeType type, object param1, object param2)
        {
            // A favorite change made from the main menu itself is skipped; every other contact
            // change reloads both lists.
            if (type == MqttEvent.MqttContactChangeType.Favorite && from == MqttEvent.MqttEventFrom.MainMenu)
            {
                return;
            }
            RefreshData(true);
        }

        private void MainMenuViewModel_OnUserAliveChanged(string account, string displayName)
        {
            // The new name is taken from the contact DataManager returns; an unknown account
            // changes nothing.
            Contact contact = DataManager.GetInstance().GetContact(account, false);
            if (contact != null)
            {
                ChangeContactNickName(contact);
            }
        }

        private void MainMenuViewModel_OnUserPhotoChanged(string account, string photokey, bool isGroup, bool isBackgroundKey)
        {
            // Only photo changes are handled; background key changes are ignored.
            if (isBackgroundKey)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                foreach (CompoundChatRoom room in AllChatList ?? new ObservableCollection<CompoundChatRoom>())
                {
                    // For a group the account argument carries the group id as text, compared with
                    // ID.ToString(); group 42 must arrive as "42".
                    if ((isGroup && room.GroupInfo != null && room.GroupInfo.ID.ToString() == account)
                        || (!isGroup && room.ChatRoom != null && room.ChatRoom.AccountName == account))
                    {
                        room.RefreshThumb();
                    }
                }
                foreach (CompoundContact contact in ContactList ?? new ObservableCollection<CompoundContact>())
                {
                    if ((isGroup && contact.GroupInfo != null && contact.GroupInfo.ID.ToString() == account)
                        || (!isGroup && contact.Contact != null && contact.Contact.AccountName == account))
                    {
                        contact.SetThumbBmp();
                    }
                }
            });
        }

        private void MainMenuViewModel_OnThumbLoaded(List<string> imagePathMap)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Every chat row reloads its thumbnail whatever the paths are; contact rows are
                // not touched.
                foreach (CompoundChatRoom room in AllChatList ?? new ObservableCollection<CompoundChatRoom>())
                {
                    room.RefreshThumb();
                }
            });
        }

        private void MainMenuViewModel_OnKanbanReadTimeChanged(string roomId)
        {
            CheckKanbanUnread();
        }

        private void MainMenuViewModel_OnChatroomChange()
        {
            // A chat room change reloads only the chat list.
            RefreshData(false);
        }

        private void MainMenuViewModel_OnInputTextChanged(int isGroup, long chatroomId)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // isGroup 1 looks the room up by group id; any other value looks it up by chat
                // room ID, not by account name.
                CompoundChatRoom room = isGroup == 1 ? FindRoom(chatroomId) : AllChatList?.FirstOrDefault(r => r.ChatRoom != null && r.ChatRoom.ID == chatroomId);
                if (room != null)
                {
                    room.NotifyPropertyChanged(nameof(CompoundChatRoom.LastMessage));
                    CollectionViewSource.GetDefaultView(ChatList).Refresh();
                }
                else
                {
                    // A room with no row yet makes the whole chat list reload.
                    RefreshChatList();
                }
            });
        }

        // The handler saved the room's fetched messages (or its history was cleared): its last message, unread count and place.
        private void MainMenuViewModel_OnChatRoomLoaded(int isGroup, long chatroomId)
        {
            if (isGroup == 1)
            {
                MainMenuViewModel_OnRefreshGroupLastMessage(chatroomId);
                return;
            }
            // The one-to-one room id is turned into its account through the database; an unknown
            // id does nothing.
            ChatRoom chatRoom = DBManager.GetInstance().GetChatRoomByID(chatroomId);
            if (chatRoom != null)
            {
                MainMenuViewModel_OnRefreshLastMessage(chatRoom.AccountName);
            }
        }

        private void MainMenuViewModel_OnSelfGroupMessageRead(long groupId, long readTime)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Only the room's unread count and the badge change; the view is not refreshed.
                FindRoom(groupId)?.RefreshUnreadCount();
                HandleTotalUnread(GetTotalUnreadCount());
            });
        }

        private void MainMenuViewModel_OnSelfMessageRead(string account, long time)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                FindRoom(account)?.RefreshUnreadCount();
                HandleTotalUnread(GetTotalUnreadCount());
            });
        }

        /// <summary>
        /// A click on a toast opens its room; the toast carries the room as "groupId" or "account".
        /// </summary>
        private void MainMenuViewModel_OnToastNotiAction(MqttEvent.MqttEventFrom from, MqttEvent.MqttActionType action, Dictionary<string, string> args)
        {
            // Opens nothing unless the toast carries arguments; from and action are not checked.
            if (args == null)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                CompoundChatRoom room = null;
                // "groupId" wins when it parses as a number; one that doesn't parse falls through
                // to "account", so {"groupId":"abc","account":"x"} opens the room of x.
                if (args.TryGetValue("groupId", out string groupId) && long.TryParse(groupId, out long id))
                {
                    room = FindRoom(id);
                }
                else if (args.TryGetValue("account", out string account))
                {
                    room = FindRoom(account);
                }
                // A room with no row in AllChatList leaves the selection as it is.
                if (room != null)
                {
                    CurrentChatListItem = room;
                }
            });
        }

        private void MainMenuViewModel_OnGroupChange(MqttEvent.MqttEventFrom from, MqttEvent.MqttActionType action, long groupId)
        {
            // Any group change, of any action and from any source, reloads both lists.
            RefreshData(true);
        }

        #endregion
    }
}
