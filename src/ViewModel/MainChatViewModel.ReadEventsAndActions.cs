/*
 * Reacts to broker events for the open chat (the result of a scheduled send, contact or group
 * changes, and read receipts for one-to-one and group rooms), handles MainChatAction messages,
 * window activation and closing, and sends contacts, stickers, GIFs and pins. Most handlers first
 * check that the event belongs to lastRoom, the currently open room, and do nothing otherwise.
 * Changes to bound properties and to the Messages collection are mostly posted to the UI thread
 * through DispatcherUtil, so they re-check lastRoom once they run. Results go back to the view as
 * further MainChatAction messages through HandleMainchatAction.Execute. Group read receipts share
 * state across calls through GroupReadList and the ReadGroupId, NewReadTime and OldReadTime
 * fields.
 */
using CefSharp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Bean;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable,
        IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Handles the reply to a scheduled send: status 1 builds a confirmation text for the
        /// schedule's repeat type, hides the progress dialog, shows the text with the chatroom id
        /// and reloads the schedule messages; status 22 or 23 shows the over_schedule_limit
        /// resource text instead; any other status shows a service error.
        /// </summary>
        private void mqttManager_OnSendSchedule(int status, long taskTime, Schedule schedule, long chatroomId)
        {
            if (status == 1)
            {
                // Unix epoch; both taskTime and EndDate are offsets from it, marked as UTC and
                // then converted to local time.
                DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                // The task time becomes a span that is added to the epoch in each repeat case
                // below.
                TimeSpan taskTimeSpan = CommonUtil.GetTimeSpan(taskTime);
                // EndDate is in milliseconds: for example 86400000 gives 1970-01-02 00:00 UTC,
                // which is then shown in local time as yyyy-MM-dd.
                DateTime endDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.AddMilliseconds(schedule.EndDate), DateTimeKind.Utc), TimeZoneInfo.Local);
                // If RepeatType matches none of the cases, result stays empty and the dialog is
                // still shown with an empty text.
                string sTime = "";
                string result = "";

                switch (schedule.RepeatType)
                {
                    case Schedule.EnumRepeat.None:
                        // One-off schedules show month, day and time; only these omit the end
                        // date.
                        sTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Add(taskTimeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("MM-dd HH:mm");
                        result = string.Format(Application.Current.Resources["send_schedule_text"].ToString(), sTime);
                        break;
                    case Schedule.EnumRepeat.EveryDay:
                        // Daily schedules show only the time of day plus the end date.
                        sTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Add(taskTimeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("HH:mm");
                        result = string.Format(Application.Current.Resources["send_schedule_every_text"].ToString(), sTime, endDate.ToString("yyyy-MM-dd"));
                        break;
                    case Schedule.EnumRepeat.EveryWeek:
                        Schedule.EnumDayOfWeek enumDayOfWeek = Schedule.EnumDayOfWeek.mon;
                        sTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Add(taskTimeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("HH:mm");
                        // DayOfWeek is a string parsed by enum name; if parsing fails, the
                        // every_mon text is used, which takes no weekday argument.
                        if (Enum.TryParse(schedule.DayOfWeek, out enumDayOfWeek))
                        {
                            // The parsed enum's integer value is what CommonUtil.GetDayOfWeek
                            // turns into the displayed weekday.
                            string sDayOfWeek = CommonUtil.GetDayOfWeek((int)enumDayOfWeek);
                            result = string.Format(Application.Current.Resources["send_schedule_every_week_text"].ToString(), sDayOfWeek, sTime, endDate.ToString("yyyy-MM-dd"));
                        }
                        else
                            result = string.Format(Application.Current.Resources["send_schedule_every_mon_text"].ToString(), sTime, endDate.ToString("yyyy-MM-dd"));
                        break;
                    case Schedule.EnumRepeat.EveryMonth:
                        sTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Add(taskTimeSpan), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("HH:mm");
                        // Monthly schedules pass schedule.Date as the first format argument, ahead
                        // of the time and the end date.
                        result = string.Format(Application.Current.Resources["send_schedule_every_month_text"].ToString(), schedule.Date, sTime, endDate.ToString("yyyy-MM-dd"));
                        break;
                }
                // The progress dialog is hidden before the result is shown, in all three status
                // branches.
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowSendScheduleResult, Param = result, Param2 = chatroomId });
                // Refreshes the schedule messages with the schedule returned by the server, and
                // only on success.
                LoadScheduleMessages(schedule);
            }
            else if (status == 22 || status == 23)
            {
                // Unlike the success path, no chatroom id is passed in Param2.
                string result = Application.Current.Resources["over_schedule_limit"].ToString();
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowSendScheduleResult, Param = result });
            }
            else
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            }
        }

        /// <summary>
        /// Applies a contact or group change to the open room; nothing happens when no room is
        /// open.
        /// </summary>
        private void MainChatViewModel_OnContactChange(MqttEvent.MqttEventFrom from, MqttEvent.MqttContactChangeType type, object param1, object param2)
        {
            if (lastRoom == null)
                return;

            if (type == MqttEvent.MqttContactChangeType.Refresh)
            {
                // Stays true only when neither a contact room nor a still-listed group is found,
                // in which case the view is reset below.
                bool reset = true;

                if (lastRoom != null && lastRoom.ChatRoom != null)
                {
                    // Reloads the contact so the title, block flag and identity icon below reflect
                    // the change.
                    lastRoom.ChatRoom.RefreshContact();
                    lastRoom.RoomTitle = lastRoom.ChatRoom.Contact.GetDisplayName();
                    DispatcherUtil.Invoke(() =>
                    {
                        ChatRoomName = lastRoom.RoomTitle;
                        BlockedContact = lastRoom.ChatRoom.Contact.Block;
                        IsTalleraOfficial = lastRoom.ChatRoom.Contact.IsTalleraOfficial;
                    });
                    reset = false;
                }
                else if (lastRoom != null && lastRoom.GroupInfo != null)
                {
                    GroupInfo info = lastRoom.GroupInfo;
                    // Reads the group list again from the database and matches it by ID, so a
                    // group that is no longer listed leads to the reset.
                    ObservableCollection<GroupInfo> groupList = DBManager.GetInstance().GetGroupList(true);

                    foreach (GroupInfo gInfo in groupList)
                    {
                        if (info != null && gInfo.ID == info.ID)
                        {
                            DispatcherUtil.Invoke(() =>
                            {
                                lastRoom.RoomTitle = gInfo.DisplayGroupTitle;
                                CanCreatePost = gInfo.CanCreatePost() || DataManager.GetInstance().CheckIsSelfAdmin(gInfo);
                                // Calling needs the browser engine to be initialized, the group to
                                // allow calls and the group not to be blocked.
                                CanCall = DataManager.CefInialized && lastRoom.GroupInfo.CanCall() && !BlockedGroup;
                                CanKanban = gInfo.CanKanban();

                                // Clears the unread kanban marker when kanban is no longer
                                // allowed, so a stale badge does not remain.
                                if (!CanKanban)
                                    HasUnreadKanban = false;
                            });
                            reset = false;
                            break;
                        }
                    }
                }

                if (reset)
                {
                    // Queued asynchronously; it clears the same view state as CloseRoom, but does
                    // not save input text or clear Messages.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowChatContent = false;
                        ShowChatEmpty = true;
                        lastAction = null;
                        lastRoom = null;
                        ToBeConfirm = false;
                        IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
                    });
                }
            }
            else
            {
                try
                {
                    // Changes raised by the main chat itself are skipped, so its own updates are
                    // not applied twice.
                    if (from == MqttEvent.MqttEventFrom.MainChat) return;

                    switch (type)
                    {
                        case MqttEvent.MqttContactChangeType.Friend:
                            if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
                            {
                                Contact contact = lastRoom.ChatRoom.Contact;
                                // Applies only when param1 names the open contact; param2 must be
                                // text that bool.Parse accepts, and any exception, including a
                                // null param, is swallowed by the empty catch.
                                if (contact.AccountName == param1.ToString())
                                {
                                    contact.Friend = bool.Parse(param2.ToString());
                                    IsStranger = contact.Friend;
                                }
                            }
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Another session of this account read the open one-to-one chat, so every message not
        /// owned by StaticRef.AccountID gets ReadCount 1; this runs on the calling thread.
        /// </summary>
        private void MainChatViewModel_OnSelfMessageRead(string account, long time)
        {
            if (Messages == null || lastRoom == null || lastRoom.ChatRoom == null ||
                lastRoom.ChatRoom.AccountName != account)
            {
                return;
            }

            for (int i = 0; i < Messages.Count; ++i)
            {
                // Count is checked again right before indexing, in case the collection shrank
                // since the loop condition was evaluated.
                if (Messages.Count <= i)
                    break;
                BaseMessage message = Messages[i];
                if (message != null && message.Owner != StaticRef.AccountID)
                {
                    message.ReadCount = 1;
                }
            }
        }

        /// <summary>
        /// The peer read the open one-to-one chat up to `time`; own messages sent at or before that
        /// time are marked read on the UI thread.
        /// </summary>
        private void MainChatViewModel_OnMessageRead(string account, long time)
        {
            if (Messages == null || lastRoom == null || lastRoom.ChatRoom == null ||
                lastRoom.ChatRoom.AccountName != account)
            {
                return;
            }

            // Group rooms whose GroupInfo.Relation is 0 ignore read receipts.
            if (lastRoom.Type == ConstantUtil.ROOM_TYPE_GROUP)
            {
                if (lastRoom.GroupInfo.Relation == 0)
                {
                    return;
                }
            }

            DispatcherUtil.BeginInvoke(() =>
            {
                // Checked again because the room may change between queueing this work and running
                // it.
                if (Messages == null || lastRoom == null || lastRoom.ChatRoom == null ||
                    lastRoom.ChatRoom.AccountName != account)
                {
                    return;
                }
                for (int i = 0; i < Messages.Count; ++i)
                {
                    if (Messages.Count <= i)
                    {
                        break;
                    }
                    var message = Messages[i];
                    if (message != null && message.Owner == StaticRef.AccountID)
                    {
                        // With time 1000, an own message at ServerTime 900 is marked and one at
                        // 1100 is not; unsent messages are never marked.
                        if (message.ServerTime <= time && !message.IsUnsent())
                        {
                            message.ReadCount = 1;

                            // The read indicator is shown only for messages whose FromDevice is
                            // not 3 or 4, that are not burn messages and whose MsgType is not 1;
                            // ReadCount is set either way.
                            if (message.FromDevice != 3 &&
                                message.FromDevice != 4 &&
                                !message.IsBurn &&
                                message.MsgType != 1)
                            {
                                message.ShowRead = true;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Another session of this account read the open group, so every message whose owner
        /// differs from this user's group user name gets ReadCount 1.
        /// </summary>
        private void MainChatViewModel_OnSelfGroupMessageRead(long groupId, long readTime)
        {
            if (Messages == null || lastRoom == null || lastRoom.GroupInfo == null)
            {
                return;
            }

            if (lastRoom.GroupInfo.ID != groupId)
            {
                return;
            }

            string myUserName = GetMyUserName();

            for (int i = 0; i < Messages.Count; ++i)
            {
                if (Messages.Count <= i)
                    break;
                BaseMessage message = Messages[i];
                if (message != null && message.Owner != myUserName)
                {
                    message.ReadCount = 1;
                }
            }
        }

        /// <summary>
        /// Records that group member messageFrom has read up to readTime, then recomputes read
        /// counts for own messages newer than that member's previous read time.
        /// </summary>
        private void MainChatViewModel_OnGroupMessageRead(string messageFrom, long groupId, long readTime)
        {
            if (Messages == null || lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != groupId || lastRoom.GroupInfo.Relation == 0)
            {
                return;
            }

            // A member's first receipt starts from 0, so the walk below may go back over the whole
            // list.
            long oldReadTime = GroupReadList.ContainsKey(messageFrom) ? GroupReadList[messageFrom] : 0;
            // GroupReadList keeps each member's latest read time and is what SetReadCount counts
            // against.
            GroupReadList[messageFrom] = readTime;

            // For repeated events in the same group, the window is exactly this event's old and
            // new times.
            if (ReadGroupId == groupId)
            {
                NewReadTime = readTime;
                OldReadTime = oldReadTime;
            }
            else
            {
                // -1 means no value yet; otherwise the earlier time wins, e.g. NewReadTime 500
                // with readTime 300 becomes 300.
                NewReadTime = (NewReadTime == -1) ? readTime : Math.Min(NewReadTime, readTime);
                OldReadTime = (OldReadTime == -1) ? oldReadTime : Math.Min(OldReadTime, oldReadTime);
            }
            ReadGroupId = groupId;

            // The user's own receipts update the shared state above but never the message list.
            if (messageFrom.Equals(GetMyUserName()))
                return;

            DispatcherUtil.BeginInvoke(() =>
            {
                if (Messages == null || lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != groupId || lastRoom.GroupInfo.Relation == 0)
                {
                    return;
                }

                try
                {
                    // Walks from newest to oldest: with oldReadTime 100 and readTime 200, a
                    // message at 250 is skipped, an own message at 150 is recomputed, and the loop
                    // stops at the first message at or before 100.
                    for (int i = Messages.Count - 1; i >= 0; --i)
                    {
                        BaseMessage message = Messages[i];
                        if (message.ServerTime <= oldReadTime)
                        {
                            // optimization.
                            break;
                        }
                        else if (message.ServerTime <= readTime && message.Owner == GetMyUserName())
                        {
                            SetReadCount(message, GroupReadList);
                        }
                    }

                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Messenger entry point for MainChatAction; action types not listed below are ignored.
        /// </summary>
        public void Receive(MainChatAction action)
        {
            switch (action.Type)
            {
                case MainChatActionType.NewReminder:
                    // A new reminder only sends a read receipt when this window is active and the
                    // action refers to the room that is open.
                    if (IsActive)
                    {
                        if (lastRoom == null)
                        {
                            break;
                        }
                        else if (action.Param is ChatRoom)
                        {
                            if (lastRoom.ChatRoom != null && lastRoom.ChatRoom == (action.Param as ChatRoom) && lastRoom.ChatRoom.Contact != null)
                            {
                                // The unread count from the database is passed along so the read
                                // receipt covers those messages.
                                SendReadMessage(DBManager.GetInstance().GetUnreadMessageCount(lastRoom.ChatRoom), lastRoom.ChatRoom);
                            }
                        }
                        else if (action.Param is GroupInfo)
                        {
                            if (lastRoom.GroupInfo != null && lastRoom.GroupInfo == (action.Param as GroupInfo))
                            {
                                SendGroupReadMessage(DBManager.GetInstance().GetUnreadMessageCount(lastRoom.GroupInfo.ID, CommonUtil.GetMyUserName(lastRoom.GroupInfo.ID)), lastRoom.GroupInfo);
                            }
                        }
                    }
                    break;
                case MainChatActionType.ViaNotification:
                case MainChatActionType.ScrollToMessage:
                case MainChatActionType.ScrollToMessageAndOpenReminder:
                    // Set before the parameter checks, so the flag changes even when no scroll
                    // happens.
                    OpenReminderWindow = action.Type == MainChatActionType.ScrollToMessageAndOpenReminder;
                    if (action.Param is NotificationMsgData)
                    {
                        NotificationMsgData data = action.Param as NotificationMsgData;
                        // Notifications without a positive GlobalID are ignored.
                        if (data.GlobalID > 0)
                        {
                            ScrollToMessage(data.GlobalID, data.IsGroup);
                            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ActiveWindow });
                        }
                    }
                    else if (action.Param is long[])
                    {
                        // The array holds the message id first and a group flag second; any
                        // non-zero second value means a group message.
                        long[] msg = action.Param as long[];
                        ScrollToMessage(msg[0], Convert.ToBoolean(msg[1]));
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ActiveWindow });
                    }
                    break;

                case MainChatActionType.DeletePost:
                    PostData deletePost = action.Param as PostData;
                    // The post is removed only when it belongs to the room currently shown.
                    if (deletePost.RoomId == GetCurrentRoomId())
                    {
                        DeletePost(deletePost);
                    }

                    break;
                case MainChatActionType.Broadcast:
                    // Broadcast actions are ignored in single-window chat.
                    if (!IsSingleWindowChat)
                    {
                        // Unboxing needs Param to be a boxed long exactly; a boxed int would throw
                        // InvalidCastException.
                        long id = (long)action.Param;
                        HandleBroadcastChatroom(id);
                    }
                    break;
                case MainChatActionType.ReportIllegal:
                    int type = (int)action.Param;
                    ReportIllegal(type);
                    break;
                // These two dialog types leave Receive at once without doing anything here.
                case MainChatActionType.BroadcastLimitDialog:
                    return;
                case MainChatActionType.ShowCantScheduleDialog:
                    return;
            }
        }

        /// <summary>
        /// Asks for more posts only when more than 19 are loaded, using the first post's room and
        /// the last post's NoteId as the point to continue from, e.g. with 20 posts whose last
        /// NoteId is 512, AddPostData(roomId, 512).
        /// </summary>
        public void ScrollPostListBottom()
        {
            if (lastRoom != null && PostMessages.Count > 19)
            {
                string roomId = PostMessages[0].RoomId;
                long lastNoteId = PostMessages[PostMessages.Count - 1].NoteId;
                AddPostData(roomId, lastNoteId);
            }
        }

        /// <summary>
        /// Marks the window active and sends a read receipt for the open contact or group, using
        /// the database's unread count.
        /// </summary>
        internal void Activated(object sender)
        {
            IsActive = true;
            // lastRoom is read once into a local, so every check below sees the same room.
            CompoundChatRoom chatRoom = lastRoom;
            if (chatRoom != null && chatRoom.ChatRoom != null && chatRoom.ChatRoom.Contact != null)
            {
                ChatRoom room = chatRoom.ChatRoom;
                SendReadMessage(DBManager.GetInstance().GetUnreadMessageCount(room), room);
            }
            else if (chatRoom != null && chatRoom.GroupInfo != null)
            {
                GroupInfo group = chatRoom.GroupInfo;
                SendGroupReadMessage(DBManager.GetInstance().GetUnreadMessageCount(group.ID, CommonUtil.GetMyUserName(group.ID)), group);
            }
        }

        /// <summary>
        /// Closes the open room only in multi-window mode and returns whether anything was closed.
        /// </summary>
        internal bool CloseRoom()
        {
            if (!IsSingleWindowChat && lastRoom != null)
            {
                // Must run before lastRoom is cleared, because the room to save text for is passed
                // as Param.
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.SaveInputText, Param = lastRoom });
                ShowChatContent = false;
                ShowChatEmpty = true;
                lastAction = null;
                lastRoom = null;
                ToBeConfirm = false;
                IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;

                CanPost = false;
                CanAlbum = false;

                // Unlike the reset in OnContactChange, closing also empties the message list and
                // disables posts and albums.
                Messages.Clear();
                return true;
            }
            else
                return false;
        }

        internal void Deactivated(object sender)
        {
            IsActive = false;
            // Param is null when no room is open.
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.SaveInputText, Param = lastRoom });
        }

        /// <summary>
        /// Sends a contact card to the open room, or to the current broadcast tag when no room is
        /// open but broadcast mode is on.
        /// </summary>
        public void SendContactMessage(string name)
        {
            if (lastRoom != null)
            {
                // A new CompoundChatRoom is built from the open room's type, chat room and group
                // for the send.
                CompoundChatRoom cRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                SendContactMessage(cRoom, name);

            }
            else if (IsBroadcast)
            {
                string json = MqttMessage.CreateJsonContact(name);
                SendBroadcastMessage(json, lastBroadcastTag, MqttMessage.MessageType.CONTACT_INFO);
            }
        }

        /// <summary>
        /// Sends a sticker to the open room or as a broadcast and saves it to history in both
        /// cases; a null sticker is ignored and exceptions are only logged at debug level.
        /// </summary>
        public void SendStickerData(StickerData sticker)
        {
            try
            {
                if (sticker == null)
                {
                    return;
                }
                if (lastRoom != null)
                {
                    CompoundChatRoom cRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                    if (cRoom != null)
                    {
                        SendStickerMessage(cRoom, sticker.stickerId, sticker.productId, sticker.name);
                        SaveStickerHistory(sticker);
                    }
                }
                else if (IsBroadcast)
                {
                    string json = MqttMessage.CreateJsonSticker(sticker.productId, sticker.stickerId, sticker.name);
                    SendBroadcastMessage(json, lastBroadcastTag, MqttMessage.MessageType.STICKER);
                    SaveStickerHistory(sticker);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(MainChatViewModel), e.Message);
                LogUtil.GetInstance().Debug(typeof(MainChatViewModel), e.StackTrace);
            }
        }

        /// <summary>
        /// Stickers whose id starts with "5" are added to the custom list stored under
        /// StickerCustom; all others go into the history list stored as JSON under StickerHistory.
        /// </summary>
        private void SaveStickerHistory(StickerData sticker)
        {
            if (sticker.stickerId.StartsWith("5"))
            {
                DataManager.GetInstance().AddStickerCustom(sticker.stickerId);
                string customList = DataManager.GetInstance().GetStickerCustom();
                DBManager.GetInstance().SetSetting(SettingKeys.StickerCustom, customList);
            }
            else
            {
                DataManager.GetInstance().AddStickerHistoryList(sticker);

                string stickerString = "";

                // a JSON array of the stickers, as StickerGiphyWindow reads it back
                stickerString += "[";
                // Builds the array by hand, e.g.
                // [{"productId":"p","stickerId":"s","name":"n"},{...}], in the order
                // GetStickerHistoryList returns.
                foreach (StickerData item in DataManager.GetInstance().GetStickerHistoryList())
                {
                    stickerString += ("{\"productId\":\"" + item.productId);
                    stickerString += ("\",\"stickerId\":\"" + item.stickerId);
                    stickerString += ("\",\"name\":\"" + item.name + "\"},");
                }
                // Drops the comma after the last object before the array is closed.
                stickerString = stickerString.Substring(0, stickerString.Length - 1);

                stickerString += "]";

                DBManager.GetInstance().SetSetting(SettingKeys.StickerHistory, stickerString);
            }
        }

        /// <summary>
        /// Sends a GIF to the open room, or with a broadcast tag as a STICKER message; Width and
        /// Height are parsed with float.Parse and throw on text that is not a number.
        /// </summary>
        public void SendGiphyData(GiphyData giphy)
        {
            if (lastRoom != null)
            {
                CompoundChatRoom cRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                string json = MqttMessage.CreateJsonGiphy(giphy.GiphyId, giphy.Url, float.Parse(giphy.Width), float.Parse(giphy.Height));

                // A positive ScheduleTime turns the send into a scheduled message, and in that
                // case the quote, edit and unsent state are left as they are.
                if (ScheduleTime > 0)
                {
                    SendScheduleMsg(json, cRoom, ScheduleTime, 7, ScheduleDetail);
                }
                else
                {
                    if (lastRoom.Type == ConstantUtil.ROOM_TYPE_CONTACT)
                    {
                        SendMessageManager.SendMessage(json, cRoom.ChatRoom.Contact, MqttMessage.MessageType.GIF, 0, "");
                    }
                    else if (lastRoom.Type == ConstantUtil.ROOM_TYPE_GROUP)
                    {
                        SendMessageManager.SendGroupMessage(json, cRoom.GroupInfo, MqttMessage.MessageType.GIF, 0, "");
                    }

                    // After a direct send, quote and edit mode end and the unsent flag is cleared.
                    CancelQuote();
                    CancelEdit();
                    hasUnsended = false;
                }
            }
            else if (IsBroadcast)
            {
                string json = MqttMessage.CreateJsonGiphy(giphy.GiphyId, giphy.Url, float.Parse(giphy.Width), float.Parse(giphy.Height));
                SendBroadcastMessage(json, lastBroadcastTag, MqttMessage.MessageType.STICKER);
            }
        }

        /// <summary>
        /// Pins a message unless the contact or group is blocked, in which case the matching
        /// blocked dialog is shown.
        /// </summary>
        public void PinMessage(BaseMessage msg)
        {
            if (BlockedContact)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedContact });
            }
            else if (BlockedGroup)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedGroup });
            }
            else
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // Runs on the thread pool under SendLock, so it is serialized with other code
                    // holding that lock; lastRoom is read when the work item runs, not when
                    // PinMessage is called.
                    lock (SendLock)
                    {
                        CompoundChatRoom cRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
                        SendPinMessage(msg, cRoom);
                    }
                });


        }

        public void PinExpand()
        {
            IsPinExpand = true;
        }

        public void PinFold()
        {
            IsPinExpand = false;
        }

        /// <summary>
        /// Leaving edit mode also clears the edit text.
        /// </summary>
        public void CancelEdit()
        {
            UseEdit = false;
            EditMsg = "";
        }

        /// <summary>
        /// Puts an own one-to-one or group message into edit mode, turning off quote mode and the
        /// sticker hint and clearing any schedule time; other objects are ignored.
        /// </summary>
        public void SetEdit(object obj)
        {
            if (obj is Message)
            {
                if (BlockedContact)
                {
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedContact });
                }
                else
                {
                    Message _editMsg = obj as Message;

                    // Messages owned by someone else are ignored without feedback.
                    if (_editMsg.Owner != GetMyUserName())
                        return;

                    EditMsgID = _editMsg.ID;
                    EditMsg = _editMsg.Msg;
                    UseEdit = true;
                    UseQuote = false;
                    ShowStickerHint = false;

                    //Clear ScheduleTime when using schedule edit message.
                    SetScheduleTime(0L);
                }
            }
            else if (obj is GroupMessage)
            {
                if (BlockedGroup)
                {
                    // A blocked group shows the BlockedContact action, the same one used for
                    // blocked contacts.
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.BlockedContact });
                }
                else
                {
                    GroupMessage _editMsg = obj as GroupMessage;

                    if (_editMsg.Owner != GetMyUserName())
                        return;

                    EditMsgID = _editMsg.ID;
                    EditMsg = _editMsg.Msg;
                    UseEdit = true;
                    UseQuote = false;
                    ShowStickerHint = false;

                    //Clear ScheduleTime when using schedule edit message.
                    SetScheduleTime(0L);
                }
            }
        }

        /// <summary>
        /// Cancelling a quote also clears the unsent flag.
        /// </summary>
        public void CancelQuote()
        {
            UseQuote = false;
            hasUnsended = false;
        }
    }
}
