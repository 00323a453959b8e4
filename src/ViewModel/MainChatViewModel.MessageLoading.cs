/*
 * Loads and presents chat history for the open room (lastRoom) in the main chat view model. The
 * room can be a personal chat, a group, or a contact's announce list. LoadMessage and
 * ScrollToMessage read one page of at most MESSAGE_LIMIT messages from DBManager and record
 * per-room "empty" flags that later paging reads. They set LastMsgID from the page position,
 * select that item, and send read requests. HandleGetPublicKey takes a server key response, caches
 * the key and contact, then switches the view to that contact's chat on the dispatcher. Smaller
 * helpers work out the retractable message, group read counts, due-date and disband banners, and
 * the new-sticker flag.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using log4net.Plugin;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.DB;
using LorraRex.Messages;
using LorraRex.Model;
using LorraRex.Util.NewMvvmAction;
using LorraRex.Util;
using log4net;
using Microsoft.Toolkit.Uwp.Notifications;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using static LorraRex.DB.Data.BaseMessage;
using static LorraRex.Util.CommonUtil;
using System.Net.Http;
using System.Text.Json;
using log4net.Core;
using System.Windows.Media.Animation;
using GiphyDotNet.Model.Results;
using System.Windows.Ink;
using System.Windows.Threading;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable,
        IRecipient<MainMenuAction>,
        IRecipient<MainChatViewModel.MainChatAction>,
        IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Asks the message manager to refresh the room's remote data. A personal room whose
        /// account name starts with "@" fetches bot info, and any other personal room fetches the
        /// user profile. A group room fetches chatroom data by its numeric ID as a string. ChatRoom
        /// wins when both are set. A null room, or one with neither part, does nothing.
        /// </summary>
        private void SubscribeRoomTopic(CompoundChatRoom chatroom)
        {
            if (chatroom != null && chatroom.ChatRoom != null)
            {
                if (chatroom.ChatRoom.AccountName.StartsWith("@"))
                {
                    GetMessageManager.GetInstance().GetBotInfo(chatroom.ChatRoom.AccountName);
                }
                else
                {
                    GetMessageManager.GetInstance().GetUserProfile(chatroom.ChatRoom.AccountName);
                }
            }
            else if (chatroom != null && chatroom.GroupInfo != null)
            {
                GetMessageManager.GetInstance().GetChatroomData(chatroom.GroupInfo.ID.ToString());
            }
        }

        /// <summary>
        /// Treats data as a JsonObject with an integer "code". It proceeds only when code is 1 and
        /// response.key is not empty. Every other outcome clears the wait cursor and raises an
        /// UnActivated action instead of opening a chat.
        /// </summary>
        private void HandleGetPublicKey(object data,
            string fUserName, string fDisplayName, string fEmail, string fThumbPath)
        {
            var jsonObject = data as JsonObject;
            int code = (int)jsonObject["code"];
            if (code == 1)
            {
                var response = GetJsonObjectFromJson(jsonObject, "response");
                var key = response["key"].ToString();

                if (key != string.Empty)
                {
                    // A known user gets its cached key and timestamp updated in place. Otherwise a
                    // new PublicKey entry is added. If Add throws, for example on a duplicate user
                    // name, only the stack trace is logged at debug level and the flow continues.
                    if (DataManager.GetInstance().ContactKeyMap().ContainsKey(fUserName))
                    {
                        DataManager.GetInstance().ContactKeyMap()[fUserName].key = key;
                        DataManager.GetInstance().ContactKeyMap()[fUserName].lastupdate_time = TimeUtil.GetCurrentMilliseconds();
                    }
                    else
                    {
                        try { DataManager.GetInstance().ContactKeyMap().Add(fUserName, new Api.Account.Data.PublicKey(key, TimeUtil.GetCurrentMilliseconds())); }
                        catch (Exception e) { LogUtil.GetInstance().Debug(typeof(MainChatViewModel), e.StackTrace); }
                    }

                    //根據回來的profile 去新增userContact;
                    Contact vContact = DBManager.GetInstance().AddContact(fUserName, fDisplayName, 0, "");

                    // The photo key is the thumbnail file name minus its last four characters. For
                    // example, "abc123.jpg" gives "abc123". The name must be at least four
                    // characters long for Substring to succeed.
                    if (fThumbPath != "")
                    {
                        string k = Path.GetFileName(fThumbPath);
                        k = k.Substring(0, k.Length - 4);

                        DBManager.GetInstance().UpdatePhotoKey(vContact, k);
                    }

                    // Renames the cached DataManager contact in the database, which may be a
                    // different object from vContact returned by AddContact.
                    DBManager.GetInstance().UpdateDisplayName(DataManager.GetInstance().GetContact(fUserName, false), fDisplayName);

                    //跟 server 要最新的 profile
                    GetMessageManager.GetInstance().GetUserProfile(fUserName);

                    //因為 Mainchat Profile Picture, 是與 DataManger Cache 綁定，所以需要把相對應的值異動
                    DataManager.GetInstance().GetContact(fUserName, false).DisplayName = fDisplayName;

                    ClearReloadList();

                    // All view changes run on the dispatcher. lastRoom is replaced first because
                    // LoadPinMessages, LoadMessage and their helpers read it. Text, file, video
                    // and burn-after-read are enabled; calls, kanban, posts and album are disabled
                    // for this freshly added contact.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        lastRoom = new CompoundChatRoom(0, DataManager.GetInstance().GetOrCreateChatRoom(vContact.AccountName), null);
                        HandleDateText(0);
                        ShowChatContent = true;
                        ShowChatEmpty = false;
                        TextBoxEnabled = true;
                        SendFileEnabled = true;
                        SendVideoEnabled = true;
                        BurnAfterReadEnabled = true;
                        CanCall = false;
                        CanVideoCall = false;
                        CanKanban = false;
                        CanCreatePost = false;
                        CanPost = false;
                        CanAlbum = false;
                        ScheduleCount = "";

                        // Starts from an empty collection, and clears UnsentMsg so no message from
                        // the previous room stays flagged as retractable.
                        Messages = new ObservableCollection<BaseMessage>();
                        UnsentMsg = null;

                        ChatRoomName = fDisplayName;

                        IsMute = vContact != null && vContact.Mute == true;
                        SetThumbPath(vContact.ThumbPath, vContact.GetDisplayName(), vContact.AccountName, "");

                        Mouse.OverrideCursor = null;

                        // The burn-after-read choice comes from the contact's
                        // ReadToDeleteMillisecond. Pins are loaded before LoadMessage(0, …) fills
                        // the new Messages collection.
                        SwitchBurnAfterRead(GetBurnSelection(vContact.ReadToDeleteMillisecond));
                        LoadPinMessages(vContact);
                        LoadMessage(0, vContact);
                        HasUnreadPost = false;
                        HasUnreadKanban = false;
                    });
                }
                else
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        Mouse.OverrideCursor = null;
                    });
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.UnActivated });
                }
            }
            else
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    Mouse.OverrideCursor = null;
                });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.UnActivated });
            }
        }
        /// <summary>
        /// Everything runs on the dispatcher. The target is looked up by global ID, then by album
        /// global ID. A missing, hidden (Show 0), expired or deleted message raises
        /// MessageNotFound, unless showError is false, and hides the back-to-message button.
        /// OpenReminderWindow is closed in every case.
        /// </summary>
        public void ScrollToMessage(long globalId, bool isGroup, bool showError = true)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                if (isGroup)
                {
                    GroupMessage message = DBManager.GetInstance().GetGroupMessageByGlobalID(globalId);

                    if (message == null)
                    {
                        message = DBManager.GetInstance().GetGroupMessageByAlbumGlobalID(globalId, true);
                    }

                    if (message == null || message.Show == 0 || message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_EXPIRED || message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE)
                    {
                        if (showError)
                        {
                            HandleMainchatAction.Execute(new MainChatAction()
                            {
                                Type = MainChatActionType.MessageNotFound
                            });
                        }
                        ShowBackToMessage = false;
                    }
                    else
                    {
                        int position = -1;
                        // Loads a page around the target message; position comes back as the
                        // target's index within that page, or stays -1.
                        var messages = DBManager.GetInstance().GetGroupMessagesByTargetMsg(message.GroupID, message, MESSAGE_LIMIT, out position);
                        SetUnsendMsg(messages);
                        SetReadCount(messages, GroupReadList);
                        HandleMessageFirstDates(messages);
                        
                        // The page replaces Messages only when the target belongs to the group
                        // that is currently open. For any other group it is discarded.
                        if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == message.GroupID)
                        {
                            if (messages.Count < MESSAGE_LIMIT + position)
                            {
                                groupMessageEmpty[lastRoom.GroupInfo.ID] = false;
                                groupUnreadMessageEmpty[lastRoom.GroupInfo.ID] = true;
                            }
                            else
                            {
                                groupMessageEmpty[lastRoom.GroupInfo.ID] = false;
                                groupUnreadMessageEmpty[lastRoom.GroupInfo.ID] = false;
                            }
                            groupUnreadMessageEmpty[lastRoom.GroupInfo.ID] = false;

                            // The load flag and timestamp are set before Messages is swapped, so
                            // code reacting to the new collection sees them.
                            isJustLoad = true;
                            LastLoadTime = TimeUtil.GetCurrentMilliseconds();
                            this.Messages = messages;

                            // LastMsgID becomes "-1" for an empty page, the last message's ID when
                            // there is no position, or the target's ID. SelectItem then receives
                            // the global ID so it can highlight the target.
                            if (this.Messages.Count < 1)
                            {
                                LastMsgID = "-1";
                            }
                            else if (position == -1)
                            {
                                LastMsgID = this.Messages[this.Messages.Count - 1].ID.ToString();
                            }
                            else
                            {
                                LastMsgID = this.Messages[position].ID.ToString();
                            }

                            SelectItem(position, true, globalId);
                        }
                    }
                }
                else
                {
                    Message message = DBManager.GetInstance().GetMessageByGlobalID(globalId);
                    if (message == null)
                    {
                        message = DBManager.GetInstance().GetMessageByAlbumGlobalID(globalId, true);
                    }

                    if (message == null || message.Show == 0 || message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_EXPIRED || message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE)
                    {
                        if (showError)
                        {
                            HandleMainchatAction.Execute(new MainChatAction()
                            {
                                Type = MainChatActionType.MessageNotFound
                            });
                        }
                        ShowBackToMessage = false;
                    }
                    else
                    {
                        int position = -1;
                        // The personal chat path mirrors the group path but uses the chat room ID
                        // and skips read counts, which only apply to groups.
                        var messages = DBManager.GetInstance().GetMessagesByTargetMsg(message.ChatRoomID, message, MESSAGE_LIMIT, out position);
                        SetUnsendMsg(messages);
                        HandleMessageFirstDates(messages);

                        if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.ID == message.ChatRoomID)
                        {
                            // The condition means fewer than MESSAGE_LIMIT messages run from the
                            // target to the page end. With a limit of 20 and the target at index
                            // 5, a 22-message page leaves 17, so the unread side is marked
                            // exhausted. A 30-message page leaves 25, so more may follow.
                            if (messages.Count < MESSAGE_LIMIT + position)
                            {
                                chatMessageEmpty[lastRoom.ChatRoom.AccountName] = false;
                                chatUnreadMessageEmpty[lastRoom.ChatRoom.AccountName] = true;
                            }
                            else
                            {
                                chatMessageEmpty[lastRoom.ChatRoom.AccountName] = false;
                                chatUnreadMessageEmpty[lastRoom.ChatRoom.AccountName] = false;
                            }
                            isJustLoad = true;
                            LastLoadTime = TimeUtil.GetCurrentMilliseconds();
                            this.Messages = messages;

                            if (this.Messages.Count < 1)
                            {
                                LastMsgID = "-1";
                            }
                            else if (position == -1)
                            {
                                LastMsgID = this.Messages[this.Messages.Count - 1].ID.ToString();
                            }
                            else
                            {
                                LastMsgID = this.Messages[position].ID.ToString();
                            }

                            SelectItem(position, true, globalId);
                        }
                    }
                }
                OpenReminderWindow = false;
            });
        }

        /// <summary>
        /// The type selects the branch: 0 takes a Contact, 1 a GroupInfo, and 3 loads the Contact's
        /// announces. The common prelude always runs first. A param of the wrong kind returns
        /// before SetDuadateView, as does a group with Relation 0.
        /// </summary>
        private void LoadMessage(int type, object param)
        {
            ShowBackToMessage = false;
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.LoadInputText, Param = lastRoom });
            SetHasNewSticker();
            LastScrollBarHeight = -1;

            if (type == 0)
            {
                Contact vContact = param as Contact;
                if (vContact == null)
                    return;

                bool isSearch = false;
                // isSearch from the query is stored as the room's unread-empty flag.
                // chatMessageEmpty is true only when the page is completely empty, unlike the
                // group branch, which also counts a short page.
                var messages = DBManager.GetInstance().GetMessages(vContact, 0, MESSAGE_LIMIT, out isSearch);
                SetUnsendMsg(messages);
                chatUnreadMessageEmpty[vContact.AccountName] = isSearch;

                if (messages.Count == 0)
                {
                    chatMessageEmpty[vContact.AccountName] = true;
                }
                else
                {
                    chatMessageEmpty[vContact.AccountName] = false;
                }

                // HandleMessageData returns the index to select; -1 means no specific item, so the
                // view counts as scrolled to the newest message.
                int position = HandleMessageData(messages, true);
                isJustLoad = true;
                LastLoadTime = TimeUtil.GetCurrentMilliseconds();
                IsPinExpand = false;

                // A secret-base room with a short page gets a synthetic description message
                // inserted at the top, after the position has already been computed.
                if (messages.Count < MESSAGE_LIMIT && vContact.IsSecretBase())
                {
                    AddSecretBaseDescription(messages);
                }

                this.Messages = messages;

                if (this.Messages.Count < 1)
                {
                    LastMsgID = "-1";
                }
                else if (position == -1)
                {
                    LastMsgID = this.Messages[this.Messages.Count - 1].ID.ToString();
                    isAtLastMessage = true;
                }
                else
                {
                    LastMsgID = this.Messages[position].ID.ToString();
                }

                SelectItem(position, false, 0);

                // Read reporting is skipped for secret-base rooms. Other rooms send a read message
                // using the room's unread count, then request personal read state keyed by
                // SET_PERSONAL_READ plus the account name.
                if (vContact.IsSecretBase() == false)
                {
                    ChatRoom room = DataManager.GetInstance().GetOrCreateChatRoom(vContact.AccountName);
                    SendReadMessage(DBManager.GetInstance().GetUnreadMessageCount(room), room);

                    ReadManager.GetPersonalRead($"{ReadManager.SET_PERSONAL_READ}{vContact.AccountName}", vContact.AccountName);
                }
            }
            else if (type == 1)
            {
                GroupInfo vGroup = param as GroupInfo;
                if (vGroup == null)
                    return;
                // With Relation 0, the visible list is cleared and nothing else in this method
                // runs: no read requests and no due-date banner.
                if (vGroup.Relation == 0)
                {
                    Messages.Clear();
                    return;
                }
                var groupId = vGroup.ID;
                groupUnreadMessageEmpty[groupId] = false;

                bool isSearch = false;
                var messages = DBManager.GetInstance().GetGroupMessages(vGroup, MESSAGE_LIMIT, out isSearch);
                // The group's read map is loaded before SetReadCount so each own message's counter
                // reflects the stored read times.
                GroupReadList = DBManager.GetInstance().GetGroupRead(groupId, 0);
                SetUnsendMsg(messages);
                SetReadCount(messages, GroupReadList);
                groupUnreadMessageEmpty[vGroup.ID] = isSearch;

                mIsGetToEmpty = false;
                // A page shorter than the limit means no older group messages remain. For example,
                // a limit of 20 with 12 rows returned sets the flag to true.
                if (messages.Count < MESSAGE_LIMIT)
                {
                    groupMessageEmpty[groupId] = true;
                }
                else
                {
                    groupMessageEmpty[groupId] = false;
                }

                int position = HandleMessageData(messages, true);
                isJustLoad = true;
                LastLoadTime = TimeUtil.GetCurrentMilliseconds();
                IsPinExpand = false;
                this.Messages = messages;

                if (this.Messages.Count < 1)
                {
                    LastMsgID = "-1";
                }
                else if (position == -1)
                {
                    LastMsgID = this.Messages[this.Messages.Count - 1].ID.ToString();
                    isAtLastMessage = true;
                }
                else
                {
                    LastMsgID = this.Messages[position].ID.ToString();
                }

                SelectItem(position, false, 0);

                // A short group page is extended right after display through
                // ExtendGroupMessageList, starting from 0.
                if (this.Messages.Count < MESSAGE_LIMIT)
                {
                    ExtendGroupMessageList(lastRoom, 0);
                }

                SendGroupReadMessage(DBManager.GetInstance().GetUnreadMessageCount(vGroup.ID, CommonUtil.GetMyUserName(vGroup.ID, true)), vGroup);
                CheckUnkonwGroupAnnounces(messages, groupId);
                // Groups with GroupType 1 use the bot-group read path; all others use the chatroom
                // read path. Both append "/" and the group ID.
                string requestCode = vGroup.GroupType == 1? $"{ReadManager.GET_BOT_GROUP_READ}/{vGroup.ID}" : $"{ReadManager.GET_CHATROOM_READ}/{vGroup.ID}";
                ReadManager.GetChatroomRead(requestCode);
            }
            else if (type == 3)
            {
                Contact vContact = param as Contact;
                if (vContact == null)
                    return;

                // Announces are cached per account in chatAnnounces. The same collection object
                // becomes Messages, so later changes to either one show in both.
                chatAnnounceEmpty[vContact.AccountName] = false;

                chatAnnounces[vContact.AccountName] = DBManager.GetInstance().GetAnnounces(vContact, -1, MESSAGE_LIMIT);

                if (chatAnnounces[vContact.AccountName].Count < MESSAGE_LIMIT)
                {
                    chatAnnounceEmpty[vContact.AccountName] = true;
                }
                else
                {
                    chatAnnounceEmpty[vContact.AccountName] = false;
                }

                int position = HandleAnnounceData(chatAnnounces[vContact.AccountName]);
                isJustLoad = true;
                IsPinExpand = false;
                PinCount = "1";
                PinTitle = "";
                UnsentMsg = null;
                this.Messages = chatAnnounces[vContact.AccountName];

                if (this.Messages.Count < 1)
                {
                    LastMsgID = "-1";
                }
                else if (position == -1)
                {
                    LastMsgID = this.Messages[this.Messages.Count - 1].ID.ToString();
                    isAtLastMessage = true;
                }
                else
                {
                    LastMsgID = this.Messages[position].ID.ToString();
                }

                SelectItem(position, false, 0);

                // Announces are marked read, then checked for unknown entries, only after the list
                // is shown.
                ReadAnnounce(chatAnnounces[vContact.AccountName]);

                CheckUnkonwAnnounces(chatAnnounces[vContact.AccountName], vContact.AccountName);
            }
            SetDuadateView();
            DispatcherUtil.BeginInvoke(() =>
            {
            });
        }

        /// <summary>
        /// Chooses the auto-delete period shown for the open room. A value counts only between
        /// 300,000 (5×60×1000) and 1,261,440,000,000 (40×365×24×60×60×1000). The 1000L keeps that
        /// product in long arithmetic, since it exceeds int. Out-of-range values leave diff at 0
        /// and the banner empty.
        /// </summary>
        private void SetDuadateView()
        {
            DuedateText = "";
            long diff = 0;

            SetByAdmin = false;
            if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
            {
                var contact = lastRoom.ChatRoom.Contact;

                if (contact.MsgDeleteSec >= 5 * 60 * 1000 && contact.MsgDeleteSec < 40 * 365 * 24 * 60 * 60 * 1000L)
                {
                    diff = contact.MsgDeleteSec;
                }
            }
            else if (lastRoom != null && lastRoom.GroupInfo != null)
            {
                var group = lastRoom.GroupInfo;

                if (group.MsgDeleteSec >= 5 * 60 * 1000 && group.MsgDeleteSec < 40 * 365 * 24 * 60 * 60 * 1000L)
                {
                    diff = group.MsgDeleteSec;
                }
                // In a group, a valid SendDueDate replaces the group's MsgDeleteSec when none was
                // set or the due date is shorter. For example, MsgDeleteSec 86,400,000 with
                // SendDueDate 3,600,000 shows the 3,600,000 value, with SetByAdmin true.
                if (group.SendDueDate >= 5 * 60 * 1000 && group.SendDueDate < 40 * 365 * 24 * 60 * 60 * 1000L)
                {
                    if (diff == 0 || (diff >= 5 * 60 * 1000 && diff < 40 * 365 * 24 * 60 * 60 * 1000L && diff > group.SendDueDate))
                    {
                        diff = group.SendDueDate;
                        SetByAdmin = true;
                    }
                }
            }

            if (diff == 0)
            {
                DuedateText = "";
            }
            else
            {
                // The hint text comes from a resource template with the chosen period substituted.
                // SetByAdmin picks VIEW_BY_ADMIN, and otherwise VIEW_REPLY is used.
                DuedateText = MessageDateTimeConverter.GetCustomTimeName(diff);
                DuedateHint = string.Format(System.Windows.Application.Current.Resources[SetByAdmin ? "VIEW_BY_ADMIN" : "VIEW_REPLY"].ToString(), DuedateText);
            }
        }

        /// <summary>
        /// Builds the disband banner. The passed group is used first, then lastRoom's group
        /// overwrites the text whenever its DisbandTimestamp is positive. The timestamp is
        /// converted from UTC to local time and formatted as "yyyy-MM-dd HH:mm" inside the
        /// GROUP_INDEFINE_TIP and VIEW_DISBAND templates.
        /// </summary>
        private void SetDisbandView(GroupInfo group = null)
        {
            DisbandText = "";
            if (group != null)
            {
                if (group.DisbandTimestamp > 0)
                {
                    string timeLocal = System.TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(TimeUtil.LongToUTC(group.DisbandTimestamp), DateTimeKind.Utc), System.TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm");
                    DisbandText = string.Format(System.Windows.Application.Current.Resources["GROUP_INDEFINE_TIP"].ToString(), timeLocal);
                    DisbandHint = string.Format(System.Windows.Application.Current.Resources["VIEW_DISBAND"].ToString(), timeLocal);
                }
            }

            if (lastRoom != null && lastRoom.GroupInfo != null)
            {
                var groupInfo = lastRoom.GroupInfo;
                if (groupInfo.DisbandTimestamp > 0)
                {
                    string timeLocal = System.TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(TimeUtil.LongToUTC(groupInfo.DisbandTimestamp), DateTimeKind.Utc), System.TimeZoneInfo.Local).ToString("yyyy-MM-dd HH:mm");
                    DisbandText = string.Format(System.Windows.Application.Current.Resources["GROUP_INDEFINE_TIP"].ToString(), timeLocal);
                    DisbandHint = string.Format(System.Windows.Application.Current.Resources["VIEW_DISBAND"].ToString(), timeLocal);
                }
            }
        }

        /// <summary>
        /// Only a null lastRoom is guarded; lastRoom.ChatRoom and its Contact must be non-null. The
        /// synthetic message is tied to that room's ID and account and placed at index 0.
        /// </summary>
        private void AddSecretBaseDescription(ObservableCollection<BaseMessage> messages)
        {
            if (lastRoom == null)
                return;

            Message remindMsg = new Message(0, 1, lastRoom.ChatRoom.ID, "", lastRoom.ChatRoom.Contact.AccountName, 0, 1, 1, 300, 0, 0, 0, 0, "", 0, 1, 0, false, 0, 0, "", 0, 0, "", "", 0, true);
            messages.Insert(0, remindMsg);
         }

        /// <summary>
        /// Dispatches the sticker check so HasNewSticker changes on the dispatcher thread.
        /// </summary>
        public void RefreshHasNew()
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                SetHasNewSticker();
            });
        }

        /// <summary>
        /// HasNewSticker is true when any of three conditions holds. The overall sticker version is
        /// ahead of the viewed history version. An unordered "mine" sticker is newer than last
        /// viewed. Or the stored personal version setting is ahead of the last personal viewed
        /// version.
        /// </summary>
        private void SetHasNewSticker()
        {
            long completeVersion = DataManager.GetInstance().GetStickerLastVersion();
            long historyViewedVersion = DataManager.GetInstance().GetHistoryLastVersion();
            
            bool hasNewMine = GetHasNewStickerMine();

            long personalVersion = CommonUtil.ParseToLong(DataManager.GetInstance().GetSetting(SettingKeys.StickerPersonalVersion));
            bool hasNewPersonal = (personalVersion > DataManager.GetInstance().GetLastPersonalViewedVersion());
            HasNewSticker = ((completeVersion > historyViewedVersion) || hasNewMine || hasNewPersonal);
        }

        /// <summary>
        /// Only stickers missing from the order array are checked. The first one whose updated_at
        /// exceeds the last viewed version returns true. A missing updated_at counts as 0.
        /// </summary>
        private bool GetHasNewStickerMine()
        {
            JsonArray order = DataManager.GetInstance().GetStickerOrder();
            long myStickerLastViewedVersion = DataManager.GetInstance().GetHistoryLastViewedVersion();

            JsonArray wishlist = CommonUtil.GetJArray(DataManager.GetInstance().GetStickerMine());
            for (int i = 0; i < wishlist.Count; i++)
            {
                JsonObject stickersObject = wishlist[i] as JsonObject;

                string productId = stickersObject["id"].ToString();
                if (CheckProductExists(productId, order))
                    continue;

                long updatedAt = (stickersObject["updated_at"] == null) ? 0 : (long)(stickersObject["updated_at"]);
                if (myStickerLastViewedVersion < updatedAt)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan that matches each order entry's string form against the product ID, stopping
        /// at the first match.
        /// </summary>
        private bool CheckProductExists(string productId, JsonArray order)
        {
            bool exists = false;
            for (int i = 0; i < order.Count; i++)
            {
                if (order[i].ToString().Equals(productId))
                {
                    exists = true;
                    break;
                }
            }
            return exists;
        }

        /// <summary>
        /// Scans from the end of the list toward the start. It picks the first message this user
        /// may delete for everyone. In a secret-base room it can also pick a non-media message, or
        /// a media message whose album holds exactly one item.
        /// </summary>
        private void SetUnsendMsg(ObservableCollection<BaseMessage> messages)
        {
            BaseMessage msg = null;
            BaseMessage msg0 = UnsentMsg;

            //回圈抓最新一筆可以取消發送的訊息;
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                if (CommonUtil.EnableDeleteForEveryone(messages[i], GetMyUserName()) || (IsSecretBase && (messages[i].MsgType != MsgType.Media || messages[i].AlbumMedias.Count == 1)))
                {
                    msg = messages[i];
                    break;
                }
            }
            // The same instance means nothing changes, so flags are left alone. Otherwise the
            // previous message is unflagged and the new one flagged. When no candidate exists,
            // UnsentMsg becomes null and only the unflagging happens.
            if (UnsentMsg != null && msg != null && UnsentMsg == msg)
            {
                return;
            }
            UnsentMsg = msg;
            if (msg0 != null)
            {
                msg0.IsUnsend = false;
            }
            if (UnsentMsg != null)
            {
                UnsentMsg.IsUnsend = true;
            }
        }

        private void SetReadCount(ObservableCollection<BaseMessage> messages, Dictionary<string, long> groupReadList)
        {
            //已讀計數;
            foreach (BaseMessage i in messages)
            {
                SetReadCount(i, groupReadList);
            }
        }

        /// <summary>
        /// Only runs while a group is open and only for the user's own messages, which must be
        /// GroupMessage instances. The count stays 0 when the message came from this device's UUID
        /// and its Status is below 11.
        /// </summary>
        private void SetReadCount(BaseMessage msg, Dictionary<string, long> groupReadList)
        {
            if (lastRoom == null || lastRoom.GroupInfo == null)
                return;

            if (msg.Owner == GetMyUserName())
            {
                int readCount = 0;

                if (!msg.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)) || msg.Status >= 11)
                {
                    // Counts other members whose read time is at or after the message's
                    // ServerTime. For example, with {me: 500, a: 400, b: 300} and ServerTime 350,
                    // only a counts, giving 1. The loop stops once the count passes 99, so at most
                    // 100 is stored.
                    foreach (KeyValuePair<string, long> item in groupReadList)
                    {
                        string key = item.Key;
                        if (key == GetMyUserName())
                        {
                            continue;
                        }

                        if (msg.ServerTime <= item.Value)
                        {
                            readCount++;
                        }

                        //超過就停止算，顯示數字三個字元;
                        if (readCount > 99)
                        {
                            break;
                        }
                    }
                }
                (msg as GroupMessage).SetReadCount(readCount);
            }
        }
    }
}
