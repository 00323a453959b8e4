using CefSharp;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable
        , IRecipient<MainChatViewModel.MainChatAction>
        , IRecipient<NewMvvmAction.MainMenuAction>
        , IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        #region Message bdging methods
        private string HandelBackgroundFile(string filename)
        {
            // IndexOf must be greater than 0, so a name that starts with "unknown" or
            // "systemdefault" does not match these branches and is treated as a file in the data
            // folder.
            if (filename.IndexOf("unknown") > 0)
            {
                return "";
            }
            else if (filename.IndexOf("systemdefault") > 0)
            {
                // The last two characters of the name pick the built-in image, e.g.
                // "bg_systemdefault07" gives PATH_PREFIX_BACKGROUND + "default_07.jpg".
                return ConstantUtil.PATH_PREFIX_BACKGROUND + "default_" + filename.Substring(filename.Length - 2) + ".jpg";
            }
            else
            {
                string folder = DataManager.GetInstance().GetFolder() + "\\";
                // A "big-" copy replaces the plain file: the old file is deleted first because
                // File.Move throws when the target already exists. File.Delete does not throw for
                // a missing file. If either step fails, the "big-" path is returned so a
                // background is still shown.
                if (File.Exists(folder + "big-" + filename))
                {
                    try
                    {
                        File.Delete(folder + filename);
                        File.Move(folder + "big-" + filename, folder + filename);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "HandelBackgroundFile " + e.StackTrace);
                        return folder + "big-" + filename;
                    }

                }
                return folder + filename;

            }
        }

        /// <summary>
        /// Overload driven by a contact or group directly. type 0 enables the input controls; a
        /// group is always set up as type 1.
        /// </summary>
        private void HandleSelectionChange(Contact contact, GroupInfo groupInfo, int type)
        {
            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.StopVoice });
            ChatBackground = "";

            // The previous room is kept so CheckSubscribeRoomTopic can compare it with the room
            // selected below.
            CompoundChatRoom oldRoom = this.lastRoom;
            // The draft text is saved against the room being left, before any setting call changes
            // the selection.
            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.SaveInputText, Param = lastRoom });

            if (contact != null)
            {
                PaintBackground(type, contact.AccountName, 0, "");
                SendMessageManager.CheckContactKey(contact);

                this.HandleChatroomSetting(type, contact, null);
                TextBoxEnabled = type == 0;
                SendFileEnabled = type == 0;
                SendVideoEnabled = type == 0;
                BurnAfterReadEnabled = type == 0;
            }
            else if (groupInfo != null)
            {
                PaintBackground(type, "", groupInfo.ID, "");
                this.HandleChatroomSetting(1, null, groupInfo);

            }

            // If neither a contact nor a group was given, no room is set up, so subscriptions,
            // schedules and reminders are skipped.
            if (lastRoom == null) return;

            CheckSubscribeRoomTopic(lastRoom, oldRoom);

            LoadScheduleMessages(null);


            WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
            {
                Type = MainChatActionType.ResetSearchMemberId,
                Param = GetCurrentRoomId(false)
            });




            // HaveReminderMsg == -1 means the mention state has not been checked yet. It is
            // resolved once to 0 or 1 and then kept, so the database is read only on the first
            // visit.
            if (lastRoom.IsGroup == DBConstant.TYPE_GROUP)
            {
                if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.HaveReminderMsg == -1)
                {

                    //已經有其他人的提及消息，不需重新檢查
                    if (lastRoom.ChatRoom.HaveReminderMsg == -1)
                    {
                        // Secret-base and blocked contacts never show a mention marker, so they
                        // are set to 0 without a database lookup.
                        if (lastRoom.ChatRoom.Contact.IsSecretBase() || lastRoom.ChatRoom.Contact.Block)
                        {
                            lastRoom.ChatRoom.HaveReminderMsg = 0;
                        }
                        else if (DBManager.GetInstance().GetNotificationUnreadReminder(lastRoom.ChatRoom.ID))
                        {
                            lastRoom.ChatRoom.HaveReminderMsg = 1;
                        }
                        else
                        {
                            lastRoom.ChatRoom.HaveReminderMsg = 0;
                        }
                    }
                }
            }
            else if (lastRoom.IsGroup == DBConstant.TYPE_ONE_ON_ONE)
            {
                if (lastRoom.GroupInfo != null)
                {
                    if (lastRoom.GroupInfo.HaveReminderMsg == -1)
                    {
                        // Relation 0 or GroupType 1 is marked as having no mention without a
                        // database lookup. The return only ends the method early, as this is the
                        // last step.
                        if (lastRoom.GroupInfo.Relation == 0 || lastRoom.GroupInfo.GroupType == 1)
                        {
                            lastRoom.GroupInfo.HaveReminderMsg = 0;
                            return;
                        }
                        else if (DBManager.GetInstance().GetNotificationUnreadReminder(lastRoom.GroupInfo.ID))
                        {
                            lastRoom.GroupInfo.HaveReminderMsg = 1;
                        }
                        else
                        {
                            lastRoom.GroupInfo.HaveReminderMsg = 0;
                        }
                    }
                }
            }


        }
        /// <summary>
        /// Overload driven by the main menu. Param may be a CompoundChatRoom, CompoundContact or
        /// TagContactData; other types set up no room.
        /// </summary>
        private void HandleSelectionChange(NewMvvmAction.MainMenuAction action, bool hotkey = false)
        {
            if (action.Param == null) return;
            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.StopVoice });

            // In single-window chat mode only the voice is stopped; selection is ignored.
            if (IsSingleWindowChat)
            {
                return;
            }

            // Picking the room that is already shown changes nothing. currentSingleRoomAction is
            // set only after this check, and before the separate-window test.
            if (SelectedSameRoom(action)) return;
            currentSingleRoomAction = action;
            // When the room already has its own ChatWindow, the main pane is emptied and lastRoom
            // is set to null. The method returns before any room state is built here, so the room
            // is handled only by that window.
            if (HasSingleChatroom(action))
            {
                this.UnsentMsg = null;
                this.Messages.Clear();

                ShowInSingleChatWindow = true;

                ShowChatEmpty = false;
                ShowChatContent = false;
                this.DuedateText = "";


                SetScheduleTime(0);
                this.lastRoom = null;
                this.ToBeConfirm = false;
                this.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;


                if (this.PostMessages != null)
                {
                    this.PostMessages.Clear();
                }

                this.HasUnreadPost = false;
                this.EmptyPostMsgMask = true;

                // A hotkey selection brings an existing window forward, but only for rooms whose
                // account name starts with "email."; other rooms just clear the main pane.
                if (hotkey)
                {
                    if (action.Param is CompoundChatRoom)
                    {
                        CompoundChatRoom param = action.Param as CompoundChatRoom;
                        if (param.ChatRoom == null) return;
                        if (param.ChatRoom.Contact == null) return;
                        if (param.ChatRoom.AccountName.StartsWith("email."))
                        {
                            Contact contact = param.ChatRoom.Contact;
                            ChatWindow chatWindow = DataManager.GetInstance().GetChatWindow(contact, null);
                            if (chatWindow != null)
                            {
                                chatWindow.Activate();
                            }
                        }
                    }
                }

                return;
            }



            UseAtSign = false;
            ShowInSingleChatWindow = false;

            this.ChatBackground = "";

            CompoundChatRoom oldRoom = this.lastRoom;
            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.SaveInputText, Param = lastRoom });

            if (this.HtmlMode) HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.CloseHtmlMode });

            if (SearchStep != EnumSearchStep.None) CloseSearchMode();

            if (action.Param is CompoundChatRoom)
            {

                CompoundChatRoom param = action.Param as CompoundChatRoom;
                // Types 0 and 3 both open a contact room, but only type 0 enables text, file,
                // video and burn-after-read input.
                if (param.Type == 0 || param.Type == 3)
                {

                    ChatRoom chatRoom = param.ChatRoom;
                    if (chatRoom == null) return;
                    Contact contact = chatRoom.Contact;
                    if (contact == null) return;

                    PaintBackground(param.Type, param.ChatRoom.Contact.AccountName, 0, "");

                    SendMessageManager.CheckContactKey(contact);

                    this.HandleChatroomSetting(param.Type, contact, null);

                    TextBoxEnabled = param.Type == 0;
                    SendFileEnabled = param.Type == 0;
                    SendVideoEnabled = param.Type == 0;
                    BurnAfterReadEnabled = param.Type == 0;

                    // This method only ever sets IsSecretBase to true; it is never cleared here.
                    if (param.ChatRoom.AccountName.StartsWith("email."))
                    {
                        IsSecretBase = true;
                    }

                    // The cached thumbnail and title are refreshed from the contact, so the room
                    // entry shows current values.
                    if (param.ThumbPath != chatRoom.Contact.ThumbPath)
                    {
                        param.ThumbPath = chatRoom.Contact.ThumbPath;
                    }

                    if (param.RoomTitle != chatRoom.Contact.GetDisplayName())
                    {
                        param.RoomTitle = chatRoom.Contact.GetDisplayName();
                    }
                }
                else if (param.Type == 1)
                {
                    GroupInfo groupInfo = param.GroupInfo;
                    if (groupInfo == null) return;
                    PaintBackground(param.Type, "", param.GroupInfo.ID, "");
                    this.HandleChatroomSetting(1, null, groupInfo);

                    if (param.GroupInfo != null)
                    {
                        // Thumbnail and title are copied from the group for the same reason as in
                        // the contact branch.
                        if (param.ThumbPath != groupInfo.ThumbPath)
                        {
                            param.ThumbPath = groupInfo.ThumbPath;
                        }
                        if (param.RoomTitle != groupInfo.DisplayGroupTitle)
                        {
                            param.RoomTitle = param.GroupInfo.DisplayGroupTitle;
                        }
                    }
                }
            }
            else if (action.Param is CompoundContact)
            {
                CompoundContact contact = action.Param as CompoundContact;
                if (contact.Type == 0)
                {
                    if (contact.Contact == null) return;
                    PaintBackground(contact.Type, contact.Contact.AccountName, 0, "");

                    SendMessageManager.CheckContactKey(contact.Contact);

                    this.HandleChatroomSetting(contact.Type, contact.Contact, null);
                }
                else if (contact.Type == 1)
                {
                    if (contact.GroupInfo == null) return;
                    PaintBackground(contact.Type, "", contact.GroupInfo.ID, "");

                    this.HandleChatroomSetting(1, null, contact.GroupInfo);
                }
                else if (contact.Type == 3)
                {

                    Contact c = contact.Contact;
                    // With no local contact, the public key is fetched and a wait cursor is shown.
                    // On error, the cursor is reset through the dispatcher and the view is marked
                    // UnActivated.
                    if (c == null)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;

                        AccountManager.GetInstance().GetPublicKey(
                        (object fKey) =>
                        {
                            this.HandleGetPublicKey(fKey, contact.UserName, contact.DisplayName, string.Empty, contact.ThumbPath);
                        },
                        (Exception e) =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                Mouse.OverrideCursor = null;
                            }), 0);


                            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.UnActivated });
                        },
                        DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetAccountId(),
                        DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.UserName);
                    }
                    else
                    {
                        if (c.Friend)
                        {
                            this.HandleChatroomSetting(contact.Type, c, null);
                            PostMessages.Clear();
                        }
                        else
                        {
                            // A missing or empty key in ContactKeyMap triggers a key fetch; this
                            // call passes no error callback.
                            string key = null;
                            if (DataManager.GetInstance().ContactKeyMap().ContainsKey(contact.UserName))
                            {
                                key = DataManager.GetInstance().ContactKeyMap()[contact.UserName].key;
                            }

                            // The room is opened directly only when a key is already known.
                            if (key == null || key == "")
                            {
                                AccountManager.GetInstance().GetPublicKey(
                                (object data) =>
                                {
                                    this.HandleGetPublicKey(data, contact.UserName, contact.DisplayName, c.Email, contact.ThumbPath);
                                },
                                null,
                                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetAccountId(),
                                DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.UserName);

                            }
                            else
                            {
                                this.HandleChatroomSetting(contact.Type, c, null);
                                IsBotAccount = false;
                                Mouse.OverrideCursor = null;
                                PostMessages.Clear();
                            }
                        }
                    }
                }
                else if (contact.Type == 5 || contact.Type == 4)
                {
                    // For types 4 and 5, a contact not found in memory is added to the database
                    // and its profile is requested. Afterwards the room is always opened as a
                    // one-on-one (type 0).
                    Contact c = DataManager.GetInstance().GetContact(contact.UserName, false);
                    if (c == null)
                    {
                        c = DBManager.GetInstance().AddContact(contact.UserName, contact.DisplayName, contact.UserId, "");
                        GetMessageManager.GetInstance().GetUserProfile(contact.UserName);
                    }
                    PaintBackground(contact.Type, c.AccountName, 0, "");
                    this.HandleChatroomSetting(0, c, null);
                }
            }
            else if (action.Param is TagContactData)
            {
                TagContactData tdata = action.Param as TagContactData;
                // IsGroup "1" opens a contact room and "2" opens a group room; "email." names go
                // to the secret-base contact.
                if (tdata.IsGroup.Equals("1"))
                {
                    if (tdata.UserName.StartsWith("email."))
                    {
                        Contact e = DataManager.GetInstance().GetSecretBaseContact();
                        PaintBackground(0, e.AccountName, 0, "");
                        this.HandleChatroomSetting(0, e, null);
                    }
                    else
                    {
                        Contact c = DataManager.GetInstance().GetOrCreateContact(tdata.UserName, tdata.DisplayName, tdata.UserId);
                        PaintBackground(0, c.AccountName, 0, "");
                        SendMessageManager.CheckContactKey(c);
                        this.HandleChatroomSetting(0, c, null);
                    }
                }
                else if (tdata.IsGroup.Equals("2"))
                {
                    GroupInfo g = DBManager.GetInstance().GetGroupInfoByID(tdata.UserId);

                    PaintBackground(1, "", g.ID, "");

                    this.HandleChatroomSetting(1, null, g);
                }
            }


            // Nothing below runs unless one of the branches above produced a room.
            if (lastRoom == null) return;

            CheckSubscribeRoomTopic(lastRoom, oldRoom);

            LoadScheduleMessages(null);

            // Cleared per room switch, after the schedule messages for the new room are loaded.
            hasUnsended = false;


            string id = GetCurrentRoomId(false);
            WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
            {
                Type = MainChatActionType.ResetSearchMemberId,
                Param = id
            });

            // OnceInRoom is sent only from this overload, after the search-member reset, with the
            // newly selected room.
            HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.OnceInRoom, Param = this.lastRoom });

            if (lastRoom.IsGroup == DBConstant.TYPE_GROUP)
            {
                if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.HaveReminderMsg == -1)
                {
                    //已經有其他人的提及消息，不需重新檢查
                    if (lastRoom.ChatRoom.HaveReminderMsg == -1)
                    {
                        if (lastRoom.ChatRoom.Contact.IsSecretBase() || lastRoom.ChatRoom.Contact.Block)
                        {
                            lastRoom.ChatRoom.HaveReminderMsg = 0;
                        }
                        else if (DBManager.GetInstance().GetNotificationUnreadReminder(lastRoom.ChatRoom.ID))
                        {
                            lastRoom.ChatRoom.HaveReminderMsg = 1;
                        }
                        else
                        {
                            lastRoom.ChatRoom.HaveReminderMsg = 0;
                        }
                    }
                }
            }
            else if (lastRoom.IsGroup == DBConstant.TYPE_ONE_ON_ONE)
            {
                if (lastRoom.GroupInfo != null)
                {
                    if (lastRoom.GroupInfo.HaveReminderMsg == -1)
                    {
                        if (lastRoom.GroupInfo.Relation == 0 || lastRoom.GroupInfo.GroupType == 1)
                        {
                            lastRoom.GroupInfo.HaveReminderMsg = 0;
                            return;
                        }
                        else if (DBManager.GetInstance().GetNotificationUnreadReminder(lastRoom.GroupInfo.ID))
                        {
                            lastRoom.GroupInfo.HaveReminderMsg = 1;
                        }
                        else
                        {
                            lastRoom.GroupInfo.HaveReminderMsg = 0;
                        }
                    }
                }
            }


        }
        /// <summary>
        /// Returns true when the selected item already has a separate ChatWindow. For types 4 and 5
        /// it only looks up an existing contact and never creates one, so an unknown user gives
        /// false.
        /// </summary>
        private bool HasSingleChatroom(NewMvvmAction.MainMenuAction action)
        {
            bool hasWindow = false;
            ChatWindow chatWindow;

            if (action.Param is CompoundChatRoom)
            {
                CompoundChatRoom param = action.Param as CompoundChatRoom;
                Contact contact = null;
                if (param.ChatRoom != null)
                {
                    contact = param.ChatRoom.Contact;
                }

                chatWindow = DataManager.GetInstance().GetChatWindow(contact, param.GroupInfo);
                if (chatWindow != null)
                {
                    hasWindow = true;
                }

            }
            else if (action.Param is CompoundContact)
            {
                CompoundContact param = action.Param as CompoundContact;
                if (param.Type == 5 || param.Type == 4)
                {
                    Contact c = DataManager.GetInstance().GetContact(param.UserName, false);
                    if (c != null)
                    {
                        chatWindow = DataManager.GetInstance().GetChatWindow(c, null);
                        if (chatWindow != null)
                        {
                            hasWindow = true;
                        }
                    }
                }
                else
                {
                    chatWindow = DataManager.GetInstance().GetChatWindow(param.Contact, param.GroupInfo);
                    if (chatWindow != null)
                    {
                        hasWindow = true;
                    }
                }
            }
            else if (action.Param is TagContactData)
            {
                TagContactData param = action.Param as TagContactData;
                // ContactType 1 is looked up by user id as a contact; 2 is looked up as a group.
                // Any other value gives false.
                if (param.ContactType == 1)
                {
                    Contact contact = DataManager.GetInstance().GetContactByUserId(param.UserId);
                    if (contact != null)
                    {
                        chatWindow = DataManager.GetInstance().GetChatWindow(contact, null);

                        if (chatWindow != null)
                        {
                            hasWindow = true;
                        }
                    }
                }
                else if (param.ContactType == 2)
                {
                    GroupInfo g = DataManager.GetInstance().GetGroupInfo(param.UserId);

                    chatWindow = DataManager.GetInstance().GetChatWindow(null, g);

                    if (chatWindow != null)
                    {
                        hasWindow = true;
                    }
                }
            }

            return hasWindow;
        }
        





        /// <summary>
        /// An accepted invite is opened as a group room (type 1).
        /// </summary>
        public void AcceptGroupInvite(GroupInfo groupInfo)
        {

            this.HandleChatroomSetting(1, null, groupInfo);

        }
        #endregion




    }
}
