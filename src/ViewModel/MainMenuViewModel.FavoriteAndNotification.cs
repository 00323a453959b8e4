/*
 * Toggles the favorite and mute flags of chats, contacts and groups shown in the main menu, and
 * removes or blocks contacts in the contact list. Favorite changes are applied optimistically: the
 * new value is written to the local database through DBManager, to the bound model object and to
 * the DataManager cache, and then AccountManager.SetFavorite sends it. Its callbacks undo the
 * change on a status code other than 1 or on an error, or broadcast it through MqttEvent on
 * success. Mute changes stay local: the matching ChatList entry is found by
 * GetBindingCompoundChatRoom, its IsMute is flipped, and the value is copied to the database, the
 * model and the cache, with no server call.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Model;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Path = System.IO.Path;
using Action = System.Action;
using System;
using System.Text.Json.Nodes;
namespace LorraRex.ViewModel
{
    public partial class MainMenuViewModel : BindableBase, IDisposable,
        IRecipient<MainMenuAction>,
        IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>,
        IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
        IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>,
        IRecipient<CreateGroupWindowAction>
    {
        /// <summary>
        /// Handler for the favorite command, where param is the clicked item and param2 is an
        /// optional GlobalSearchData row to keep in step. param is tested as CompoundChatRoom,
        /// CompoundContact, Contact and GroupInfo in that order, and only the first match runs.
        /// Inside the compound branches the contact side is chosen when it is set, and the group
        /// side is used only otherwise. A null param, or one of any other type, toggles nothing but
        /// still reaches the log line and RefreshData(false).
        /// </summary>
        private void ToggleFavorite(object? param, object? param2)
        {
            if (param is CompoundChatRoom)
            {
                CompoundChatRoom compoundChatRoom = param as CompoundChatRoom;
                // The target value is the inverse of the current one and is captured by both
                // callbacks, so a revert restores exactly what was there before the click. For
                // example, false becomes true and true is sent; on rejection, !favorite puts false
                // back.
                bool favorite = !compoundChatRoom.Favorite;
                if(compoundChatRoom.ChatRoom != null && compoundChatRoom.ChatRoom.Contact != null) { 
                    // Secret-base contacts are sent with type "S", except accounts whose name
                    // starts with "SB_SVR", which the next line turns back to "C". Every other
                    // contact, and every group in the branches below, is sent as "C".
                    string blockType = compoundChatRoom.ChatRoom.Contact.IsSecretBase() ? "S" : "C";
                    blockType = blockType == "S" && compoundChatRoom.ChatRoom.Contact.AccountName.StartsWith("SB_SVR") ? "C" : blockType;

                    // Local state changes before the request so the UI reflects the click at once.
                    // The database, the bound Contact and the DataManager cache each get the new
                    // value. The result of GetContact is not checked for null, so the account has
                    // to be in the cache already.
                    DBManager.GetInstance().UpdateContactFavorite(compoundChatRoom.ChatRoom.Contact.AccountName, favorite);
                    compoundChatRoom.ChatRoom.Contact.Favorite = favorite;
                    DataManager.GetInstance().GetContact(compoundChatRoom.ChatRoom.Contact.AccountName, false).Favorite = favorite;

                    // SetFavorite receives, in order, the success callback, the error callback,
                    // the account id, the saved token, a list of (id, type) pairs holding a single
                    // entry, and the new value.
                    AccountManager.GetInstance().SetFavorite(
                        (data) =>
                        {
                            JsonObject dataObj = data as JsonObject;
                            // Only statusCode 1 counts as success. The field is turned into text
                            // and parsed, so a response without statusCode, or with a non-numeric
                            // one, throws inside the callback before any revert runs.
                            var statusCode = int.Parse(dataObj["statusCode"].ToString());

                            if (statusCode != 1)
                            {
                                // The bound Contact is reverted through the dispatcher because the
                                // UI binds to it, while the database row and cache entry are
                                // reverted on the callback's own thread.
                                DispatcherUtil.Invoke(() =>
                                {
                                    compoundChatRoom.ChatRoom.Contact.Favorite = !favorite;
                                });
                                DBManager.GetInstance().UpdateContactFavorite(compoundChatRoom.ChatRoom.Contact.AccountName, !favorite);
                                DataManager.GetInstance().GetContact(compoundChatRoom.ChatRoom.Contact.AccountName, false).Favorite = !favorite;
                            }
                            else
                            {
                                // Other listeners hear of the change only after the server accepts
                                // it, and the event is tagged as coming from the main menu with
                                // the Favorite change type.
                                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.MainMenu,
                                    MqttEvent.MqttContactChangeType.Favorite, compoundChatRoom.ChatRoom.Contact, favorite);
                            }
                        },
                        (error) =>
                        {
                            // A failed request is logged and then undone in the same three places
                            // as a rejected one: the bound Contact, the database and the cache.
                            LogUtil.GetInstance().Debug(typeof(StickerManager), "featvorite api error : " + error.Message);
                            DispatcherUtil.Invoke(() =>
                            {
                                compoundChatRoom.ChatRoom.Contact.Favorite = !favorite;
                            });
                            DBManager.GetInstance().UpdateContactFavorite(compoundChatRoom.ChatRoom.Contact.AccountName, !favorite);
                            DataManager.GetInstance().GetContact(compoundChatRoom.ChatRoom.Contact.AccountName, false).Favorite = !favorite;
                        },
                        DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(compoundChatRoom.ChatRoom.Contact.UserId, blockType) },
                        favorite);
                } else if (compoundChatRoom.GroupInfo != null)
                {
                    // Groups are keyed by GroupInfo.ID and always sent with type "C". They follow
                    // the same write-first, revert-on-failure pattern as contacts, with
                    // UpdateGroupFavorite and GetGroupInfo in place of the contact calls.
                    DBManager.GetInstance().UpdateGroupFavorite(compoundChatRoom.GroupInfo.ID, favorite);
                    compoundChatRoom.GroupInfo.Favorite = favorite;
                    DataManager.GetInstance().GetGroupInfo(compoundChatRoom.GroupInfo.ID).Favorite = favorite;

                    AccountManager.GetInstance().SetFavorite(
                        (data) =>
                        {
                            JsonObject dataObj = data as JsonObject;
                            var statusCode = int.Parse(dataObj["statusCode"].ToString());

                            if (statusCode != 1)
                            {
                                DispatcherUtil.Invoke(() =>
                                {
                                    compoundChatRoom.GroupInfo.Favorite = !favorite;
                                });
                                DBManager.GetInstance().UpdateGroupFavorite(compoundChatRoom.GroupInfo.ID, !favorite);
                                DataManager.GetInstance().GetGroupInfo(compoundChatRoom.GroupInfo.ID).Favorite = !favorite;
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.MainMenu,
                                    MqttEvent.MqttContactChangeType.Favorite, compoundChatRoom.GroupInfo, favorite);
                            }
                        },
                        (error) =>
                        {
                            DispatcherUtil.Invoke(() =>
                            {
                                compoundChatRoom.GroupInfo.Favorite = !favorite;
                            });
                            DBManager.GetInstance().UpdateGroupFavorite(compoundChatRoom.GroupInfo.ID, !favorite);
                            DataManager.GetInstance().GetGroupInfo(compoundChatRoom.GroupInfo.ID).Favorite = !favorite;
                            LogUtil.GetInstance().Debug(typeof(StickerManager), "featvorite api error : " + error.Message);
                        },
                        DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(compoundChatRoom.GroupInfo.ID, "C") },
                        favorite);
                }
            }
            else if(param is CompoundContact) {
                // Contact list rows carry their own Favorite flag. It is the value that gets
                // inverted, and it is set alongside the inner Contact or GroupInfo so the row's
                // binding updates too.
                CompoundContact compoundContact = param as CompoundContact;
                bool favorite = !compoundContact.Favorite;
                if (compoundContact.Contact != null) {
                    string blockType = compoundContact.Contact.IsSecretBase() ? "S" : "C";
                    blockType = blockType == "S" && compoundContact.Contact.AccountName.StartsWith("SB_SVR") ? "C" : blockType;

                    DBManager.GetInstance().UpdateContactFavorite(compoundContact.Contact.AccountName, favorite);
                    compoundContact.Contact.Favorite = favorite;
                    compoundContact.Favorite = favorite;
                    DataManager.GetInstance().GetContact(compoundContact.Contact.AccountName, false).Favorite = favorite;

                    // When the toggle comes from a global search result, that GlobalSearchData row
                    // gets the same value, and both callbacks below undo it along with the row.
                    if(param2 != null && param2 is GlobalSearchData) {
                        (param2 as GlobalSearchData).Favorite = favorite;
                    }

                    AccountManager.GetInstance().SetFavorite(
                        (data) =>
                        {
                            JsonObject dataObj = data as JsonObject;
                            var statusCode = int.Parse(dataObj["statusCode"].ToString());

                            if (statusCode != 1)
                            {
                                // The row, its Contact and any search row are reverted together
                                // inside one dispatcher call, and the database row follows after
                                // that call.
                                DispatcherUtil.Invoke(() =>
                                {
                                    compoundContact.Contact.Favorite = !favorite;
                                    compoundContact.Favorite = !favorite;

                                    if (param2 != null && param2 is GlobalSearchData)
                                    {
                                        (param2 as GlobalSearchData).Favorite = !favorite;
                                    }
                                });
                                DBManager.GetInstance().UpdateContactFavorite(compoundContact.Contact.AccountName, !favorite);
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.MainMenu,
                                    MqttEvent.MqttContactChangeType.Favorite, compoundContact.Contact, favorite);
                            }
                        },
                        (error) =>
                        {
                            DispatcherUtil.Invoke(() =>
                            {
                                compoundContact.Contact.Favorite = !favorite;
                                compoundContact.Favorite = !favorite;

                                if (param2 != null && param2 is GlobalSearchData)
                                {
                                    (param2 as GlobalSearchData).Favorite = !favorite;
                                }
                            });
                            DBManager.GetInstance().UpdateContactFavorite(compoundContact.Contact.AccountName, !favorite);
                            LogUtil.GetInstance().Debug(typeof(StickerManager), "featvorite api error : " + error.Message);
                        },
                        DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(compoundContact.Contact.UserId, blockType) },
                        favorite);
                }
                else if (compoundContact.GroupInfo != null)
                {
                    // The group side of a contact-list row mirrors the contact side: the database,
                    // the GroupInfo, the row flag, the cache and any search row are set first. The
                    // request carries the group ID with type "C".
                    DBManager.GetInstance().UpdateGroupFavorite(compoundContact.GroupInfo.ID, favorite);
                    compoundContact.GroupInfo.Favorite = favorite;
                    compoundContact.Favorite = favorite;
                    DataManager.GetInstance().GetGroupInfo(compoundContact.GroupInfo.ID).Favorite = favorite;

                    if (param2 != null && param2 is GlobalSearchData)
                    {
                        (param2 as GlobalSearchData).Favorite = favorite;
                    }

                    AccountManager.GetInstance().SetFavorite(
                        (data) =>
                        {
                            JsonObject dataObj = data as JsonObject;
                            var statusCode = int.Parse(dataObj["statusCode"].ToString());

                            if (statusCode != 1)
                            {
                                DispatcherUtil.Invoke(() =>
                                {
                                    compoundContact.GroupInfo.Favorite = !favorite;
                                    compoundContact.Favorite = !favorite;

                                    if (param2 != null && param2 is GlobalSearchData)
                                    {
                                        (param2 as GlobalSearchData).Favorite = !favorite;
                                    }
                                });
                                DBManager.GetInstance().UpdateGroupFavorite(compoundContact.GroupInfo.ID, !favorite);
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.MainMenu,
                                    MqttEvent.MqttContactChangeType.Favorite, compoundContact.GroupInfo, favorite);
                            }
                        },
                        (error) =>
                        {
                            DispatcherUtil.Invoke(() =>
                            {
                                compoundContact.GroupInfo.Favorite = !favorite;
                                compoundContact.Favorite = !favorite;

                                if (param2 != null && param2 is GlobalSearchData)
                                {
                                    (param2 as GlobalSearchData).Favorite = !favorite;
                                }
                            });
                            DBManager.GetInstance().UpdateGroupFavorite(compoundContact.GroupInfo.ID, !favorite);
                            LogUtil.GetInstance().Debug(typeof(StickerManager), "featvorite api error : " + error.Message);
                        },
                        DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(compoundContact.GroupInfo.ID, "C") },
                        favorite);
                }
            }
            else if(param is Contact)
            {
                if (param != null)
                {
                    // A bare Contact has no compound row, so the contact object, the database and
                    // the cache are set and reverted directly, without going through the
                    // dispatcher.
                    Contact contact = param as Contact;
                    bool favorite = !contact.Favorite;
                    string blockType = contact.IsSecretBase() ? "S" : "C";
                    blockType = blockType == "S" && contact.AccountName.StartsWith("SB_SVR") ? "C" : blockType;

                    DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, favorite);
                    contact.Favorite = favorite;
                    DataManager.GetInstance().GetContact(contact.AccountName, false).Favorite = favorite;

                    AccountManager.GetInstance().SetFavorite(
                        (data) =>
                        {
                            JsonObject dataObj = data as JsonObject;
                            var statusCode = int.Parse(dataObj["statusCode"].ToString());

                            if (statusCode != 1)
                            {
                                DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, !favorite);
                                contact.Favorite = !favorite;
                                DataManager.GetInstance().GetContact(contact.AccountName, false).Favorite = !favorite;
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.MainMenu,
                                    MqttEvent.MqttContactChangeType.Favorite, contact, favorite);
                            }
                        },
                        (error) =>
                        {
                            LogUtil.GetInstance().Debug(typeof(StickerManager), "featvorite api error : " + error.Message);
                            DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, !favorite);
                            contact.Favorite = !favorite;
                            DataManager.GetInstance().GetContact(contact.AccountName, false).Favorite = !favorite;
                        },
                        DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(contact.UserId, blockType) },
                        favorite);
                }
            }
            else if(param is GroupInfo)
            {
                if (param != null)
                {
                    GroupInfo info = param as GroupInfo;
                    bool favorite = !info.Favorite;

                    // A bare GroupInfo is keyed by its ID. The database and the cached group get
                    // the new value here, and both callbacks set info.Favorite back along with
                    // those two.
                    DBManager.GetInstance().UpdateGroupFavorite(info.ID, favorite);
                    DataManager.GetInstance().GetGroupInfo(info.ID).Favorite = favorite;

                    AccountManager.GetInstance().SetFavorite(
                        (data) =>
                        {
                            JsonObject dataObj = data as JsonObject;
                            var statusCode = int.Parse(dataObj["statusCode"].ToString());

                            if (statusCode != 1)
                            {
                                DBManager.GetInstance().UpdateGroupFavorite(info.ID, !favorite);
                                info.Favorite = !favorite;
                                DataManager.GetInstance().GetGroupInfo(info.ID).Favorite = !favorite;
                            }
                            else
                            {
                                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.MainMenu,
                                    MqttEvent.MqttContactChangeType.Favorite, info, favorite);
                            }
                           
                        },
                        (error) =>
                        {
                            DBManager.GetInstance().UpdateGroupFavorite(info.ID, !favorite);
                            info.Favorite = !favorite;
                            DataManager.GetInstance().GetGroupInfo(info.ID).Favorite = !favorite;
                            LogUtil.GetInstance().Debug(typeof(StickerManager), "featvorite api error : " + error.Message);
                        },
                        DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        new List<KeyValuePair<long, string>>() { new KeyValuePair<long, string>(info.ID, "C") },
                        favorite);
                }
            }

            // Runs for every param, including one that matched no branch, and is reached once
            // SetFavorite returns. Whether either callback has run by that point depends on
            // SetFavorite.
            LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "onFavorite");
            RefreshData(false);
        }


        /// <summary>
        /// Flips mute on the ChatList entry that matches the given room, found by account name for
        /// Type 0 and by group ID for Type 1. The flag is changed on the instance found in the list
        /// rather than on the argument. If no entry matches, nothing changes.
        /// </summary>
        private void ToggleNotification(CompoundChatRoom compoundChatRoom)
        {
            CompoundChatRoom room = GetBindingCompoundChatRoom(compoundChatRoom);

            if (room != null)
            {
                room.IsMute = !room.IsMute;

                // Type is read from the argument, but the lookup only returns an entry of the same
                // type, and only for Type 0 or 1. So whenever room is non-null, exactly one of
                // these two branches runs. Type 0 writes to the chat's Contact, and Type 1 writes
                // to its GroupInfo.
                if (compoundChatRoom.Type == 0)
                {
                    DBManager.GetInstance().UpdateContactMute(compoundChatRoom.ChatRoom.Contact.AccountName, room.IsMute);
                    room.ChatRoom.Contact.Mute = room.IsMute;
                    DataManager.GetInstance().GetContact(compoundChatRoom.ChatRoom.Contact.AccountName, false).Mute = room.IsMute;
                }
                else if (compoundChatRoom.Type == 1)
                {
                    DBManager.GetInstance().UpdateGroupMute(compoundChatRoom.GroupInfo.ID, room.IsMute);
                    room.GroupInfo.Mute = room.IsMute;
                    DataManager.GetInstance().GetGroupInfo(compoundChatRoom.GroupInfo.ID).Mute = room.IsMute;
                }
            }
        }

        /// <summary>
        /// Overload for a ChatRoom: passing null first makes the lookup match a Type 0 entry by the
        /// room's account name. The mute value is then written to the database and cache under
        /// room.Contact.AccountName.
        /// </summary>
        private void ToggleNotification(ChatRoom room)
        {
            CompoundChatRoom compoundChatRoom = GetBindingCompoundChatRoom(null, room, -1);

            if (compoundChatRoom != null)
            {
                compoundChatRoom.IsMute = !compoundChatRoom.IsMute;

                DBManager.GetInstance().UpdateContactMute(room.Contact.AccountName, compoundChatRoom.IsMute);
                compoundChatRoom.ChatRoom.Contact.Mute = compoundChatRoom.IsMute;
                DataManager.GetInstance().GetContact(room.Contact.AccountName, false).Mute = compoundChatRoom.IsMute;
            }
        }

        /// <summary>
        /// Overload for a group ID: it acts only when the group is both listed in ChatList and
        /// present in the DataManager cache. An ID of zero or below never matches, so nothing
        /// changes.
        /// </summary>
        private void ToggleNotification(long groupId)
        {
            CompoundChatRoom compoundChatRoom = GetBindingCompoundChatRoom(null, null, groupId);
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);

            if (compoundChatRoom != null && groupInfo != null)
            {
                compoundChatRoom.IsMute = !compoundChatRoom.IsMute;
                DBManager.GetInstance().UpdateGroupMute(groupInfo.ID, compoundChatRoom.IsMute);
                compoundChatRoom.GroupInfo.Mute = compoundChatRoom.IsMute;
                DataManager.GetInstance().GetGroupInfo(groupInfo.ID).Mute = compoundChatRoom.IsMute;
            }
        }

        /// <summary>
        /// Returns the first ChatList entry that matches, or null. Only one criterion is used, in
        /// priority order: the compound room if given, otherwise the ChatRoom, otherwise a positive
        /// groupId. With all three absent, or groupId at its default of -1, the result is null.
        /// </summary>
        private CompoundChatRoom GetBindingCompoundChatRoom(CompoundChatRoom? compoundChatRoom, ChatRoom? room = null, long groupId = -1)
        {
            CompoundChatRoom result = null;

            // Any exception during the scan is swallowed, for example a listed entry whose
            // ChatRoom or GroupInfo is null, or ChatList changing during enumeration. Because each
            // match breaks right after assignment, an exception always leaves result as null.
            try
            {
                foreach (CompoundChatRoom item in ChatList)
                {
                    if (compoundChatRoom != null)
                    {
                        // Contact chats are compared by ChatRoom.AccountName using string Equals,
                        // which is ordinal and case-sensitive. Group chats are compared by
                        // GroupInfo.ID, and an argument of any other type never matches.
                        if (compoundChatRoom.Type == 0 && item.Type == 0 && compoundChatRoom.ChatRoom.AccountName.Equals(item.ChatRoom.AccountName))
                        {
                            result = item;
                            break;
                        }
                        else if (compoundChatRoom.Type == 1 && item.Type == 1 && compoundChatRoom.GroupInfo.ID == item.GroupInfo.ID)
                        {
                            result = item;
                            break;
                        }
                    }
                    else if (room != null)
                    {
                        if (item.Type == 0 && room.AccountName.Equals(item.ChatRoom.AccountName))
                        {
                            result = item;
                            break;
                        }
                    }
                    else if (groupId > 0)
                    {
                        if (item.Type == 1 && groupId == item.GroupInfo.ID)
                        {
                            result = item;
                            break;
                        }
                    }
                }
            }catch(Exception)
            {

            }

            return result;
        }
        /// <summary>
        /// Removes the first Type 0 or Type 3 row whose Contact has the same ID. The type check
        /// runs first, so rows of other types never have their Contact read.
        /// </summary>
        private void RemoveContact(Contact contact)
        {
            foreach(CompoundContact item in ContactList)
            {
                if((item.Type == 0 || item.Type == 3) && contact.ID == item.Contact.ID)
                {
                    ContactList.Remove(item);
                    // Leaving the loop right after Remove keeps the foreach from advancing over a
                    // collection it has just modified, which standard .NET collections reject by
                    // throwing on the next step.
                    break;
                }
            }
        }

        /// <summary>
        /// A positive UserId lets the contact be blocked straight away. A UserId of zero or below
        /// is passed to GetUserIdAndBlock with true as its second argument instead.
        /// </summary>
        private void BlockContact(Contact contact)
        {
            if (contact.UserId > 0)
            {
                DoBlockContact(contact);
            }
            else
            {
                GetUserIdAndBlock(contact, true);
            }
        }
    }
}
