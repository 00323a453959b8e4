/*
 * Connects the chat view model to the MQTT event singleton and to WeakReferenceMessenger, and
 * handles part of the resulting push events against whichever room, group or broadcast tag is
 * open. RegisterMessenger and UnregisterMessenger are paired lists and must stay in step, since an
 * event added in one but not removed in the other stays attached to the singleton. Most handlers
 * first test the event's id against lastRoom (or lastBroadcastTag, or GetCurrentRoomId) before
 * queuing UI work through DispatcherUtil.BeginInvoke, then test again inside the queued delegate
 * because the open room can change before it runs. The group-relation and reload handlers instead
 * call AcceptGroupInvite and LoadMessage directly on the raising thread.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Util.NewMvvmAction;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CefSharp;

using LorraRex.Util;
using LorraRex.Mqtt.Event;
using System.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<LorraRex.Util.NewMvvmAction.MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Adds every handler to MqttEvent's singleton, then registers this object with
        /// WeakReferenceMessenger for each IRecipient&lt;T&gt; it implements (three message types
        /// here). Calling it twice without UnregisterMessenger in between adds each delegate a
        /// second time, so every event would then run its handler twice.
        /// </summary>
        private void RegisterMessenger()
        {
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageArrived += mqttManager_OnMessageArrived;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupTitleChanged += mqttManager_OnGroupTitleChanged;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNewMessage += mqttManager_OnNewMessage;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageChange += mqttManager_OnMessageChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNewGroupMessage += mqttManager_OnNewGroupMessage;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageChange += mqttManager_OnGroupMessageChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnBroadcastMessageChange += mqttManager_OnBroadcastMessageChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNewAnnounce += mqttManager_OnNewAnnounce;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageRead += MainChatViewModel_OnGroupMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSelfGroupMessageRead += MainChatViewModel_OnSelfGroupMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageRead += MainChatViewModel_OnMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSelfMessageRead += MainChatViewModel_OnSelfMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnUserPhotoChanged += MainChatViewModel_OnUserPhotoChanged;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageDelete += MainChatViewModel_OnMessageDelete;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageDeleteAll += MainChatViewModel_OnMessageDeleteAll;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageDelete += MainChatViewModel_OnGroupMessageDelete;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageDeleteAll += MainChatViewModel_OnGroupMessageDeleteAll;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnContactChange += MainChatViewModel_OnContactChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSendSchedule += mqttManager_OnSendSchedule;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnCreateNewPost += mqttManager_CreateNewPost;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnEditPost += mqttManager_OnEditPost;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnPostLikeCount += mqttManager_PostLikeCount;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnPostRefresh += mqttManager_PostRefresh;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSendNewComment += mqttManager_SendNewComment;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSharePost += mqttManager_SharePost;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnKanbanReadTimeChanged += mqttManager_OnKanbanReadTimeChanged;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnContactBlockChange += mqttManager_OnContactBlockChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnIsTyping += mqttManager_OnIsTyping;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnDeletedChatroom += MainMenuViewModel_OnDeletedChatroom;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnDeletedMessage += MainChatViewModel_OnDeletedMessage;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnExtendGroupMessageList += MainChatViewModel_OnExtendGroupMessageList;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnAnonymousMemberChange += MainChatViewModel_OnAnonymousMemberChange;
			LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnChatroomFunctionControl += MainChatViewModel_OnChatroomFunctionControl;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnChatRoomLoaded += MainChatViewModel_OnChatRoomLoaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnThumbDownloaded += MainChatViewModel_OnThumbDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnRemoveMoment += MainChatViewModel_OnRemoveMoment;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnStickerDownloaded += MainChatViewModel_OnStickerDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnEmojiDownloaded += MainChatViewModel_OnEmojiDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnPostImageDownloaded += MainChatViewModel_OnPostImageDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnReloadMessages += MainChatViewModel_OnReloadMessages;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSendDuedateChange += MainChatViewModel_OnSendDuedateChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNickNameChange += MainChatViewModel_OnNickNameChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnLeaveGroup += MainChatViewModel_OnLeaveGroup;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupRelationChange += MainChatViewModel_OnGroupRelationChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnCreateTagOrRefreshTag += MainChatViewModel_OnCreateTagOrRefreshTag;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupChange += MainChatViewModel_OnGroupChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMemberListChange += MainChatViewModel_OnMemberListChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnUserJoined += MainChatViewModel_OnUserJoined;

            // Register all message in this page.
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        /// <summary>
        /// Mirror of RegisterMessenger, removing the same delegates in the same order. Any event
        /// added there needs its -= here too, or the singleton keeps calling into this view model.
        /// Removing a delegate that was never added leaves the event's invocation list unchanged.
        /// </summary>
        private void UnregisterMessenger()
        {
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageArrived -= mqttManager_OnMessageArrived;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupTitleChanged -= mqttManager_OnGroupTitleChanged;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNewMessage -= mqttManager_OnNewMessage;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageChange -= mqttManager_OnMessageChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNewGroupMessage -= mqttManager_OnNewGroupMessage;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageChange -= mqttManager_OnGroupMessageChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnBroadcastMessageChange -= mqttManager_OnBroadcastMessageChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNewAnnounce -= mqttManager_OnNewAnnounce;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageRead -= MainChatViewModel_OnGroupMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSelfGroupMessageRead -= MainChatViewModel_OnSelfGroupMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageRead -= MainChatViewModel_OnMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSelfMessageRead -= MainChatViewModel_OnSelfMessageRead;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnUserPhotoChanged -= MainChatViewModel_OnUserPhotoChanged;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageDelete -= MainChatViewModel_OnMessageDelete;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMessageDeleteAll -= MainChatViewModel_OnMessageDeleteAll;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageDelete -= MainChatViewModel_OnGroupMessageDelete;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupMessageDeleteAll -= MainChatViewModel_OnGroupMessageDeleteAll;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnContactChange -= MainChatViewModel_OnContactChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSendSchedule -= mqttManager_OnSendSchedule;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnCreateNewPost -= mqttManager_CreateNewPost;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnEditPost -= mqttManager_OnEditPost;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnPostLikeCount -= mqttManager_PostLikeCount;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnPostRefresh -= mqttManager_PostRefresh;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSendNewComment -= mqttManager_SendNewComment;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSharePost -= mqttManager_SharePost;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnKanbanReadTimeChanged -= mqttManager_OnKanbanReadTimeChanged;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnContactBlockChange -= mqttManager_OnContactBlockChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnIsTyping -= mqttManager_OnIsTyping;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnDeletedChatroom -= MainMenuViewModel_OnDeletedChatroom;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnDeletedMessage -= MainChatViewModel_OnDeletedMessage;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnExtendGroupMessageList -= MainChatViewModel_OnExtendGroupMessageList;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnAnonymousMemberChange -= MainChatViewModel_OnAnonymousMemberChange;
			LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnChatroomFunctionControl -= MainChatViewModel_OnChatroomFunctionControl;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnChatRoomLoaded -= MainChatViewModel_OnChatRoomLoaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnThumbDownloaded -= MainChatViewModel_OnThumbDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnRemoveMoment -= MainChatViewModel_OnRemoveMoment;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnStickerDownloaded -= MainChatViewModel_OnStickerDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnEmojiDownloaded -= MainChatViewModel_OnEmojiDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnPostImageDownloaded -= MainChatViewModel_OnPostImageDownloaded;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnReloadMessages -= MainChatViewModel_OnReloadMessages;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnSendDuedateChange -= MainChatViewModel_OnSendDuedateChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnNickNameChange -= MainChatViewModel_OnNickNameChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnLeaveGroup -= MainChatViewModel_OnLeaveGroup;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupRelationChange -= MainChatViewModel_OnGroupRelationChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= MainChatViewModel_OnCreateTagOrRefreshTag;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnGroupChange -= MainChatViewModel_OnGroupChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnMemberListChange -= MainChatViewModel_OnMemberListChange;
            LorraRex.Mqtt.Event.MqttEvent.GetInstance().OnUserJoined -= MainChatViewModel_OnUserJoined;
            // Drops this recipient's registrations for all message types at once, matching
            // RegisterAll in RegisterMessenger.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }

        /// <summary>
        /// Renames the open broadcast tag's room when the incoming tag has the same TagId. The
        /// first test avoids queuing work for other tags. The second test, inside the delegate,
        /// covers the tag being closed or switched before it runs. The from argument is not read.
        /// </summary>
        void MainChatViewModel_OnCreateTagOrRefreshTag(MqttEvent.MqttEventFrom from, TagData tagData)
        {
            if (tagData != null && lastBroadcastTag != null && lastBroadcastTag.TagId == tagData.TagId)
            {
                LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                {
                    if (lastBroadcastTag != null && lastBroadcastTag.TagId == tagData.TagId)
                    {
                        // The whole incoming object replaces the cached one, so later reads of
                        // lastBroadcastTag see all its updated fields and not only the name shown
                        // in ChatRoomName.
                        lastBroadcastTag = tagData;
                        ChatRoomName = tagData.TagName;
                    }
                });
            }
        }

        /// <summary>
        /// Acts only while ToBeConfirm is set and the open room is the same group as the event's
        /// groupId. The relation is read from lastRoom.GroupInfo, not carried by the event, so only
        /// a value already stored on that object counts. With Relation 1 the invite is accepted;
        /// any other value leaves the prompt as it is. Nothing here goes through the dispatcher.
        /// </summary>
        void MainChatViewModel_OnGroupRelationChange(long groupId)
        {
            if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId && ToBeConfirm)
            {
                //可能是在諏詢是否接受邀請的時候
                //可能是在其他地方點了接受邀請或拒絕邀請
                if (lastRoom.GroupInfo.Relation == 1)
                {
                    AcceptGroupInvite(lastRoom.GroupInfo);
                }
            }
        }

        /// <summary>
        /// Refreshes the due-date view when the change belongs to the open room. Groups are matched
        /// by groupId and one-to-one rooms by the contact's AccountName, so accountName is ignored
        /// for groups and groupId for one-to-one rooms.
        /// </summary>
        void MainChatViewModel_OnSendDuedateChange(bool isGroup, long groupId, string accountName)
        {
            // No room is open, so there is no view to refresh.
            if (lastRoom == null)
                return;

            if (isGroup)
            {
                if (lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == groupId)
                {
                    LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                    {
                        SetDuadateView();
                    });
                }
            }
            else
            {
                // Exact, case-sensitive string comparison of account names; a null Contact or
                // ChatRoom means no match.
                if (lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null && lastRoom.ChatRoom.Contact.AccountName == accountName)
                {
                    LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                    {
                        SetDuadateView();
                    });
                }
            }
        }

        /// <summary>
        /// chatroomId is read as a group ID when isGroup is true and as a ChatRoom.ID otherwise.
        /// For example, isGroup false, chatroomId 42 and an open room whose ChatRoom.ID is 42
        /// reloads that contact's messages; a group whose ID is also 42 would not match.
        /// LoadMessage is called directly on the raising thread.
        /// </summary>
        void MainChatViewModel_OnReloadMessages(long chatroomId, bool isGroup)
        {
            if ((isGroup && lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.ID == chatroomId) ||
                (!isGroup && lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.ID == chatroomId))
            {
                // The overload is chosen by which object lastRoom holds, ChatRoom first, not by
                // the isGroup flag that matched above.
                if (lastRoom.ChatRoom != null)
                {
                    LoadMessage(lastRoom.Type, lastRoom.ChatRoom.Contact);
                }
                else if (lastRoom.GroupInfo != null)
                {
                    LoadMessage(lastRoom.Type, lastRoom.GroupInfo);
                }
            }
        }

        /// <summary>
        /// Removes a deleted post from the open room's post list and, for albums, deletes its image
        /// files. It returns early when no room is open, the moment is null, its RoomId counts as a
        /// moment room ID under IsMomentRoomId, or it belongs to another room. The same test is
        /// repeated inside the queued delegate.
        /// </summary>
        void MainChatViewModel_OnRemoveMoment(MomentData momentData)
        {
            if ((GetCurrentRoomId(false).Equals(string.Empty)) ||
                (momentData == null) ||
                (LorraRex.Util.CommonUtil.IsMomentRoomId(momentData.RoomId)) ||
                (GetCurrentRoomId(false).Equals(momentData.RoomId) == false))
                return;

            try
            {
                LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                {
                    if ((GetCurrentRoomId(false).Equals(string.Empty)) ||
                        (momentData == null) ||
                        (LorraRex.Util.CommonUtil.IsMomentRoomId(momentData.RoomId)) ||
                        (GetCurrentRoomId(false).Equals(momentData.RoomId) == false))
                        return;

                    // SingleOrDefault throws InvalidOperationException if two posts share the
                    // NoteId.
                    PostMessages.Remove(PostMessages.Where(i => i.NoteId == momentData.NoteId).SingleOrDefault());

                    // EmptyPostMsgMask is set true while any post remains and false once the list
                    // is empty.
                    if (PostMessages.Count > 0)
                    {
                        EmptyPostMsgMask = true;
                    }
                    else
                    {
                        EmptyPostMsgMask = false;
                    }

                    // Runs after the removal, so the data manager's post cache for that room is
                    // reset once the visible list no longer holds the post.
                    LorraRex.Data.DataManager.GetInstance().ResetPostCache(momentData.RoomId);
                });

                //文件很大時會造成刪除訊息時比較長的卡頓 暫時移動到多執行緒裡面 迴避操作時的卡頓感
                if (momentData.Type == ConstantUtil.NOTE_TYPE_ALBUM)
                {
                    // File removal goes to the thread pool, separate from the dispatcher work
                    // above, so files may be deleted before or after the post leaves the list.
                    // Each image's two deletes share one try: a failure on OriImgPath skips
                    // PostPhotoUrl for that image, but the loop carries on with the next one.
                    System.Threading.ThreadPool.QueueUserWorkItem(o =>
                    {
                        // Reused for both paths of every image. File.Exists returns false for null
                        // or empty paths, so such entries are passed over.
                        string path = "";
                        foreach (var one in momentData.ImageList)
                        {
                            try
                            {
                                path = one.OriImgPath;
                                if (System.IO.File.Exists(path))
                                {
                                    System.IO.File.Delete(path);
                                }

                                path = one.PostPhotoUrl;
                                if (System.IO.File.Exists(path))
                                {
                                    System.IO.File.Delete(path);
                                }
                            }
                            catch
                            {
                            }
                        }
                    });
                }
            }
            catch (Exception exx)
            {
            }
        }

        /// <summary>
        /// Refreshes the thumbnail of one message once its image has downloaded, if that message is
        /// in the open room. An isGroup of 1 means a group; every other value takes the one-to-one
        /// branch. The group branch also requires Relation 1, while the one-to-one branch checks
        /// only the room ID.
        /// </summary>
        void MainChatViewModel_OnThumbDownloaded(int isGroup, long chatroomId, long messageId)
        {
            if (isGroup == 1)
            {
                if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.Relation == 1 && lastRoom.GroupInfo.ID == chatroomId)
                {
                    LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                    {
                        try
                        {
                            if (lastRoom != null && lastRoom.GroupInfo != null && lastRoom.GroupInfo.Relation == 1 && lastRoom.GroupInfo.ID == chatroomId)
                            {
                                // A foreach with an explicit element type casts each item, so an
                                // item in Messages that is not a GroupMessage throws
                                // InvalidCastException, which the catch below swallows. The loop
                                // stops at the first message whose ID matches, so only one message
                                // is refreshed.
                                foreach (GroupMessage message in Messages)
                                {
                                    if (message.ID == messageId)
                                    {
                                        message.RefreshImageThumb();
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    });
                }
            }
            else
            {
                // Matches on ChatRoom.ID alone; the test is repeated inside the delegate in case
                // the room changes before it runs.
                if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.ID == chatroomId)
                {
                    LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                    {
                        try
                        {
                            if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.ID == chatroomId)
                            {
                                // Same cast-and-stop pattern as the group branch, here with
                                // Message items; a non-Message item ends the loop through the
                                // swallowed exception.
                                foreach (Message message in Messages)
                                {
                                    if (message.ID == messageId)
                                    {
                                        message.RefreshImageThumb();
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    });
                }
            }
        }
    }
}
