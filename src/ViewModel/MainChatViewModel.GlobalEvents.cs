/*
 * Handlers for app-wide events that keep the open chat room in step with downloads, MQTT notices,
 * deletions, group-window actions and note ("post") changes. Most handlers share one shape. They
 * first check that the event targets the room held in lastRoom, then queue the change onto the UI
 * thread through DispatcherUtil, checking the room again there because the user may have switched
 * rooms before the queued action runs. The typing handlers stamp display names with the current
 * time in isTypingMap, and they compare against lastMessageTime, which is loaded from the database
 * on first use. The post handlers reload the post list with GetPostData and forward messages
 * through SendMessageManager.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using log4net;
using Google.Apis.Auth.OAuth2.Requests;
using log4net.Core;
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using DataManager = LorraRex.Data.DataManager;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using TopicConst = LorraRex.Util.ResourceKeys;
using LorraRex.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util.NewMvvmAction;

#pragma warning disable CS0414
namespace LorraRex.ViewModel;

public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
{
    #region Listener for handling global events

    private void MainChatViewModel_OnPostImageDownloaded(long noteId)
    {
        // The cheap pre-check avoids queuing UI work when no room is open. The same test is
        // repeated inside the queued action.
        if (lastRoom != null && this.Messages != null)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (lastRoom != null && this.Messages != null && this.Messages.Count > 0)
                    {
                        foreach (var item in this.Messages)
                        {
                            // The negated condition is true only for MsgType 700, 701, 710 or 711.
                            // For example, 701 makes the inner && false, so the ! makes it true.
                            // Any other type is skipped.
                            if (!(item.MsgType != 700 &&
                                item.MsgType != 701 &&
                                item.MsgType != 710) || item.MsgType == 711)
                            {
                                if (item is Message)
                                {
                                    var message = item as Message;
                                    if (message.NoteId == noteId && message.PreviewFile != null)
                                    {
                                        // Chat bubbles reload their preview with a size argument
                                        // of 640. The post list below passes 0 instead.
                                        message.PreviewFile.LoadBackground(null, false, 640);
                                    }
                                }
                                else if (item is GroupMessage)
                                {
                                    var message = item as GroupMessage;
                                    if (message.NoteId == noteId && message.PreviewFile != null)
                                    {
                                        message.PreviewFile.LoadBackground(null, false, 640);
                                    }
                                }
                                else
                                {
                                    // Returning here ends the whole queued action, not just this
                                    // item. The PostMessages pass below is then skipped as well.
                                    return;
                                }
                            }
                        }
                    }

                    if (lastRoom != null && PostMessages != null && PostMessages.Count > 0)
                    {
                        // Only the first post with a matching NoteId is reloaded. The break stops
                        // the search after that post.
                        foreach (var item in PostMessages)
                        {
                            if (item.NoteId == noteId)
                            {
                                if (item.PreviewFile != null)
                                {
                                    item.PreviewFile.LoadBackground(null, false, 0);
                                }
                                break;
                            }
                        }
                    }
                }
                catch (Exception) { }
            }));
        }
    }

    private void MainChatViewModel_OnStickerDownloaded(string productId, string stickerId)
    {
        if (lastRoom != null && this.Messages != null && this.Messages.Count > 0)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (lastRoom != null && this.Messages != null && this.Messages.Count > 0)
                    {
                        foreach (var item in this.Messages)
                        {
                            // Only sticker messages (MsgType 33) that have no image data yet are
                            // offered the downloaded sticker. CheckLoadSticker on the item decides
                            // whether productId and stickerId match it.
                            if (item.MsgType == 33 && item.StickerImageData == null)
                            {
                                if (item is Message)
                                {
                                    (item as Message).CheckLoadSticker(productId, stickerId);
                                }
                                else if (item is GroupMessage)
                                {
                                    (item as GroupMessage).CheckLoadSticker(productId, stickerId);
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }));
        }
    }

    private void MainChatViewModel_OnEmojiDownloaded(int value)
    {
        if (lastRoom != null && this.Messages != null && this.Messages.Count > 0)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (lastRoom != null && this.Messages != null && this.Messages.Count > 0)
                    {
                        foreach (var item in this.Messages)
                        {
                            // Album messages (MsgType 9) hand the emoji check to each contained
                            // media. Every other message checks itself.
                            if (item.MsgType == 9 && item.AlbumMedias != null)
                            {
                                foreach (var msg in item.AlbumMedias)
                                {
                                    msg.CheckLoadEmoji(value);
                                }
                            }
                            else
                            {
                                item.CheckLoadEmoji(value);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }));
        }
    }

    private void MainChatViewModel_OnChatRoomLoaded(int isGroup, long chatroomId)
    {
        // isGroup is an int flag here, and only the value 1 means a group. For a group room,
        // messages are reloaded only when the user is a member (Relation 1) and the loaded ID is
        // the open group's ID.
        if (isGroup == 1)
        {
            if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.Relation == 1 && lastRoom.GroupInfo.ID == chatroomId)
            {
                LoadMessage(lastRoom.Type, lastRoom.GroupInfo);
            }
        }
        else
        {
            if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.ID == chatroomId)
            {
                LoadMessage(lastRoom.Type, lastRoom.ChatRoom.Contact);
            }
        }
    }

    private void MainChatViewModel_OnChatroomFunctionControl(long groupId)
    {
        // Groups the user is not a member of are ignored before any work is queued. IsCurrentGroup
        // is called with false, so Relation must be 1.
        if (!IsCurrentGroup(groupId, false))
        {
            return;
        }
        DispatcherUtil.BeginInvoke(new Action(() =>
        {
            if (IsCurrentGroup(groupId, false))
            {
                // Every capability is turned off while the group is suspended. CanCreatePost is
                // also granted to admins even when the group setting disallows posts.
                BlockedGroup = lastRoom.GroupInfo.IsSuspend();
                CanCall = DataManager.CefInialized && lastRoom.GroupInfo.CanCall() && !BlockedGroup;
                CanCreatePost = (lastRoom.GroupInfo.CanCreatePost() || DataManager.GetInstance().CheckIsSelfAdmin(lastRoom.GroupInfo)) && !BlockedGroup;
                CanKanban = lastRoom.GroupInfo.CanKanban() && !BlockedGroup;
                // The branches apply in priority order. Chat switched off for non-admins blocks
                // input with the topic hint. A ban with a positive expiry time blocks input next.
                // A speaking-frequency limit is handed to SetBlockSendMessage. Otherwise input
                // opens, and for GroupType 1 the hint shows the anonymous display name.
                if (!lastRoom.GroupInfo.SwitchChat && !DataManager.GetInstance().CheckIsSelfAdmin(lastRoom.GroupInfo))
                {
                    InputHint = Application.Current.Resources[TopicConst.RES_TEXT_BOX_MSG_TOPIC].ToString();
                    BlockSendMessage = true;
                }
                else if (lastRoom.GroupInfo.BanExpiredTime > 0)
                {
                    InputHint = Application.Current.Resources[TopicConst.CHAT_TYPE_MSG_TOPIC].ToString();
                    BlockSendMessage = true;
                }
                else if (lastRoom.GroupInfo.SpeakingFrequency > 0)
                {
                    SetBlockSendMessage();
                }
                else
                {
                    InputHint = lastRoom.GroupInfo.GroupType == 1 ? lastRoom.GroupInfo.AnonymousDisplayName : Application.Current.Resources[TopicConst.CHAT_TYPE_MSG_TOPIC].ToString();
                    BlockSendMessage = false;
                }
            }
        }));
    }

    private void MainChatViewModel_OnUserJoined(long groupId)
    {
        if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId)
        {
            // A member joining the open group triggers a fresh fetch of the chatroom data, keyed
            // by the group ID as a string.
            GetMessageManager.GetInstance().GetChatroomData(groupId.ToString());
        }
    }

    private void MainChatViewModel_OnMemberListChange(long groupId)
    {
        if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && lastRoom.GroupInfo.Relation == 1 && lastRoom.GroupInfo.GroupType == 1)
        {
            if (lastRoom.GroupInfo.ID != groupId || lastRoom.GroupInfo.Relation != 1 || lastRoom.GroupInfo.GroupType != 1)
            {
                return;
            }
            // Invoke runs synchronously on the UI thread, unlike the BeginInvoke calls elsewhere.
            DispatcherUtil.Invoke(new Action(() =>
            {
                try
                {
                    // A snapshot copy is iterated so that Messages can be replaced or changed on
                    // the UI side without breaking this enumeration.
                    List<BaseMessage> tempMessages = new List<BaseMessage>(this.Messages);
                    foreach (var item in tempMessages)
                    {
                        // The room is checked on every item. If the user has left this group, the
                        // refresh stops part-way.
                        if (lastRoom == null || lastRoom.GroupInfo == null || lastRoom.GroupInfo.ID != groupId)
                        {
                            return;
                        }
                        if (item is GroupMessage)
                        {
                            // The user's own messages are skipped. Thumbnails are refreshed only
                            // for senders who are known contacts but not friends.
                            if ((item as GroupMessage).Owner == DataManager.GetInstance().GetAccount())
                            {
                                continue;
                            }
                            Contact contact = DataManager.GetInstance().GetContact((item as GroupMessage).Owner);
                            if (contact != null && !contact.Friend)
                            {
                                (item as GroupMessage).RefreshThumb();
                            }
                        }
                    }
                }
                catch (Exception) { }
            }));
        }
    }

    private void MainChatViewModel_OnGroupChange(MqttEvent.MqttEventFrom from, MqttEvent.MqttActionType action, long groupId)
    {
        // Only ChangeMe actions are handled, and they reuse the function-control refresh. All
        // other group-change actions are ignored.
        if (action == MqttEvent.MqttActionType.ChangeMe)
        {
            MainChatViewModel_OnChatroomFunctionControl(groupId);
        }
    }

    /// <summary>
    /// With ignoreRelation false, the check also requires membership (Relation 1). The default of
    /// true matches on ID alone.
    /// </summary>
    private bool IsCurrentGroup(long groupId, bool ignoreRelation = true)
    {
        return lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && (ignoreRelation || lastRoom.GroupInfo.Relation == 1);
    }

    /// <summary>
    /// With ignoreBlock false, the room's contact must be present and not blocked. The default of
    /// true ignores block state.
    /// </summary>
    private bool IsCurrentChatroom(string accountName, bool ignoreBlock = true)
    {
        return lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName.Equals(accountName) && (ignoreBlock || (lastRoom.ChatRoom.Contact != null && !lastRoom.ChatRoom.Contact.Block));
    }

    private bool IsCurrentChatroom(long chatRoomId, bool ignoreBlock = true)
    {
        return lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.ID == chatRoomId && (ignoreBlock || (lastRoom.ChatRoom.Contact != null && !lastRoom.ChatRoom.Contact.Block));
    }

    private void MainChatViewModel_OnAnonymousMemberChange(long groupId)
    {
        if (lastRoom.Type == 1 && lastRoom.GroupInfo != null && lastRoom.GroupInfo.Relation == 1)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Every item is cast to GroupMessage. An item that is not a GroupMessage
                    // throws, and the catch below ends the refresh.
                    foreach (BaseMessage item in this.Messages)
                    {
                        (item as GroupMessage).RefreshThumb();
                    }
                }
                catch (Exception) { }
            }));
        }
    }

    private void mqttManager_OnIsTyping(long from, string type, long target, string targetUserName)
    {
        if (lastRoom == null)
        {
            return;
        }
        if (lastRoom.Type == 1)
        {
            // In a group room (Type 1), typing notices are dropped when Relation is 0.
            if (lastRoom.GroupInfo.Relation == 0)
            {
                return;
            }
        }
        // A direct-chat notice counts only when it targets this account and comes from the contact
        // of the open room.
        if (type.Equals(MqttEvent.EVENT_ISTYPING_FROM_SERVER) && lastRoom.ChatRoom != null && target == DataManager.GetInstance().GetAccountId())
        {
            Contact contact = DataManager.GetInstance().GetContactByUserId(from);
            if (contact != null && contact.AccountName.Equals(lastRoom.ChatRoom.AccountName))
            {
                // -1 marks "not loaded yet", so the database is queried once and the value is
                // cached. Any positive cached value suppresses direct-chat typing entirely.
                if (lastMessageTime == -1)
                {
                    lastMessageTime = DBManager.GetInstance().GetSelfLastGroupMessageTime(lastRoom.ChatRoom.ID);
                }
                if (lastMessageTime > 0)
                {
                    return;
                }
                // Removing first lets Add store a fresh entry even when the name is already
                // present. The timestamp is moved to now instead of a duplicate key being added.
                isTypingMap.Remove(contact.GetDisplayName());
                isTypingMap.Add(contact.GetDisplayName(), TimeUtil.GetCurrentMilliseconds());
            }
        }
        else if ((type.Equals(MqttEvent.EVENT_TYPING) || type.Equals(MqttEvent.EVENT_GROUP_ISTYPING_FROM_SERVER)) && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == target && lastRoom.GroupInfo.MemberCount < 100)
        {
            // An empty user name, or the server-side group event, means the typist must be
            // resolved from the user ID. Otherwise the supplied user name is used.
            if (targetUserName == "" || type.Equals(MqttEvent.EVENT_GROUP_ISTYPING_FROM_SERVER))
            {
                SetIsTypingFromUserId(lastRoom.GroupInfo, from);
            }
            else
            {
                SetIsTypingFromUserName(lastRoom.GroupInfo, targetUserName);
            }
        }
    }

    private void SetIsTypingFromUserName(GroupInfo groupInfo, string targetUserName)
    {
        // The user's own typing is never shown.
        if (targetUserName.Equals(GetMyUserName()))
        {
            return;
        }
        long readTime = GetUserReadTime(targetUserName);
        if (lastMessageTime == -1)
        {
            lastMessageTime = DBManager.GetInstance().GetSelfLastGroupMessageTime(lastRoom.GroupInfo.ID);
        }
        // Typing is hidden while this member has not read past the user's last message. For
        // example, lastMessageTime 5000 with readTime 4000 returns early. A member missing from
        // GroupReadList has readTime 0, so any positive lastMessageTime hides them.
        if (lastMessageTime > readTime)
        {
            return;
        }
        // The key is the member's group display name, so the typing indicator can show it
        // directly.
        isTypingMap.Remove(DataManager.GetInstance().GetGroupMemberDisplayName(groupInfo, targetUserName));
        isTypingMap.Add(DataManager.GetInstance().GetGroupMemberDisplayName(groupInfo, targetUserName), TimeUtil.GetCurrentMilliseconds());
    }

    private void SetIsTypingFromUserId(GroupInfo groupInfo, long from)
    {
        // Self is recognised by account ID in normal groups and by AnonymousId in anonymous groups
        // (GroupType 1). The matching contact lookup is chosen the same way below.
        if (groupInfo.GroupType != 1 && (from == DataManager.GetInstance().GetAccountId()))
        {
            return;
        }
        if (groupInfo.GroupType == 1 && from == groupInfo.AnonymousId)
        {
            return;
        }
        Contact contact = groupInfo.GroupType == 1 ? DataManager.GetInstance().GetAnonymousContactByUserId(groupInfo, from) : DataManager.GetInstance().GetContactByUserId(from);
        // Contacts whose account name equals the localized "myself" resource string are also
        // excluded.
        if (contact != null && !contact.AccountName.Equals(Application.Current.Resources[TopicConst.ACCOUNT_NAME_MYSELF].ToString()))
        {
            long readTime = GetUserReadTime(contact.AccountName);
            if (lastMessageTime == -1)
            {
                lastMessageTime = DBManager.GetInstance().GetSelfLastGroupMessageTime(lastRoom.GroupInfo.ID);
            }
            if (lastMessageTime > readTime)
            {
                return;
            }
            isTypingMap.Remove(contact.GetDisplayName());
            isTypingMap.Add(contact.GetDisplayName(), TimeUtil.GetCurrentMilliseconds());
        }
    }

    /// <summary>
    /// Returns the member's last remote read time from GroupReadList, or 0 when the member has no
    /// entry.
    /// </summary>
    private long GetUserReadTime(string accountName)
    {
        long lastReadRemoteTime = 0;
        if (GroupReadList.ContainsKey(accountName))
        {
            lastReadRemoteTime = GroupReadList[accountName];
        }
        return lastReadRemoteTime;
    }

    private void mqttManager_OnContactBlockChange(string accountName)
    {
        if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.AccountName.Equals(accountName))
        {
            // The contact is refreshed and lastRoom is updated on the calling thread. Only the
            // bound view-model properties are pushed to the UI thread.
            lastRoom.ChatRoom.RefreshContact();
            lastRoom.RoomTitle = lastRoom.ChatRoom.Contact.GetDisplayName();
            lastRoom.Block = lastRoom.ChatRoom.Contact.Block;
            DispatcherUtil.BeginInvoke(new System.Action(() =>
            {
                ChatRoomName = lastRoom.RoomTitle;
                BlockedContact = lastRoom.ChatRoom.Contact.Block;
                // A stranger is a contact who is neither blocked nor a friend. A blocked contact
                // is shown as blocked, not as a stranger.
                IsStranger = !lastRoom.ChatRoom.Contact.Block && !lastRoom.ChatRoom.Contact.Friend;
            }));
        }
    }

    private void MainChatViewModel_OnDeletedMessage(List<long> globalIds)
    {
        if (lastRoom == null)
        {
            return;
        }
        // The room identity is captured now so that the queued swap can detect a room switch. A
        // group room is keyed by group ID, a direct room by contact ID.
        bool isGroup = lastRoom.GroupInfo != null;
        long oldId = isGroup ? lastRoom.GroupInfo.ID : lastRoom.ChatRoom.ContactID;
        bool isDirty = false;
        // Deletions are applied to a new collection. The bound list changes only when the whole
        // collection is swapped in on the UI thread.
        ObservableCollection<BaseMessage> newMessages = new ObservableCollection<BaseMessage>(messages);
        // Iterating backwards lets Remove drop the current entry without shifting the indices
        // still to be visited.
        for (int i = newMessages.Count - 1; i >= 0; i--)
        {
            if (newMessages[i].MsgType == 9)
            {
                try
                {
                    // Each album loses at most one media per pass because of the break. Breaking
                    // right after Remove also stops the enumerator before it advances over the
                    // changed list. An album left empty is removed entirely.
                    foreach (var item in newMessages[i].AlbumMedias)
                    {
                        if (globalIds.Contains(item.GlobalID))
                        {
                            newMessages[i].AlbumMedias.Remove(item);
                            if (newMessages[i].AlbumMedias.Count == 0)
                            {
                                newMessages.Remove(newMessages[i]);
                            }
                            isDirty = true;
                            break;
                        }
                    }
                }
                catch (Exception) { }
            }
            else
            {
                if (globalIds.Contains(newMessages[i].GlobalID))
                {
                    newMessages.Remove(newMessages[i]);
                    isDirty = true;
                }
            }
        }
        if (isDirty)
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                // If the user has moved to another room in the meantime, the filtered list is
                // discarded.
                if (IsSameRoom(oldId, isGroup))
                {
                    SetUnsendMsg(newMessages);
                    this.Messages = newMessages;
                }
            }));
        }
    }

    private void MainMenuViewModel_OnDeletedChatroom(Dictionary<string, long> deletedChatroomMap)
    {
        // The cutoff is the larger of the broadcast clean time and the open room's sync-delete
        // time. For example, 1000 and 1500 give 1500, so a message at 1200 is removed and one at
        // 1600 is kept. With neither key present, the cutoff stays 0 and nothing is removed.
        long period = 0;
        if (deletedChatroomMap.ContainsKey(MqttEvent.EVENT_CHATROOM_CLEAN_BROADCAST))
        {
            period = Math.Max(deletedChatroomMap[MqttEvent.EVENT_CHATROOM_CLEAN_BROADCAST], period);
        }
        if (lastRoom != null)
        {
            string syncDeleteChatroomName = CommonUtil.GetSyncDeleteCharoomName(lastRoom);
            if (deletedChatroomMap.ContainsKey(syncDeleteChatroomName))
            {
                period = Math.Max(deletedChatroomMap[syncDeleteChatroomName], period);
            }
        }
        if (period > 0)
        {
            DispatcherUtil.BeginInvoke(new System.Action(() =>
            {
                // Counting down keeps RemoveAt from skipping the element that slides into a
                // removed slot.
                for (int i = this.Messages.Count - 1; i >= 0; i--)
                {
                    if (this.Messages[i].ServerTime <= period)
                    {
                        this.Messages.RemoveAt(i);
                    }
                }
            }));
        }
    }
    #endregion

    #region Action Handler

    public void Receive(EditGroupWindowViewModel.EditGroupWindowAction action)
    {
        switch (action.Type)
        {
            case EditGroupWindowViewModel.EditGroupWindowActionType.GroupTitleChanged:
                // The title is copied from GroupInfo.DisplayGroupTitle into both lastRoom and the
                // bound ChatRoomName. This runs only while a group room is open.
                if (lastRoom != null && lastRoom.GroupInfo != null)
                {
                    DispatcherUtil.BeginInvoke(new System.Action(() =>
                    {
                        if (lastRoom != null && lastRoom.GroupInfo != null)
                        {
                            lastRoom.RoomTitle = lastRoom.GroupInfo.DisplayGroupTitle;
                            ChatRoomName = lastRoom.RoomTitle;
                        }
                    }));
                }
                break;
            case EditGroupWindowViewModel.EditGroupWindowActionType.TagNameChange:
                {
                    // A missing or non-TagData parameter ends the case quietly.
                    if (action.Param == null || action.Param is not TagData)
                    {
                        break;
                    }

                    TagData tagData = action.Param as TagData;
                    // A rename applies only while a broadcast view is open for the same tag ID.
                    // The stored tag is replaced, so later comparisons use the new data.
                    if (IsBroadcast && lastBroadcastTag != null && lastBroadcastTag.TagId == tagData.TagId)
                    {
                        DispatcherUtil.BeginInvoke(new System.Action(() =>
                        {
                            if (IsBroadcast && lastBroadcastTag != null && lastBroadcastTag.TagId == tagData.TagId)
                            {
                                lastBroadcastTag = tagData;
                                ChatRoomName = tagData.TagName;
                            }
                        }));
                    }
                }
                break;
        }
    }
    #endregion

    #region action

    //小紙條
    private void mqttManager_PostLikeCount(string roomId, long noteId, int likeCount)
    {
        // Ordinal string inequality against the current room ID. Events for other rooms are
        // ignored.
        if (GetCurrentRoomId(false) != roomId)
        {
            return;
        }
        // Only the first post with the matching NoteId gets the new like count.
        foreach (var item in PostMessages)
        {
            if (item.NoteId == noteId)
            {
                item.LikeCount = likeCount;
                break;
            }
        }
    }

    private void mqttManager_PostRefresh(string roomId)
    {
        if (GetCurrentRoomId(false) != roomId)
        {
            return;
        }
        // An edit or refresh notice reloads the post list with the same arguments used below (-1,
        // false).
        GetPostData(roomId, -1, false);
    }

    private void mqttManager_SharePost(string sharePostMessage, object receiverObject)
    {
        // A Contact receiver is sent a direct message. Any other receiver is cast to GroupInfo and
        // sent a group message.
        if (receiverObject != null && receiverObject is Contact)
        {
            SendMessageManager.SendMessage(sharePostMessage, (Contact)receiverObject, MqttMessage.MessageType.SHARE_POST);
        }
        else
        {
            SendMessageManager.SendGroupMessage(sharePostMessage, (GroupInfo)receiverObject, MqttMessage.MessageType.SHARE_POST);
        }
        // hasUnsended is cleared once the share has been handed to SendMessageManager.
        hasUnsended = false;
    }

    private void mqttManager_OnKanbanReadTimeChanged(string roomId)
    {
        var curRoomId = GetCurrentRoomId(false);

        // Equals is called on the current room ID, so that value must not be null for the flag to
        // clear.
        if (curRoomId.Equals(roomId))
        {
            DispatcherUtil.BeginInvoke(new System.Action(() =>
            {
                HasUnreadKanban = false;
            }));
        }
    }

    /// <summary>
    /// Works like the share handler above, but sends a NEW_COMMENT message type.
    /// </summary>
    private void mqttManager_SendNewComment(string newCommentMessage, object receiverObject)
    {
        if (receiverObject != null && receiverObject is Contact)
        {
            SendMessageManager.SendMessage(newCommentMessage, (Contact)receiverObject, MqttMessage.MessageType.NEW_COMMENT);
        }
        else
        {
            SendMessageManager.SendGroupMessage(newCommentMessage, (GroupInfo)receiverObject, MqttMessage.MessageType.NEW_COMMENT);
        }
        hasUnsended = false;
    }

    private void mqttManager_OnEditPost(string roomId, long noteId)
    {
        if (GetCurrentRoomId(false).Equals(roomId))
        {
            GetPostData(roomId, -1, false);
        }
    }

    private void mqttManager_CreateNewPost(string roomId, bool sendMessage, string postMessage)
    {
        // Posts created for another room are ignored completely, including the announcement.
        if (!GetCurrentRoomId(false).Equals(roomId))
        {
            return;
        }
        if (sendMessage && lastRoom != null)
        {
            CompoundChatRoom sendingRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
            // Room Type 0 announces the post to the direct contact, and Type 1 announces it to the
            // group. Other types send nothing.
            if (lastRoom.Type == 0)
            {
                SendMessageManager.SendMessage(postMessage, lastRoom.ChatRoom.Contact, MqttMessage.MessageType.NEW_POST);
            }
            else if (lastRoom.Type == 1)
            {
                SendMessageManager.SendGroupMessage(postMessage, lastRoom.GroupInfo, MqttMessage.MessageType.NEW_POST);
            }
        }
        // The post list is reloaded whether or not an announcement was sent.
        GetPostData(roomId, -1, false);
        hasUnsended = false;
    }
    #endregion
}
