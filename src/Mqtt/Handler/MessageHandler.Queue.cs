/*
 * Runs the temp message queue on background threads of a lazily made singleton. Both threads read
 * one shared cancellation source, which StopThread cancels and replaces, and threadLock keeps each
 * queue to one live thread. Each round groups the stored temp messages by chat room topic, sends
 * every list to the handler for its topic type, then deletes the round's temp messages and loads
 * again. Direct chat lists are batched and the queue thread waits until the batch is saved, while
 * group lists are batched and saved within the call; a message that fails to parse is skipped, and
 * a failure in one room is logged without stopping the others.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;

namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// The queue of MessageHandler: GetMessageManager saves the fetched messages as temp messages and starts
    /// StartMessageHandler (or StartHistoryMessageHandler while it fetches the history); the handler thread reads
    /// them by chat room, decodes them and saves them (HandleMessageList, HandleGroupMessageList, HandleAnnouncement).
    /// </summary>
    internal partial class MessageHandler
    {
        private const int HANDLE_LIST_MSG_LIMIT = 200;

        private static MessageHandler instance;

        /// <summary>
        /// Held while checking and starting a handler thread, so two quick calls cannot both see a
        /// dead thread and start two.
        /// </summary>
        private readonly object threadLock = new object();
        private readonly object callMessageLock = new object();
        /// <summary>
        /// Shared by both handler threads; each thread copies the token when it starts, so
        /// replacing the source later affects only threads started after that.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private Thread messageThread;
        private Thread historyThread;
        /// <summary>
        /// Read and set only through IsGettingHistory and SetIsGettingHistory.
        /// </summary>
        private bool isGettingHistory = false;
        private Dictionary<long, long> GetGroupKeyMap = new Dictionary<long, long>();

        private MessageHandler()
        {
        }

        public static MessageHandler GetInstance()
        {
            if (instance == null)
            {
                instance = new MessageHandler();
            }
            return instance;
        }

        public static void StopThread()
        {
            if (instance != null)
            {
                // Cancel first, then replace: running threads hold the old token and stop at their
                // next check, while later starts get a fresh, uncancelled token.
                instance._cts.Cancel();
                instance._cts = new CancellationTokenSource();
            }
        }

        public bool IsGettingHistory()
        {
            return isGettingHistory;
        }

        public void SetIsGettingHistory(bool gettingHistory)
        {
            isGettingHistory = gettingHistory;
        }

        public void StartMessageHandler()
        {
            StartHandlerThread(ref messageThread, HandleMessageQueue);
        }

        public void StartHistoryMessageHandler()
        {
            StartHandlerThread(ref historyThread, HandleHistoryMessageQueue);
        }

        // Starts the queue's handler thread unless it is running already.
        private void StartHandlerThread(ref Thread thread, Action<CancellationToken> handleQueue)
        {
            lock (threadLock)
            {
                // A thread that has not ended is left alone, so a start request while messages are
                // still being handled does nothing; messages stored meanwhile are picked up by
                // that thread's next load.
                if (thread != null && thread.IsAlive)
                {
                    return;
                }
                // The token is read under the lock and captured by the lambda, so this thread
                // keeps it even if StopThread swaps the source.
                CancellationToken ct = _cts.Token;
                thread = new Thread(() => handleQueue(ct));
                // Background, so a running handler does not keep the process alive on exit.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void HandleMessageQueue(CancellationToken ct)
        {
            // Without a saved login token nothing is loaded or deleted, and the temp messages stay
            // stored for a later start.
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token).Equals(String.Empty))
            {
                return;
            }

            Dictionary<String, List<TempMessage>> messageMap = new Dictionary<String, List<TempMessage>>();
            // Fills the map keyed by chat room topic; the returned maxIndex is kept for the delete
            // at the end of this round.
            long maxIndex = DBManager.GetInstance().LoadTempMessagesMap(messageMap);
            // Each round handles every loaded room; the loop ends on cancel or when a reload finds
            // no chat rooms.
            while (!ct.IsCancellationRequested && messageMap.Count > 0)
            {
                foreach (var (chatRoomTopic, messages) in messageMap)
                {
                    if (messages.Count == 0)
                    {
                        continue;
                    }
                    try
                    {
                        // Only the first message's topic is checked to pick the handler for the
                        // whole list; topic types without a case here are left unhandled and still
                        // deleted at the end of the round.
                        switch (MqttTopics.HandleTopic(messages[0].Topic))
                        {
                            case MqttTopics.TopicType.MessageBox:
                            case MqttTopics.TopicType.SecretBase:
                                // Reset before the call; the loop below then polls every 500 ms
                                // until the save sets it true or cancellation is asked for, so
                                // direct chat lists are saved one room at a time.
                                isCurrentSaved = false;
                                HandleMessageList(messages);
                                while (!isCurrentSaved && !ct.IsCancellationRequested)
                                {
                                    Thread.CurrentThread.Join(500);
                                }
                                break;
                            case MqttTopics.TopicType.GroupMessagebox:
                            case MqttTopics.TopicType.Anonymous:
                                // No wait flag is used for group and anonymous lists.
                                HandleGroupMessageList(messages);
                                break;
                            case MqttTopics.TopicType.Announcement:
                                foreach (var message in messages)
                                {
                                    HandleAnnouncement(message);
                                }
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in one room is logged and the loop goes on to the next room;
                        // that room's temp messages are still deleted below.
                        LogUtil.GetInstance().Debug(GetType(), "HandleMessageQueue EXCEPTION:" + e.Message);
                    }
                }

                DBManager.GetInstance().DeleteAllTempMessages(maxIndex);
                messageMap.Clear();
                // Reloading after the delete picks up temp messages stored while this round ran.
                maxIndex = DBManager.GetInstance().LoadTempMessagesMap(messageMap);
            }
        }

        // Messages of one chat with a contact: decodes them (asking for the keys it lacks) and saves them together.
        private void HandleMessageList(List<TempMessage> messages)
        {
            try
            {
                // The account is the second '/'-separated part of the chat room topic, e.g.
                // "a/bob/c" gives "bob"; a topic with no '/' throws, and the catch below ends the
                // wait.
                string account = messages[0].ChatroomTopic.Split('/')[1];
                Contact receiverContact = DataManager.GetInstance().GetContact(account);
                // An unknown sender gets a placeholder contact named by the account, which is
                // cached, and its profile is requested.
                if (receiverContact == null)
                {
                    receiverContact = DBManager.GetInstance().AddContact(account, account, 0, "");
                    DataManager.GetInstance().SetContact(account, receiverContact);
                    Messages.GetMessageManager.GetInstance().GetUserProfile(account);
                }
                ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(account);

                // The five collections gather the batch: messages waiting for keys, decoded
                // messages keyed by msg_id, deletes, edits and reminders; DoAskKeys receives all
                // of them together.
                Dictionary<string, List<JsonObject>> needDecodeList = new Dictionary<string, List<JsonObject>>();
                Dictionary<long, JsonObject> handledList = new Dictionary<long, JsonObject>();
                List<JsonObject> deletedList = new List<JsonObject>();
                List<JsonObject> editedList = new List<JsonObject>();
                List<JsonObject> reminderMsgList = new List<JsonObject>();

                foreach (TempMessage tempMessage in messages)
                {
                    JsonObject messageJObject = ParseTempMessage(tempMessage);
                    if (messageJObject == null)
                    {
                        continue;
                    }
                    string messageFrom = CommonUtil.GetStringFromJson(messageJObject, MessageKeyConstant.ACCOUNT, "");
                    string uuid = CommonUtil.GetStringFromJson(messageJObject, MessageKeyConstant.USER_CODE, "");
                    // A missing type field reads as -88, which matches none of the cases below and
                    // goes to the default branch.
                    MqttMessage.MessageType type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(messageJObject, MessageKeyConstant.TYPE, -88);
                    // Messages judged removed by a synced delete are dropped before their type is
                    // looked at.
                    if (IsSyncDeletedMessage(account, messageJObject))
                    {
                        continue;
                    }

                    switch (type)
                    {
                        case MqttMessage.MessageType.DELETE:
                            deletedList.Add(messageJObject);
                            break;
                        case MqttMessage.MessageType.REMINDER_MSG:
                        case MqttMessage.MessageType.REMINDER_ME_MSG:
                        case MqttMessage.MessageType.REMINDER_DUE_DATE:
                            reminderMsgList.Add(messageJObject);
                            break;
                        // Burn read time and call records are handled at once, one message each,
                        // instead of joining the batch.
                        case MqttMessage.MessageType.BURN_READ_TIME:
                            handleBurnReadTime(messageJObject, messageFrom, account);
                            break;
                        case MqttMessage.MessageType.CALL_RECORD:
                            checkMessageKey(messageJObject, messageFrom, receiverContact, tempMessage.ID, chatRoom, type, tempMessage.Topic, uuid);
                            break;
                        default:
                            // Types IsNormalMessageType rejects, and duplicates found by
                            // CheckMessageDuplicate, are skipped; only a message DoDecodeMessage
                            // returns true for joins the handled list, unlike the group path,
                            // which adds messages even when decoding fails.
                            if (!IsNormalMessageType(type) || CheckMessageDuplicate(type, messageFrom, messageJObject, account, true))
                            {
                                break;
                            }
                            if (DoDecodeMessage(messageJObject, messageFrom, receiverContact, needDecodeList, DataManager.GetInstance().GetAccount()))
                            {
                                AddToHandledList(type, messageJObject, handledList, editedList);
                            }
                            break;
                    }
                }

                DoAskKeys(needDecodeList, handledList, deletedList, editedList, reminderMsgList, receiverContact, chatRoom);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "HandleMessageList EXCEPTION:" + e.Message);
                // Set here so the queue thread's wait loop ends even when this batch fails before
                // being saved.
                isCurrentSaved = true;
            }
        }

        // Messages of one group (an anonymous room's too: they come in the same group message box form), decoded and saved together.
        private void HandleGroupMessageList(List<TempMessage> messages)
        {
            // The group id is the second '/'-separated part of the message topic; a part that is
            // not a number throws to the queue's catch.
            long groupId = long.Parse(messages[0].Topic.Split('/')[1]);
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
            // For a group not known here it asks for the group key and returns, handling none of
            // the messages in this list.
            if (groupInfo == null)
            {
                CheckGetGroupKey(groupId);
                return;
            }
            // The group's own user name is passed to decoding in place of the account used for
            // direct chats.
            string myUserName = CommonUtil.GetMyUserName(groupInfo, true);

            Dictionary<string, List<JsonObject>> needDecodeList = new Dictionary<string, List<JsonObject>>();
            Dictionary<long, JsonObject> handledList = new Dictionary<long, JsonObject>();
            List<JsonObject> deletedList = new List<JsonObject>();
            List<JsonObject> editedList = new List<JsonObject>();
            List<JsonObject> reminderMsgList = new List<JsonObject>();

            foreach (TempMessage tempMessage in messages)
            {
                JsonObject messageJObject = ParseTempMessage(tempMessage);
                if (messageJObject == null)
                {
                    continue;
                }
                string sender = CommonUtil.GetStringFromJson(messageJObject, MessageKeyConstant.ACCOUNT, "");
                MqttMessage.MessageType type = (MqttMessage.MessageType)CommonUtil.GetIntFromJson(messageJObject, MessageKeyConstant.TYPE, -88);
                if (IsSyncDeletedGroupMessage(groupId, messageJObject))
                {
                    continue;
                }

                switch (type)
                {
                    // Reminders and announcements are handled at once through HandleSpecialType
                    // rather than batched.
                    case MqttMessage.MessageType.REMINDER_MSG:
                    case MqttMessage.MessageType.REMINDER_ME_MSG:
                    case MqttMessage.MessageType.GROUP_ANNOUNCE:
                        HandleSpecialType(type, sender, messageJObject, groupId, myUserName);
                        break;
                    case MqttMessage.MessageType.DELETE:
                        deletedList.Add(messageJObject);
                        break;
                    default:
                        if (!IsNormalMessageType(type) || CheckGroupMessageDuplicate(type, sender, messageJObject, groupId, true))
                        {
                            break;
                        }
                        // A message that fails to decode, or that decoding marks with the
                        // decode_fail field, triggers a group key request and is still added to
                        // the handled list in its undecoded form.
                        if (!DoDecodeMessage(messageJObject, sender, groupInfo, needDecodeList, myUserName)
                            || messageJObject[ApiContext.MQTT_HANDLED] != null)
                        {
                            CheckGetGroupKey(groupId);
                        }
                        AddToHandledList(type, messageJObject, handledList, editedList);
                        break;
                }
            }

            SaveHandledGroupMessages(handledList, deletedList, editedList, reminderMsgList, groupInfo, myUserName);
        }

        // A decoded message (or one left as it came when it could not be decoded) joins the messages to save.
        private void AddToHandledList(MqttMessage.MessageType type, JsonObject messageJObject, Dictionary<long, JsonObject> handledList, List<JsonObject> editedList)
        {
            // Edits bypass the msg_id check, so several edits of one message are all kept in
            // order.
            if (type == MqttMessage.MessageType.EDIT)
            {
                editedList.Add(messageJObject);
                return;
            }
            long key = CommonUtil.GetLongFromJson(messageJObject, ApiContext.MQTT_HASH_ID);
            // When two messages share a msg_id the first wins; the later one is dropped and
            // handleScheduleFileKeys is not run for it.
            if (!handledList.ContainsKey(key))
            {
                handleScheduleFileKeys(type, messageJObject);
                handledList.Add(key, messageJObject);
            }
        }

        private void HandleAnnouncement(TempMessage message)
        {
            JsonObject messageBoxTemp = ParseTempMessage(message);
            if (messageBoxTemp == null)
            {
                return;
            }
            // The second '/'-separated part of the topic is passed along with the parsed message.
            handleUnReadRemindAnnouncement(messageBoxTemp, message.Topic.Split('/')[1]);
        }

        private void HandleReminderMsgList(List<JsonObject> reminderMsgList, bool isGroup)
        {
            foreach (JsonObject reminderMsg in reminderMsgList)
            {
                string sender = CommonUtil.GetStringFromJson(reminderMsg, MessageKeyConstant.ACCOUNT, "");
                // The last argument is true for messages from others and false for this account's
                // own, e.g. a reminder this account sent.
                HandleReminderMsg(reminderMsg, isGroup, sender != DataManager.GetInstance().GetAccount());
            }
        }

        // One group message (HandleAnonymous): decodes it and hands it to the handler of its type.
        private void checkGroupMessageKey(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, long tempId,
            MqttMessage.MessageType type, string uuid, string myUserName)
        {
            // Defaults to 0 when the field is missing, and is passed on to the fail handler.
            long hash_id = CommonUtil.GetLongFromJson(messageJObject, MessageKeyConstant.HASH_ID, 0);
            // The need-decode dictionary here is a fresh one, so this path does not batch key
            // requests; a failed decode is handed to handleGroupFailMessage and followed by a
            // group key request.
            if (!DoDecodeMessage(messageJObject, messageFrom, groupInfo, new Dictionary<string, List<JsonObject>>(), myUserName)
                || messageJObject[ApiContext.MQTT_HANDLED] != null)
            {
                handleGroupFailMessage(messageJObject, messageFrom, groupInfo, tempId, type, hash_id, uuid, myUserName);
                CheckGetGroupKey(groupInfo.ID);
                return;
            }

            // Types without a case below are decoded but then not handled.
            switch (type)
            {
                case MqttMessage.MessageType.MSG:
                case MqttMessage.MessageType.SCHEDULE_MSG:
                    handleGroupMSG(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.IMAGE:
                    handleGroupIMAGE(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.VOICE:
                    handleGroupVOICE(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.VIDEO:
                    handleGroupVIDEO(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.FILE:
                    handleGroupFILE(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.GIF:
                    handleGroupGIF(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.EDIT:
                    handleGroupEDIT(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.STICKER:
                    handleGroupSTICKER(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.CONTACT_INFO:
                    handleGroupCONTACT_INFO(messageJObject, messageFrom, groupInfo, uuid, myUserName);
                    break;
                case MqttMessage.MessageType.PIN:
                    handleGroupPIN(messageJObject, messageFrom, groupInfo, uuid);
                    break;
                case MqttMessage.MessageType.FEEDBACK_MSG:
                    handleGroupFeedback(messageJObject, messageFrom, groupInfo, uuid);
                    break;
                case MqttMessage.MessageType.GROUP_CALL:
                    handleGroupCall(messageJObject, messageFrom, groupInfo, uuid);
                    break;
                case MqttMessage.MessageType.NEW_POST:
                case MqttMessage.MessageType.SHARE_POST:
                case MqttMessage.MessageType.NEW_COMMENT:
                    handleGroupPostMsg(messageJObject, messageFrom, groupInfo, uuid, type, myUserName);
                    break;
                case MqttMessage.MessageType.CREATE_NOTE:
                case MqttMessage.MessageType.ADD_ALBUM_PHOTO:
                case MqttMessage.MessageType.DELETE_ALBUM_PHOTO:
                case MqttMessage.MessageType.DELETE_ALBUM:
                case MqttMessage.MessageType.CHANGE_ALBUM_NAME:
                case MqttMessage.MessageType.CHANGE_ALBUM_COVER:
                    handleGroupNoteMsg(messageJObject, messageFrom, groupInfo, uuid, type, myUserName);
                    break;
                case MqttMessage.MessageType.KANBAN_NEW_CARD:
                case MqttMessage.MessageType.KANBAN_MOVE_BOARD:
                case MqttMessage.MessageType.KANBAN_NEW_COMMENT:
                case MqttMessage.MessageType.KANBAN_EXPIRE_SOON:
                case MqttMessage.MessageType.KANBAN_EXPIRED:
                case MqttMessage.MessageType.KANBAN_DELEGATE:
                case MqttMessage.MessageType.KANBAN_SHARE_CARD:
                case MqttMessage.MessageType.KANBAN_MOVE_ALL_CARDS:
                case MqttMessage.MessageType.KANBAN_SHARE:
                case MqttMessage.MessageType.KANBAN_EDIT_EXPIRE_DATE:
                    handleGroupKanbanMsg(messageJObject, messageFrom, groupInfo, uuid, type, myUserName);
                    break;
            }
        }

        // A message of this device coming back from the room: the one being sent is now sent.
        private void CheckIsSendingGroupMessage(long localId, long type, long time, long serverTime)
        {
            GroupMessage message = DBManager.GetInstance().GetGroupMessageByID(localId);
            // Only a message still below SENT moves up, so a status already SENT or beyond is
            // never lowered; this relies on the status values rising in delivery order.
            if (message == null || message.Status >= (int)MqttMessage.MessageStatusType.SENT)
            {
                return;
            }
            // The database row and the cached object are both set so the dispatched change shows
            // SENT.
            DBManager.GetInstance().UpdateGroupMessageStatusById(localId, (int)MqttMessage.MessageStatusType.SENT);
            message.Status = (int)MqttMessage.MessageStatusType.SENT;
            MqttEvent.GetInstance().DispatchGroupMessageChange(message.GroupID, message);
        }

        private bool CheckGroupMessageDuplicate(MqttMessage.MessageType type, string messageFrom, JsonObject messageJObject, long groupId, bool isListMode)
        {
            // Control messages are never treated as duplicates.
            if (isControlMessage(type))
            {
                return false;
            }
            long globalId = CommonUtil.GetLongFromJson(messageJObject, ApiContext.MQTT_HASH_ID, 0);
            // A missing or zero msg_id counts as new; otherwise the message is a duplicate if a
            // group message with that global id is already stored.
            return globalId > 0 && DBManager.GetInstance().GetGroupMessageByGlobalID(globalId) != null;
        }

        // The saved temp message with the server's id (the key of the handled list) and time.
        private JsonObject ParseTempMessage(TempMessage tempMessage)
        {
            try
            {
                // JSON that parses to anything but an object, such as an array, gives null and the
                // message is skipped.
                JsonObject messageJObject = JsonNode.Parse(tempMessage.Message) as JsonObject;
                if (messageJObject == null)
                {
                    return null;
                }
                // Fields the message lacks are filled from the temp row, e.g. a row with ID 42 and
                // no msg_id gets msg_id 42, the key used by AddToHandledList.
                if (messageJObject[ApiContext.MQTT_HASH_ID] == null)
                {
                    messageJObject.Add(ApiContext.MQTT_HASH_ID, tempMessage.ID);
                }
                if (messageJObject[MqttMessage.KEY_SERVER_TIMESTAMP] == null)
                {
                    messageJObject.Add(MqttMessage.KEY_SERVER_TIMESTAMP, tempMessage.ServerTime);
                }
                return messageJObject;
            }
            catch (Exception e)
            {
                // Parse errors are logged and give null, so one bad message does not stop its
                // list.
                LogUtil.GetInstance().Debug(GetType(), "parse temp message fail: " + tempMessage + " " + e.Message);
                return null;
            }
        }
    }
}
