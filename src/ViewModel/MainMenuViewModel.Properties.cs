/*
 * Holds the main menu view model's bindable properties, its navigation helpers and its event
 * handlers. The setters raise change notification only when the value actually differs. Navigation
 * goes through WeakReferenceMessenger in one of two ways: a MainMenuAction carries a
 * CompoundChatRoom so that room gets selected, or a MainChatAction asks an already open ChatWindow
 * to scroll. Selecting a tag contact or the secret base clears the chat, contact and search list
 * selections, then sets highlightChatRoomID and CurrentRoomIdentifyId. Changes to bound
 * collections and items are queued through DispatcherUtil.BeginInvoke, while database deletions
 * run on the calling thread. Dispose stops and detaches the timers and unregisters the messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api;
using LorraRex.Api.Account;
using log4net.Repository.Hierarchy;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using static LorraRex.Api.Account.AccountManager;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls.Primitives;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Collections.ObjectModel;
using static LorraRex.ViewModel.MainChatViewModel;
using static System.Diagnostics.Debug;

namespace LorraRex.ViewModel
{
    public partial class MainMenuViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>, IRecipient<CreateGroupWindowAction>
    {
        /// <summary>
        /// Jumps to a message from search results. It first asks DataManager for an existing
        /// ChatWindow for the group or contact. With no window, it builds a CompoundChatRoom whose
        /// ScrollToMessage is globalId and sends SearchSelectionChange, so the room is selected and
        /// scrolled once it opens. With a window, it only sends ScrollToMessage. For example, group
        /// message 500 in an open window sends the payload {500, 1}.
        /// </summary>
        public void OpenChatRoom(bool isGroup, long groupId, long contactId, long globalId)
        {
            if (isGroup)
            {
                var group = DataManager.GetInstance().GetGroupInfo(groupId);
                ChatWindow window = DataManager.GetInstance().GetChatWindow(null, group);
                if (window == null)
                {
                    CompoundChatRoom r = null;
                    // The first constructor argument is 1 for a group room, which carries the
                    // GroupInfo and no ChatRoom; the contact branch uses 0.
                    r = new CompoundChatRoom(1, null, group);
                    r.ScrollToMessage = globalId;
                    WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.SearchSelectionChange, Param = r });
                }
                else
                {
                    // The second array element repeats the group or contact kind (1 here, 0
                    // below), so the receiver can tell which kind of room globalId belongs to.
                    WeakReferenceMessenger.Default.Send(new MainChatAction { Type = MainChatActionType.ScrollToMessage, Param = new long[] { globalId, 1 } });
                }
            }
            else
            {
                var contact = DataManager.GetInstance().GetContactByID(contactId);
                ChatWindow window = DataManager.GetInstance().GetChatWindow(contact, null);
                if (window == null)
                {
                    CompoundChatRoom r = null;
                    // The contact's AccountName keys the chat room, which GetOrCreateChatRoom
                    // creates if it doesn't exist yet.
                    r = new CompoundChatRoom(0, DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName), null);
                    r.ScrollToMessage = globalId;
                    WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.SearchSelectionChange, Param = r });
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new MainChatAction { Type = MainChatActionType.ScrollToMessage, Param = new long[] { globalId, 0 } });
                }
            }
        }

        /// <summary>
        /// Notifies only when a different collection instance is assigned; adds and removes on the
        /// same instance are reported by ObservableCollection itself.
        /// </summary>
        public ObservableCollection<TagContactData> AllTagContactList
        {
            get => allTagContactList;
            set
            {
                if (allTagContactList != value)
                {
                    allTagContactList = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Selecting a tag contact makes it the only selection: the chat and contact list items are
        /// cleared, highlightChatRoomID is set to the contact's UserId, and SelectionChange is
        /// sent. Assigning null only stores the value and notifies.
        /// </summary>
        public TagContactData CurrentTagContact
        {
            get => currentTagContact;
            set
            {
                if (currentTagContact != value)
                {
                    currentTagContact = value;
                    if (value != null)
                    {
                        CurrentChatListItem = null;
                        CurrentContactListItem = null;
                        highlightChatRoomID = currentTagContact.UserId;
                        CurrentRoomIdentifyId = currentTagContact.IdentifyID;
                        WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.SelectionChange, Param = currentTagContact });
                        UpdateShowStatus(value);

                        // The search list selection is queued on the dispatcher rather than
                        // cleared inline, so it is reset after this setter and its notifications
                        // have finished.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            CurrentSearchListItem = null;
                        });
                    }
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Like the other simple properties in this file, it stores and notifies only on change;
        /// strings are compared by value.
        /// </summary>
        public bool IsSearchMode
        {
            get => isSearchMode;
            set
            {
                if (isSearchMode != value)
                {
                    isSearchMode = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowChatSearchResult
        {
            get => showChatSearchResult;
            set
            {
                if (showChatSearchResult != value)
                {
                    showChatSearchResult = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowSearchListLevel2
        {
            get => showSearchListLevel2;
            set
            {
                if (showSearchListLevel2 != value)
                {
                    showSearchListLevel2 = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowCancelSearch
        {
            get => showCancelSearch;
            set
            {
                if (showCancelSearch != value)
                {
                    showCancelSearch = value;
                    OnPropertyChanged();
                }
            }
        }


        public string SearchedChatRoom
        {
            get => searchedChatRoom;
            set
            {
                if (searchedChatRoom != value)
                {
                    searchedChatRoom = value;
                    OnPropertyChanged();

                }
            }
        }


        public string SearchedText
        {
            get => searchedText;
            set
            {
                if (searchedText != value)
                {
                    searchedText = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool ShowTag
        {
            get => showTag;
            set
            {
                if (showTag != value)
                {
                    showTag = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool HasUnreadKanban
        {
            get => hasUnreadKanban;
            set
            {
                if (hasUnreadKanban != value)
                {
                    hasUnreadKanban = value;
                    OnPropertyChanged();
                }
            }
        }

        public string FilterTitle
        {
            get => filterTitle;
            set
            {
                if (filterTitle != value)
                {
                    filterTitle = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool ShowFilterList
        {
            get => showFilterList;
            set
            {
                if (showFilterList != value)
                {
                    showFilterList = value;
                    OnPropertyChanged();
                }
            }
        }
        public ObservableCollection<FilterTypeData> FilterTypeList
        {
            get => filterTypeList;
            set
            {
                if (filterTypeList != value)
                {
                    filterTypeList = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Runs on a tab switch. It always resets SearchText, then branches on the tab's Name: a
        /// null tab is ignored and an unknown name gets only the reset.
        /// </summary>
        private void OnTabSelection(TabItem tabItem)
        {
            if (tabItem == null)
            {
                return;
            }

            this.SearchText = "";
            if (tabItem.Name == "ChatTab")
            {
                // A null list counts as empty, and emptiness is announced with a ListEmpty
                // message.
                this.IsChatEmpty = this.ChatList == null || this.ChatList.Count == 0;
                if (this.IsChatEmpty)
                {
                    WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.ListEmpty });
                }
                this.ShowSearch = true;
                // Leaving the contact tab drops its selection, so only the active tab's list keeps
                // a selected item.
                this.CurrentContactListItem = null;
            }
            else if (tabItem.Name == "ContactTab")
            {
                this.IsContactEmpty = this.ContactList == null || this.ContactList.Count == 0;
                if (this.IsContactEmpty)
                {
                    WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.ListEmpty });
                }
                this.ShowSearch = true;
                this.CurrentChatListItem = null;
                // Besides clearing the chat selection, opening the contact tab calls
                // ClearNewContact.
                ClearNewContact();
            }
            else if (tabItem.Name == "TagTab")
            {
                // The tag tab hides the search box; the other two tabs show it.
                this.ShowSearch = false;
            }
        }
        /// <summary>
        /// Opens the secret base chat, creating its chat room if needed. It wraps that room as a
        /// contact-type CompoundChatRoom (kind 0) with the room ID and highlights it. The hotkey
        /// flag only picks HotKeySecretBase over SelectionChange.
        /// </summary>
        public void SelectSecretBase(bool hotkey = false)
        {
            Contact contact = DataManager.GetInstance().GetSecretBaseContact();
            ChatRoom room = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
            CompoundChatRoom r = new CompoundChatRoom(0, room, null, room.ID);
            highlightChatRoomID = room.ID;

            if (hotkey)
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.HotKeySecretBase, Param = r });
            else
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.SelectionChange, Param = r });
            // All three list selections are cleared and the identify ID is set on the dispatcher,
            // after the selection message has been sent.
            DispatcherUtil.BeginInvoke(() =>
            {
                CurrentContactListItem = null;
                CurrentChatListItem = null;
                CurrentSearchListItem = null;
                CurrentRoomIdentifyId = r.IdentifyID;
            });

        }
        /// <summary>
        /// Each timer is stopped and its Tick handler detached so it no longer calls back into this
        /// instance. The data sync and search debounce timers are also nulled, and exceptions from
        /// their teardown are swallowed.
        /// </summary>
        public void Dispose()
        {
            if (dataSyncTimer != null)
            {
                try
                {
                    dataSyncTimer.Stop();
                    dataSyncTimer.Tick -= DataSyncTimer_Tick;
                    dataSyncTimer = null;
                }
                catch (Exception ex)
                {

                }
            }
            if (searchDebounceTimer != null)
            {
                try
                {
                    searchDebounceTimer.Stop();
                    searchDebounceTimer.Tick -= SearchDebounceTimer_Tick;
                    searchDebounceTimer = null;
                }
                catch (Exception ex)
                {

                }
            }
            getSyncReadTimer.Stop();
            getSyncReadTimer.Tick -= getSyncReadTimer_Tick;
            // OpListSyncTimer is only touched for op users.
            if (IsOpUser)
            {
                try
                {
                    OpListSyncTimer.Stop();
                    OpListSyncTimer.Tick -= OpListSyncTimer_Tick;
                }
                catch (Exception ex)
                {

                }
            }
            // Unregistering here stops this instance from receiving further messenger actions
            // after disposal.
            UnregisterMessenger();
            GC.SuppressFinalize(this);
        }


        public bool ContactMode
        {
            get => contactMode;
            set
            {
                if (contactMode != value)
                {
                    contactMode = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool FilterAll
        {
            get => filterAll;
            set
            {
                if (filterAll != value)
                {
                    filterAll = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ThumbPath
        {
            get => thumbPath;
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    OnPropertyChanged();
                }
            }
        }
        public string DisplayText
        {
            get => displayText; set
            {
                if (displayText != value)
                {
                    displayText = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SeedText
        {
            get => seedText;
            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// StatusVisible follows whether the new text is empty: setting "" hides the status and any
        /// non-empty text shows it. It is only recomputed when the value changes.
        /// </summary>
        public string UserStatus
        {
            get => userStatus;
            set
            {
                if (userStatus != value)
                {
                    userStatus = value;
                    OnPropertyChanged();

                    if (value.Length == 0)
                    {
                        StatusVisible = false;
                    }
                    else
                    {
                        StatusVisible = true;
                    }
                }
            }
        }

        public bool StatusVisible
        {
            get => statusVisible;
            set
            {
                if (statusVisible != value)
                {
                    statusVisible = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool NotiStatus
        {
            get => notiStatus;
            set
            {
                if (notiStatus != value)
                {
                    notiStatus = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// EnableKanban, EnableAnonymous, SocialTitle and HasUnreadMe are plain auto-properties
        /// with no change notification, so later assignments don't reach bindings that have already
        /// read them.
        /// </summary>
        public bool EnableKanban { get; set; } = false;

        public bool EnableMoment
        {
            get => enableMoment;
            set
            {
                if (enableMoment != value)
                {
                    enableMoment = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool EnableAnonymous { get; set; } = false;
        public String SocialTitle { get; set; } = "我的談聊";
        public bool HasUnreadMe { get; set; } = false;

        /// <summary>
        /// Sends one (groupId, type) pair to SetFavorite with false as the final flag, using the
        /// current account ID and stored token. The success handler is empty, so no UI state
        /// changes. A failure is only written to the debug log under the StickerManager type.
        /// </summary>
        public void RemoveFavoriteWithoutUI(long groupId, String type)
        {
            AccountManager accountManager = AccountManager.GetInstance();
            AccountManager.OnRequestSuccessHandler successHandler = delegate (object data)
            {
            };
            AccountManager.OnRequestFailHandler failHandler = delegate (Exception error)
            {
                LogUtil.GetInstance().Debug(typeof(StickerManager),"重設最愛LIST 有誤!");
            };
            accountManager.SetFavorite(successHandler, failHandler, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                new List<KeyValuePair<long, string>> { new KeyValuePair<long, string>(groupId, type) }, false);
        }
        public string CurrentRoomIdentifyId
        {
            get => currentRoomIdentifyId;
            set
            {
                if (currentRoomIdentifyId != value)
                {
                    currentRoomIdentifyId = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Nickname events without a contact are ignored.
        /// </summary>
        private void MainMenuViewModel_OnNickNameChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (contact != null)
            {
                ChangeContactNickName(contact);
            }
        }
        /// <summary>
        /// Finds the first ContactList item whose contact has the same AccountName and updates it
        /// on the dispatcher. A non-empty remark replaces the displayed status message; an empty
        /// remark shows the contact's StatusMessage again.
        /// </summary>
        private void MainMenuViewModel_OnRemarkChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (contact != null)
            {
                // The loop runs up to Count inclusive, but the Count > i guard makes the final
                // pass do nothing.
                for (int i = 0; i <= ContactList.Count; i++)
                {
                    if (ContactList.Count > i && ContactList[i].Contact != null && ContactList[i].Contact.AccountName.Equals(contact.AccountName))
                    {
                        var c = ContactList[i];
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            c.ShowRemark = contact.Remark.Length > 0;
                            c.StatusMessage = c.ShowRemark ? contact.Remark : contact.StatusMessage;
                        });
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// When chcanGetChatrooms is true, the work is handed to LeaveGroup. Otherwise the group is
        /// removed locally: the database row, the group key and the list entry go. Exceptions are
        /// swallowed.
        /// </summary>
        private void MainMenuViewModel_OnLeaveGroup(GroupInfo groupInfo, bool chcanGetChatrooms)
        {
            if (groupInfo == null)
            {
                return;
            }

            try
            {
                if (chcanGetChatrooms)
                {
                    LeaveGroup(groupInfo);
                }
                else
                {
                    // A MainChatroomId of 0 marks a main group, so all of its sub chatrooms found
                    // in the database are deleted and removed first.
                    if (groupInfo.MainChatroomId == 0)
                    {
                        List<long> subchatroomList = DBManager.GetInstance().GetSubChatroomIdByMainGroupId(groupInfo.ID);
                        foreach (var groupId in subchatroomList)
                        {
                            DBManager.GetInstance().DeleteGroup(groupId);
                            DataManager.GetInstance().ClearGroupKey(groupId);
                            // Each foreach iteration has its own groupId variable, so each queued
                            // removal gets its own ID.
                            DispatcherUtil.BeginInvoke(() => { RemoveGroup(groupId); });
                        }
                    }

                    DBManager.GetInstance().DeleteGroup(groupInfo.ID);
                    DataManager.GetInstance().ClearGroupKey(groupInfo.ID);
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        RemoveGroup(groupInfo.ID);
                        // The group count is recomputed on the dispatcher after the removal queued
                        // just before it.
                        HandleNewGroupCount();
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Any tag create or refresh event rebuilds all tags through RefreshTag; the event's
        /// TagData is not used.
        /// </summary>
        private void MainMenuViewModel_OnCreateTagOrRefreshTag(MqttEvent.MqttEventFrom from, TagData tagData)
        {
            RefreshTag();
        }

        /// <summary>
        /// Works on a copy of AllTagContactList and assigns the copy back on the dispatcher, so the
        /// new instance raises change notification. Walking backwards keeps RemoveAt from skipping
        /// the item that shifts into the freed index.
        /// </summary>
        private void MainMenuViewModel_OnDeleteBroadcastTag(long tagId)
        {
            System.Collections.ObjectModel.ObservableCollection<TagContactData> list = new System.Collections.ObjectModel.ObservableCollection<TagContactData>(AllTagContactList);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].TagId == tagId)
                {
                    list.RemoveAt(i);
                }
            }
            // refresh ui
            List<TagData> noMemberTagData = DBManager.GetInstance().GetTagWithNoMember();
            // The no-member tags are read from the database before the dispatcher call. They are
            // passed as "id|name" strings, so tag 7 named "VIP" becomes "7|VIP".
            DispatcherUtil.BeginInvoke(() =>
            {
                // update AllTagContactList even though the tags have no member.
                AllTagContactList = list;
                List<string> tagDescriptions = new List<string>();
                foreach (var tagData in noMemberTagData)
                {
                    tagDescriptions.Add(tagData.TagId + "|" + tagData.TagName);
                }
                SetTagDescriptions(tagDescriptions);

                // remove deleted tagNum
                foreach (FilterTypeData filterType in FilterTypeList)
                {
                    // Only the first filter for the tag is removed. The break is needed because
                    // changing FilterTypeList during the foreach would break its enumerator.
                    // Entries with a negative FilterTagNum never match.
                    if (filterType.FilterTagNum >= 0 && filterType.FilterTagNum == tagId)
                    {
                        FilterTypeList.Remove(filterType);
                        break;
                    }
                }
                // IsTagEmpty is only ever set to true here; a non-empty list leaves it unchanged.
                if (!(AllTagContactList.Count > 0))
                {
                    IsTagEmpty = true;
                }
            });

        }
        /// <summary>
        /// Rebuilds the portrait path as folder/account/key.png. For example, folder "C:/data",
        /// account "acc1" and key "abc" give "C:/data/acc1/abc.png".
        /// </summary>
        private void MainMenuViewModel_OnPortraitChange()
        {
            String folder = DataManager.GetInstance().GetFolder() + "/" + DataManager.GetInstance().GetAccount();
            ThumbPath = System.IO.Path.Combine(folder, DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey) + ".png");
        }
    }
}
