/*
 * Handles incoming and changed messages for the chat list in this view model, for both direct
 * chats and groups. Each handler first checks that the event's account or group matches lastRoom,
 * the room now open. It then decides whether to send a ShowBollon popup through
 * WeakReferenceMessenger and hands the list change to the UI thread through DispatcherUtil,
 * checking the room again there because the user may switch rooms before the queued action runs.
 * New messages are placed by ServerTime, then TrTime, among the entries IsNormalMessage accepts,
 * and they go in above the non-normal entries at the bottom. Direct-chat handlers serialize on
 * messageLock and group handlers on groupMessageLock, and group updates also refresh the send
 * restrictions through SetBlockSendMessage, whose wait hints come from GetTimeText.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using Google.Apis.Calendar.v3.Data;
using System.Net.WebSockets;
using GiphyDotNet.Model.Results;
using Microsoft.Win32;
using System.Diagnostics.Contracts;
using System.Text.Json;
using System.Collections.Concurrent;
using LorraRex.Util.NewMvvmAction;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<MainMenuAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Applies an update to a direct-chat message that is already displayed. The entry in
        /// Messages with the same ID is swapped for the new object and moved if its ServerTime
        /// changed. An ID that is not in the list is ignored, and a Pin message only reloads the
        /// pinned list.
        /// </summary>
        private void mqttManager_OnMessageChange(string account, Message message)
        {
            // Drops the event unless a direct chat for this account is open and the list exists.
            // The same test is repeated inside each queued action because lastRoom can change
            // before the dispatcher runs it.
            if (!(lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account && Messages != null && message != null))
            {
                return;
            }

            // The account alone is not enough, because the message must also belong to the open
            // chat room ID.
            if (message.ChatRoomID != lastRoom.ChatRoom.ID)
            {
                return;
            }

            lock (messageLock)
            {
                // Pin changes never touch Messages. They only refresh the contact's pinned
                // messages, and the method then returns.
                if (message.MsgType == MsgType.Pin)
                {
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        if (!(lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account && Messages != null && message != null))
                        {
                            return;
                        }

                        if (message.ChatRoomID != lastRoom.ChatRoom.ID)
                        {
                            return;
                        }

                        LoadPinMessages(lastRoom.ChatRoom.Contact);
                    }), 0);
                    return;
                }
                // The queued replacement takes messageLock itself, so it cannot interleave with
                // the other handlers that hold that lock while they read or change Messages.
                DispatcherUtil.BeginInvoke(new Action(()=> {
                    lock (messageLock)
                    {
                        if (!(lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account && Messages != null && message != null))
                        {
                            return;
                        }

                        if (message.ChatRoomID != lastRoom.ChatRoom.ID)
                        {
                            return;
                        }
                        // Media messages get PlayFeedback and the album GIF binding switched on
                        // before display, the same preparation the new-message paths apply.
                        if (message.MsgType == MsgType.Media)
                        {
                            message.PlayFeedback = true;
                            message.SetAlbumsBindingGifUrl(true);
                        }


                        // Searches from the bottom of the list and stops at the first ID match
                        // because of the break. A message that is not listed causes no change at
                        // all.
                        for (int j = Messages.Count - 1; j >= 0; j--)
                        {
                            if (Messages[j].ID == message.ID)
                            {
                                // The old ServerTime is kept so that a changed timestamp can
                                // trigger a re-sort after the swap.
                                var oldTime = Messages[j].ServerTime;

                                // In selection mode the new object is passed to the
                                // HandleInSelectedList action before it replaces the old one in
                                // the list.
                                if (ShowCheck)
                                {
                                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HandleInSelectedList, Param = message});
                                }
                                // IsFirst is copied from the old entry, because the incoming
                                // object carries its own value and would otherwise override what
                                // the list had.
                                message.IsFirst = Messages[j].IsFirst;

                                // If the old voice entry was playing, SetPlayingVoice is handed
                                // the new object, since the old instance is about to leave the
                                // list.
                                if (Messages[j].MsgType == MsgType.Voice)
                                {
                                    if (Messages[j].VoicePlaying)
                                    {
                                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.SetPlayingVoice, Param = message });
                                    }


                                }
                                // Assigning by index raises a single Replace notification on the
                                // ObservableCollection, so bound views update only this row.
                                Messages[j] = message;

                                // Only a changed ServerTime can break the ordering. GetMsgIndex
                                // returns j when the neighbours still fit, and Move is skipped in
                                // that case.
                                if (oldTime != message.ServerTime)
                                {
                                    var targetIndex = GetMsgIndex(message, Messages, j);
                                    if (targetIndex != j)
                                    {
                                        Messages.Move(j, targetIndex);
                                    }
                                }

                                // SetUnsendMsg runs over the whole list after the swap, and the
                                // loop then ends at this first match.
                                SetUnsendMsg(Messages);
                                break;
                            }
                        }
                    }
                }), 0);
            }
        }

        /// <summary>
        /// Returns the slot that message should take in messages, which already holds it at
        /// oldIndex. It keeps oldIndex when the entry above is a normal message older than message
        /// (or oldIndex is 0) and the entry below is missing, not normal, or newer. Otherwise it
        /// scans up from the bottom and stops at the first normal entry older than message. The
        /// result is the index just below that entry, or Count - 1 when the bottom entry is itself
        /// older. Older means a smaller ServerTime, with ties decided by TrTime.
        /// </summary>
        private int GetMsgIndex(BaseMessage message, ObservableCollection<BaseMessage> messages, int oldIndex)
        {
            // An oldIndex of -1 means the message has no current slot, so only the full scan below
            // applies.
            if (oldIndex > -1)
            {
                // Example: for ServerTimes 10, 20, 25, 40 with the message at index 2, 20 < 25 <
                // 40 passes both tests and 2 is returned. A non-normal entry directly above always
                // fails this first test, which leaves the decision to the scan.
                if (oldIndex == 0 ||
                    IsNormalMessage(messages[oldIndex - 1]) && (message.ServerTime > messages[oldIndex - 1].ServerTime ||
                    message.ServerTime == messages[oldIndex - 1].ServerTime && message.TrTime > messages[oldIndex - 1].TrTime))
                {
                    if (oldIndex == messages.Count - 1 ||
                        !IsNormalMessage(messages[oldIndex + 1]) ||
                        message.ServerTime < messages[oldIndex + 1].ServerTime ||
                        message.ServerTime == messages[oldIndex + 1].ServerTime && message.TrTime < messages[oldIndex + 1].TrTime)
                    {
                        return oldIndex;
                    }
                }
            }

            // Scan example: the list is 10, 20, 50, 40 and the changed message at index 2 is now
            // 50. Index 3 holds 40, which is normal and older, so the loop breaks at once and
            // Count - 1 = 3 is returned. Move(2, 3) then gives 10, 20, 40, 50. The message
            // compares equal to itself, so it never stops the scan.
            var index = messages.Count - 1;
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                // Every entry that is not normal, or is not older, moves the candidate slot up to
                // i. For example, changing the message to 5 in 10, 20, 5, 40 walks the slot all
                // the way to 0, and the move yields 5, 10, 20, 40.
                if (IsNormalMessage(messages[i]) && (message.ServerTime > messages[i].ServerTime ||
                    message.ServerTime == messages[i].ServerTime && message.TrTime > messages[i].TrTime))
                {
                    break;
                }
                index = i;
            }
            return index;
        }
        /// <summary>
        /// Returns false only for a message that this user sent from this device, matched by the
        /// UUID setting, and whose type is one of the listed composed types. Such a message must
        /// also be either still below ACK status 300000 ms (five minutes) after TrTime, or paused.
        /// Every other message counts as normal and takes part in time ordering.
        /// </summary>
        private bool IsNormalMessage(BaseMessage msg)
        {
            if (msg.Owner.Equals(GetMyUserName()) && msg.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
            {
                if (msg.MsgType == MsgType.Text ||
                    msg.MsgType == MsgType.PostArticle ||
                    msg.MsgType == MsgType.CreateForm ||
                    msg.MsgType == MsgType.CreateLike ||
                    msg.MsgType == MsgType.UrlShare ||
                    msg.MsgType == MsgType.Link ||
                    msg.MsgType == MsgType.ExtensionShared ||
                    msg.MsgType == MsgType.CreateLocation ||
                    msg.MsgType == MsgType.ReplyLocation ||
                    msg.MsgType == MsgType.CreateSchedule
                    )
                {
                    // Because && binds tighter than ||, the pause check does not depend on elapsed
                    // time. A text sent 400000 ms ago with a status below MSG_STATUS_ACK is not
                    // normal. The same text sent 100000 ms ago stays normal unless its status is
                    // MSG_STATUS_PAUSE.
                    if (TimeUtil.GetCurrentMilliseconds() - msg.TrTime >= 300000 && msg.Status < ConstantUtil.MSG_STATUS_ACK || msg.Status == ConstantUtil.MSG_STATUS_PAUSE)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Extends the open group's message list on the UI thread. Events for another group, or
        /// when no group is open, do nothing.
        /// </summary>
        private void MainChatViewModel_OnExtendGroupMessageList(long groupId)
        {
            if (!(lastRoom != null &&
                lastRoom.GroupInfo != null))
            {
                return;
            }

            if (lastRoom.GroupInfo.ID != groupId)
            {
                return;
            }

            // The group is checked again inside the action because the open room may change before
            // it runs.
            DispatcherUtil.BeginInvoke(new Action(() => {

                if (!(lastRoom != null &&
                lastRoom.GroupInfo != null))
                {
                    return;
                }

                if (lastRoom.GroupInfo.ID != groupId)
                {
                    return;
                }

                ExtendGroupMessageList(lastRoom);
            }), 0);
        }

        /// <summary>
        /// Handles an incoming group message under groupMessageLock. It first decides on a popup.
        /// Then, only if this group is open, it updates the read position and either inserts the
        /// message into Messages or replaces the entry that has the same ID. It returns early for a
        /// null message, an unknown group, or Relation 0.
        /// </summary>
        private void mqttManager_OnNewGroupMessage(long groupId, GroupMessage message)
        {
            lock (groupMessageLock)
            {
                var groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);

                if (message == null || groupInfo == null)
                {
                    return;
                }

                if(groupInfo != null)
                {
                    if(groupInfo.Relation == 0)
                    {
                        return;
                    }
                }

                // 未読フラグ関係
                var myAccount = groupInfo.GroupType == 1 ? groupInfo.AnonymousName : DataManager.GetInstance().GetAccount();
                // In groups with GroupType 1 the user's own identity is the anonymous name and
                // anonymous display name, and otherwise the account and nickname. Both values feed
                // the ownership and mention checks that follow.
                var myDisplayName = groupInfo.GroupType == 1 ? groupInfo.AnonymousDisplayName : DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                // A popup is only considered when all of these hold: this is not a single-window
                // chat, and the message is from someone else or flagged FROM_DEVICE_SELF. It must
                // also not be a Notification, Pin or ScreenShot. Finally, the group must be
                // unmuted, or the message must mention the user's display name.
                if (!IsSingleWindowChat &&
                    (message.Owner != myAccount || message.FromDevice == DBConstants.FROM_DEVICE_SELF) &&
                    message.MsgType != MsgType.Notification &&
                    (!groupInfo.Mute || CommonUtil.IsAtMe(message, myDisplayName))
                    && message.MsgType != MsgType.Pin
                    && message.MsgType != MsgType.ScreenShot
                    )
                {
                    // ポップアップの設定
                    if (message.ServerTime > DataManager.LaunchAppTime && IsNormalMessageType(message.MsgType) )
                    {
                        // Only messages with a ServerTime after LaunchAppTime and a type accepted
                        // by IsNormalMessageType get here. The active-window lookup is queued to
                        // the UI thread because WPF windows belong to that thread.
                        DispatcherUtil.BeginInvoke(new Action(() => {

                            Window window = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive); // アクティブなウィンドウを取得
                            ChatWindow chatWindow = null;
                            // The popup is held back only when the active window is a ChatWindow
                            // for which IsSameRoom reports this group. With no active window, or
                            // an active window of another type, it goes ahead.
                            if (window != null && window is ChatWindow)
                            {
                                chatWindow = window as ChatWindow;
                            }

                            // Edited messages never produce a popup.
                            if (!message.Edit) // 編集以外のメッセージ
                            {
                                if (((chatWindow == null) || !IsSameRoom(message.GroupID, true)))
                                {
                                    // Only messages whose ServerTime falls within the last 3600000
                                    // ms (one hour) produce ShowBollon. The group info and the
                                    // message travel together as an object array.
                                    if(message.ServerTime > TimeUtil.GetCurrentMilliseconds() - 3600000)
                                    {
                                        object[] param = new object[] { groupInfo, message };
                                        WeakReferenceMessenger.Default.Send(new MainChatAction() { Type = MainChatActionType.ShowBollon, Param = param});
                                    }
                                }
                            }


                        }), 0);
                    }
                }

                // From here on only the open group matters. The event is dropped unless it is for
                // lastRoom's group, the list exists, and Relation is not 0.
                if (!(lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && Messages != null && lastRoom.GroupInfo.Relation != 0 && message != null && message.GroupID == lastRoom.GroupInfo.ID))
                {
                    return;
                }

                // Pin messages reload the group's pinned list on the UI thread and are not
                // inserted into Messages.
                if (message.MsgType == MsgType.Pin)
                {
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        if (!(lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && Messages != null && lastRoom.GroupInfo.Relation != 0 && message != null && message.GroupID == lastRoom.GroupInfo.ID))
                        {
                            return;
                        }
                        LoadPinMessages(lastRoom.GroupInfo);
                    }), 0);
                    return;
                }

                // チャットウィンドウ開いている場合メッセージが追加されたら、未読をスキップして最新の状態に一旦する
                if (message.Owner.Equals(GetMyUserName()))
                {
                    lastMessageTime = -1;
                }

                // A message flagged FROM_DEVICE_SELF also reloads the scheduled messages.
                if(message.FromDevice == DBConstants.FROM_DEVICE_SELF)
                {
                    LoadScheduleMessages();
                }


                // groupUnreadMessageEmpty is indexed directly, so it must already have an entry
                // for groupId whenever that group is open. While unread messages remain, this path
                // does not change the list for the cases below.
                if (!groupUnreadMessageEmpty[groupId])
                {
                    // Own means that both the user name and this device's UUID match. The same
                    // user on another device falls through to the scroll check instead.
                    if (message.Owner == GetMyUserName() && message.FromUUID == DataManager.GetInstance().GetSetting(SettingKeys.UUID))
                    {
                        // 自分が送信した場合、自動スクロール
                        ScrollToBottom();
                        return;
                    }

                    if (ScrollBottomVisible)
                    {
                        // 一番下にスクロールされていない場合、未読位置を変更しない
                        return;
                    }
                }

                // ここに行く場合、未読だったら一番下にスクロールされるか、送られたメッセージは自分のものか、一番下にスクロールした状態にあるか
                // グループの場合には送られたメッセージは開いているルーム以外は、未読状態に既読位置を変更する
                SetReadCount(message, GroupReadList);

                // 該当のチャットルームが開いているので、更新する
                DispatcherUtil.Invoke(new Action(() =>
                {
                    // The open group is rechecked on the UI thread before Messages is touched, as
                    // in the other queued actions.
                    if (!(lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && Messages != null && lastRoom.GroupInfo.Relation != 0 && message != null && message.GroupID == lastRoom.GroupInfo.ID))
                    {
                        return;
                    }

                    if (message.MsgType == MsgType.Media)
                    {
                        message.PlayFeedback = true;
                        message.SetAlbumsBindingGifUrl(true);
                    }

                    // Any exception during the list change is caught and logged at debug level
                    // together with the message text, so it does not leave the handler.
                    try
                    {
                        bool isExist = false;
                        int existIndex = -1;
                        // Looks for an entry with the same ID first. A match is replaced in place
                        // rather than inserted again, so a repeated delivery does not add a second
                        // row.
                        for (int i = 0; i < Messages.Count; i++)
                        {
                            if (Messages[i].ID == message.ID)
                            {
                                isExist = true;
                                existIndex = i;
                                break;
                            }
                        }

                        if (!isExist)
                        {
                            int result = -1;
                            int normalResult = -1;
                            // Scans up from the bottom over normal entries only. normalResult
                            // becomes the slot just below the lowest normal entry, and result
                            // follows the run of newer normal entries (or the same ServerTime with
                            // a TrTime not smaller). The scan stops at the first older entry.
                            // Example: for 10, 20, 30, X with X not normal, a new 25 gives
                            // normalResult 3 and result 2, so it goes before 30. A new 40 finds no
                            // newer entry and goes in at 3, above X.
                            for (int i = Messages.Count - 1; i >= 0; i--)
                            {
                                if (IsNormalMessage(Messages[i]))
                                {
                                    if(normalResult == -1)
                                    {
                                        normalResult = i+1;
                                    }

                                    if (Messages[i].ServerTime > message.ServerTime)
                                    {
                                        result = i;
                                    }
                                    else if (Messages[i].ServerTime == message.ServerTime && Messages[i].TrTime >= message.TrTime)
                                    {
                                        result = i;
                                    }
                                    else
                                    {
                                        // normalResult is always set by this point, so the first
                                        // older normal entry ends the scan.
                                        if (normalResult != -1)
                                        {
                                            break;
                                        }
                                    }
                                }

                            }

                            isJustLoad = true;
                         
                            if (result != -1)
                            {
                                // CheckMessageIsFirstDate is given the target index before the
                                // insert, so it sees the list without the new message.
                                CheckMessageIsFirstDate(message, result);

                                Messages.Insert(result, message);

                                // ユーザーが読んでいる位置
                                CheckScrollToLast(message);
                                SetUnsendMsg(Messages);


                                // After the user's own message, identified by the group-aware name
                                // from CommonUtil.GetMyUserName, the send restrictions are
                                // reapplied to the input box.
                                if (message.Owner.Equals(CommonUtil.GetMyUserName(message.GroupID, true)))
                                {
                                    SetBlockSendMessage();
                                }
                            }
                            else
                            {
                                // With no newer normal entry, the message goes just below the
                                // lowest normal one, or at the very end when the list has no
                                // normal entry at all.
                                CheckMessageIsFirstDate(message, normalResult);

                                if(normalResult == -1)
                                {
                                    // LastMsgID takes the ID of the current bottom entry before
                                    // the append, or the string ro9grkz0 returns when the list is
                                    // empty.
                                    if(Messages.Count < 1)
                                    {
                                        LastMsgID = __Internals.dbzi.ro9grkz0("",  "", 1, 2); 
                                    }
                                    else
                                    {
                                        LastMsgID = Messages[Messages.Count - 1].ID.ToString();
                                    }


                                    if (!(lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && Messages != null && lastRoom.GroupInfo.Relation != 0 && message != null && message.GroupID == lastRoom.GroupInfo.ID))
                                    {
                                        return;
                                    }
                                    // Appending puts the message at the very bottom, and
                                    // HandleMessageFirstDates then runs over the whole list rather
                                    // than just the new row.
                                    Messages.Add(message);


                                    HandleMessageFirstDates(Messages);

                                    // ユーザーが読んでいる位置
                                    if (CheckScrollToLast(message))
                                    {
                                        // When CheckScrollToLast returns true and the list has
                                        // grown past CHATLIST_MESSAGE_LIMIT, the oldest row at
                                        // index 0 is dropped. At most one row is trimmed per
                                        // incoming message.
                                        if (Messages.Count > CHATLIST_MESSAGE_LIMIT)
                                        {
                                            Messages.RemoveAt(0);
                                        }
                                    }
                                    SetUnsendMsg(Messages);

                                    if (message.Owner.Equals(CommonUtil.GetMyUserName(message.GroupID, true)))
                                    {
                                        SetBlockSendMessage();
                                    }


                                }
                                else
                                {
                                    // Inserts the message above the trailing non-normal entries,
                                    // and the same trim rule applies afterwards.
                                    Messages.Insert(normalResult, message);

                                    // ユーザーが読んでいる位置
                                    if (CheckScrollToLast(message))
                                    {
                                        if (Messages.Count > CHATLIST_MESSAGE_LIMIT)
                                        {
                                            Messages.RemoveAt(0);
                                        }
                                    }
                                    SetUnsendMsg(Messages);

                                    if (message.Owner.Equals(CommonUtil.GetMyUserName(message.GroupID, true)))
                                    {
                                        SetBlockSendMessage();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An existing entry gets the same swap as in the change handler,
                            // keeping IsFirst, but it is not re-sorted. A changed ServerTime
                            // therefore leaves the row where it was.
                            if (ShowCheck)
                            {
                                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HandleInSelectedList, Param = message});
                            }

                            // メッセージ表示時間を維持する
                            message.IsFirst = Messages[existIndex].IsFirst;
                            Messages[existIndex] = message;


                            CheckScrollToLast(message);
                            SetUnsendMsg(Messages);

                            if (message.Owner.Equals(CommonUtil.GetMyUserName(message.GroupID, true)))
                            {
                                SetBlockSendMessage();
                            }

                        }
                    }
                    catch (Exception tr)
                    {
                        // Logs the exception text and message.ToString() at debug level, and the
                        // ?. operator lets a null message through the logging.
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), __Internals.dbzi.ro9grkz0("",  "", 6, 41)+ tr.Message + __Internals.dbzi.ro9grkz0("",  "", 2, 9) + message?.ToString());
                    }
                }));
            }
        }

        /// <summary>
        /// Sets the input hint for the open group and, when sending is not allowed, sets
        /// BlockSendMessage. It never clears the flag, and it does nothing while the flag is
        /// already set or no group is open. The rules apply in order: chat switched off for
        /// non-admins, then a ban (BanExpiredTime above 0, even for admins), then the
        /// speaking-frequency wait for non-admins. If none of these applies, the hint is the
        /// anonymous display name for GroupType 1, or a resource string otherwise.
        /// </summary>
        public void SetBlockSendMessage()
        {
            if (BlockSendMessage)
            {
                return;
            }
            if(lastRoom == null || lastRoom.GroupInfo == null)
            {
                return;
            }
            if (!lastRoom.GroupInfo.SwitchChat && !DataManager.GetInstance().CheckIsSelfAdmin(lastRoom.GroupInfo))
            {
                InputHint = System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 3, 22)].ToString();
                BlockSendMessage = true;
            }
            else if (lastRoom.GroupInfo.BanExpiredTime > 0)
            {
                BlockSendMessage = true;
                InputHint = System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 2, 16)].ToString();
            }
            else if (lastRoom.GroupInfo.SpeakingFrequency > 0 && !DataManager.GetInstance().CheckIsSelfAdmin(lastRoom.GroupInfo))
            {
                var currentMillisecond = TimeUtil.GetCurrentMilliseconds();
                // Example: with SpeakingFrequency 60000 and LastSendTime 15000 ms ago, 45000 ms
                // remain. Sending is blocked and the hint shows that remainder through
                // GetTimeText. Once 60000 ms or more have passed, the normal hint is shown
                // instead.
                if (currentMillisecond < lastRoom.GroupInfo.LastSendTime + lastRoom.GroupInfo.SpeakingFrequency)
                {
                    BlockSendMessage = true;
                    InputHint = GetTimeText(lastRoom.GroupInfo.SpeakingFrequency + lastRoom.GroupInfo.LastSendTime - currentMillisecond);
                }
                else
                {
                    InputHint = lastRoom.GroupInfo.GroupType == 1 ? lastRoom.GroupInfo.AnonymousDisplayName : System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 2, 16)].ToString();
                }
            }
            else
            {
                InputHint = lastRoom.GroupInfo.GroupType == 1 ? lastRoom.GroupInfo.AnonymousDisplayName : System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 2, 16)].ToString();
            }
        }
        /// <summary>
        /// Runs the same checks as SetBlockSendMessage, except that the speaking-frequency rule
        /// blocks without checking the elapsed time and shows the full interval. It also stamps
        /// LastSendTime with the current time. Unlike SetBlockSendMessage, it leaves InputHint
        /// unchanged when no rule applies, and it looks up admin status only once.
        /// </summary>
        public void TrueBlockSendMessage()
        {
            if (BlockSendMessage)
            {
                return;
            }
            if (lastRoom == null || lastRoom.GroupInfo == null)
            {
                return;
            }

            bool isAdmin = DataManager.GetInstance().CheckIsSelfAdmin(lastRoom.GroupInfo);
            if (!lastRoom.GroupInfo.SwitchChat && !isAdmin)
            {
                BlockSendMessage = true;
                InputHint = System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 3, 22)].ToString();
            }
            else if (lastRoom.GroupInfo.BanExpiredTime > 0)
            {
                BlockSendMessage = true;
                InputHint = System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 2, 16)].ToString();
            }
            else if (lastRoom.GroupInfo.SpeakingFrequency > 0 && !isAdmin)
            {
                BlockSendMessage = true;
                // The stamp lets SetBlockSendMessage later compute the remaining wait as
                // LastSendTime + SpeakingFrequency minus the current time.
                lastRoom.GroupInfo.LastSendTime = TimeUtil.GetCurrentMilliseconds();
                InputHint = GetTimeText(lastRoom.GroupInfo.SpeakingFrequency);
            }
        }

        /// <summary>
        /// Turns a remaining time in milliseconds into hint text. Zero or a negative value gives a
        /// fixed resource string. Otherwise only the largest non-zero unit of
        /// CommonUtil.GetTimeSpan is shown, followed by its suffix resource, so a span of 1 day 5
        /// hours reads as 1 with the suffix.
        /// </summary>
        private string GetTimeText(long millisecond)
        {
            if (millisecond < 0)
            {
                return System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 2, 16)].ToString();
            }

            if (millisecond == 0)
            {
                return System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 2, 16)].ToString();
            }

            TimeSpan ts = CommonUtil.GetTimeSpan(millisecond);

            if (ts.Days > 0)
            {
                return ts.Days + System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 3, 24)].ToString();
            }
            else if (ts.Hours > 0)
            {
                return ts.Hours + System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 3, 23)].ToString();
            }
            else if (ts.Minutes > 0)
            {
                return ts.Minutes + System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 3, 24)].ToString();
            }
            else
            {
                // Seconds are shown plus one, so a span whose Seconds value is 0 still reads as 1
                // rather than 0.
                return (ts.Seconds+1) + System.Windows.Application.Current.Resources[__Internals.dbzi.ro9grkz0("",  "", 3, 24)].ToString();
            }
        }

        /// <summary>
        /// The direct-chat counterpart of mqttManager_OnNewGroupMessage, running under messageLock.
        /// It first sends a popup or a missed-call notice, then inserts or replaces the message in
        /// Messages for the open chat. Unlike the group path, it calls neither SetReadCount nor
        /// SetBlockSendMessage.
        /// </summary>
        private void mqttManager_OnNewMessage(string account, Message message)
        {
            lock (messageLock)
            {
                var contact = DataManager.GetInstance().GetContact(account);

                // Messages from an account with no contact are dropped entirely, even when that
                // chat is open.
                if (contact == null || message == null)
                {
                    return;
                }

                // 未読チェック処理
                if (!IsSingleWindowChat && ((message.Owner != DataManager.GetInstance().GetAccount() || message.FromDevice == DBConstants.FROM_DEVICE_SELF) && contact != null && !contact.Mute
                    && message.MsgType != MsgType.Pin)
                    && message.MsgType != MsgType.ScreenShot)
                {
                    // A notice is only considered when all of these hold: this is not a
                    // single-window chat, and the message is from someone else or flagged
                    // FROM_DEVICE_SELF. The contact must also be unmuted, and the message must not
                    // be a Pin or ScreenShot. A Missed message gets the missed-call notice only
                    // with MSG_STATUS_READ status and a ServerTime after LaunchAppTime, and it
                    // never gets the ordinary popup.
                    if (message.MsgType == MsgType.Missed)
                    {
                        if (message.Status == ConstantUtil.MSG_STATUS_READ && message.ServerTime > DataManager.LaunchAppTime)
                        {
                            WeakReferenceMessenger.Default.Send(new MainChatAction() { Type = MainChatActionType.ShowMissCallBollon, Param = contact });
                        }
                    }
                    else if (IsNormalMessageType(message.MsgType))
                    {
                        // ポップアップの設定
                        if (message.ServerTime > DataManager.LaunchAppTime)
                        {
                            // Follows the same popup rule as the group handler. The difference is
                            // that IsSameRoom receives the chat room ID and false, and the contact
                            // goes into the parameter array.
                            DispatcherUtil.BeginInvoke(new Action(() => {

                                Window window = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive); // アクティブなウィンドウを取得
                                ChatWindow chatWindow = null;
                                if (window != null && window is ChatWindow)
                                {
                                    chatWindow = window as ChatWindow;
                                }

                                if (!message.Edit) // 編集以外のメッセージ
                                {
                                    if (((chatWindow == null) || !IsSameRoom(message.ChatRoomID, false)))
                                    {
                                        if (message.ServerTime > TimeUtil.GetCurrentMilliseconds() - 3600000)
                                        {
                                            object[] param = new object[] { contact, message };
                                            WeakReferenceMessenger.Default.Send(new MainChatAction() { Type = MainChatActionType.ShowBollon, Param = param});
                                        }
                                    }
                                }


                            }), 0);
                        }

                    }
                }

                // Only the open chat for this account and this chat room continues on to the list
                // update.
                if (!(lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account && Messages != null && message != null))
                {
                    return;
                }

                if (message.ChatRoomID != lastRoom.ChatRoom.ID)
                {
                    return;
                }

                // Pin messages reload the contact's pinned list on the UI thread and are not
                // inserted into Messages.
                if (message.MsgType == MsgType.Pin)
                {
                    DispatcherUtil.BeginInvoke(new Action(() => {
                        if (!(lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account && Messages != null && message != null))
                        {
                            return;
                        }

                        if (message.ChatRoomID != lastRoom.ChatRoom.ID)
                        {
                            return;
                        }

                        LoadPinMessages(lastRoom.ChatRoom.Contact);
                    }), 0);
                    return;
                }

                // チャットウィンドウ開いている場合メッセージが追加されたら、未読をスキップして最新の状態に一旦する
                if (message.Owner.Equals(GetMyUserName()))
                {
                    lastMessageTime = -1;
                }
                if (message.FromDevice == DBConstants.FROM_DEVICE_SELF)
                {
                    LoadScheduleMessages();
                }


                // A missing entry in chatUnreadMessageEmpty counts the same as false: unread
                // messages remain, and the same early returns apply.
                if (!chatUnreadMessageEmpty.ContainsKey(account) || !chatUnreadMessageEmpty[account])
                {
                    if (message.Owner == GetMyUserName() && message.FromUUID == DataManager.GetInstance().GetSetting(SettingKeys.UUID))
                    {
                        // 自分が送信した場合、自動スクロール
                        ScrollToBottom();
                        return;
                    }

                    if (ScrollBottomVisible)
                    {
                        // 一番下にスクロールされていない場合、未読位置を変更しない
                        return;
                    }
                }

                // The list change runs on the UI thread, and the open chat is rechecked there
                // before Messages is touched.
                DispatcherUtil.Invoke(new Action(() =>
                {
                    if (!(lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName == account && Messages != null && message != null))
                    {
                        return;
                    }

                    if (message.ChatRoomID != lastRoom.ChatRoom.ID)
                    {
                        return;
                    }

                    if (message.MsgType == MsgType.Media)
                    {
                        message.PlayFeedback = true;
                        message.SetAlbumsBindingGifUrl(true);
                    }

                    try
                    {
                        bool isExist = false;
                        int existIndex = -1;
                        // Looks for an entry with the same ID first, so a repeated delivery
                        // replaces the row instead of adding another.
                        for (int i = 0; i < Messages.Count; i++)
                        {
                            if (Messages[i].ID == message.ID)
                            {
                                isExist = true;
                                existIndex = i;
                                break;
                            }
                        }

                        if (!isExist)
                        {
                            int result = -1;
                            int normalResult = -1;
                            // Uses the same placement scan as the group handler. result is the top
                            // of the run of newer normal entries at the bottom, and normalResult
                            // is the slot just below the lowest normal entry.
                            for (int i = Messages.Count - 1; i >= 0; i--)
                            {
                                if (IsNormalMessage(Messages[i]))
                                {
                                    if (normalResult == -1)
                                    {
                                        normalResult = i + 1;
                                    }

                                    if (Messages[i].ServerTime > message.ServerTime)
                                    {
                                        result = i;
                                    }
                                    else if (Messages[i].ServerTime == message.ServerTime && Messages[i].TrTime >= message.TrTime)
                                    {
                                        result = i;
                                    }
                                    else
                                    {
                                        if (normalResult != -1)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                            isJustLoad = true;
                            if (result != -1)
                            {
                                CheckMessageIsFirstDate(message, result);

                                Messages.Insert(result, message);

                                // ユーザーが読んでいる位置
                                CheckScrollToLast(message);
                                SetUnsendMsg(Messages);
                            }
                            else
                            {
                                // CheckMessageIsFirstDate sees the list before the message is
                                // added. It receives -1 when the list has no normal entry.
                                CheckMessageIsFirstDate(message, normalResult);

                                if (normalResult == -1)
                                {
                                    if (Messages.Count < 1)
                                    {
                                        LastMsgID = __Internals.dbzi.ro9grkz0("",  "", 1, 2);
                                    }
                                    else
                                    {
                                        LastMsgID = Messages[Messages.Count - 1].ID.ToString();
                                    }

                                    Messages.Add(message);

                                    // LastMsgID is then set to the appended message's ID, so it
                                    // ends as the new bottom ID.
                                    LastMsgID = Messages[Messages.Count - 1].ID.ToString();

                                    // HandleMessageFirstDates runs over the whole list after the
                                    // append.
                                    HandleMessageFirstDates(Messages);

                                    // ユーザーが読んでいる位置
                                    if (CheckScrollToLast(message))
                                    {
                                        // The oldest row is dropped only when CheckScrollToLast
                                        // returns true and the count exceeds
                                        // CHATLIST_MESSAGE_LIMIT.
                                        if (Messages.Count > CHATLIST_MESSAGE_LIMIT)
                                        {
                                            Messages.RemoveAt(0);
                                        }
                                    }
                                    SetUnsendMsg(Messages);
                                }
                                else
                                {
                                    // Inserts the message above the trailing non-normal entries,
                                    // followed by the same trim rule.
                                    Messages.Insert(normalResult, message);

                                    // ユーザーが読んでいる位置
                                    if (CheckScrollToLast(message))
                                    {
                                        if (Messages.Count > CHATLIST_MESSAGE_LIMIT)
                                        {
                                            Messages.RemoveAt(0);
                                        }
                                    }
                                    SetUnsendMsg(Messages);
                                }
                            }
                        }
                        else
                        {
                            // An existing ID is replaced in place with IsFirst kept and no
                            // re-sort.
                            if (ShowCheck)
                            {
                                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HandleInSelectedList, Param = message});
                            }

                            // メッセージ表示時間を維持する
                            message.IsFirst = Messages[existIndex].IsFirst;
                            Messages[existIndex] = message;

                            // ユーザーが読んでいる位置
                            CheckScrollToLast(message);
                            SetUnsendMsg(Messages);
                        }
                    }
                    catch (Exception tr)
                    {
                        // Logs the exception text and message.ToString() at debug level, so a
                        // failure while updating the list does not escape the handler.
                        LogUtil.GetInstance().Debug(typeof(MainChatViewModel), __Internals.dbzi.ro9grkz0("",  "", 5, 36) + tr.Message + __Internals.dbzi.ro9grkz0("",  "", 2, 9) + message?.ToString());
                    }
                }));
            }
        }
    }
}
