/*
 * Keeps message deletions, chat room deletions, drafts and burn-after-read due dates in step
 * between the local database and the server account API. Each outgoing change follows one pattern:
 * apply it locally through DBManager, store the request JSON as an unfinished task, send it
 * through AccountManager, and remove the task only when the callback reports REQUEST_SUCCESS, so a
 * request that fails leaves its task stored. Incoming sync (SyncDeleteMessage, SyncDeleteChatroom,
 * GetDraftList) pulls data from the server, applies it locally, advances a stored cursor and
 * raises MqttEvent notifications; a full page queues another pull on the thread pool. All shared
 * state lives in the DBManager and DataManager singletons; this class keeps only its own lazily
 * created instance.
 */
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Data;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace LorraRex.Messages
{
    /// <summary>
    /// Has no instance fields, so every method reads and writes state through the DBManager,
    /// DataManager and AccountManager singletons, and any instance behaves the same.
    /// </summary>
    internal class SyncManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; with a factory defaults to thread-safe execution, so the constructor runs
        /// once even when several threads call GetInstance at the same moment.
        /// </summary>
        private static readonly Lazy<SyncManager> instance = new Lazy<SyncManager>(() => new SyncManager());

        public static SyncManager GetInstance()
        {
            return instance.Value;
        }

        /// <summary>
        /// Marks one message as deleted locally, then records and sends a server request for it.
        /// Returns without doing anything when GlobalID is zero or negative or the chat room name
        /// is empty. chatroomName must not be null, because Equals is called on it.
        /// </summary>
        public void SetSyncDeletedMessages(string chatroomName, BaseMessage message)
        {
            if (message.GlobalID <= 0 || chatroomName.Equals(""))
            {
                return;
            }
            // The local deletion record is written with the current time in milliseconds before
            // any network call, so the message counts as deleted even if the request later fails.
            DBManager.GetInstance().SaveDeletedMessage(message.GlobalID, TimeUtil.GetCurrentMilliseconds());
            JsonArray jArray = new JsonArray();
            jArray.Add(message.GlobalID);
            // Only innerData (the id array under COLUMN_NAME_DATA) is sent; the stored body adds
            // the chat room name beside it, so the saved task holds both values that
            // SetDeletedMessages takes.
            JsonObject innerData = new JsonObject
            {
                [Common.COLUMN_NAME_DATA] = jArray
            };
            JsonObject body = new JsonObject
            {
                [Common.COLUMN_NAME_NAME] = chatroomName,
                [Common.COLUMN_NAME_DATA] = innerData
            };
            // The task is saved before the request goes out, so if the app stops before the
            // callback arrives the task row still holds the full body.
            long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SET_DELETED_MESSAGES, body.ToString());
            SetDeletedMessages(taskId, chatroomName, innerData);
        }

        /// <summary>
        /// Bulk form of the method above with no guard: ids and name are used as given. globalIds
        /// is attached as a child of a new JsonObject, and System.Text.Json lets a node have only
        /// one parent, so the array passed in must not already belong to another object.
        /// </summary>
        public void SetSyncDeletedMessages(string chatroomName, JsonArray globalIds)
        {
            DBManager.GetInstance().SaveDeletedMessages(globalIds, TimeUtil.GetCurrentMilliseconds());
            JsonObject data = new JsonObject
            {
                [Common.COLUMN_NAME_DATA] = globalIds
            };
            JsonObject body = new JsonObject
            {
                [Common.COLUMN_NAME_NAME] = chatroomName,
                [Common.COLUMN_NAME_DATA] = data
            };
            long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SET_DELETED_MESSAGES, body.ToString());
            SetDeletedMessages(taskId, chatroomName, data);
        }

        /// <summary>
        /// Sends a deletion request for an existing task id, so it can run on a fresh change or on
        /// a task saved earlier. Only a REQUEST_SUCCESS status removes the task; any other status
        /// leaves it stored. The response must carry a numeric status field, because int.Parse
        /// reads its text.
        /// </summary>
        public void SetDeletedMessages(long taskId, string chatroomName, JsonObject requestBody)
        {
            AccountManager.GetInstance().SetDeletedMessages(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status == Common.REQUEST_SUCCESS)
                {
                    DBManager.GetInstance().RemoveUnfinishedTask(taskId);
                }
            }, null, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), chatroomName, requestBody);
        }

        /// <summary>
        /// Stores the deletion period locally, then sends the name wrapped in a one-element array
        /// under COLUMN_NAME_NAME. The period goes to the server as a separate argument and is also
        /// kept in the stored body next to the inner data.
        /// </summary>
        public void SetSyncDeletedChatroom(string chatroomName, long period)
        {
            DBManager.GetInstance().SaveDeletedChatroom(chatroomName, period);

            JsonArray jArray = new JsonArray
            {
                chatroomName
            };
            JsonObject innerData = new JsonObject
            {
                [Common.COLUMN_NAME_NAME] = jArray
            };
            JsonObject body = new JsonObject
            {
                [Common.COLUMN_NAME_PERIOD] = period,
                [Common.COLUMN_NAME_DATA] = innerData
            };
            long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SET_DELETED_CHATROOM, body.ToString());
            SetDeletedChatroom(taskId, period, innerData);
        }

        /// <summary>
        /// List form of SetSyncDeletedChatroom. An empty list still saves locally and sends a task
        /// with an empty name array; a null list throws in the foreach.
        /// </summary>
        public void SetSyncDeletedChatroom(List<string> chatroomName, long period)
        {
            DBManager.GetInstance().SaveDeletedChatroom(chatroomName, period);
            JsonArray jArray = new JsonArray();
            foreach (string name in chatroomName)
                jArray.Add(name);

            JsonObject innerData = new JsonObject
            {
                [Common.COLUMN_NAME_NAME] = jArray
            };
            JsonObject body = new JsonObject
            {
                [Common.COLUMN_NAME_PERIOD] = period,
                [Common.COLUMN_NAME_DATA] = innerData
            };
            long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SET_DELETED_CHATROOM, body.ToString());
            SetDeletedChatroom(taskId, period, innerData);
        }

        /// <summary>
        /// Each chat room keeps its own period here. For example {"a": 100, "b": 200} becomes an
        /// array of two objects, each with the name under COLUMN_NAME_DATA and its period.
        /// Dictionary keys are unique, so no name is sent twice.
        /// </summary>
        public void SetSyncDeletedMultiChatroom(Dictionary<string, long> removeChatrooms)
        {
            DBManager.GetInstance().SaveDeletedMultiChatrooms(removeChatrooms);
            JsonArray data = new JsonArray();
            foreach (var item in removeChatrooms)
            {
                JsonObject obj = new JsonObject
                {
                    [Common.COLUMN_NAME_DATA] = item.Key,
                    [Common.COLUMN_NAME_PERIOD] = item.Value
                };
                data.Add(obj);
            }
            JsonObject body = new JsonObject
            {
                [Common.COLUMN_NAME_CHATROOM] = data
            };
            long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SET_DELETED_MULTI_CHATROOM, body.ToString());
            // Unlike the other senders, the whole body is sent rather than an inner object, so the
            // stored text and the request are the same JSON.
            SetDeletedMultiChatroom(taskId, body);
        }

        public void SetDeletedMultiChatroom(long taskId, JsonObject requestBody)
        {
            AccountManager.GetInstance().SetDeletedMultiChatroom(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status == Common.REQUEST_SUCCESS)
                {
                    DBManager.GetInstance().RemoveUnfinishedTask(taskId);
                }
            }, null, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), requestBody);
        }

        /// <summary>
        /// The period is passed to the server call separately from requestBody, matching the way
        /// SetSyncDeletedChatroom splits its stored body.
        /// </summary>
        public void SetDeletedChatroom(long taskId, long period, JsonObject requestBody)
        {
            AccountManager.GetInstance().SetDeletedChatroom(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status == Common.REQUEST_SUCCESS)
                {
                    DBManager.GetInstance().RemoveUnfinishedTask(taskId);
                }
            }, null, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), period, requestBody);
        }

        /// <summary>
        /// Pulls one page of deletions made on other devices, starting after the stored cursor. It
        /// does nothing when sync delete is turned off. The cursor, despite its name, is advanced
        /// to the largest deleted time seen, not to a message id.
        /// </summary>
        public void SyncDeleteMessage()
        {
            if (!DataManager.GetInstance().IsSyncDelete())
            {
                return;
            }

            AccountManager.GetInstance().GetDeletedMessages(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status == Common.REQUEST_SUCCESS)
                {
                    // lastId starts from the stored cursor and keeps the largest deleted time in
                    // the page. Example: cursor 500 and entries with times 520 and 510 give 520.
                    long lastId = DataManager.GetInstance().GetLastDeletedMessageId();
                    JsonArray jArray = CommonUtil.GetJArrayFromJson(jData, Common.COLUMN_NAME_DELETED_MESGAES);
                    List<long> deletedMessages = new List<long>();
                    for (int i = 0; i < jArray.Count; i++)
                    {
                        JsonObject jInner = jArray[i] as JsonObject;
                        // Each entry must hold numeric global id, period and deleted time fields;
                        // a missing field makes the cast throw and ends the callback, and the
                        // cursor is not advanced.
                        long globalId = (long)jInner[Common.COLUMN_NAME_GLOBALID];
                        long period = (long)jInner[Common.COLUMN_NAME_PERIOD];
                        long deletedTime = (long)jInner[Common.COLUMN_NAME_DELETED_TIME];

                        deletedMessages.Add(globalId);
                        lastId = deletedTime > lastId ? deletedTime : lastId;
                        DeleteMessageByGlobalId(globalId);
                        // Saved with DELETED_MESSAGE_IS_RECEIVED and the server period, which
                        // marks it apart from deletions this device started through
                        // SetSyncDeletedMessages.
                        DBManager.GetInstance().SaveDeletedMessage(globalId, period, Common.DELETED_MESSAGE_IS_RECEIVED);
                    }
                    // The cursor is stored before the next page is queued, so the follow-up
                    // request starts after this page; an empty page changes nothing and dispatches
                    // no event.
                    if (jArray.Count > 0)
                    {
                        DataManager.GetInstance().SetLastDeletedMessageId(lastId);
                        MqttEvent.GetInstance().DispatchDeletedMessage(deletedMessages);
                    }
                    // 1000 = Common.DELETED_MESSAGE_LIMIT_PER_PAGE
                    if (jArray.Count >= Common.DELETED_MESSAGE_LIMIT_PER_PAGE)
                    {
                        // A full page means more may remain, so another pull is queued. Queuing on
                        // the thread pool runs it off the callback and does not deepen the call
                        // stack. A page of exactly the limit triggers one more request, which may
                        // come back empty and end the chain.
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            SyncDeleteMessage();
                        });
                    }
                }
            }, null, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), DataManager.GetInstance().GetLastDeletedMessageId(), Common.DELETED_MESSAGE_LIMIT_PER_PAGE);
        }

        /// <summary>
        /// Same paging and cursor scheme as SyncDeleteMessage, for deleted chat rooms. Each entry's
        /// name prefix decides which local data is cut back to its period.
        /// </summary>
        public void SyncDeleteChatroom()
        {
            if (!DataManager.GetInstance().IsSyncDelete())
            {
                return;
            }

            AccountManager.GetInstance().GetDeletedChatroom(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status == Common.REQUEST_SUCCESS)
                {
                    long lastId = DataManager.GetInstance().GetLastDeletedChatroomId();
                    JsonArray jArray = CommonUtil.GetJArrayFromJson(jData, Common.COLUMN_NAME_DELETED_CHATROOMS);
                    // Only the first period seen for a name goes into the dispatched map. Later
                    // entries with the same name are still applied locally and still move the
                    // cursor.
                    Dictionary<string, long> chatrooms = new Dictionary<string, long>();
                    for (int i = 0; i < jArray.Count; i++)
                    {
                        JsonObject jInner = jArray[i] as JsonObject;
                        long period = (long)jInner[Common.COLUMN_NAME_PERIOD];
                        long deleteTime = (long)jInner[Common.COLUMN_NAME_DELETED_CHATROOM_TIME];
                        string name = CommonUtil.GetStringFromJson(jInner, Common.COLUMN_NAME_CHATROOM_NAME, "");

                        if (!chatrooms.ContainsKey(name))
                        {
                            chatrooms.Add(name, period);
                        }
                        lastId = deleteTime > lastId ? deleteTime : lastId;
                        // The first prefix test that matches wins, so reordering these checks
                        // changes which branch handles a name that matches more than one prefix. A
                        // name that matches no branch only moves the cursor and appears in the
                        // dispatched map.
                        if (name.StartsWith(Common.CHATROOM_PREFIX_PAIR))
                        {
                            // The first three characters are dropped to get the chat room name.
                            // The room is looked up or created, its messages before the period are
                            // deleted, and its last message is recomputed, with -1 for id and time
                            // when none remain.
                            string chatroomName = $"{name.Substring(3)}";
                            ChatRoom chatroom = DataManager.GetInstance().GetOrCreateChatRoom(chatroomName);
                            if (chatroom != null)
                            {
                                DBManager.GetInstance().DeleteChatRoomMessageBeforePeriod(chatroom, period);
                                Message lastMessage = DBManager.GetInstance().GetLastMessage(chatroom.ID);
                                DBManager.GetInstance().UpdateChatRoomLastMessage(chatroom.ID, lastMessage == null? -1 : lastMessage.ID, lastMessage == null ? -1 : lastMessage.ServerTime);
                                DataManager.GetInstance().SetLastMessage(chatroom.ID, lastMessage);
                            }
                            // The deletion is recorded as handled even when no chat room could be
                            // found.
                            DBManager.GetInstance().SaveDeletedChatroom(name, period, 1);
                        }
                        else if (name.StartsWith(Common.CHATROOM_PREFIX_ONECHAT))
                        {
                            // Same steps as the branch above, with the first two characters
                            // dropped to get the chat room name.
                            string chatroomName = $"{name.Substring(2)}";
                            ChatRoom chatroom = DataManager.GetInstance().GetOrCreateChatRoom(chatroomName);
                            if (chatroom != null)
                            {
                                DBManager.GetInstance().DeleteChatRoomMessageBeforePeriod(chatroom, period);
                                Message lastMessage = DBManager.GetInstance().GetLastMessage(chatroom.ID);
                                DBManager.GetInstance().UpdateChatRoomLastMessage(chatroom.ID, lastMessage == null ? -1 : lastMessage.ID, lastMessage == null ? -1 : lastMessage.ServerTime);
                                DataManager.GetInstance().SetLastMessage(chatroom.ID, lastMessage);
                            }
                            DBManager.GetInstance().SaveDeletedChatroom(name, period, 1);
                        }
                        else if (name.StartsWith(Common.CHATROOM_PREFIX_GROUP))
                        {
                            // The rest of the name must parse to a positive group id. Otherwise
                            // nothing is deleted and, unlike the chat room branches, no deletion
                            // record is saved.
                            string value = name.Substring(2);
                            long grpid = CommonUtil.TransferToLong(value);
                            if (grpid > 0)
                            {
                                DBManager.GetInstance().DeleteGroupMessagesBeforePeriod(grpid, period);
                                DBManager.GetInstance().SaveDeletedChatroom(name, period, 1);
                                GroupMessage lastMessage = DBManager.GetInstance().GetLastGroupMessage(grpid);
                                DBManager.GetInstance().UpdateGroupLastMessageID(grpid, lastMessage == null ? -1 : lastMessage.ID, lastMessage == null? -1 : lastMessage.ServerTime);
                                DataManager.GetInstance().SetGroupLastMessage(grpid, lastMessage);
                            }
                        }
                        else if (name.Equals(Common.CHATROOM_PREFIX_BASE))
                        {
                            // An exact match of the base name clears chat data older than the
                            // period across all rooms and saves no deletion record.
                            DBManager.GetInstance().DeleteChatDataBeforePeriod(period);
                        }
                    }
                    if (jArray.Count > 0)
                    {
                        DataManager.GetInstance().SetLastDeletedChatroomId(lastId);
                        MqttEvent.GetInstance().DispatchDeletedChatroom(chatrooms);
                    }
                    // 1000 = Common.DELETED_CHATROOM_LIMIT_PER_PAGE
                    if (jArray.Count >= Common.DELETED_CHATROOM_LIMIT_PER_PAGE)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            SyncDeleteChatroom();
                        });
                    }
                }
            }, null, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), DataManager.GetInstance().GetLastDeletedChatroomId(), Common.DELETED_CHATROOM_LIMIT_PER_PAGE);
        }

        /// <summary>
        /// Applies one server-side deletion by global id. It tries a one-to-one message, then a
        /// group message, then an album item, and stops at the first match. A global id that
        /// matches none of them is ignored. When the deleted item was its room's or group's last
        /// message, the last message is recomputed and a refresh event is raised.
        /// </summary>
        private void DeleteMessageByGlobalId(long globalId)
        {
            Message message = DBManager.GetInstance().GetMessageByGlobalID(globalId);
            if (message != null)
            {
                long messageId = message.ID;
                // The message is flagged as not deleted by a manager, and its attached files go
                // through CheckDeleteFiles.
                DBManager.GetInstance().SetMessageDelete(messageId, Common.MESSAGE_IS_NOT_DELETED_BY_MANAGER, globalId);
                CommonUtil.CheckDeleteFiles(message);
                ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(message.ChatRoomID);
                // When the room is missing, INVALID_NUM_VALUE stands in for its last message id in
                // the comparison below.
                long lastMsgId = chatRoom == null ? Common.INVALID_NUM_VALUE : chatRoom.LastMsgID;
                if (lastMsgId == messageId)
                {
                    Message last = DBManager.GetInstance().GetLastMessage(chatRoom.ID);
                    DBManager.GetInstance().UpdateChatRoomLastMessage(chatRoom.ID, last == null ? -1 : last.ID, last == null ? -1 : last.ServerTime);
                    DataManager.GetInstance().SetLastMessage(chatRoom.ID, last);
                    // The refresh event is keyed by the room's AccountName, not its ID.
                    MqttEvent.GetInstance().DipatchRefreshLastMessage(chatRoom.AccountName);
                }
            }
            else
            {
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(globalId);
                if (groupMessage != null)
                {
                    long messageId = groupMessage.ID;
                    // Group deletions also pass UNUSED_ADMIN_DELETE, which the one-to-one call
                    // does not take.
                    DBManager.GetInstance().SetGroupMessageDelete(messageId, Common.MESSAGE_IS_NOT_DELETED_BY_MANAGER, globalId, Common.UNUSED_ADMIN_DELETE);
                    CommonUtil.CheckDeleteFiles(groupMessage);
                    GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupMessage.GroupID);
                    long lastMsgId = groupInfo == null ? Common.INVALID_NUM_VALUE : groupInfo.LastMsgID;
                    if (lastMsgId == messageId)
                    {
                        GroupMessage last = DBManager.GetInstance().GetLastGroupMessage(groupMessage.GroupID);
                        DBManager.GetInstance().UpdateGroupLastMessageID(groupMessage.GroupID, last == null? -1 : last.ID, last == null ? -1 : last.ServerTime);
                        DataManager.GetInstance().SetGroupLastMessage(groupMessage.GroupID, last);
                        MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupMessage.GroupID);
                    }
                }
                else
                {
                    // An album item is marked deleted, then its parent message is fetched by the
                    // item's AlbumId used as a unique id.
                    AlbumMediaData albumMedia = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(globalId);
                    if (albumMedia != null)
                    {
                        DBManager.GetInstance().SetAlbumMediaDelete(albumMedia.ID, Common.MESSAGE_IS_NOT_DELETED_BY_MANAGER, albumMedia.GlobalID, Common.UNUSED_ADMIN_DELETE);
                        CommonUtil.CheckDeleteFiles(albumMedia);
                        if (albumMedia.IsGroup)
                        {
                            GroupMessage groupMessageInAlbum = DBManager.GetInstance().GetGroupMessageByUniqueID(albumMedia.AlbumId);
                            if (groupMessageInAlbum != null)
                            {
                                // The parent is read after the item is marked deleted. When its
                                // AlbumMedias list comes back empty the parent itself is deleted;
                                // otherwise it is only reported as changed.
                                if (groupMessageInAlbum.AlbumMedias.Count == 0)
                                {
                                    // The parent keeps its admin-delete state. If an admin had
                                    // deleted it, it is flagged as deleted by a manager and a
                                    // change event with true is raised in place of a delete event.
                                    DBManager.GetInstance().SetGroupMessageDelete(groupMessageInAlbum.ID, groupMessageInAlbum.IsAdminDelete ? Common.MESSAGE_IS_DELETED_BY_MANAGER : Common.MESSAGE_IS_NOT_DELETED_BY_MANAGER, Common.UNUSED_GLOBALID, groupMessageInAlbum.IsAdminDelete);
                                    if (groupMessageInAlbum.IsAdminDelete)
                                    {
                                        MqttEvent.GetInstance().DispatchGroupMessageChange(groupMessageInAlbum.GroupID, groupMessageInAlbum, true);
                                    }
                                    else
                                    {
                                        MqttEvent.GetInstance().DipatchGroupMessageDelete(groupMessageInAlbum.GroupID, groupMessageInAlbum.ID);
                                    }
                                    GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupMessageInAlbum.GroupID);
                                    long lastMsgId = groupInfo == null ? Common.INVALID_NUM_VALUE : groupInfo.LastMsgID;
                                    if (lastMsgId == groupMessageInAlbum.ID)
                                    {
                                        MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupMessageInAlbum.GroupID);
                                    }
                                }
                                else
                                {
                                    MqttEvent.GetInstance().DispatchGroupMessageChange(groupMessageInAlbum.GroupID, groupMessageInAlbum, false);
                                }
                            }
                        }
                        else
                        {
                            // The one-to-one album path needs both the parent message and its
                            // room. It raises the refresh event but does not recompute the stored
                            // last message, unlike the group path above it.
                            Message messageInAlbum = DBManager.GetInstance().GetMessageByUniqueID(albumMedia.AlbumId);
                            ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(albumMedia.ChatRoomID);
                            if (messageInAlbum != null && chatRoom != null)
                            {
                                if (messageInAlbum.AlbumMedias.Count == 0)
                                {
                                    DBManager.GetInstance().SetMessageDelete(messageInAlbum.ID, Common.MESSAGE_IS_NOT_DELETED_BY_MANAGER, Common.UNUSED_GLOBALID);
                                    MqttEvent.GetInstance().DipatchMessageDelete(chatRoom.AccountName, messageInAlbum.ID);
                                    if (chatRoom.LastMsgID == messageInAlbum.ID)
                                    {
                                        MqttEvent.GetInstance().DipatchRefreshLastMessage(chatRoom.AccountName);
                                    }
                                }
                                else
                                {
                                    MqttEvent.GetInstance().DispatchMessageChange(chatRoom.AccountName, messageInAlbum);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the current input of a chat as a draft on the server. draftInfo carries the
        /// encrypted payload and this device's UUID, which HandleUserDraft later uses to skip
        /// drafts from this same device. The stored body also keeps the plain inputText, because
        /// PostSaveDraft needs it to check the draft is still current.
        /// </summary>
        public void SaveDraft(string topic, string inputText)
        {
            string payload = CreateDraftPayload(inputText);
            JsonObject draftInfo = new JsonObject()
            {
                [Common.COLUMN_NAME_TOPIC] = topic,
                [Common.COLUMN_NAME_PAYLOAD] = payload,
                [Common.COLUMN_NAME_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID)
            };
            JsonObject body = new JsonObject()
            {
                [Common.COLUMN_NAME_DATA] = draftInfo,
                [Common.COLUMN_NAME_INPUT_TEXT] = inputText
            };
            long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SAVE_DRAFT, body.ToString());
            PostSaveDraft(taskId, draftInfo, inputText);
        }

        /// <summary>
        /// Before sending, the draft is checked against the room's current input. If the input has
        /// changed since, the task is dropped without sending, so an older draft cannot replace a
        /// newer one. On success the task is removed and the draft time is set from the server's
        /// updated time.
        /// </summary>
        public void PostSaveDraft(long taskId, JsonObject requestObject, string inputText)
        {
            if (!IsSameDraft(CommonUtil.GetStringFromJson(requestObject, Common.COLUMN_NAME_TOPIC, ""), inputText))
            {
                DBManager.GetInstance().RemoveUnfinishedTask(taskId);
                return;
            }

            AccountManager.GetInstance().SaveDraft(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status == Common.REQUEST_SUCCESS)
                {
                    DBManager.GetInstance().RemoveUnfinishedTask(taskId);
                    UpdateDraftTime(CommonUtil.GetStringFromJson(requestObject, Common.COLUMN_NAME_TOPIC, ""), CommonUtil.GetLongFromJson(jData, Common.COLUMN_NAME_UPDATED_TIME), inputText);
                }
            }, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), requestObject);
        }

        /// <summary>
        /// Returns true when the draft text still equals the stored input for the topic's room or
        /// group. A topic addressed to the user's own account always returns true. Any other topic
        /// type, or any exception, returns false, and false makes PostSaveDraft drop the task.
        /// </summary>
        private bool IsSameDraft(string topic, string inputText)
        {
            try
            {
                switch (MqttTopics.HandleTopic(topic))
                {
                    case MqttTopics.TopicType.MessageBox:
                        // The account or group is read from the slash-separated topic segment at
                        // TOPIC_ACCOUNT_INDEX; a topic with fewer segments throws and is caught
                        // below.
                        string sender = topic.Split(new[] { '/' })[Common.TOPIC_ACCOUNT_INDEX];
                        if (sender.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            return true;
                        }
                        ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(sender);
                        if (chatRoom != null && chatRoom.InputText.Equals(inputText))
                        {
                            return true;
                        }
                        break;

                    case MqttTopics.TopicType.SecretBase:
                        ChatRoom secretBaseRoom = DataManager.GetInstance().GetOrCreateChatRoom(DataManager.GetInstance().GetSecretBaseContact().AccountName);
                        if (secretBaseRoom != null && secretBaseRoom.InputText.Equals(inputText))
                        {
                            return true;
                        }
                        break;

                    case MqttTopics.TopicType.GroupMessagebox:
                    case MqttTopics.TopicType.Anonymous:
                        // A segment that is not a number makes long.Parse throw a FormatException,
                        // which the catch turns into false.
                        long groupId = long.Parse(topic.Split(new[] { '/' })[Common.TOPIC_ACCOUNT_INDEX]);
                        GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
                        if (groupInfo != null && groupInfo.InputText.Equals(inputText))
                        {
                            return true;
                        }
                        break;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// Sets the draft time for the topic's room or group after the server accepts a draft,
        /// using the same topic branches as IsSameDraft. A zero server time leaves everything as it
        /// is. The time is applied only if the input still equals the text that was sent, so a
        /// later edit keeps its own time.
        /// </summary>
        private void UpdateDraftTime(string topic, long serverTime, string inputText)
        {
            if (serverTime == 0)
            {
                return;
            }
            try
            {
                long draftTime = inputText.Length == 0 ? Common.INVALID_IS_READ_TIME_VALUE : serverTime; // Draft Time을 처리하는 부분에서 입력 내용이 없는 경우 0으로 업데이트함.
                switch (MqttTopics.HandleTopic(topic))
                {
                    case MqttTopics.TopicType.MessageBox:
                        string sender = topic.Split(new[] { '/' })[Common.TOPIC_ACCOUNT_INDEX];
                        if (sender.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            return;
                        }
                        ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(sender);
                        if (chatRoom != null && chatRoom.InputText.Equals(inputText))
                        {
                            // The first argument is INVITE_FRIEND_FALSE for chat rooms and
                            // INVITE_FRIEND_TRUE for groups, in both the database call and the
                            // event, and the in-memory DraftTime is updated to match.
                            DBManager.GetInstance().UpdateChatRoomDraftTime(Common.INVITE_FRIEND_FALSE, chatRoom.ID, draftTime);
                            chatRoom.DraftTime = draftTime;
                            MqttEvent.GetInstance().DispatchInputTextChanged(Common.INVITE_FRIEND_FALSE, chatRoom.ID);
                        }
                        break;

                    case MqttTopics.TopicType.SecretBase:
                        ChatRoom secretBaseRoom = DataManager.GetInstance().GetOrCreateChatRoom(DataManager.GetInstance().GetSecretBaseContact().AccountName);
                        if (secretBaseRoom != null && secretBaseRoom.InputText.Equals(inputText))
                        {
                            DBManager.GetInstance().UpdateChatRoomDraftTime(Common.INVITE_FRIEND_FALSE, secretBaseRoom.ID, draftTime);
                            secretBaseRoom.DraftTime = draftTime;
                            MqttEvent.GetInstance().DispatchInputTextChanged(Common.INVITE_FRIEND_FALSE, secretBaseRoom.ID);
                        }
                        break;

                    case MqttTopics.TopicType.GroupMessagebox:
                    case MqttTopics.TopicType.Anonymous:
                        long groupId = long.Parse(topic.Split(new[] { '/' })[Common.TOPIC_ACCOUNT_INDEX]);
                        GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
                        if (groupInfo != null && groupInfo.InputText.Equals(inputText))
                        {
                            DBManager.GetInstance().UpdateChatRoomDraftTime(Common.INVITE_FRIEND_TRUE, groupInfo.ID, draftTime);
                            groupInfo.DraftTime = draftTime;
                            MqttEvent.GetInstance().DispatchInputTextChanged(Common.INVITE_FRIEND_TRUE, groupInfo.ID);
                        }
                        break;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// An empty input returns Common.EMPTY_STRING without encryption. Otherwise the text is
        /// encrypted with a key pair from KeyShuffle, built from the secret base contact's group
        /// AES key and a hash based on the account. That hash goes into the payload as uuid, so
        /// GetDraftInputText can rebuild the same key pair. Any failure returns an empty payload.
        /// </summary>
        private string CreateDraftPayload(string inputText)
        {
            if (inputText.Equals(string.Empty))
            {
                return Common.EMPTY_STRING;
            }
            string payload = string.Empty;
            try
            {
                Contact secretContact = DataManager.GetInstance().GetSecretBaseContact();
                string secretBaseKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(secretContact.AccountName));
                UTF8Encoding encoder = new UTF8Encoding();
                string randomUUID = SecureUtil.CreateHashContentKey(string.Format(Common.QUICK_REPLAY_INTEGRITY_KEY, secretContact.AccountName.Substring(Common.CREATE_SECRETBASE_LENGTH)), DataManager.GetInstance().GetAccount());
                string[] hashs = SecureUtil.KeyShuffle(secretBaseKey, randomUUID);
                // The first two strings from KeyShuffle are hex-decoded and passed to
                // EncryptAESMessage in that order; GetDraftInputText uses the same order to
                // decrypt.
                string txt = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(hashs[0]), SecureUtil.ConvertHexStringToByte(hashs[1]), inputText);
                JsonObject innerData = new JsonObject()
                {
                    [Common.COLUMN_NAME_TXT] = txt,
                    [Common.COLUMN_NAME_UUID] = randomUUID,
                    [Common.COLUMN_NAME_TYPE] = ManagerCode.InputText
                };
                payload = innerData.ToString();
            }
            catch (Exception)
            {

            }
            return payload;
        }

        /// <summary>
        /// The response's data field is a JSON string, not an array, so it is parsed a second time
        /// before it goes to HandleUserDraft.
        /// </summary>
        public void GetDraftList()
        {
            AccountManager.GetInstance().GetDraftList(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = int.Parse(jData[Common.COLUMN_NAME_STATUS].ToString());
                if (status ==  Common.REQUEST_SUCCESS)
                {
                    HandleUserDraft(JsonNode.Parse(CommonUtil.GetStringFromJson(jData, Common.COLUMN_NAME_DATA)) as JsonArray);
                }
            }, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// Applies drafts saved on other devices. An entry whose UUID equals this device's UUID is
        /// skipped. An entry is applied only when its created time is later than the local
        /// DraftTime; for example, local 1000 and server 1200 applies, while server 900 is ignored.
        /// An exception stops the remaining entries and is logged together with the array.
        /// </summary>
        public void HandleUserDraft(JsonArray jArray)
        {
            try
            {
                for (int i = 0; i < jArray.Count; i++)
                {
                    JsonObject handleArray = jArray[i] as JsonObject;
                    string uuid = CommonUtil.GetStringFromJson(handleArray, Common.COLUMN_NAME_UUID);
                    if (uuid.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
                    {
                        continue;
                    }
                    string topic = CommonUtil.GetStringFromJson(handleArray, Common.COLUMN_NAME_TOPIC, "");
                    long updateTime = CommonUtil.GetLongFromJson(handleArray, Common.COLUMN_NAME_CREATED_TIME);
                    // A payload that cannot be decoded yields an empty string, so it is applied as
                    // an emptied draft.
                    string inputText = GetDraftInputText(CommonUtil.GetStringFromJson(handleArray, Common.COLUMN_NAME_PAYLOAD));
                    // An empty draft stores INVALID_IS_READ_TIME_VALUE as its time. The newer-wins
                    // test still compares the server's created time, not this value.
                    long draftTime = inputText.Length == 0 ? Common.INVALID_IS_READ_TIME_VALUE : updateTime;
                    switch (MqttTopics.HandleTopic(topic))
                    {
                        case MqttTopics.TopicType.MessageBox:
                            string sender = topic.Split(new[] { '/' })[Common.TOPIC_ACCOUNT_INDEX];
                            if (sender.Equals(DataManager.GetInstance().GetAccount()))
                            {
                                return;
                            }
                            ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(sender);
                            if (chatRoom != null && updateTime > chatRoom.DraftTime)
                            {
                                DBManager.GetInstance().UpdateChatRoomInputText(Common.INVITE_FRIEND_FALSE, chatRoom.ID, inputText, draftTime);
                                chatRoom.InputText = inputText;
                                chatRoom.DraftTime = draftTime;
                                MqttEvent.GetInstance().DispatchInputTextChanged(Common.INVITE_FRIEND_FALSE, chatRoom.ID);
                            }
                            break;

                        case MqttTopics.TopicType.SecretBase:
                            ChatRoom secretBaseRoom = DataManager.GetInstance().GetOrCreateChatRoom(DataManager.GetInstance().GetSecretBaseContact().AccountName);
                            if (secretBaseRoom != null && updateTime > secretBaseRoom.DraftTime)
                            {
                                DBManager.GetInstance().UpdateChatRoomInputText(Common.INVITE_FRIEND_FALSE, secretBaseRoom.ID, inputText, draftTime);
                                secretBaseRoom.InputText = inputText;
                                secretBaseRoom.DraftTime = draftTime;
                                MqttEvent.GetInstance().DispatchInputTextChanged(Common.INVITE_FRIEND_FALSE, secretBaseRoom.ID);
                            }
                            break;

                        case MqttTopics.TopicType.GroupMessagebox:
                        case MqttTopics.TopicType.Anonymous:
                            long groupId = long.Parse(topic.Split(new[] { '/' })[Common.TOPIC_ACCOUNT_INDEX]);
                            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
                            if (groupInfo != null && updateTime > groupInfo.DraftTime)
                            {
                                DBManager.GetInstance().UpdateChatRoomInputText(Common.INVITE_FRIEND_TRUE, groupInfo.ID, inputText, draftTime);
                                groupInfo.InputText = inputText;
                                groupInfo.DraftTime = draftTime;
                                MqttEvent.GetInstance().DispatchInputTextChanged(Common.INVITE_FRIEND_TRUE, groupInfo.ID);
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SyncManager), "Handle Draft Array - Exc : " + e.Message + " : " + jArray.ToRelaxedJson());
            }
        }

        /// <summary>
        /// Decodes a draft payload by its type: InputText is AES-decrypted with the key pair
        /// rebuilt from the secret base key and the payload's uuid, TxtType is Base64-decoded, and
        /// TxtTypeV is used as it is. An unknown type or any exception returns an empty string.
        /// </summary>
        private string GetDraftInputText(string payload)
        {
            string message = string.Empty;
            try
            {
                JsonObject jPayload = JsonNode.Parse(payload) as JsonObject;
                string txt = CommonUtil.GetStringFromJson(jPayload, Common.COLUMN_NAME_TXT);
                string uuid = CommonUtil.GetStringFromJson(jPayload, Common.COLUMN_NAME_UUID);
                int type = CommonUtil.GetIntFromJson(jPayload, Common.COLUMN_NAME_TYPE);
                if (type == ManagerCode.InputText)
                {
                    Contact secretContact = DataManager.GetInstance().GetSecretBaseContact();
                    string secretBaseKey = DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(secretContact.AccountName));
                    UTF8Encoding encoder = new UTF8Encoding();
                    string[] hashs = SecureUtil.KeyShuffle(secretBaseKey, uuid);
                    message = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(hashs[0]), SecureUtil.ConvertHexStringToByte(hashs[1]), txt);
                }
                else if (type == ManagerCode.TxtType)
                {
                    message = SecureUtil.DecodeBase64(txt);
                }
                else if (type == ManagerCode.TxtTypeV)
                {
                    message = txt;
                }
            }
            catch (Exception)
            {

            }
            return message;
        }

        /// <summary>
        /// Updates burn-after-read times in the database for the owner and receiver pair, queues
        /// each returned message for due-date handling and raises a change event for it. Returns
        /// true when fewer than MAX_DUE_DATE_QUEUE_COUNT messages came back.
        /// </summary>
        public bool UpdateBurnTime(string owner, string receiver, long readTime)
        {
            List<Message> messages = DBManager.GetInstance().UpdateBurnTime(owner, receiver, readTime);
            bool updated = messages.Count < Common.MAX_DUE_DATE_QUEUE_COUNT;
            string me = DataManager.GetInstance().GetAccount();
            JsonArray jArray = new JsonArray();
            foreach (Message message in messages)
            {
                DataManager.GetInstance().AddToDuedateQueue(message);
                MqttEvent.GetInstance().DispatchMessageChange(receiver, message);

                // Only messages owned by the current account are sent to the server. For example,
                // three updated messages owned by the user make one task with three global id and
                // due date entries, while messages owned by someone else raise local events only.
                if (owner == me)
                {
                    JsonObject innerObj = new JsonObject
                    {
                        [Common.COLUMN_NAME_GLOBALID] = message.GlobalID,
                        [Common.COLUMN_NAME_DUEDATE] = message.Duedate
                    };
                    jArray.Add(innerObj);
                }
            }
            if (owner == me && jArray.Count > 0)
            {
                JsonObject data = new JsonObject
                {
                    [Common.COLUMN_NAME_ACCOUNT] = String.Format(Common.DATA_KEY_ACCOUNT, me),
                    [Common.COLUMN_NAME_DATA] = jArray
                };
                // The TTL request is stored as an unfinished task before it is sent, in the same
                // pattern as the deletion requests.
                long taskId = DBManager.GetInstance().SaveUnfinishedTask(Common.PENDING_SET_DELETE_MESSAGE_TTL, data.ToString());
                SetMessagesTtl(data, taskId);
            }
            return updated;
        }

        /// <summary>
        /// The parameters are in the order body then task id, the reverse of the other senders.
        /// Status is read with GetIntFromJson instead of int.Parse. Like the draft calls, this
        /// passes GetAccount, while the deletion calls pass GetAccountId.
        /// </summary>
        public void SetMessagesTtl(JsonObject requestBody, long taskId)
        {
            AccountManager.GetInstance().SetMessageTtl(data =>
            {
                JsonObject jData = data as JsonObject;
                int status = CommonUtil.GetIntFromJson(jData, Common.COLUMN_NAME_STATUS);
                if (status == Common.REQUEST_SUCCESS)
                {
                    DBManager.GetInstance().RemoveUnfinishedTask(taskId);
                }
            }, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), requestBody);
        }
    }
}
