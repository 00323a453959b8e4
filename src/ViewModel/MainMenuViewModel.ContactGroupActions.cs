/*
 * Handles contact and group actions for the main menu. These are finding a contact's user id and
 * optionally blocking it, deleting a friend and clearing its edited display name, leaving default,
 * sub and anonymous groups, and selecting the chat or contact entry for a group or contact. Server
 * calls go through AccountManager with a success callback and an error callback, and failures are
 * reported by sending a ServiceError MainMenuAction through WeakReferenceMessenger. On success the
 * results are stored through DBManager and DataManager, and list changes are queued with
 * DispatcherUtil.BeginInvoke. RemoveGroup then prunes the chat, contact, tag and search lists
 * while holding ListLockObj.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Diagnostics;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.Data;
using log4net.Config;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using LorraRex.Mqtt.Event;
using CommunityToolkit.Mvvm.Messaging;
using SettingKeys = LorraRex.DB.SettingKeys;
using LorraRex.DB.Data.Types;

namespace LorraRex.ViewModel
{
    public partial class MainMenuViewModel : BindableBase,
        IDisposable,
        IRecipient<NewMvvmAction.MainMenuAction>,
        IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>,
        IRecipient<NewMvvmAction.CreateGroupWindowAction>
    {
        /// <summary>
        /// Finds the contact's numeric user id by account name, stores it on the contact and in the
        /// database, and when block is true goes on to DoBlockContact once the id is known. No
        /// request is made when the account name fails CommonUtil.IsInvalidGetProfileName or the
        /// contact is a bot account, so this path never blocks a bot.
        /// </summary>
        private void GetUserIdAndBlock(Contact contact, bool block)
        {
            if (CommonUtil.IsInvalidGetProfileName(contact.AccountName))
            {
                return;
            }

            if (contact.IsBotAccount())
            {
                return;
            }

            // The profile lookup takes a list of account names, and only this contact's name is
            // sent.
            List<string> list = new List<string>();
            list.Add(contact.AccountName);
            AccountManager.GetInstance().GetProfileByUserName(data =>
            {
                JsonObject jsonObject = data as JsonObject;
                // The result code is read as text and parsed, so it must be a numeric string or
                // number in the response.
                int resultCode = int.Parse(jsonObject[NetWord.RESULT_CODE].ToString());
                if (resultCode == ErrorCode.RESULT_OK)
                {
                    JsonArray dataArray = CommonUtil.GetJArrayFromJson(jsonObject, NetWord.DATA);
                    // An OK response with no profile entries is treated like a failed call:
                    // nothing is saved and nothing is blocked.
                    if (dataArray.Count == 0)
                    {
                        WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                    }
                    else
                    {
                        // Only the first entry is used, which matches the single name sent in the
                        // request.
                        JsonObject dataObj = dataArray[0] as JsonObject;
                        // The explicit cast requires USER_ID to be present and hold a numeric
                        // value.
                        long userId = (long)dataObj[NetWord.USER_ID];
                        contact.UserId = userId;
                        // Saved by account name, so the database row and the in-memory contact
                        // carry the same id.
                        DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                        // The id is set on the contact before this call because DoBlockContact
                        // sends contact.UserId.
                        if (block)
                        {
                            DoBlockContact(contact);
                        }
                    }
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                }
            }, e =>
            {
                WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
            }, DataManager.GetInstance().GetAccountId(),
               DataManager.GetInstance().GetSetting(SettingKeys.Token), list);
        }

        /// <summary>
        /// Sends a block request for contact.UserId, with the reason chosen by whether the contact
        /// is a bot. When it is reached from GetUserIdAndBlock the contact is never a bot, so the
        /// user reason applies there. Any result other than OK, any exception while reading the
        /// response and any transport error are all reported as ServiceError.
        /// </summary>
        private void DoBlockContact(Contact contact)
        {
            JsonArray array = new JsonArray
                {
                    contact.UserId
                };
            AccountManager.GetInstance().BlockOrUnBlock(data =>
            {
                JsonObject json_data = data as JsonObject;
                // Covers a missing or non-numeric result code, which would otherwise throw inside
                // the callback.
                try
                {
                    int resultCode = int.Parse(json_data[NetWord.RESULT_CODE].ToString());
                    if (resultCode == ErrorCode.RESULT_OK)
                    {

                        // The database is updated first, keeping the contact's current Status and
                        // setting the block flag. Then the in-memory flag is set, DataManager
                        // refreshes its copy, and the MQTT event is dispatched for the account
                        // name.
                        DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, contact.Status, true);
                        contact.Block = true;
                        DataManager.GetInstance().RefreshContact(contact.AccountName);
                        MqttEvent.GetInstance().DispatchContactBlockChange(contact.AccountName);
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                    }
                }
                catch (Exception)
                {
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                }
            },
            (e) =>
            {
                WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            array,
            contact.IsBotAccount() ? NetWord.Value.BLOCK_BOT_REASON : NetWord.Value.BLOCK_USER_REASON, true);
        }

        /// <summary>
        /// Deletes a friend in two server steps. DeleteFriend runs first, and only after it returns
        /// OK does SetDisplayName, with the DELETE action, clear the edited display name. Local
        /// state is reset only in the success callback of the second call. The final argument is 0
        /// for bot accounts and 1 otherwise.
        /// </summary>
        private void DeleteContact(Contact contact)
        {
            AccountManager.GetInstance().DeleteFriend(data =>
            {
                JsonObject jsonObject = data as JsonObject;
                // The result code is cast straight to int here, unlike the parse used by the other
                // methods.
                if ((int)jsonObject[NetWord.RESULT_CODE] == ErrorCode.RESULT_OK)
                {
                    // The entry keyed by USER_ID holds the account name, not the numeric UserId,
                    // and its value is an empty string.
                    JsonObject api_data_object = new()
                    {
                        [NetWord.USER_ID] = contact.AccountName,
                        [NetWord.ATTRIBUTE_VALUE] = ""
                    };
                    JsonArray api_data_array = new()
                    {
                        api_data_object
                    };
                    // The error callback of this call is empty, so only a successful response
                    // leads to the local changes below.
                    AccountManager.GetInstance().SetDisplayName(data =>
                    {
                        contact.Friend = false;
                        // Writes status 0 and block false to the database, clears the stored
                        // edited name and its DataManager map entry, and then copies the same
                        // values onto the contact before refreshing it.
                        DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, 0, false);
                        DBManager.GetInstance().UpdateEditDisplayName(contact, "");
                        DataManager.GetInstance().RemoveFromEditDisplayNameMap(contact.AccountName);
                        contact.Status = 0;
                        contact.Block = false;
                        contact.Friend = false;
                        DataManager.GetInstance().RefreshContact(contact.AccountName);
                        // Removal from the lists is queued only after all stored data has been
                        // updated.
                        DispatcherUtil.BeginInvoke(() => RemoveContact(contact));
                    }, e =>
                    {
                    },
                    DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), NetWord.Value.DELETE,
                        api_data_array.ToRelaxedJson());
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                }
            },
            e =>
            {
                // Transport errors are logged with their message before the generic ServiceError
                // is sent.
                LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "DeleteContact error:" + e.Message);
                WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
            },
             DataManager.GetInstance().GetAccountId(),
             DataManager.GetInstance().GetSetting(SettingKeys.Token),
             contact.AccountName, contact.IsBotAccount() ? 0 : 1);
        }

        /// <summary>
        /// Removes every trace of a group from the main menu lists while holding ListLockObj. Each
        /// loop runs backward so that RemoveAt does not shift entries not yet visited. ChatList and
        /// AllChatList stop at the first match, while ContactList, AllTagContactList and the search
        /// lists drop every match. Each entry is checked inside its own try, so an entry that
        /// throws, for example a GROUP entry with a null GroupInfo, is logged and skipped instead
        /// of ending the loop.
        /// </summary>
        private void RemoveGroup(long groupId)
        {
            lock (ListLockObj)
            {
                // Because of the break, only the last matching entry is removed. Example: for
                // [user A, group 7, group 7] and groupId 7, index 2 matches and is removed, and
                // the entry at index 1 stays.
                for (int i = ChatList.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (ChatList[i].Type == ChatRoomType.GROUP && groupId == ChatList[i].GroupInfo.ID)
                        {
                            ChatList.RemoveAt(i);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RemoveGroup1 error:" + e.Message);
                    }
                }

                for (int i = AllChatList.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (AllChatList[i].Type == ChatRoomType.GROUP && groupId == AllChatList[i].GroupInfo.ID)
                        {
                            AllChatList.RemoveAt(i);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RemoveGroup2 error:" + e.Message);
                    }
                }

                for (int i = ContactList.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (ContactList[i].Type == ChatRoomType.GROUP && groupId == ContactList[i].GroupInfo.ID)
                        {
                            ContactList.RemoveAt(i);
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RemoveGroup2 error:" + e.Message);
                    }
                }

                // Tag entries mark groups with IsGroup equal to "2" and keep the group id in
                // UserId.
                for (int i = AllTagContactList.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (AllTagContactList[i].IsGroup == "2" && AllTagContactList[i].UserId == groupId)
                        {
                            AllTagContactList.RemoveAt(i);
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RemoveGroup3 error:" + e.Message);
                    }
                }

                // The search lists are only pruned while search results are shown, and each list
                // is skipped when it is null.
                if (ShowChatSearchResult)
                {
                    if (SearchList != null)
                    {
                        for (int i = SearchList.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                if (SearchList[i].IsGroup && SearchList[i].GroupId == groupId)
                                {
                                    SearchList.RemoveAt(i);
                                }
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), e.Message);
                            }
                        }
                    }
                    if (SearchListLevel2 != null)
                    {
                        for (int i = SearchListLevel2.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                if (SearchListLevel2[i].IsGroup && SearchListLevel2[i].GroupId == groupId)
                                {
                                    SearchListLevel2.RemoveAt(i);
                                }
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "RemoveGroup4 error:" + e.Message);
                            }
                        }
                    }
                }
            }
            // The cached group info is removed and IsChatEmpty is recomputed after the lock is
            // released.
            DataManager.GetInstance().RemoveGroupInfo(groupId);
            IsChatEmpty = ChatList == null || ChatList.Count == 0;
        }

        /// <summary>
        /// Leaves a group by one of three server calls. A default group with a positive
        /// MainChatroomId uses LeaveSubChatroom with the ApiJwtTokenV4 token. Any other default
        /// group uses KickFromChatroom with the user's own account as the target. An anonymous
        /// group uses AnonymousRoomLeave. Group types other than these two do nothing.
        /// </summary>
        private void LeaveGroup(GroupInfo groupInfo)
        {
            if (groupInfo.GroupType == Constants.GroupType.DEFAULT)
            {
                if (groupInfo.MainChatroomId > 0)
                {
                    AccountManager.GetInstance().LeaveSubChatroom(data =>
                    {
                        try
                        {
                            JsonObject json_data = data as JsonObject;
                            int resultCode = (int)(json_data[NetWord.RESULT_CODE]);
                            // An invalid-member result and a no-permission result are handled like
                            // RESULT_OK, so the local group is deleted in those cases too.
                            if (resultCode == ErrorCode.RESULT_OK ||
                            resultCode == ErrorCode.RESULT_INVALID_CHATROOM_MEMBER ||
                            resultCode == ErrorCode.RESULT_NO_PERMISSION_TO_KICK_OUT_USER)
                            {
                                // The database row and the group key are removed at once in the
                                // callback, while the list removal and the group count update wait
                                // on the dispatcher.
                                DBManager.GetInstance().DeleteGroup(groupInfo.ID);
                                DataManager.GetInstance().ClearGroupKey(groupInfo.ID);
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    RemoveGroup(groupInfo.ID);
                                    HandleNewGroupCount();
                                });

                                // The favorite is removed with the group id and "C" only for
                                // groups flagged as favorites.
                                if (groupInfo.Favorite)
                                {
                                    RemoveFavoriteWithoutUI(groupInfo.ID, "C");
                                }
                            }
                        }
                        catch
                        {
                        }
                    }, e =>
                    {
                        LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "LeaveGroup1 error:" + e.Message);
                        WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), groupInfo.ID,
                       DataManager.GetInstance().GetAccountId());
                }
                else
                {
                    AccountManager.GetInstance().KickFromChatroom(data =>
                    {
                        InviteeData inviteeData = data as InviteeData;
                        if (inviteeData.status == ErrorCode.RESULT_OK ||
                        inviteeData.status == ErrorCode.RESULT_INVALID_CHATROOM_MEMBER ||
                        inviteeData.status == ErrorCode.RESULT_NO_PERMISSION_TO_KICK_OUT_USER)
                        {
                            // In this branch MainChatroomId is zero or negative, and only zero
                            // triggers removal of the sub chatrooms recorded under this group in
                            // the database.
                            if (groupInfo.MainChatroomId == 0)
                            {
                                List<long> subChatroomIds = DBManager.GetInstance().GetSubChatroomIdByMainGroupId(groupInfo.ID);
                                // The foreach variable is a fresh variable on each pass, so each
                                // queued lambda removes its own sub chatroom id rather than the
                                // last one.
                                foreach (long groupId in subChatroomIds)
                                {
                                    DBManager.GetInstance().DeleteGroup(groupId);
                                    DataManager.GetInstance().ClearGroupKey(groupId);
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        RemoveGroup(groupId);
                                    });
                                }
                            }
                            // The main group is deleted after its sub chatrooms, and
                            // HandleNewGroupCount runs only once, after the main group's removal.
                            DBManager.GetInstance().DeleteGroup(groupInfo.ID);
                            DataManager.GetInstance().ClearGroupKey(groupInfo.ID);
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                RemoveGroup(groupInfo.ID);
                                HandleNewGroupCount();
                            });

                            if (groupInfo.Favorite)
                            {
                                RemoveFavoriteWithoutUI(groupInfo.ID, "C");
                            }
                        }
                    }, e =>
                    {
                        LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "LeaveGroup2 error:" + e.Message);
                        WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupInfo.ID, DataManager.GetInstance().GetAccount());
                }
            }
            else if (groupInfo.GroupType == (int)ConstantUtil.GroupType.ANONYMOUS)
            {
                // The success callback does not read the response, so any success result deletes
                // the group locally. The arguments here come in the order token, account, group
                // id.
                AccountManager.GetInstance().AnonymousRoomLeave(data =>
                {
                    DBManager.GetInstance().DeleteGroup(groupInfo.ID);
                    DataManager.GetInstance().ClearGroupKey(groupInfo.ID);
                    DispatcherUtil.BeginInvoke(() => RemoveGroup(groupInfo.ID));
                    if (groupInfo.Favorite)
                    {
                        RemoveFavoriteWithoutUI(groupInfo.ID, "C");
                    }
                },
                e =>
                {
                    LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "LeaveGroup3 error:" + e.Message);
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction { Type = NewMvvmAction.MainMenuActionType.ServiceError });
                },
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                DataManager.GetInstance().GetAccount(), groupInfo.ID);
            }
        }

        /// <summary>
        /// Handles messages from the edit group window. A title change is applied at once on the
        /// receiving thread, chat selection is queued on the dispatcher, and a tag name change
        /// refreshes the tags. Other message types are ignored.
        /// </summary>
        public void Receive(EditGroupWindowViewModel.EditGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditGroupWindowViewModel.EditGroupWindowActionType.GroupTitleChanged:
                    // The parameter is cast with as, so a parameter that is not a GroupInfo skips
                    // the title change.
                    GroupInfo groupInfo = obj.Param as GroupInfo;
                    if (groupInfo != null)
                    {
                        ChangeGroupTitle(groupInfo.ID, groupInfo.GroupName);
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.GoChat:
                    DispatcherUtil.BeginInvoke(() => GoChat(obj.Param as GroupInfo));
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.TagNameChange:
                    RefreshTag();
                    break;
            }
        }

        /// <summary>
        /// Selects a group by trying, in order, its entry in AllChatList, then its entry in the
        /// contactList field, and otherwise a new contact entry that wraps the group info with a
        /// null contact. Each outcome sets one current item and clears the other three.
        /// </summary>
        private void GoChat(GroupInfo groupInfo)
        {
            foreach (CompoundChatRoom chat in AllChatList)
            {
                if (chat.Type == ChatRoomType.GROUP && chat.GroupInfo.ID == groupInfo.ID)
                {
                    CurrentChatListItem = chat;
                    CurrentTagContact = null;
                    CurrentSearchListItem = null;
                    CurrentContactListItem = null;
                    return;
                }
            }
            foreach (CompoundContact contact in contactList)
            {
                if (contact.Type == ChatRoomType.GROUP && contact.GroupInfo.ID == groupInfo.ID)
                {
                    CurrentChatListItem = null;
                    CurrentTagContact = null;
                    CurrentSearchListItem = null;
                    CurrentContactListItem = contact;
                    return;
                }
            }
            CurrentChatListItem = null;
            CurrentTagContact = null;
            CurrentSearchListItem = null;
            // This new entry is set as the current item but is not added to any list.
            CurrentContactListItem = new CompoundContact(ChatRoomType.GROUP, null, groupInfo);
        }

        /// <summary>
        /// Selects a contact's entry, matched by Contact.ID. AllChatList is tried first, and chat
        /// entries without a ChatRoom or Contact are skipped. Then only USER and BOT entries in the
        /// contactList field are tried. If neither list matches, the current selection is left as
        /// it is, unlike the group overload, which creates an entry.
        /// </summary>
        private void GoChat(Contact contact)
        {
            foreach (CompoundChatRoom chat in AllChatList)
            {
                if (chat.ChatRoom != null && chat.ChatRoom.Contact != null && chat.ChatRoom.Contact.ID == contact.ID)
                {
                    CurrentChatListItem = chat;
                    CurrentTagContact = null;
                    CurrentSearchListItem = null;
                    CurrentContactListItem = null;
                    return;
                }
            }
            foreach (CompoundContact comContact in contactList)
            {
                if ((comContact.Type == ChatRoomType.USER || comContact.Type == ChatRoomType.BOT) && comContact.Contact.ID == contact.ID)
                {
                    CurrentChatListItem = null;
                    CurrentTagContact = null;
                    CurrentSearchListItem = null;
                    // Clearing the current item first makes the next assignment a change from null
                    // rather than a repeat of the same object when that contact is already
                    // selected.
                    if (CurrentContactListItem == comContact)
                    {
                        CurrentContactListItem = null;
                    }
                    CurrentContactListItem = comContact;
                    break;
                }
            }
        }
    }
}
