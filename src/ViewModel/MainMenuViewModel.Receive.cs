using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The messages the main menu answers: its own MainMenuAction, the contact card, the add-contact window and the
    /// group creation.
    /// </summary>
    public partial class MainMenuViewModel
    {
        public void Receive(MainMenuAction action)
        {
            switch (action.Type)
            {
                case MainMenuActionType.ReloadMenu:
                    RefreshData(true);
                    break;
                case MainMenuActionType.ReloadChatroom:
                    RefreshChatList();
                    break;
                case MainMenuActionType.ReloadContact:
                    RefreshContactList();
                    break;
                case MainMenuActionType.ReadMessage:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        RefreshUnread(action.Param);
                        HandleTotalUnread(GetTotalUnreadCount());
                    });
                    break;
                case MainMenuActionType.ReadChatroomsMessage:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        foreach (object item in (action.Param as System.Collections.IEnumerable) ?? new List<object>())
                        {
                            RefreshUnread(item);
                        }
                        foreach (object item in (action.Param2 as System.Collections.IEnumerable) ?? new List<object>())
                        {
                            RefreshUnread(item);
                        }
                        HandleTotalUnread(GetTotalUnreadCount());
                    });
                    break;
                case MainMenuActionType.ToggleFavorite:
                    ToggleFavorite(action.Param, action.Param2);
                    break;
                case MainMenuActionType.ToggleNotification:
                    if (action.Param is CompoundChatRoom compoundChatRoom)
                    {
                        ToggleNotification(compoundChatRoom);
                    }
                    else if (action.Param is ChatRoom chatRoom)
                    {
                        ToggleNotification(chatRoom);
                    }
                    else if (action.Param is GroupInfo groupInfo)
                    {
                        ToggleNotification(groupInfo.ID);
                    }
                    else if (action.Param is long groupId)
                    {
                        ToggleNotification(groupId);
                    }
                    break;
                case MainMenuActionType.SetNotiStutas:
                    NotiStatus = action.Param is bool status && status;
                    break;
                case MainMenuActionType.EditStatus:
                    UserStatus = action.Param?.ToString() ?? "";
                    break;
                case MainMenuActionType.EditNickName:
                    DisplayText = action.Param?.ToString() ?? "";
                    break;
                case MainMenuActionType.DeleteChat:
                    if (action.Param is CompoundChatRoom deleted)
                    {
                        DeleteChats(new List<CompoundChatRoom> { deleted });
                    }
                    break;
                case MainMenuActionType.DeleteChatFromModiWindow:
                    if (action.Param is IEnumerable<CompoundChatRoom> rooms)
                    {
                        DeleteChats(new List<CompoundChatRoom>(rooms));
                    }
                    MqttEvent.GetInstance().DispatchFinishDeleteRooms(true);
                    break;
                case MainMenuActionType.RemoveGroup:
                    if (action.Param is GroupInfo removed)
                    {
                        DispatcherUtil.BeginInvoke(() => RemoveGroup(removed.ID));
                    }
                    break;
                case MainMenuActionType.GetLatestChatrooms:
                    SendLatestChatrooms(action.Param is int count ? count : 10, action.Param2 is bool withSecretBase && withSecretBase, action.Param3 is bool withAnonymous && withAnonymous);
                    break;
            }
        }

        public void Receive(EditContactWindowViewModel.EditContactWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditContactWindowViewModel.EditContactWindowActionType.GoChat:
                case EditContactWindowViewModel.EditContactWindowActionType.BolloonGoChat:
                    if (obj.Param is Contact contact)
                    {
                        DispatcherUtil.BeginInvoke(() => GoChat(contact));
                    }
                    break;
                case EditContactWindowViewModel.EditContactWindowActionType.AddOfficial:
                    RefreshContactList();
                    break;
            }
        }

        public void Receive(MainMenuAddGroupViewModel.MainMenuAddGroupAction obj)
        {
            switch (obj.Type)
            {
                case MainMenuAddGroupViewModel.MainMenuAddGroupActionType.AddContact:
                    RefreshContactList();
                    RefreshChatList();
                    break;
            }
        }

        public void Receive(CreateGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case CreateGroupWindowActionType.CreateGroupSuccess:
                case CreateGroupWindowActionType.CreateAnonymousGroupSuccess:
                    if (obj.Param is GroupInfo groupInfo)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            lock (ListLockObj)
                            {
                                AddCompondChatroom(1, groupInfo.ID, false);
                            }
                            RefreshContactList();
                            DispatcherUtil.BeginInvoke(() => GoChat(groupInfo));
                        });
                    }
                    break;
            }
        }

        private void RefreshUnread(object key)
        {
            if (AllChatList == null)
            {
                return;
            }
            foreach (CompoundChatRoom room in AllChatList)
            {
                if ((key is string account && room.ChatRoom != null && room.ChatRoom.AccountName == account)
                    || (key is long id && ((room.GroupInfo != null && room.GroupInfo.ID == id) || (room.ChatRoom != null && room.ChatRoom.ID == id))))
                {
                    room.RefreshUnreadCount();
                }
            }
        }

        private void DeleteChats(List<CompoundChatRoom> rooms)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                // the rooms and when they were deleted, for the user's other devices (SyncManager.SyncDeleteChatroom)
                Dictionary<string, long> removeChatrooms = new Dictionary<string, long>();
                foreach (CompoundChatRoom room in rooms)
                {
                    if (room.GroupInfo != null)
                    {
                        removeChatrooms[CommonUtil.GetSyncDeleteCharoomName(room)] = DBManager.GetInstance().UpdateGroupShow(room.GroupInfo.ID, false);
                    }
                    else if (room.ChatRoom != null)
                    {
                        removeChatrooms[CommonUtil.GetSyncDeleteCharoomName(room)] = DBManager.GetInstance().UpdateChatroomShow(room.ChatRoom.ContactID, false);
                        room.ChatRoom.ShowInChatList = false;
                    }
                }
                if (removeChatrooms.Count > 0)
                {
                    Messages.SyncManager.GetInstance().SetSyncDeletedMultiChatroom(removeChatrooms);
                }
                DispatcherUtil.BeginInvoke(() =>
                {
                    lock (ListLockObj)
                    {
                        foreach (CompoundChatRoom room in rooms)
                        {
                            RemoveRoom(ChatList, room);
                            RemoveRoom(AllChatList, room);
                        }
                    }
                    IsChatEmpty = ChatList == null || ChatList.Count == 0;
                    if (IsChatEmpty)
                    {
                        WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.ListEmpty });
                    }
                    HandleTotalUnread(GetTotalUnreadCount());
                });
            });
        }

        private static void RemoveRoom(ObservableCollection<CompoundChatRoom> list, CompoundChatRoom room)
        {
            if (list == null)
            {
                return;
            }
            for (int i = list.Count - 1; i >= 0; i--)
            {
                CompoundChatRoom item = list[i];
                if ((room.GroupInfo != null && item.GroupInfo != null && item.GroupInfo.ID == room.GroupInfo.ID)
                    || (room.ChatRoom != null && item.ChatRoom != null && item.ChatRoom.ID == room.ChatRoom.ID))
                {
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Answers the forward dialog with the latest rooms of the chat list.
        /// </summary>
        private void SendLatestChatrooms(int count, bool withSecretBase, bool withAnonymous)
        {
            List<CompoundContact> latest = new List<CompoundContact>();
            List<CompoundChatRoom> rooms = AllChatList == null ? new List<CompoundChatRoom>() : new List<CompoundChatRoom>(AllChatList);
            foreach (CompoundChatRoom room in rooms.OrderByDescending(r => r.ChatRoom != null ? r.ChatRoom.LastUpdateTime : r.GroupInfo?.LastUpdateTime ?? 0))
            {
                if (latest.Count >= count)
                {
                    break;
                }
                if (room.GroupInfo != null)
                {
                    if (room.GroupInfo.Relation == 1 && (withAnonymous || room.GroupInfo.GroupType != 1))
                    {
                        latest.Add(new CompoundContact(1, null, room.GroupInfo, false));
                    }
                }
                else if (room.ChatRoom != null && room.ChatRoom.Contact != null && room.Type == 0)
                {
                    Contact contact = room.ChatRoom.Contact;
                    if (!contact.Block && (withSecretBase || !contact.IsSecretBase()))
                    {
                        latest.Add(new CompoundContact(0, contact, null, false));
                    }
                }
            }
            WeakReferenceMessenger.Default.Send(new ForwardContactAction { Type = ForwardContactActionType.LatestChatroomsResult, Param = latest });
        }
    }
}
