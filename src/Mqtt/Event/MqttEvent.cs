/*
 * Acts as the application-wide event hub. Callers get one shared instance through GetInstance,
 * call its Dispatch methods, and subscribers receive the matching C# events. Most Dispatch methods
 * raise their event at once on the caller's thread. Announcement, message, delete, last-message
 * refresh, read, photo, alive and portrait notifications are different: they are wrapped in
 * EventData objects, appended under dispatchEventLock to a pending list, and handed each second as
 * a batch to a thread-pool worker that raises them in arrival order. Message-arrival,
 * contact-refresh, chatroom-change, group-title and thumbnail notifications are merged under
 * eventLock into flags and collections, which a 2.5-second timer on the WPF dispatcher flushes as
 * one event per kind.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows.Threading;

namespace LorraRex.Mqtt.Event
{
    class MqttEvent
    {
        /// <summary>
        /// Tags each queued EventData so DispatchEventTimer_Tick knows which event to raise and how
        /// to cast its data. Every member currently has a case in that switch. A new member without
        /// a case would be taken off the list and dropped without any event or log entry.
        /// </summary>
        public enum DispatchEventType
        {
            DispatchNewAnnounce,
            DispatchNewMessage,
            DispatchMessageChange,
            DipatchMessageDelete,
            DipatchGroupMessageDelete,
            DipatchRefreshLastMessage,
            DipatchRefreshGroupLastMessage,
            DispatchNewGroupMessage,
            DispatchGroupMessageChange,
            DispatchPhotoChange,
            DipatchAliveChange,
            DispatchPortraitChange,
            DispatchSelfGroupMessageRead,
            DispatchGroupMessageRead,
            DispatchMessageRead,
            DispatchSelfMessageRead,
        }

        /// <summary>
        /// Passed through many events as the from argument so a subscriber can tell which screen or
        /// component raised a change. None together with MqttContactChangeType.Refresh is the one
        /// combination that DispatchContactChange merges into the timed refresh instead of raising
        /// at once.
        /// </summary>
        public enum MqttEventFrom
        {
            None = -1,
            Main = 0,
            MainChat = 1,
            MainMenu = 2,
            KanbanBoard = 3,
            KanbanCard = 4,
            ChatromSetting = 5,
            GroupSetting = 6,
            ContactCard = 7,
            Album = 8,
            PhotoDialog = 9,
            SafeBox = 10,
            App = 11,
            GroupCard = 12,
            Announce = 13,
            GetMessageManager = 98,
            Server = 99,
        }

        /// <summary>
        /// Kind of contact change carried by OnContactChange. Refresh is the value sent when
        /// EventTimer_Tick flushes the merged refresh, and that flush always passes null for both
        /// extra parameters.
        /// </summary>
        public enum MqttContactChangeType
        {
            Refresh = 0,
            Friend = 1,
            Favorite = 2,
            Remark = 3,
            NickName = 4,
            Tag = 5,
        }

        /// <summary>
        /// Action code shared by OnAlbumAction, OnGroupChange, OnToastNotiAction and
        /// OnCreateNewItem. This class forwards it unchanged and never branches on it.
        /// </summary>
        public enum MqttActionType
        {
            DeletePhoto = 0,
            DeleteAlbum = 1,
            SetCover = 2,
            DisbandTime = 3,
            ChangeMe = 4,
            GoChat = 5,
            GoChatReminder = 6,
            OpenPost = 7,
            NewSubGroup = 8,
            ChangeGroupTitle = 9
        }

        /// <summary>
        /// Carried by OnCardDataChange and OnCardChangeBoardOrArchive to say which part of a card
        /// changed. The accompanying data argument is passed through as a plain object, so
        /// subscribers must cast it themselves.
        /// </summary>
        public enum MqttCardChangeType
        {
            Title = 0,
            Content = 1,
            File = 2,
            Expire = 3,
            CoverObject = 4,
            Delegate = 5,
            Tag = 6,
            AddOrRemoveCheckList = 7,
            CheckCheckList = 8,
            Board = 9,
            Archive = 10,
            Unarchive = 11,
            NewBoard = 12,
            CopyCard = 13,
        }

        // Types of an is-typing event (DispatchIsTyping).
        public const string EVENT_TYPING = "typing";
        /// <summary>
        /// This class never reads these strings itself. They exist so that callers of
        /// DispatchIsTyping and subscribers of OnIsTyping can agree on the type argument, which is
        /// forwarded without any check.
        /// </summary>
        public const string EVENT_ISTYPING_FROM_SERVER = "isTyping";
        public const string EVENT_GROUP_ISTYPING_FROM_SERVER = "groupIsTyping";
        // The name in DispatchDeletedChatroom that cleans every chat (as SyncManager names it).
        public const string EVENT_CHATROOM_CLEAN_BROADCAST = LorraRex.Util.Common.CHATROOM_PREFIX_BASE;

        /// <summary>
        /// Set by the first GetInstance call and never replaced afterwards, so every dispatcher and
        /// subscriber shares one set of queues, flags and timers.
        /// </summary>
        private static MqttEvent instance;
        public delegate void PortraitChange();

        /// <summary>
        /// Raised on a thread-pool worker when a queued DispatchPortraitChange is flushed. Calls
        /// are not merged, so three calls within one second lead to three invocations.
        /// </summary>
        public event PortraitChange OnPortraitChange;

        public delegate void DataSyncHandler(bool isSync);
        public event DataSyncHandler OnDataSync;

        /// <summary>
        /// Used by the queued announcement path. The announcement travels in the generic data slot
        /// of a MessageEventData and is cast back to Announce when flushed.
        /// </summary>
        public delegate void AnnounceChangeHandler(String account, Announce announce);

        public event AnnounceChangeHandler OnNewAnnounce;

        public delegate void MessageChangeHandler(string account, Message message);

        /// <summary>
        /// Can be raised from two places: a thread-pool worker when DispatchNewMessage is flushed,
        /// or the caller's own thread through DispatchNewMessageImmediately. Handlers therefore
        /// must not assume they always run on one particular thread.
        /// </summary>
        public event MessageChangeHandler OnNewMessage;

        /// <summary>
        /// Like OnNewMessage, this can be raised from the queued worker (DispatchMessageChange) or
        /// synchronously on the caller's thread (DispatchMessageChangeImmediately).
        /// </summary>
        public event MessageChangeHandler OnMessageChange;

        public delegate void GroupMessageChangeHandler(long groupId, GroupMessage message, bool needRefreshMenu);

        /// <summary>
        /// Queued calls pass along the needRefreshMenu value given to DispatchGroupMessageChange,
        /// which defaults to false. DispatchGroupMessageChangeImmediately always passes true and
        /// runs on the caller's thread.
        /// </summary>
        public event GroupMessageChangeHandler OnGroupMessageChange;

        public delegate void NewGroupMessageHandler(long groupId, GroupMessage message);

        /// <summary>
        /// Raised either from the worker through DispatchNewGroupMessage or synchronously through
        /// DispatchNewGroupMessageImmediately.
        /// </summary>
        public event NewGroupMessageHandler OnNewGroupMessage;

        public delegate void BroadcastMessageChangeHandler(long tagId, BroadcastMessage message);

        public event BroadcastMessageChangeHandler OnBroadcastMessageChange;

        public delegate void MessageArrivedHandler(List<CompoundChatRoom> compoundChatRooms, bool flashIcon);

        /// <summary>
        /// Raised on the dispatcher thread at most once per 2.5-second tick, with every room
        /// collected since the previous tick, in arrival order and with duplicates kept. Handlers
        /// run while eventLock is held, so other threads calling DispatchMessageArrived,
        /// DispatchTitleChange, DispatchThumbLoaded, DispatchChatroomChange or the refresh path of
        /// DispatchContactChange wait until the handlers return.
        /// </summary>
        public event MessageArrivedHandler OnMessageArrived;

        public delegate void GroupTitleChangeHandler(Dictionary<long, String> titleMap);

        /// <summary>
        /// Each flush hands over a new dictionary holding only the latest title for each group
        /// changed since the last tick. A handler may keep or modify it, because the internal map
        /// is a separate object that is cleared on its own.
        /// </summary>
        public event GroupTitleChangeHandler OnGroupTitleChanged;

        public delegate void ContactChangeHandler(MqttEventFrom from, MqttContactChangeType type, object param1, object param2);

        /// <summary>
        /// Arrives in two ways. A merged refresh comes on the dispatcher thread with (None,
        /// Refresh, null, null). Any other combination is raised immediately on the thread that
        /// called DispatchContactChange, with its own parameters.
        /// </summary>
        public event ContactChangeHandler OnContactChange;

        public delegate void UserAliveChangeHandler(string account, String displayName);
        /// <summary>
        /// Queued. The second argument is the display name that DipatchAliveChange stored in the
        /// data slot, cast back to string.
        /// </summary>
        public event UserAliveChangeHandler OnUserAliveChanged;

        public delegate void LogoutHandler();

        public event LogoutHandler OnLogout;

        public delegate void TimeoutHandler();
        public event TimeoutHandler OnTimeout;

        public delegate void PermissionDenyHandler();
        public event PermissionDenyHandler OnPermissionDeny;

        public delegate void MessageReadHandler(string account, long time);

        /// <summary>
        /// Queued through DispatchMessageRead. The time is the readTime stored as a boxed long and
        /// unboxed during the flush.
        /// </summary>
        public event MessageReadHandler OnMessageRead;

        /// <summary>
        /// Queued through DispatchSelfMessageRead and shaped the same as OnMessageRead, with the
        /// account taken from the receiver argument.
        /// </summary>
        public event MessageReadHandler OnSelfMessageRead;

        public delegate void SelfGroupMessageReadHandler(long groupId, long readTime);

        /// <summary>
        /// Queued through DispatchSelfGroupMessageRead and raised on the worker thread.
        /// </summary>
        public event SelfGroupMessageReadHandler OnSelfGroupMessageRead;

        public delegate void GroupMessageReadHandler(String messageFrom, long groupId, long readTime);

        /// <summary>
        /// Queued through DispatchGroupMessageRead. messageFrom comes from a separate field on
        /// GroupMessageEventData, not from the data slot.
        /// </summary>
        public event GroupMessageReadHandler OnGroupMessageRead;

        public delegate void UserPhotoChangeHandler(string account, string photokey, bool isGroup, bool isBackgroundKey);
        /// <summary>
        /// Queued through DipatchPhotoChange. The photo key travels in the data slot, and the two
        /// flags travel in their own fields.
        /// </summary>
        public event UserPhotoChangeHandler OnUserPhotoChanged;

        public delegate void MessageDeleteHandler(string account, long msgID);
        /// <summary>
        /// Single deletes are queued, while OnMessageDeleteAll below is raised immediately. A
        /// delete-all can therefore reach subscribers before single deletes that are still waiting
        /// in the queue.
        /// </summary>
        public event MessageDeleteHandler OnMessageDelete;
        public delegate void MessageDeleteAllHandler(string account);
        public event MessageDeleteAllHandler OnMessageDeleteAll;

        public delegate void OnExtendGroupMessageListHandler(long groupId);

        public event OnExtendGroupMessageListHandler OnExtendGroupMessageList;

        public delegate void GroupMessageDeleteHandler(long groupId, long msgID);

        /// <summary>
        /// Queued group counterpart of OnMessageDelete. OnGroupMessageDeleteAll below is raised
        /// immediately instead.
        /// </summary>
        public event GroupMessageDeleteHandler OnGroupMessageDelete;

        public delegate void GroupMessageDeleteAllHandler(long groupId);

        public event GroupMessageDeleteAllHandler OnGroupMessageDeleteAll;

        public delegate void RefreshLastMessageHandler(string account);
        /// <summary>
        /// Queued. Only the account is delivered, because the data slot is null for this event.
        /// </summary>
        public event RefreshLastMessageHandler OnRefreshLastMessage;

        public delegate void RefreshGroupLastMessageHandler(long groupId);

        /// <summary>
        /// Queued. Only the group id is delivered, because the data slot is null for this event.
        /// </summary>
        public event RefreshGroupLastMessageHandler OnRefreshGroupLastMessage;

        /// <summary>
        /// Flush timer for the merged notifications. It ticks on the WPF application's dispatcher
        /// at Background priority, so EventTimer_Tick and the handlers it raises run on that
        /// thread. The 2.5 s interval is a minimum, since background ticks wait behind
        /// higher-priority dispatcher work. The timer is built in a field initializer, so creating
        /// the instance needs System.Windows.Application.Current to be set.
        /// </summary>
        private DispatcherTimer eventTimer = new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher) { Interval = TimeSpan.FromSeconds(2.5) };

        public delegate void ChangLanguageHandler();
        public event ChangLanguageHandler OnChangeLanguage;

        public delegate void SendLogHandler();
        public event SendLogHandler OnSendLog;

        public delegate void SendScheduleHandler(int status, long taskTime, Schedule schedule, long chatroomId);
        public event SendScheduleHandler OnSendSchedule;

        public delegate void CreateNewPostHandler(string roomId, bool sendMessage, string postMessage);

        public event CreateNewPostHandler OnCreateNewPost;

        public delegate void EditPostHandler(string roomId, long noteId);

        public event EditPostHandler OnEditPost;

        public delegate void PostLikeCountHandler(string roomId, long noteId, int likeCount);

        public event PostLikeCountHandler OnPostLikeCount;

        public delegate void PostRefreshHandler(string roomId);

        public event PostRefreshHandler OnPostRefresh;

        public delegate void SendNewCommentHandler(string newCommentMessage, object receiverObject);

        public event SendNewCommentHandler OnSendNewComment;

        // share post to friend or group
        public delegate void SharePostHandler(string sharePostMsg, object receiverObject);
        public event SharePostHandler OnSharePost;

        public delegate void DeletedChatroom(Dictionary<String, Int64> deletedChatroomMap);
        public event DeletedChatroom OnDeletedChatroom;

        public delegate void DeletedMessage(List<long> globalIds);
        public event DeletedMessage OnDeletedMessage;

        public delegate void StickerDownloaded(string productId, string stickerId);
        public event StickerDownloaded OnStickerDownloaded;

        public delegate void EmojiDownloaded(int value);
        public event EmojiDownloaded OnEmojiDownloaded;

        public delegate void IsTypingHandler(long from, string type, long target, string targetUserName);

        public event IsTypingHandler OnIsTyping;

        public delegate void TagChangeHandler(MqttEventFrom from, TagData tagData, object data, bool add);

        public event TagChangeHandler OnTagChange;

        public delegate void ThumbLoadedHandler(List<string> imagePathMap);

        /// <summary>
        /// Each flush delivers a new list of distinct paths, in the order they were first reported
        /// since the previous tick.
        /// </summary>
        public event ThumbLoadedHandler OnThumbLoaded;

        public delegate void KanbanReadTimeChanged(String roomId);

        public event KanbanReadTimeChanged OnKanbanReadTimeChanged;

        public delegate void ContactBlockChangeHandler(string accountName);

        public event ContactBlockChangeHandler OnContactBlockChange;

        public delegate void KanbanFavoriteChangeHandler(string roomId, bool favorite, bool isFromMe);

        public event KanbanFavoriteChangeHandler OnKanbanFavoriteChange;

        public delegate void ChatroomChangeHandler();

        /// <summary>
        /// Carries no arguments. Any number of DispatchChatroomChange calls within one interval
        /// produce a single invocation on the dispatcher thread.
        /// </summary>
        public event ChatroomChangeHandler OnChatroomChange;

        public delegate void AnonymousMemberChangeHandler(long groupId);

        public event AnonymousMemberChangeHandler OnAnonymousMemberChange;

        public delegate void CardDataChangeHandler(string roomId, long boardId, long cardId, long lastLogTime, MqttEventFrom from, MqttCardChangeType changeType, object data);
        public event CardDataChangeHandler OnCardDataChange;

        public delegate void CardChangeBoardOrArchiveHandler(string roomId, long boardId, long cardId, long lastLogTime, MqttEventFrom from, MqttCardChangeType changeType, object data);
        public event CardChangeBoardOrArchiveHandler OnCardChangeBoardOrArchive;

        public delegate void ChatroomFunctionControlHandler(long groupId);
        public event ChatroomFunctionControlHandler OnChatroomFunctionControl;

        public delegate void KanbanChangedHandler(long kanbanId, long boardId, long cardId, long serverTime, int remoteControlType, JsonObject payloadObject);
        public event KanbanChangedHandler OnKanbanChanged;

        public delegate void KanbanReadLogHandler(long kanbanId, long readTime);
        public event KanbanReadLogHandler OnKanbanReadLog;

        public delegate void RemoveMomentHandler(MomentData momentData);
        public event RemoveMomentHandler OnRemoveMoment;

        public delegate void InputTextChangedHandler(int isGroup, long chatroomId);
        public event InputTextChangedHandler OnInputTextChanged;

        public delegate void ChatRoomLoadedHandler(	int isGroup, long chatroomId);
        public event ChatRoomLoadedHandler OnChatRoomLoaded;

        public delegate void ThumbDownloadedHandler(int isGroup, long chatroomId, long messageId);
        public event ThumbDownloadedHandler OnThumbDownloaded;

        public delegate void CountryChangedHandler();
        public event CountryChangedHandler OnCountryChanged;

        public delegate void GetMessageFinishHandler();
        public event GetMessageFinishHandler OnGetMessageFinish;

        public delegate void KanbanBoardArchiveAllHandler(string roomId, long boardId);
        public event KanbanBoardArchiveAllHandler OnKanbanBoardArchiveAll;

        public delegate void KanbanCardCreatedHandler(long kanbanId, long boardId);
        public event KanbanCardCreatedHandler OnKanbanCardCreated;

        public delegate void PostImageDownloadedHandler(long noteId);
        public event PostImageDownloadedHandler OnPostImageDownloaded;

        public delegate void SetSelfBGHandler(long groupId, string accountName, string bgPath);
        public event SetSelfBGHandler OnSetSelfBG;

        public delegate void ReloadMessagesHandler(long chatroomId, bool isGroup);
        public event ReloadMessagesHandler OnReloadMessages;

        public delegate void SendDuedateChangeHandler(bool isGroup, long groupId, string accountName);
        public event SendDuedateChangeHandler OnSendDuedateChange;

        public delegate void ShowMeHandler();

        public event ShowMeHandler OnShowMe;

        public delegate void ShowMomentHandler(Object contactObj);

        public event ShowMomentHandler OnShowMoment;

        public delegate void ShowSaveBoxHandler();

        public event ShowSaveBoxHandler OnShowSaveBox;

        public delegate void ShowKanbanHandler();

        /// <summary>
        /// Raised by both DispatchShowKanban overloads, with no arguments in either case.
        /// </summary>
        public event ShowKanbanHandler OnShowKanban;

        public delegate void RefreshScheduleCountHandler(CompoundChatRoom room, int count, Reminder reminder);
        public event RefreshScheduleCountHandler OnRefreshScheduleCount;

        public delegate void NickNameChangeHandler(MqttEventFrom from, Contact contact);

        public event NickNameChangeHandler OnNickNameChange;

        public delegate void RemarkChangeHandler(MqttEventFrom from, Contact contact);

        public event RemarkChangeHandler OnRemarkChange;

        public delegate void LeaveGroupHandler(GroupInfo groupInfo, bool canGetChatrooms);

        public event LeaveGroupHandler OnLeaveGroup;

        public delegate void CreateTagOrRefreshTagHandler(MqttEventFrom from, TagData tagData);
        public event CreateTagOrRefreshTagHandler OnCreateTagOrRefreshTag;

        public delegate void DeleteBroadcastTagHandler(long tagId);

        public event DeleteBroadcastTagHandler OnDeleteBroadcastTag;

        public delegate void DoLogoutHandler();

        public event DoLogoutHandler OnDoLogout;

        public delegate void GroupRelationChange(long groupId);

        public event GroupRelationChange OnGroupRelationChange;

        public delegate void HasNewLastVerHandler();

        public event HasNewLastVerHandler OnHasNewLastVer;

        public delegate void ChangeBanStatusHandler(long groupId, string accountName, bool ban, List<Contact> accountList = null);

        public event ChangeBanStatusHandler OnChangeBanStatus;

        public delegate void ChangeGroupPosHandler(long groupId, string accountName, int pos, string fromAccount);

        public event ChangeGroupPosHandler OnChangeGroupPos;

        public delegate void FinishDeleteRoomsHandler(bool done);

        public event FinishDeleteRoomsHandler OnFinishDeleteRooms;

        public delegate void ShowAnime(Type type, String msg, String indentify = "");

        public event ShowAnime OnShowAnime;

        public delegate void AlbumAction(MqttEventFrom from, MqttActionType action, String identify, object value = null);

        public event AlbumAction OnAlbumAction;

        public delegate void ReceiveFeedback(long feedbackGlobalId, bool isGroup, String feedbackRecord, String owner, int feedbackValue);

        public event ReceiveFeedback OnReceiveFeedback;

        public delegate void GroupChangeHandler(MqttEventFrom from, MqttActionType action, long groupId);

        public event GroupChangeHandler OnGroupChange;

        public delegate void ForwardFinishHandler(MqttEventFrom requestFrom, bool status);

        public event ForwardFinishHandler OnForwardFinish;

        public delegate void ToastNotiActionHandler(MqttEventFrom from, MqttActionType action, Dictionary<String, String> args);

        public event ToastNotiActionHandler OnToastNotiAction;

        public delegate void NewIncomingCallHandler(String roomId);
        public event NewIncomingCallHandler OnNewIncomingCall;

        public delegate void SignalingMessageHandler(String type, String roomId, String calleeDeviceUuid);
        public event SignalingMessageHandler OnSignalingMessage;

        public delegate void MemberListChangeHandler(long groupId);
        public event MemberListChangeHandler OnMemberListChange;

        public delegate void CreateNewItemHandler(MqttEventFrom from, MqttActionType action, object newItem);
        public event CreateNewItemHandler OnCreateNewItem;

        public delegate void UserJoinedHandler(long groupId);
        public event UserJoinedHandler OnUserJoined;

        public delegate void GroupCallWebSocketEventHandler(string payloadJson);
        public event GroupCallWebSocketEventHandler OnGroupCallWebSocketEvent;

        /// <summary>
        /// Private, so GetInstance is the only way to build the hub. Field initializers run before
        /// this body, including the one for dispatchEventTimer declared below, so both timers exist
        /// when their Tick handlers are attached. Each timer starts at once, so batching begins as
        /// soon as the first GetInstance call returns.
        /// </summary>
        private MqttEvent()
        {
            eventTimer.Tick += EventTimer_Tick;
            eventTimer.Start();
            dispatchEventTimer.Tick += DispatchEventTimer_Tick;
            dispatchEventTimer.Start();
        }

        /// <summary>
        /// Drains the queued EventData list once per second, also on the application dispatcher at
        /// Background priority. Only the hand-off happens on that thread; the handlers themselves
        /// run on a thread-pool worker.
        /// </summary>
        private DispatcherTimer dispatchEventTimer = new DispatcherTimer(DispatcherPriority.Background, System.Windows.Application.Current.Dispatcher) { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Guards messageArriveEvents, flashIcon, contactChange, chatroomChange, titleMap,
        /// titleChange, imagePathMap and imageLoaded. Producers on any thread and EventTimer_Tick
        /// on the dispatcher all take this lock.
        /// </summary>
        private object eventLock = new object();
        /// <summary>
        /// Guards only dipatchEventMap. It is released before queued handlers run, so those
        /// handlers can enqueue further events without blocking.
        /// </summary>
        private object dispatchEventLock = new object();
        /// <summary>
        /// Latest pending title per group id. A second change for the same group within one
        /// interval overwrites the first.
        /// </summary>
        private Dictionary<long, String> titleMap = new Dictionary<long, String>();
        /// <summary>
        /// Pending thumbnail paths without duplicates, kept in the order each path was first
        /// reported.
        /// </summary>
        private List<String> imagePathMap = new List<string>();
        /// <summary>
        /// Rooms reported by DispatchMessageArrived since the last flush. Every call appends, even
        /// when the same room is reported again.
        /// </summary>
        private List<CompoundChatRoom> messageArriveEvents = new List<CompoundChatRoom>();
        /// <summary>
        /// Ordered list of queued events. DispatchEventTimer_Tick takes its whole content in one
        /// step and leaves it empty.
        /// </summary>
        private List<Event.Data.EventData> dipatchEventMap = new List<Event.Data.EventData>();
        /// <summary>
        /// The OR of every flashIcon argument since the last flush. For example, calls with false,
        /// true and false give one OnMessageArrived carrying three rooms and flashIcon true, after
        /// which the field goes back to false.
        /// </summary>
        private bool flashIcon = false;
        /// <summary>
        /// Set by the (None, Refresh) path of DispatchContactChange and cleared after the merged
        /// OnContactChange is raised.
        /// </summary>
        private bool contactChange = false;
        /// <summary>
        /// Tells EventTimer_Tick that titleMap has entries to hand over. It is set on every
        /// DispatchTitleChange call.
        /// </summary>
        private bool titleChange = false;
        /// <summary>
        /// Set by every DispatchThumbLoaded call, including calls whose path was already pending.
        /// </summary>
        private bool imageLoaded = false;
        /// <summary>
        /// True from the moment a batch is handed to the thread pool until the worker finishes it.
        /// While it is set, ticks return at once and new events simply accumulate. As a result only
        /// one batch is processed at a time, and batches never overlap or change order.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Set by DispatchChatroomChange and cleared after OnChatroomChange is raised.
        /// </summary>
        private bool chatroomChange = false;

        /// <summary>
        /// Runs on the dispatcher every second. If no batch is in progress and events are waiting,
        /// it copies the pending list, empties it under dispatchEventLock, and queues one
        /// thread-pool work item that raises each event in the copied order. The lock is released
        /// as soon as the work item is queued, so Dispatch methods called from inside handlers add
        /// to the next batch, not the one being processed.
        /// </summary>
        private void DispatchEventTimer_Tick(object? sender, EventArgs e)
        {
            // While the previous batch is still running on the worker, this tick does nothing.
            // Pending events stay in dipatchEventMap and are picked up by the first tick after the
            // worker clears isBusy.
            if (isBusy)
            {
                return;
            }
            else
            {
                lock (dispatchEventLock)
                {
                    // An empty list leaves isBusy false and queues no work.
                    if (dipatchEventMap.Count > 0)
                    {
                        isBusy = true;
                        // Copying and then clearing inside the same lock takes every event exactly
                        // once. An event added before this point goes into this batch, and one
                        // added after it goes into the next.
                        List<Event.Data.EventData> eventList = new List<Event.Data.EventData>(dipatchEventMap);
                        dipatchEventMap.Clear();
                        // From here on the handlers run on a pool thread, not on the dispatcher
                        // thread. Subscribers that touch WPF objects have to marshal back to the
                        // dispatcher themselves.
                        System.Threading.ThreadPool.QueueUserWorkItem(o =>
                        {
                            foreach (var item in eventList)
                            {

                                Event.Data.MessageEventData messageEventData;
                                Event.Data.GroupMessageEventData groupMessageEventData;
                                // Each case casts item.data to the class its enqueuing method
                                // created: MessageEventData for account-keyed events and
                                // GroupMessageEventData for group-keyed ones. It then casts
                                // getData() to the payload type that method stored.
                                try
                                {
                                switch (item.EventType)
                                {
                                    case DispatchEventType.DispatchNewAnnounce:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        OnNewAnnounce?.Invoke(messageEventData.getAccount(), (Announce)messageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchNewMessage:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        OnNewMessage?.Invoke(messageEventData.getAccount(), (Message)messageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchMessageChange:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        OnMessageChange?.Invoke(messageEventData.getAccount(), (Message)messageEventData.getData());
                                        break;
                                    case DispatchEventType.DipatchMessageDelete:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        // (long) unboxes the msgID stored by DipatchMessageDelete.
                                        // The stored object must be a boxed long exactly, because
                                        // unboxing does not convert from other numeric types.
                                        OnMessageDelete?.Invoke(messageEventData.getAccount(), (long)messageEventData.getData());
                                        break;
                                    case DispatchEventType.DipatchGroupMessageDelete:
                                        groupMessageEventData = (Event.Data.GroupMessageEventData)item.data;
                                        OnGroupMessageDelete?.Invoke(groupMessageEventData.getGroupId(), (long)groupMessageEventData.getData());
                                        break;
                                    case DispatchEventType.DipatchRefreshLastMessage:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        OnRefreshLastMessage?.Invoke(messageEventData.getAccount());
                                        break;
                                    case DispatchEventType.DipatchRefreshGroupLastMessage:
                                        groupMessageEventData = (Event.Data.GroupMessageEventData)item.data;
                                        OnRefreshGroupLastMessage?.Invoke(groupMessageEventData.getGroupId());
                                        break;
                                    case DispatchEventType.DispatchNewGroupMessage:
                                        groupMessageEventData = (Event.Data.GroupMessageEventData)item.data;
                                        OnNewGroupMessage?.Invoke(groupMessageEventData.getGroupId(), (GroupMessage)groupMessageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchGroupMessageChange:
                                        groupMessageEventData = (Event.Data.GroupMessageEventData)item.data;
                                        // The third argument is read from the needRefreshMenu
                                        // field that DispatchGroupMessageChange copied onto the
                                        // event data.
                                        OnGroupMessageChange?.Invoke(groupMessageEventData.getGroupId(), (GroupMessage)groupMessageEventData.getData(), groupMessageEventData.needRefreshMenu);
                                        break;
                                    case DispatchEventType.DispatchPhotoChange:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        // Photo events reuse MessageEventData. The data slot holds
                                        // the photo key string, and isGroup and isBackgroundKey
                                        // come from the fields set by DipatchPhotoChange.
                                        OnUserPhotoChanged?.Invoke(messageEventData.getAccount(), (string)messageEventData.getData(), messageEventData.isGroup, messageEventData.isBackgroundKey);
                                        break;
                                    case DispatchEventType.DipatchAliveChange:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        // For alive changes the data slot holds a display name,
                                        // not a message.
                                        OnUserAliveChanged?.Invoke(messageEventData.getAccount(), (string)messageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchPortraitChange:
                                        // Portrait events are queued with null data and carry no
                                        // arguments, which is why this case never touches
                                        // item.data.
                                        OnPortraitChange?.Invoke();
                                        break;
                                    case DispatchEventType.DispatchSelfGroupMessageRead:
                                        groupMessageEventData = (Event.Data.GroupMessageEventData)item.data;
                                        OnSelfGroupMessageRead?.Invoke(groupMessageEventData.getGroupId(), (long)groupMessageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchGroupMessageRead:
                                        groupMessageEventData = (Event.Data.GroupMessageEventData)item.data;
                                        // messageFrom is the extra field set by
                                        // DispatchGroupMessageRead. getData() holds readTime as a
                                        // boxed long.
                                        OnGroupMessageRead?.Invoke(groupMessageEventData.messageFrom, groupMessageEventData.getGroupId(), (long)groupMessageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchMessageRead:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        OnMessageRead?.Invoke(messageEventData.getAccount(), (long)messageEventData.getData());
                                        break;
                                    case DispatchEventType.DispatchSelfMessageRead:
                                        messageEventData = (Event.Data.MessageEventData)item.data;
                                        OnSelfMessageRead?.Invoke(messageEventData.getAccount(), (long)messageEventData.getData());
                                        break;
                                }
                                }
                                catch (Exception ex)
                                {
                                    // Only the exception message is written, at debug level. The
                                    // event is not retried, and the remaining events of the batch
                                    // continue.
                                    LogUtil.GetInstance().Debug(typeof(MqttEvent), "dispatch event error: " + ex.Message);
                                }
                            }
                            // This reset runs after the whole loop completes. If a handler or a
                            // cast throws, only that event is skipped and the loop goes on, so
                            // this line is still reached.
                            isBusy = false;
                        });

                    }
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher every 2.5 seconds. It flushes each merged kind that has pending
        /// state, in this fixed order: message arrivals, contact refresh, chatroom change, group
        /// titles, thumbnails. The whole flush, handlers included, runs inside eventLock.
        /// </summary>
        private void EventTimer_Tick(object? sender, EventArgs e)
        {
            lock (eventLock)
            {
                if (messageArriveEvents.Count > 0)
                {
                    // The handler receives a copy, so clearing the shared list afterwards does not
                    // empty the collection it was given.
                    List<CompoundChatRoom> compoundChatRooms = new List<CompoundChatRoom>(messageArriveEvents);
                    OnMessageArrived?.Invoke(compoundChatRooms, flashIcon);
                    // flashIcon and the room list are reset only after the handler has returned.
                    flashIcon = false;
                    messageArriveEvents.Clear();
                }
                if (contactChange)
                {
                    // The merged refresh carries no details. However many refresh requests were
                    // merged, from is None, type is Refresh and both parameters are null.
                    OnContactChange?.Invoke(MqttEventFrom.None, MqttContactChangeType.Refresh, null, null);
                    contactChange = false;
                }
                if (chatroomChange)
                {
                    OnChatroomChange?.Invoke();
                    chatroomChange = false;
                }
                if (titleChange)
                {
                    // Here the map is copied and cleared, and the flag reset, before the handler
                    // runs. The lock is re-entrant on the same thread, so a title change raised
                    // from within the handler starts a new batch for the next tick.
                    Dictionary<Int64, String> titleMapClone = new Dictionary<long, string>(titleMap);
                    titleMap.Clear();
                    titleChange = false;
                    OnGroupTitleChanged?.Invoke(titleMapClone);
                }
                if (imageLoaded)
                {
                    // Thumbnails follow the same copy, clear and reset order as titles, so paths
                    // reported from inside the handler are delivered on the next tick.
                    var clone = new List<String>(imagePathMap);
                    imagePathMap.Clear();
                    imageLoaded = false;
                    OnThumbLoaded?.Invoke(clone);
                }
            }
        }

        /// <summary>
        /// The first call constructs the instance, which builds both timers on the application
        /// dispatcher and starts them. Later calls return that same object.
        /// </summary>
        public static MqttEvent GetInstance()
        {
            if (instance == null)
            {
                instance = new MqttEvent();
            }
            return instance;
        }

        /// <summary>
        /// Stopping and starting each timer restarts its countdown, so the next ticks come one full
        /// interval (2.5 s and 1 s) after this call, and a stopped timer runs again. Pending lists
        /// and flags are kept and flushed by those later ticks.
        /// </summary>
        public void CheckTimer()
        {
            eventTimer.Stop();
            eventTimer.Start();
            dispatchEventTimer.Stop();
            dispatchEventTimer.Start();
        }

        public void DispatchChangeLanguage()
        {
            OnChangeLanguage?.Invoke();
        }

        public void DispatchSendLog()
        {
            OnSendLog?.Invoke();
        }

        /// <summary>
        /// If the caller omits them, subscribers receive null for the schedule and -1 for the
        /// chatroom id. Like the post and comment methods that follow, this raises its event
        /// synchronously on the caller's thread and does nothing when no handler is attached.
        /// </summary>
        public void DispatchSendSchedule(int status, long taskTime, Schedule scheduleDetail = null, long chatroomId = -1)
        {
            OnSendSchedule?.Invoke(status, taskTime, scheduleDetail, chatroomId);
        }

        public void DispatchSharePost(string sharePostMsg, object receiverObject)
        {
            OnSharePost?.Invoke(sharePostMsg, receiverObject);
        }

        public void DispatchSendNewComment(string newCommentMessage, object receiverObject)
        {
            OnSendNewComment?.Invoke(newCommentMessage, receiverObject);
        }

        /// <summary>
        /// An omitted postMessage reaches subscribers as an empty string, not null.
        /// </summary>
        public void DispatchCreateNewPost(string roomId, bool sendMessage, string postMessage = "")
        {
            OnCreateNewPost?.Invoke(roomId, sendMessage, postMessage);
        }

        public void DispatchEditPost(string roomId, long noteId)
        {
            OnEditPost?.Invoke(roomId, noteId);
        }

        public void DispatchPostLikeCount(string roomId, long noteId, int likeCount)
        {
            OnPostLikeCount?.Invoke(roomId, noteId, likeCount);
        }

        public void DispatchPostRefresh(string roomId)
        {
            OnPostRefresh?.Invoke(roomId);
        }

        public void DisparchDataSync()
        {
        }

        /// <summary>
        /// Queues the announcement instead of raising the event. The account and announcement are
        /// wrapped in a MessageEventData, tagged DispatchNewAnnounce and appended to
        /// dipatchEventMap. OnNewAnnounce then fires on a worker within about a second, or later if
        /// a batch is still running.
        /// </summary>
        public void DispatchNewAnnounce(String account, Announce announce)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, announce);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchNewAnnounce;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Queued counterpart of DispatchNewMessageImmediately. Two calls in the same second, such
        /// as a new message followed by its deletion through DipatchMessageDelete, reach
        /// subscribers in that same order, because both pass through the one list and one worker.
        /// </summary>
        public void DispatchNewMessage(String account, Message message)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, message);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchNewMessage;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Skips the queue: handlers run now, on the caller's thread. They can therefore run before
        /// earlier queued events for the same chat have been flushed.
        /// </summary>
        public void DispatchNewMessageImmediately(String account, Message message)
        {
            OnNewMessage?.Invoke(account, message);
        }

        /// <summary>
        /// Queued with the same MessageEventData shape as a new message; only the DispatchEventType
        /// tag differs.
        /// </summary>
        public void DispatchMessageChange(String account, Message message)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, message);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchMessageChange;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Synchronous variant. It can overtake a DispatchMessageChange for the same message that
        /// is still waiting in the queue.
        /// </summary>
        public void DispatchMessageChangeImmediately(String account, Message message)
        {
            OnMessageChange?.Invoke(account, message);
        }

        /// <summary>
        /// msgID is boxed into the generic data slot and unboxed back to long by the flush.
        /// </summary>
        public void DipatchMessageDelete(String account, long msgID)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, msgID);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DipatchMessageDelete;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Raised immediately on the caller's thread rather than queued.
        /// </summary>
        public void DipatchMessageDeleteAll(String account)
        {
            OnMessageDeleteAll?.Invoke(account);
        }

        public void DipatchExtendGroupMessageList(long groupId)
        {
            OnExtendGroupMessageList?.Invoke(groupId);
        }

        /// <summary>
        /// Queued group delete. The group id goes into GroupMessageEventData and msgID into its
        /// data slot as a boxed long.
        /// </summary>
        public void DipatchGroupMessageDelete(long groupId, long msgID)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.GroupMessageEventData(groupId, msgID);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DipatchGroupMessageDelete;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }

        }

        /// <summary>
        /// Raised immediately, so like DipatchMessageDeleteAll it can overtake queued single
        /// deletes for the same group.
        /// </summary>
        public void DipatchGroupMessageDeleteAll(long groupId)
        {
            OnGroupMessageDeleteAll?.Invoke(groupId);
        }

        /// <summary>
        /// Only the account matters here. The data slot is null, and the flush passes just the
        /// account to OnRefreshLastMessage.
        /// </summary>
        public void DipatchRefreshLastMessage(String account)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, null);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DipatchRefreshLastMessage;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Group variant of the refresh. Data is null, and only the group id reaches
        /// OnRefreshGroupLastMessage.
        /// </summary>
        public void DipatchRefreshGroupLastMessage(long groupId)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.GroupMessageEventData(groupId, null);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DipatchRefreshGroupLastMessage;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Queued. The message travels in the data slot and is cast back to GroupMessage when
        /// flushed.
        /// </summary>
        public void DispatchNewGroupMessage(long groupId, GroupMessage message)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.GroupMessageEventData(groupId, message);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchNewGroupMessage;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Synchronous variant that bypasses the queue and its one-second batching.
        /// </summary>
        public void DispatchNewGroupMessageImmediately(long groupId, GroupMessage message)
        {
            OnNewGroupMessage?.Invoke(groupId, message);
        }

        /// <summary>
        /// The constructor takes only the group id and payload, so needRefreshMenu is set on the
        /// event data afterwards. Unless the caller passes true, the default false is what reaches
        /// OnGroupMessageChange.
        /// </summary>
        public void DispatchGroupMessageChange(long groupId, GroupMessage message, bool needRefreshMenu = false)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.GroupMessageEventData(groupId, message);
                eventData.needRefreshMenu = needRefreshMenu;
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchGroupMessageChange;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Always passes true for needRefreshMenu and runs on the caller's thread.
        /// </summary>
        public void DispatchGroupMessageChangeImmediately(long groupId, GroupMessage message)
        {
            OnGroupMessageChange?.Invoke(groupId, message, true);
        }

        /// <summary>
        /// Broadcast message changes are never queued; subscribers run on the caller's thread.
        /// </summary>
        public void DispatchBroadcastMessageChange(long tagId, BroadcastMessage message)
        {
            OnBroadcastMessageChange?.Invoke(tagId, message);
        }

        /// <summary>
        /// Merges instead of raising. The room is appended and the flag is OR-ed under eventLock,
        /// and the next EventTimer_Tick delivers everything gathered so far in one
        /// OnMessageArrived.
        /// </summary>
        public void DispatchMessageArrived(CompoundChatRoom compoundChatRoom, bool flashIcon)
        {
            lock (eventLock)
            {
                this.flashIcon |= flashIcon;
                this.messageArriveEvents.Add(compoundChatRoom);
            }
        }

        /// <summary>
        /// Last write wins per group. For example, DispatchTitleChange(5, "A") followed by
        /// DispatchTitleChange(5, "B") before the next tick yields one OnGroupTitleChanged with {5:
        /// "B"}.
        /// </summary>
        public void DispatchTitleChange(long groupId, String displayTitle)
        {
            lock (eventLock)
            {
                if (titleMap.ContainsKey(groupId))
                {
                    titleMap[groupId] = displayTitle;
                }
                else
                {
                    titleMap.Add(groupId, displayTitle);
                }
                titleChange = true;
            }
        }

        /// <summary>
        /// Reporting "a.png", "a.png" and "b.png" before a tick gives one OnThumbLoaded with
        /// ["a.png", "b.png"].
        /// </summary>
        public void DispatchThumbLoaded(string path)
        {
            lock (eventLock)
            {
                if (!this.imagePathMap.Contains(path))
                {
                    imagePathMap.Add(path);
                }
                imageLoaded = true;
            }
        }

        /// <summary>
        /// Only the exact pair None and Refresh is merged into the timed flush, and param1 and
        /// param2 are dropped on that path. Any other source or type, including Refresh from a
        /// named source, is raised at once on the caller's thread with its parameters.
        /// </summary>
        public void DispatchContactChange(MqttEventFrom from, MqttContactChangeType type, object param1 = null, object param2 = null)
        {
            if (from == MqttEventFrom.None && type == MqttContactChangeType.Refresh)
            {
                lock (eventLock)
                {
                    contactChange = true;
                }
            }
            else
            {
                OnContactChange?.Invoke(from, type, param1, param2);
            }
        }

        /// <summary>
        /// Any number of calls within one interval collapse into a single OnChatroomChange on the
        /// dispatcher thread.
        /// </summary>
        public void DispatchChatroomChange()
        {
            lock (eventLock)
            {
                chatroomChange = true;
            }
        }

        /// <summary>
        /// The photo key goes into the data slot, and isGroup and isBackgroundKey go into their own
        /// fields, for the flush to pass on. isBackgroundKey defaults to false.
        /// </summary>
        public void DipatchPhotoChange(string account, string photokey, bool isGroup, bool isBackgroundKey = false)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, photokey);
                eventData.isGroup = isGroup;
                eventData.isBackgroundKey = isBackgroundKey;
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchPhotoChange;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// The display name is stored in the generic data slot, which the flush casts back to
        /// string.
        /// </summary>
        public void DipatchAliveChange(String account, string displayName)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(account, displayName);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DipatchAliveChange;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        public void DispatchLogout()
        {
            OnLogout?.Invoke();
        }

        public void DispatchTimeout()
        {
            OnTimeout?.Invoke();
        }

        public void DispatchPermissionDeny()
        {
            OnPermissionDeny?.Invoke();
        }

        /// <summary>
        /// The same dictionary instance is handed to every subscriber; it is not copied.
        /// </summary>
        public void DispatchDeletedChatroom(Dictionary<String, long> deletedChatroomMap)
        {
            OnDeletedChatroom?.Invoke(deletedChatroomMap);
        }

        public void DispatchDeletedMessage(List<long> globalIds)
        {
            OnDeletedMessage?.Invoke(globalIds);
        }

        public void DispatchStickerDownloaded(string productId, string stickerId)
        {
            OnStickerDownloaded?.Invoke(productId, stickerId);
        }

        public void DispatchEmojiDownloaded(int value)
        {
            OnEmojiDownloaded?.Invoke(value);
        }

        /// <summary>
        /// Raised synchronously. The type string is forwarded unchecked; the EVENT_ constants above
        /// are the values this class declares for it.
        /// </summary>
        public void DispatchIsTyping(long from, string type, long target, string targetUserName)
        {
            OnIsTyping?.Invoke(from, type, target, targetUserName);
        }

        /// <summary>
        /// Every argument except from has a default, so a bare call delivers null tag data, null
        /// data and add false.
        /// </summary>
        public void DispatchTagChange(MqttEventFrom from, TagData tagData = null, object data = null, bool add = false)
        {
            OnTagChange?.Invoke(from, tagData, data, add);
        }

        public void DispatchKanbanReadChange(String roomId)
        {
            OnKanbanReadTimeChanged?.Invoke(roomId);
        }

        public void DispatchContactBlockChange(string accountName)
        {
            OnContactBlockChange?.Invoke(accountName);
        }

        public void DispatchKanbanFavoriteChange(string roomId, bool favorite, bool isFromMe)
        {
            OnKanbanFavoriteChange?.Invoke(roomId, favorite, isFromMe);
        }

        public void DispatchGetMessageFinish()
        {
            OnGetMessageFinish?.Invoke();
        }

        public void DispatchKanbanBoardArchiveAll(string roomId, long boardId)
        {
            OnKanbanBoardArchiveAll?.Invoke(roomId, boardId);
        }

        public void DispatchKanbanCardCreated(long kanbanId, long boardId)
        {
            OnKanbanCardCreated?.Invoke(kanbanId, boardId);
        }

        public void DispatchPostImageDownloaded(long noteId)
        {
            OnPostImageDownloaded?.Invoke(noteId);
        }

        public void DispatchSetSelfBG(long groupId, string accountName, string bgPath)
        {
            OnSetSelfBG?.Invoke(groupId, accountName, bgPath);
        }

        public void DispatchReloadMessages(long chatroomId, bool isGroup)
        {
            OnReloadMessages?.Invoke(chatroomId, isGroup);
        }

        /// <summary>
        /// An omitted accountName reaches subscribers as an empty string.
        /// </summary>
        public void DispatchSendDuedateChange(bool isGroup, long groupId, string accountName = "")
        {
            OnSendDuedateChange?.Invoke(isGroup, groupId, accountName);
        }

        public void DispatchShowMe()
        {
            OnShowMe?.Invoke();
        }

        public void DispatchShowMoment(Object contactObj)
        {
            OnShowMoment?.Invoke(contactObj);
        }

        public void DispatchShowSaveBox()
        {
            OnShowSaveBox?.Invoke();
        }

        public void DispatchShowKanban()
        {
            OnShowKanban?.Invoke();
        }

        public void DispatchRefreshScheduleCount(CompoundChatRoom room, int count, Reminder reminder = null)
        {
            OnRefreshScheduleCount?.Invoke(room, count, reminder);
        }

        public void DispatchNickNameChange(MqttEventFrom from, Contact contact)
        {
            OnNickNameChange?.Invoke(from, contact);
        }

        public void DispatchRemarkChange(MqttEventFrom from, Contact contact)
        {
            OnRemarkChange?.Invoke(from, contact);
        }

        /// <summary>
        /// canGetChatrooms defaults to true when the caller leaves it out.
        /// </summary>
        public void DispatchLeaveGroup(GroupInfo groupInfo, bool canGetChatrooms = true)
        {
            OnLeaveGroup?.Invoke(groupInfo, canGetChatrooms);
        }

        /// <summary>
        /// With no arguments, subscribers receive None and null tag data.
        /// </summary>
        public void DispatchCreateTagOrRefreshTag(MqttEventFrom from = MqttEventFrom.None, TagData tagData = null)
        {
            OnCreateTagOrRefreshTag?.Invoke(from, tagData);
        }

        public void DispatchDeleteBroadcastTag(long tagId)
        {
            OnDeleteBroadcastTag?.Invoke(tagId);
        }

        public void DispatchDoLogout()
        {
            OnDoLogout?.Invoke();
        }

        public void DispatchGroupRelationChange(long groupId)
        {
            OnGroupRelationChange?.Invoke(groupId);
        }

        public void DipatchHasNewLastVer()
        {
            OnHasNewLastVer?.Invoke();
        }

        /// <summary>
        /// gouprId is forwarded as the groupId argument of OnChangeBanStatus. accountList stays
        /// null unless the caller supplies one.
        /// </summary>
        public void DispatchChangeBanStatus(long gouprId, string accountName, bool ban, List<Contact> accountList = null)
        {
            OnChangeBanStatus?.Invoke(gouprId, accountName, ban, accountList);
        }

        public void DispatchChangeGroupPos(long groupId, string accountName, int pos, string fromAccount)
        {
            OnChangeGroupPos?.Invoke(groupId, accountName, pos, fromAccount);
        }

        public void DispatchFinishDeleteRooms(bool done)
        {
            OnFinishDeleteRooms?.Invoke(done);
        }

        public void DispatchShowAnime(Type type, String msg, String identify = "")
        {
            OnShowAnime?.Invoke(type, msg, identify);
        }

        /// <summary>
        /// value defaults to null. identify and value are forwarded untouched, so their meaning is
        /// fixed by the caller and the action code.
        /// </summary>
        public void DispatchAlbumAction(MqttEventFrom from, MqttActionType action, String identify, object value = null)
        {
            OnAlbumAction?.Invoke(from, action, identify, value);
        }

        public void DispatchReceiveFeedback(long feedbackGlobalId, bool isGroup, String feedbackRecord, String owner, int feedbackValue)
        {
            OnReceiveFeedback?.Invoke(feedbackGlobalId, isGroup, feedbackRecord, owner, feedbackValue);
        }

        public void DispatchGroupChange(MqttEventFrom from, MqttActionType action, long groupId)
        {
            OnGroupChange?.Invoke(from, action, groupId);
        }

        public void DispatchForwardFinish(MqttEventFrom requestFrom, bool status)
        {
            OnForwardFinish?.Invoke(requestFrom, status);
        }

        public void DispatchOnToastNotiAction(MqttEventFrom requestFrom, MqttActionType action, Dictionary<String, String> args)
        {
            OnToastNotiAction?.Invoke(requestFrom, action, args);
        }

        public void DispatchNewIncomingCall(String roomId)
        {
            OnNewIncomingCall?.Invoke(roomId);
        }

        public void DispatchSignalingMessage(String type, String roomId, String calleeDeviceUuid)
        {
            OnSignalingMessage?.Invoke(type, roomId, calleeDeviceUuid);
        }

        /// <summary>
        /// Queued with no EventData payload. Consecutive calls are not merged, so each one becomes
        /// a separate OnPortraitChange from the worker.
        /// </summary>
        public void DispatchPortraitChange()
        {
            lock (dispatchEventLock)
            {
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchPortraitChange;
                dpEvent.data = null;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Internal, like the three read methods that follow, so only code in this assembly can
        /// queue read notifications. readTime is boxed into the data slot and unboxed as long when
        /// flushed.
        /// </summary>
        internal void DispatchSelfGroupMessageRead(long groupId, long readTime)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.GroupMessageEventData(groupId, readTime);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchSelfGroupMessageRead;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// messageFrom is stored on a field of the event data because the constructor takes only
        /// the group id and the payload.
        /// </summary>
        internal void DispatchGroupMessageRead(string messageFrom, long groupId, long readTime)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.GroupMessageEventData(groupId, readTime);
                eventData.messageFrom = messageFrom;
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchGroupMessageRead;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// receiver is stored in the account slot and comes back as the account argument of
        /// OnMessageRead.
        /// </summary>
        internal void DispatchMessageRead(string receiver, long readTime)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(receiver, readTime);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchMessageRead;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        /// <summary>
        /// Same shape as DispatchMessageRead; only the tag differs, so the flush routes it to
        /// OnSelfMessageRead.
        /// </summary>
        internal void DispatchSelfMessageRead(string receiver, long readTime)
        {
            lock (dispatchEventLock)
            {
                var eventData = new Event.Data.MessageEventData(receiver, readTime);
                var dpEvent = new Event.Data.EventData();
                dpEvent.EventType = DispatchEventType.DispatchSelfMessageRead;
                dpEvent.data = eventData;
                dipatchEventMap.Add(dpEvent);
            }
        }

        public void DispatchAnonymousMemberChange(long groupId)
        {
            OnAnonymousMemberChange?.Invoke(groupId);
        }

        /// <summary>
        /// Takes the same parameters as DispatchCardChangeBoardOrArchive but raises a separate
        /// event, so the caller decides which subscribers hear about a card change.
        /// </summary>
        public void DispatchCardDataChange(string roomId, long boardId, long cardId, long lastLogTime, MqttEventFrom from, MqttCardChangeType changeType, object data)
        {
            OnCardDataChange?.Invoke(roomId, boardId, cardId, lastLogTime, from, changeType, data);
        }

        public void DispatchCardChangeBoardOrArchive(string roomId, long boardId, long cardId, long lastLogTime, MqttEventFrom from, MqttCardChangeType changeType, object data)
        {
            OnCardChangeBoardOrArchive?.Invoke(roomId, boardId, cardId, lastLogTime, from, changeType, data);
        }

        public void DispatchChatroomFunctionControl(long groupId)
        {
            OnChatroomFunctionControl?.Invoke(groupId);
        }

        /// <summary>
        /// The JsonObject is passed by reference to every handler, so a handler that modifies it
        /// changes what later handlers see.
        /// </summary>
        public void DispatchKanbanChanged(long kanbanId, long boardId, long cardId, long serverTime, int remoteControlType, JsonObject payloadObject)
        {
            OnKanbanChanged?.Invoke(kanbanId, boardId, cardId, serverTime, remoteControlType, payloadObject);
        }

        public void DispatchKanbanReadLog(long kanbanId, long readTime)
        {
            OnKanbanReadLog?.Invoke(kanbanId, readTime);
        }

        public void DispatchRemoveMoment(MomentData momentData)
        {
            OnRemoveMoment?.Invoke(momentData);
        }

        public void DispatchInputTextChanged(int isGroup, long chatroomId)
        {
            OnInputTextChanged?.Invoke(isGroup, chatroomId);
        }

        public void DispatchChatRoomLoaded(int isGroup, long chatroomId)
        {
            OnChatRoomLoaded?.Invoke(isGroup, chatroomId);
        }

        public void DispatchThumbDownloaded(int isGroup, long chatroomId, long messageId)
        {
            OnThumbDownloaded?.Invoke(isGroup, chatroomId, messageId);
        }

        /// <summary>
        /// Raised synchronously with the isSync flag.
        /// </summary>
        public void DispatchDataSync(bool isSync)
        {
            OnDataSync?.Invoke(isSync);
        }

        public void DispatchCountryChanged()
        {
            OnCountryChanged?.Invoke();
        }

        public void DispatchMemberListChange(long groupId)
        {
            OnMemberListChange?.Invoke(groupId);
        }

        public void DispatchCreateNewItem(MqttEventFrom from, MqttActionType action, object newItem)
        {
            OnCreateNewItem?.Invoke(from, action, newItem);
        }

        public void DispatchUserJoined(long groupId)
        {
            OnUserJoined?.Invoke(groupId);
        }

        /// <summary>
        /// The payload is forwarded as a raw JSON string; no parsing happens here.
        /// </summary>
        public void DispatchGroupCallWebSocketEvent(string payloadJson)
        {
            OnGroupCallWebSocketEvent?.Invoke(payloadJson);
        }

        /// <summary>
        /// Raises the same parameterless OnShowKanban as the overload without arguments.
        /// </summary>
        public void DispatchShowKanban(int value)
        {
            OnShowKanban?.Invoke();
        }
    }
}
