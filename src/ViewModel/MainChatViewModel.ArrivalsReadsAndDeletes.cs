
/*
 * Reacts to messaging events for the chat room that is currently open (lastRoom): arriving
 * messages, announcement pushes, deletions, group title changes and profile photo changes. When
 * traffic arrives for the open room while the view is active and the system lock is off, it marks
 * messages read in the database, publishes a read receipt through ReadManager and tells the main
 * menu through WeakReferenceMessenger. Deletion handlers re-check the open room on the UI
 * dispatcher under a lock, then drop the matching item from Messages. The day-separator flag
 * (IsFirst) is computed against the neighbours already in Messages, so it has to be worked out
 * before the new item is inserted.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;


using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

using Microsoft.Toolkit.Uwp.Notifications;


using QRCoder;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Diagnostics;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable,
        CommunityToolkit.Mvvm.Messaging.IRecipient<MainMenuAction>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<MainChatViewModel.MainChatAction>,
        CommunityToolkit.Mvvm.Messaging.IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Sets IsFirst on an incoming message when it starts a new local calendar day, and clears
        /// the flag on the neighbour that will follow it if that neighbour no longer starts a day.
        /// insertIndex -1 means the message will be appended; any other value is the position it
        /// will be inserted at, so Messages[insertIndex] is the item that will end up after it.
        /// IsFirst is only ever set to true on the new message here and never reset, so a value it
        /// already held is kept. Any exception is swallowed and leaves the flags as they were at
        /// that point.
        /// </summary>
        void CheckMessageIsFirstDate(LorraRex.DB.Data.BaseMessage message, int insertIndex)
        {
            try
            {
                // ServerTime is turned into a span through CommonUtil.GetTimeSpan and added to the
                // Unix epoch to rebuild a UTC timestamp.
                DateTime origintime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                var timeSpan = CommonUtil.GetTimeSpan(message.ServerTime);
                // The day key is the local-time date formatted as "yyyy. MM. dd". Every comparison
                // below is a string equality on this key, so two messages match when they fall on
                // the same local calendar day, even if their UTC dates differ.
                var YMD = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(origintime.Add(timeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy. MM. dd");
                if (insertIndex == -1)
                {
                    // When the list is empty there is nothing to compare against, so the flag on
                    // an appended message is left unchanged.
                    if (Messages.Count > 0)
                    {
                        // For an append, the item that will come before the new message is the
                        // current last item. For example, if its day key differs from the new
                        // message's key, the new message opens a new day.
                        var last = Messages[Messages.Count - 1];
                        timeSpan = CommonUtil.GetTimeSpan(last.ServerTime);
                        var lastYMD = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(origintime.Add(timeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy. MM. dd");
                        if (lastYMD != YMD)
                        {
                            message.IsFirst = true;
                        }
                    }
                }
                else
                {
                    // At position 0 there is no predecessor, so the new message always starts a
                    // day group. If Messages is empty, the index access below throws and the catch
                    // leaves only this flag set.
                    if (insertIndex == 0)
                    {
                        message.IsFirst = true;
                        var first = Messages[insertIndex];
                        timeSpan = CommonUtil.GetTimeSpan(first.ServerTime);
                        var lastYMD = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(origintime.Add(timeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy. MM. dd");
                        // The old first item will now sit directly after the new message. If both
                        // fall on the same day, the old item no longer opens the group.
                        if (first.IsFirst && lastYMD == YMD)
                        {
                            first.IsFirst = false;
                        }
                    }
                    else
                    {
                        // For a middle insert, the item at insertIndex - 1 stays directly before
                        // the new message.
                        var beforeItem = Messages[insertIndex - 1];
                        timeSpan = CommonUtil.GetTimeSpan(beforeItem.ServerTime);
                        var lastYMD = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(origintime.Add(timeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy. MM. dd");
                        if (lastYMD != YMD)
                        {
                            message.IsFirst = true;
                        }

                        // The item at insertIndex moves to insertIndex + 1 after insertion. Its
                        // separator is dropped if it shares the new message's day.
                        if (Messages.Count > insertIndex)
                        {
                            var afterItem = Messages[insertIndex];
                            timeSpan = CommonUtil.GetTimeSpan(afterItem.ServerTime);
                            lastYMD = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(origintime.Add(timeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy. MM. dd");
                            if (afterItem.IsFirst && lastYMD == YMD)
                            {
                                afterItem.IsFirst = false;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        
        /// <summary>
        /// Returns true only for the Constants.MessageType values listed below, which include READ
        /// and DELETE as well as the secret-base event types. Any other type returns false.
        /// </summary>
        bool IsNormalMessageType(int msgType)
        {
            return msgType == Constants.MessageType.TEXT
                            || msgType == Constants.MessageType.IMAGE
                            || msgType == Constants.MessageType.EMOTICON
                            || msgType == Constants.MessageType.READ
                            || msgType == Constants.MessageType.FILE
                            || msgType == Constants.MessageType.COMMENT
                            || msgType == Constants.MessageType.GIF
                            || msgType == Constants.MessageType.IMAGE_INDEXED
                            || msgType == Constants.MessageType.DELETE

                            //음성, 비디오
                            || msgType == Constants.MessageType.VOICETALK
                            || msgType == Constants.MessageType.VIDEO
                            //음성, 비디오

                            //220410 멘션
                            || msgType == Constants.MessageType.MENTION
                            //220410 멘션

                            //220628 답신
                            || msgType == Constants.MessageType.REPLY
                            //220628 답신

                            //220825 기록공유
                            || msgType == Constants.MessageType.RECORD_SHARING

                            //230612 낭독챗
                            || msgType == Constants.MessageType.RECITE_SHARING
                            //230612 낭독챗

                            //시크릿베이스
                            || msgType == Constants.MessageType.SECRET_BASE_NEW
                            || msgType == Constants.MessageType.SECRET_BASE_JOIN
                            || msgType == Constants.MessageType.SECRET_BASE_PWD
                            || msgType == Constants.MessageType.SECRET_BASE_QUESTION
                            || msgType == Constants.MessageType.SECRET_BASE_APPROVE_QUESTION
                            || msgType == Constants.MessageType.SECRET_BASE_COMPLETE
                            || msgType == Constants.MessageType.SECRET_BASE_RENAME
                            || msgType == Constants.MessageType.SECRET_BASE_OUT
                            || msgType == Constants.MessageType.SECRET_BASE_EXPORED
                            || msgType == Constants.MessageType.SECRET_LOG_PLAYER_OPEN
                            || msgType == Constants.MessageType.SECRET_BASE_REPORT
                            || msgType == Constants.MessageType.SECRET_BASE_BAN
                            || msgType == Constants.MessageType.SECRET_BASE_UNBAN
                            || msgType == Constants.MessageType.SECRET_BASE_SET_USER_LIMIT
                            ;
        }

        /// <summary>
        /// Decides whether the view should jump to the bottom. It does so when the user is already
        /// at the last message, or when the message is the user's own and was sent from this device
        /// (same owner name and same UUID setting). LastMsgID is taken from whatever item is last
        /// in Messages at call time. The method returns true even when Messages is empty; in that
        /// case SelectLast is not executed.
        /// </summary>
        bool CheckScrollToLast(LorraRex.DB.Data.BaseMessage message)
        {
            bool scrollToLast = false;
            if (isAtLastMessage || (message.Owner == GetMyUserName() && message.FromUUID == DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
            {
                if (Messages.Count > 0)
                {
                    LastMsgID = Messages[Messages.Count - 1].ID.ToString();
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.SelectLast });
                }

                scrollToLast = true;
            }
            return scrollToLast;
        }

        /// <summary>
        /// Handles a profile or background picture change. It does nothing when no room is open.
        /// For a group, the account string is compared with the group ID as text, and a background
        /// key repaints the background instead of refreshing the thumbnail. For a one-to-one
        /// account, the room thumbnail is refreshed only when the account matches, but message
        /// thumbnails are refreshed by owner whether or not it matches.
        /// </summary>
        private void MainChatViewModel_OnUserPhotoChanged(string account, string photokey, bool isGroup, bool isBackgroundKey)
        {
            if (lastRoom == null)
            {
                return;
            }

            if (isGroup)
            {
                if (lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID.ToString() == account)
                {
                    if (isBackgroundKey)
                    {
                        PaintBackground(Constants.BackgroundType.GROUP, "", (lastRoom.GroupInfo?.ID).GetValueOrDefault(), "");
                    }
                    else
                    {
                        lastRoom.RefreshThumb();
                    }
                }
            }
            else
            {
                if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account)
                {
                    lastRoom.RefreshThumb();
                }

                RefreshMessagesThumb(account);
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher and refreshes the thumbnail of every message whose Owner
        /// equals the account. It loops over a copy of Messages, so the loop is not disturbed if
        /// Messages changes while it runs. Only Message and GroupMessage instances are refreshed;
        /// other BaseMessage subtypes are skipped, and any exception is swallowed.
        /// </summary>
        private void RefreshMessagesThumb(string account)
        {
            DispatcherUtil.Invoke((Action)(() =>
            {
                try
                {
                    List<BaseMessage> targetMessages = new List<BaseMessage>(Messages);
                    foreach (var baseMsg in targetMessages)
                    {
                        if (baseMsg.Owner == account)
                        {
                            if (baseMsg is Message msg)
                            {
                                (baseMsg as Message).RefreshThumb();
                            }
                            else if (baseMsg is GroupMessage grpMsg)
                            {
                                (baseMsg as GroupMessage).RefreshThumb();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Marks a group as read up to a read time and, unless the group has NoRead set, publishes
        /// a GROUP_READ receipt. The read time is the larger of the newest unread message's
        /// ServerTime and the current time. For example, if the newest unread time is 1000 and now
        /// is 5000, it becomes 5000; with no unread message it starts at 0 and also becomes now.
        /// Groups whose relation is None are skipped entirely.
        /// </summary>
        private void SendGroupReadMessage(int unreadCount, GroupInfo groupInfo)
        {
            if (groupInfo.Relation == (int)ConstantUtil.GroupRelation.None)
            {
                return;
            }

            GroupMessage? lastUnreadMessage = DBManager.GetInstance().GetLastUnreadGroupMessage(groupInfo);
            long lastBurnTime = lastUnreadMessage == null ? 0 : lastUnreadMessage.ServerTime;
            long currentTime = TimeUtil.GetCurrentMilliseconds();
            if (currentTime > lastBurnTime)
            {
                lastBurnTime = currentTime;
            }

            // The returned flag says whether the stored burn time changed. It feeds the
            // early-return test below.
            bool isBurnTimeChanged = DBManager.GetInstance().UpdateGroupBurnTime(groupInfo.ID, lastBurnTime, true);
            bool reminderCardReadUpdated = false;
            if (unreadCount <= 0)
            {//읽음처리할 메세지가 없으면서 리마인드 설정 카드메세지가 있는지 좌우간 검사함.
                // The reminder-card check applies only to DEFAULT-type groups with HaveReminderMsg
                // equal to 1.
                if (groupInfo != null && groupInfo.GroupType == Constants.GroupType.DEFAULT)
                {
                    if (groupInfo.HaveReminderMsg == 1)
                    {
                        reminderCardReadUpdated = true;
                        CheckRemiderAndUpdate(true);
                    }
                }
            }

            // The method returns early, without notifying the main menu, only when there is no
            // unread message, the burn time did not change and no reminder was updated. If
            // unreadCount is 0 but the burn time changed, neither branch runs and control goes
            // straight to the menu notification.
            if(unreadCount == 0 && !isBurnTimeChanged && !reminderCardReadUpdated)
            {
                return;
            }
            else
            if (unreadCount > 0 || reminderCardReadUpdated)
            {
                // The caller's in-group name is used both to mark its own messages read and as key
                // "2" of the receipt.
                var myName = CommonUtil.GetMyUserName(groupInfo.ID, true);


                DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, lastBurnTime, myName);

                if (!groupInfo.NoRead)
                {
                    // For GroupType 1 the in-group name is sent as key "3"; for other types the
                    // account's Nickname setting is sent.
                    string userName = groupInfo.GroupType == 1
                            ? myName
                            : DataManager.GetInstance().GetSetting(SettingKeys.Nickname);

                    // The receipt uses numeric string keys. Key "7" carries the read time, "9" the
                    // send time, and "12" this device's UUID, which is the same setting
                    // CheckScrollToLast compares against FromUUID. Key "8" is "-" here, whereas
                    // the one-to-one receipt puts the peer account there.
                    var json = new JsonObject
                    {
                        ["2"] = myName,
                        ["3"] = userName,
                        ["4"] = Constants.MessageType.GROUP_READ,
                        ["6"] = (int)Constants.ReadStatus.READ,
                        ["7"] = lastBurnTime,
                        ["8"] = "-",
                        ["9"] = TimeUtil.GetCurrentMilliseconds(),
                        ["12"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID)
                    };

                    string topic = groupInfo.GroupType == 1
                        ? string.Format(Constants.Topic.GROUP_CHANNEL, groupInfo.ID)  // 채널
                        : string.Format(Constants.Topic.GROUP, groupInfo.ID);          // 그룹
                    // This receipt is serialized with ToRelaxedJson, while the one-to-one receipt
                    // uses ToJsonString. The last argument is true when the group has at least 100
                    // members.
                    ReadManager.GetInstance().SetRead(topic, lastBurnTime, json.ToRelaxedJson(), groupInfo.MemberCount >= 100);
                }
            }

            // Reached in every path except the early return above, so the menu can update this
            // group by its ID.
            WeakReferenceMessenger.Default.Send(new MainMenuAction
            {
                Type = MainMenuActionType.ReadMessage,
                Param = groupInfo.ID
            });
        }

        /// <summary>
        /// Handles group title changes. It first reloads the group list from the database and
        /// replaces the "CachedGroup" application resource on the calling thread. It then queues
        /// the title update to the dispatcher, so lastRoom is checked again there because it may
        /// have changed in the meantime.
        /// </summary>
        private void mqttManager_OnGroupTitleChanged(Dictionary<long, string> titleMap)
        {
            if (lastRoom == null || lastRoom.GroupInfo == null)
            {
                return;
            }

            // 핵심부터 처리
            ObservableCollection<GroupInfo> groupList = DBManager.GetInstance().GetGroupList(true);
            Application.Current.Resources["CachedGroup"] = groupList;

            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                List<long> keyList = new List<long>(titleMap.Keys);
                foreach (var key in keyList)
                {

                    // The new title is read from GroupInfo.DisplayGroupTitle, not from the map's
                    // value. The loop stops at the first key that matches the open group.
                    if (lastRoom != null && lastRoom.Type == 1 && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == key)
                    {
                        lastRoom.RoomTitle = lastRoom.GroupInfo.DisplayGroupTitle;
                        ChatRoomName = lastRoom.GroupInfo.DisplayGroupTitle;
                        break;
                    }
                }
            }));
        }

        /// <summary>
        /// Wraps a single room in a one-element list so both overloads share the same logic.
        /// </summary>
        private void mqttManager_OnMessageArrived(CompoundChatRoom commpoundChatRoom, bool flashIcon = false)
        {
            List<CompoundChatRoom> compoundChatRoomList = new List<CompoundChatRoom>();
            compoundChatRoomList.Add(commpoundChatRoom);
            mqttManager_OnMessageArrived(compoundChatRoomList, flashIcon);
        }

        /// <summary>
        /// Main handler for incoming messages. For each room that matches the open room by type and
        /// identity, it sends a read receipt when the view is active and SysLock is off. Announce
        /// rooms are read through ReadAnnounce instead.
        /// </summary>
        void mqttManager_OnMessageArrived(List<CompoundChatRoom> compoundChatRooms, bool flashIcon)
        {
            if (compoundChatRooms == null || compoundChatRooms.Count == 0)
            {
                return;
            }

            // Only the first room of the batch is recorded for the sync step.
            lastCompoundChatroomOnSync = compoundChatRooms[0];

            // Combined with OR, so once any batch asks for a flash the flag stays set until other
            // code resets it.
            flashOnSync |= flashIcon;

            foreach (CompoundChatRoom compoundChatRoom in compoundChatRooms)
            {
                if (lastRoom != null)
                {
                    if (lastRoom.Type == Constants.ConversationType.ONE_TO_ONE && compoundChatRoom.Type == Constants.ConversationType.ONE_TO_ONE)
                    {
                        // A one-to-one room matches the open room when either the contact's
                        // account name or its ID is equal.
                        if ((compoundChatRoom.ChatRoom != null && compoundChatRoom.ChatRoom.Contact.AccountName == lastRoom.ChatRoom.Contact.AccountName)
                            || (compoundChatRoom.ChatRoom != null && compoundChatRoom.ChatRoom.Contact.ID == lastRoom.ChatRoom.Contact.ID))
                        {
                            if (IsActive)
                            {
                                if (!DataManager.GetInstance().SysLock)
                                {
                                    SendReadMessage(DBManager.GetInstance().GetUnreadMessageCount(compoundChatRoom.ChatRoom), compoundChatRoom.ChatRoom);
                                }
                            }
                        }
                    }
                    else if (lastRoom.Type == Constants.ConversationType.GROUP_CHAT && compoundChatRoom.Type == Constants.ConversationType.GROUP_CHAT)
                    {
                        GroupInfo groupInfo = lastRoom.GroupInfo;
                        if (groupInfo != null)
                        {
                            long groupId = groupInfo.ID;
                            if (compoundChatRoom.GroupInfo != null && compoundChatRoom.GroupInfo.ID == groupId)
                            {
                                if (IsActive)
                                {
                                    if (!DataManager.GetInstance().SysLock)
                                    {
                                        string myName = CommonUtil.GetMyUserName(groupInfo.ID, true);
                                        // The unread count is looked up for the group under the
                                        // caller's in-group name before it is passed to
                                        // SendGroupReadMessage.
                                        SendGroupReadMessage(DBManager.GetInstance().GetUnreadMessageCount(groupInfo.ID, myName), groupInfo);
                                    }
                                }
                            }
                        }
                    }
                    else if (lastRoom.Type == Constants.ConversationType.ANNOUNCE && compoundChatRoom.Type == Constants.ConversationType.ANNOUNCE)
                    {
                        if ((compoundChatRoom.ChatRoom != null && compoundChatRoom.ChatRoom.Contact.AccountName == lastRoom.ChatRoom.Contact.AccountName)
                            || (compoundChatRoom.ChatRoom != null && compoundChatRoom.ChatRoom.Contact.ID == lastRoom.ChatRoom.Contact.ID))
                        {
                            if (IsActive)
                            {
                                if (!DataManager.GetInstance().SysLock)
                                {
                                    // ReadAnnounce is given the view model's messages field, not
                                    // anything taken from the arriving room.
                                    ReadAnnounce(messages);
                                }
                            }
                        }
                    }
                }
            }

            // During a sync, no flash is posted here; only flashOnSync keeps the request. Outside
            // a sync, this call's own flashIcon value is sent, not the accumulated flag.
            if (!syncing)
            {
                DispatcherUtil.BeginInvoke((Action)(() => WeakReferenceMessenger.Default.Send(new MainChatAction() { Type = MainChatActionType.FlashIcon, Param = flashIcon })));
            }
        }

        /// <summary>
        /// Queues the same select-last step that CheckScrollToLast runs, but always and on the
        /// dispatcher. Nothing happens if the list is empty by the time it runs.
        /// </summary>
        void SelectLastItem()
        {
            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                if (Messages.Count > 0)
                {
                    LastMsgID = Messages[Messages.Count - 1].ID.ToString();
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.SelectLast });
                }
            }));
        }

        /// <summary>
        /// One-to-one version of the read flow. It skips rooms without a contact and secret-base
        /// contacts, takes the read time as the larger of the newest unread time and now, and
        /// stores it through SyncManager. Unlike the group version, it notifies the main menu even
        /// when there is nothing to send.
        /// </summary>
        private void SendReadMessage(int unreadCount, ChatRoom? chatRoom)
        {
            Contact? contact = chatRoom?.Contact;
            if (contact == null) {
                return;
            }
            if (contact.IsSecretBase())
            {
                return;
            }
            Message? lastUnreadMessage = DBManager.GetInstance().GetLastUnreadMessage(chatRoom.ID);//안 읽은 메시지 중 최신 메시지의 리드타임을 가져온다.
            long lastBurnTime = lastUnreadMessage == null ? 0 : lastUnreadMessage.ServerTime;//안읽은 메시지 없으면 리드타임은 0으로 강제.
            long currentTime = TimeUtil.GetCurrentMilliseconds();//현재 시간을 가져온다.
            if (currentTime > lastBurnTime)
            {//현재시간을 리드타임으로 강제.
                lastBurnTime = currentTime;
            }

            // The room's account name is passed for both of the first two parameters. The result
            // reports whether the stored time changed.
            bool isBurnTimeChanged = SyncManager.GetInstance().UpdateBurnTime(chatRoom.AccountName, chatRoom.AccountName, lastBurnTime);

            bool reminderCardReadUpdated = false;
            if(unreadCount <= 0)
            {//읽음처리할 메세지가 없으면서 리마인드 설정 카드메세지가 있는지 좌우간 검사함.
                // The reminder card is only updated when the room has one and the contact is not
                // blocked.
                if (chatRoom != null && chatRoom.HaveReminderMsg == 1 && !contact.Block)
                {
                    reminderCardReadUpdated = true;
                    CheckRemiderAndUpdate(false);
                }
            }

            if (unreadCount == 0 && !isBurnTimeChanged && !reminderCardReadUpdated)
            {//읽은것도 없고 타임 바뀐것도 없고 리마인더도 없는건 결국 할 것이 없다는 소리임.
                WeakReferenceMessenger.Default.Send(new MainMenuAction
                {
                    Type = MainMenuActionType.ReadMessage,
                    Param = chatRoom.AccountName
                });
                return;
            }
            else
            if (unreadCount > 0 || reminderCardReadUpdated)
            { //읽은 것이 있거나 read타입 업데이트가 되었을 즘에 보낸다.
                // Marks the user's own messages in this room as read up to lastBurnTime before any
                // receipt is sent.
                DBManager.GetInstance().UpdateSelfMessageRead(chatRoom.AccountName, lastBurnTime);
                if (!contact.NoRead)
                {
                    var json = new JsonObject
                    {
                        ["2"] = GetMyUserName(),
                        ["3"] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                        ["4"] = Constants.MessageType.ONE_TO_ONE_CHAT_READ,
                        ["6"] = (int)Constants.ReadStatus.READ,
                        ["7"] = lastBurnTime,
                        ["8"] = chatRoom.AccountName,
                        ["9"] = TimeUtil.GetCurrentMilliseconds(),
                        ["12"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID)
                    };

                    string topic = string.Format(Constants.Topic.ONE_TO_ONE_CHAT_ONLY, chatRoom.AccountName); // 1:1 전용 토픽
                    // Published on the one-to-one-only topic, serialized with ToJsonString, with
                    // the last flag always false.
                    ReadManager.GetInstance().SetRead(topic, lastBurnTime, json.ToJsonString(), false);
                }
            }

            WeakReferenceMessenger.Default.Send(new MainMenuAction
            {
                Type = MainMenuActionType.ReadMessage,
                Param = chatRoom.AccountName
            });
        }

        /// <summary>
        /// Handles a new or edited announcement for the open announce room. The cache lookup runs
        /// under messageLock, but the insert or replacement is queued to the dispatcher and runs
        /// after the lock is released, using the list and index found here.
        /// </summary>
        private void mqttManager_OnNewAnnounce(string account, Announce announce)
        {
            if (lastRoom == null || lastRoom.ChatRoom == null || lastRoom.ChatRoom.AccountName != account)
            {
                return;
            }

            if (Messages == null)
            {
                return;
            }

            lock (messageLock)
            {
                // When no cached list exists yet, the first page (up to MESSAGE_LIMIT items) is
                // loaded from the database. In this branch the incoming announce is not added
                // separately. chatAnnounceEmpty is true when that page came back shorter than the
                // limit.
                if (!chatAnnounces.ContainsKey(account) || chatAnnounces[account] == null)
                {
                    Contact announceContact = DataManager.GetInstance().GetContact(account, false);
                    chatAnnounces[account] = DBManager.GetInstance().GetAnnounces(announceContact, -1, MESSAGE_LIMIT);
                    if (chatAnnounces[account].Count < MESSAGE_LIMIT)
                    {
                        chatAnnounceEmpty[account] = true;
                    }
                    else
                    {
                        chatAnnounceEmpty[account] = false;
                    }
                }
                else
                {
                    try
                    {
                        ObservableCollection<BaseMessage> messages = chatAnnounces[account];

                        bool existMessageSame = false;
                        int index = -1;
                        // Looks for an existing entry with the same ID; a match means the announce
                        // is replaced in place rather than inserted.
                        for (int i = 0; i < messages.Count; i++)
                        {
                            if (messages[i].ID == announce.ID)
                            {
                                index = i;
                                existMessageSame = true;
                                break;
                            }
                        }

                        if (!existMessageSame)
                        {
                            DispatcherUtil.BeginInvoke((Action)(() =>
                            {
                                isJustLoad = true;

                                int endIndex = -1;
                                // Walks from the end toward the start and keeps overwriting
                                // endIndex, so it ends at the lowest index whose StartDate is at
                                // or after the new one. For example, with StartDates [10, 20, 30]
                                // and a new StartDate of 25, endIndex becomes 2 and the list
                                // becomes [10, 20, 25, 30]. If no entry qualifies, the announce is
                                // appended.
                                for (int i = messages.Count - 1; i >= 0; i--)
                                {
                                    if (messages[i].StartDate >= announce.StartDate)
                                    {
                                        endIndex = i;
                                    }
                                }
                                if (endIndex != -1)
                                {
                                    messages.Insert(endIndex, announce);
                                    // The announce is already in the list at this point, unlike
                                    // the order CheckMessageIsFirstDate expects.
                                    CheckScrollToLast(announce);
                                }
                                else
                                {
                                    messages.Add(announce);
                                    CheckScrollToLast(announce);
                                }
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke((Action)(() =>
                            {
                                messages[index] = announce;
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only exceptions from the lookup step are logged; exceptions inside the
                        // queued callbacks are not caught here.
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), "error : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a deleted one-to-one message from the open room. The room and Messages checks
        /// are repeated inside the dispatcher callback under messageLock, because the open room can
        /// change before the callback runs.
        /// </summary>
        void MainChatViewModel_OnMessageDelete(string account, long msgID)
        {
            if (lastRoom == null || lastRoom.ChatRoom == null || lastRoom.ChatRoom.AccountName != account)
            {
                return;
            }

            if (Messages == null)
            {
                return;
            }

            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                lock (messageLock)
                {
                    Contact v = DataManager.GetInstance().GetContact(account, false);
                    if (lastRoom == null || lastRoom.ChatRoom == null || lastRoom.ChatRoom.AccountName != account)
                    {
                        return;
                    }
                    if (Messages == null)
                    {
                        return;
                    }

                    // In selection mode, the ID is first passed to the selected-list handling so a
                    // deleted message is dealt with there as well as removed from the list.
                    if(this.ShowCheck)
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HandleInSelectedList, Param = msgID });
                    }

                    RemoveMessage(msgID);
                }
            }));
        }

        void MainChatViewModel_OnMessageDeleteAll(string account)
        {
        }

        /// <summary>
        /// Group counterpart of the one-to-one delete. It follows the same re-check pattern but
        /// locks groupMessageLock rather than messageLock.
        /// </summary>
        void MainChatViewModel_OnGroupMessageDelete(long groupId, long msgID)
        {
            if (lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != groupId)
            {
                return;
            }

            if (Messages == null)
            {
                return;
            }

            DispatcherUtil.BeginInvoke((Action)(() =>
            {
                lock (groupMessageLock)
                {
                    if (lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != groupId)
                    {
                        return;
                    }
                    if (Messages == null)
                    {
                        return;
                    }

                    if (this.ShowCheck)
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HandleInSelectedList, Param = msgID });
                    }

                    RemoveMessage(msgID);
                }
            }));
        }

        /// <summary>
        /// Finds the first item in Messages with the given ID and removes it. If that item was the
        /// tracked unsent message, UnsentMsg is cleared and then recomputed from the remaining list
        /// by SetUnsendMsg. An ID that is not found changes nothing, and exceptions are swallowed.
        /// </summary>
        private void RemoveMessage(long msgID)
        {
            try
            {
                BaseMessage? message = null;
                for (int i = 0; i < Messages.Count; i++)
                {
                    if (Messages.Count <= i) break;

                    if (Messages[i].ID == msgID)
                    {
                        message = Messages[i];
                        break;
                    }
                }
                if (message != null)
                {
                    Messages.Remove(message);
                    if (UnsentMsg != null && UnsentMsg.ID == message.ID)
                    {
                        UnsentMsg = null;
                        SetUnsendMsg(Messages);
                    }
                }
            }
            catch (Exception e)
            {
                
            }
        }

        void MainChatViewModel_OnGroupMessageDeleteAll(long groupId)
        {
        }

        private void ClearReloadList()
        {
            ReloadList.Clear();
        }

        /// <summary>
        /// Adds a message ID to ReloadList; ClearReloadList empties the whole list.
        /// </summary>
        public void AddToReloadList(long fMsgID)
        {
            ReloadList.Add(fMsgID);
        }
    }
}
