/*
 * Reads and writes local data in SQLite through the class's shared helpers QuerySql, ScalarSql,
 * ExecuteSql and InsertSql. Each helper takes SQL built from DBSchema names and a flat list of
 * alternating parameter names and values, so values are bound as @-parameters rather than pasted
 * into the SQL text. The methods are grouped by table and most run a single statement.
 * SaveUnfinishedPost and DeleteAllTableV2 instead take dbLock, set isBusy while they run, and
 * issue several statements themselves. Saving a notification also sends messenger messages to open
 * views, and saving a reaction rewrites the feedback record stored on the reacted message's row.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Messages.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.Text.Json.Nodes;
using WelsaLin;

namespace LorraRex.DB
{
    /// <summary>
    /// Album images, notifications, drafts, tasks, message states, safe box notes, notes and feedback, on the SQLite database.
    /// </summary>
    internal partial class DBManager
    {
        // the sending states a message's Status goes through
        public enum SendMsgStatus
        {
            EncrypFailed = -3,
            PickVideo = -1,
            /// <summary>
            /// Sending is the status that SaveAlbumMedias writes into every new album image row.
            /// </summary>
            Sending = 0,
        }

        #region album images

        /// <summary>
        /// Both prefixes end in "WHERE " or "SET ", so each caller appends its own condition or
        /// assignment and passes the matching parameters.
        /// </summary>
        private const string ALBUM_MEDIA_SELECT_SQL = "SELECT * FROM " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " WHERE ";
        private const string ALBUM_MEDIA_UPDATE_SQL = "UPDATE " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " SET ";

        public AlbumMediaData GetAlbumMediaData(long id)
        {
            // GetAlbumMediaFromReader maps each row, and FirstOrDefault gives null when no row has
            // this local id.
            return QuerySql(ALBUM_MEDIA_SELECT_SQL + DBSchema.COMMON_ID + " = @id;", reader => GetAlbumMediaFromReader(reader), "@id", id).FirstOrDefault();
        }

        public AlbumMediaData GetAlbumMediaDataByGlobalID(long globalId)
        {
            // This looks up the row by the global id rather than the local id. When several rows
            // share the global id, the first row returned is used, and null is returned when none
            // match.
            return QuerySql(ALBUM_MEDIA_SELECT_SQL + DBSchema.ALBUM_MEDIA_GLOBAL_ID + " = @global_id;", reader => GetAlbumMediaFromReader(reader),
                "@global_id", globalId).FirstOrDefault();
        }

        public string GetAlbumMediaMsg(long id)
        {
            // When no row matches, ScalarSql gives null and the method returns "". A NULL column
            // arrives as DBNull, whose ToString is also "", so callers never receive null.
            return ScalarSql("SELECT " + DBSchema.ALBUM_MEDIA_MSG + " FROM " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@id", id)?.ToString() ?? "";
        }

        public void UpdateAlbumMediaById(long id, string msg)
        {
            // This replaces the whole message JSON of one row, which SaveAlbumMedias first filled
            // with the output of MqttMessage.CreateImageJson.
            ExecuteSql(ALBUM_MEDIA_UPDATE_SQL + DBSchema.ALBUM_MEDIA_MSG + " = @msg WHERE " + DBSchema.COMMON_ID + " = @id;", "@msg", msg, "@id", id);
        }

        public void UpdateAlbumMediaStatusById(long id, int status)
        {
            ExecuteSql(ALBUM_MEDIA_UPDATE_SQL + DBSchema.ALBUM_MEDIA_STATUS + " = @status WHERE " + DBSchema.COMMON_ID + " = @id;", "@status", status, "@id", id);
        }

        public void UpdateAlbumMediaTimeAndGID(long id, long globalId, long serverTime)
        {
            // Both columns are set in one UPDATE statement, so SQLite never leaves one of them
            // changed without the other.
            ExecuteSql(ALBUM_MEDIA_UPDATE_SQL + DBSchema.ALBUM_MEDIA_GLOBAL_ID + " = @global_id, " + DBSchema.ALBUM_MEDIA_SERVER_TIME + " = @server_time WHERE "
                + DBSchema.COMMON_ID + " = @id;", "@global_id", globalId, "@server_time", serverTime, "@id", id);
        }

        // the image with globalId is deleted: shown no more, its type msgType
        public void SetAlbumMediaDelete(long globalId, int msgType, long serverTime, bool isGroup = false)
        {
            // The flag is stored as 1 or 0, the same way SaveAlbumMedias writes it, so only rows
            // saved for the same kind of room match. Every row with this global id and flag is
            // updated, not just the first.
            ExecuteSql(ALBUM_MEDIA_UPDATE_SQL + DBSchema.ALBUM_MEDIA_SHOW + " = 1, " + DBSchema.ALBUM_MEDIA_MSG_TYPE + " = @type WHERE "
                + DBSchema.ALBUM_MEDIA_GLOBAL_ID + " = @global_id AND " + DBSchema.ALBUM_MEDIA_IS_GROUP + " = @is_group;",
                "@type", msgType, "@global_id", globalId, "@is_group", isGroup ? 1 : 0);
        }

        public void DeleteAlbumMedia(long id)
        {
            ExecuteSql("DELETE FROM " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@id", id);
        }

        public void DeleteAlbumMediaByAlbumId(string albumId)
        {
            // This removes every image under the album id. SaveAlbumMedias also calls it to undo a
            // save that failed part-way.
            ExecuteSql("DELETE FROM " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " WHERE " + DBSchema.ALBUM_MEDIA_ID + " = @album_id;", "@album_id", albumId);
        }

        // the images of an album being sent (MainChatViewModel.SaveAlbumMessage; albumFiles: small name, big name, url), in order under the album's id:
        // the unique id of its message, by which the message reads them back
        public bool SaveAlbumMedias(string albumId, string zipPassword, List<Tuple<string, string, string>> albumFiles, bool isGroup, long chatroomId, string myUserName)
        {
            // One timestamp is taken before the loop, so every image of the album gets the same
            // TR_TIME and SERVER_TIME. UpdateAlbumMediaTimeAndGID can later replace the server
            // time of a single row.
            long currentTime = TimeUtil.GetCurrentMilliseconds();
            // The loop position becomes the stored index, which keeps the caller's file order. For
            // example, three files are stored with indexes 0, 1 and 2 under the same album id.
            for (int i = 0; i < albumFiles.Count; i++)
            {
                // The message type is written as the literal 2 and the status as Sending. @time
                // fills both time columns. The tuple's three items go into CreateImageJson with
                // empty strings in the other slots. A result of -1 is taken as a failed insert.
                if (InsertSql("INSERT INTO " + DBSchema.ALBUM_MEDIA_TABLE_NAME + "(" + DBSchema.ALBUM_MEDIA_ID + ", " + DBSchema.ALBUM_MEDIA_INDEX + ", " + DBSchema.ALBUM_MEDIA_MSG + ", "
                    + DBSchema.ALBUM_MEDIA_TR_TIME + ", " + DBSchema.ALBUM_MEDIA_SERVER_TIME + ", " + DBSchema.ALBUM_MEDIA_STATUS + ", " + DBSchema.ALBUM_MEDIA_MSG_TYPE + ", "
                    + DBSchema.ALBUM_MEDIA_OWNER + ", " + DBSchema.ALBUM_MEDIA_CHATROOM_ID + ", " + DBSchema.ALBUM_MEDIA_IS_GROUP
                    + ") VALUES(@album_id, @index, @msg, @time, @time, @status, 2, @owner, @chatroom_id, @is_group);",
                    "@album_id", albumId, "@index", i, "@msg", LorraRex.Mqtt.MqttMessage.CreateImageJson(zipPassword, "", albumFiles[i].Item1, "", albumFiles[i].Item2, "", albumFiles[i].Item3).ToString(),
                    "@time", currentTime, "@status", (int)SendMsgStatus.Sending, "@owner", myUserName, "@chatroom_id", chatroomId, "@is_group", isGroup ? 1 : 0) == -1)
                {
                    // Every row under this album id is removed, including rows inserted earlier in
                    // this loop. For example, a failure on the third file also deletes the rows of
                    // the first two, so no partial album is left behind.
                    DeleteAlbumMediaByAlbumId(albumId);
                    return false;
                }
            }
            // Reaching this line means no insert returned -1. An empty file list also returns
            // true, having inserted nothing.
            return true;
        }

        #endregion

        #region notifications

        /// <summary>
        /// The is-group and unread flags become true only when the stored value is exactly 1. Any
        /// other number reads as false.
        /// </summary>
        private NotificationMsgData GetNotificationFromReader(SQLiteDataReader reader)
        {
            return new NotificationMsgData(
                Convert.ToInt64(reader[DBSchema.COMMON_ID]),
                reader[DBSchema.NOTIFICATION_MESSAGE_SENDER].ToString(),
                Convert.ToInt64(reader[DBSchema.NOTIFICATION_MESSAGE_GROUP_ID]),
                Convert.ToInt32(reader[DBSchema.NOTIFICATION_MESSAGE_IS_GROUP]) == 1,
                Convert.ToInt64(reader[DBSchema.NOTIFICATION_MESSAGE_GLOBAL_ID]),
                Convert.ToInt32(reader[DBSchema.NOTIFICATION_MESSAGE_TYPE]),
                Convert.ToInt64(reader[DBSchema.NOTIFICATION_MESSAGE_TIME]),
                Convert.ToInt32(reader[DBSchema.NOTIFICATION_MESSAGE_UNREAD]) == 1,
                reader[DBSchema.NOTIFICATION_MESSAGE_CONTENT].ToString(),
                Convert.ToInt32(reader[DBSchema.NOTIFICATION_MESSAGE_STATUS]));
        }

        /// <summary>
        /// Saves a notification (a mention, a reaction, a reminder...: DBSchema.NotifacationMessageType) from sender in a room or group.
        /// </summary>
        public void SaveNotificationMsg(string sender, long groupId, bool isGroup, long globalId, int type, long time, int unread = 1, string content = "", int status = 0)
        {
            // Missing arguments default to unread 1 and status 0. A null content is stored as "",
            // and the same "" is sent in the messenger payload below.
            long id = InsertSql("INSERT INTO " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " (" + DBSchema.NOTIFICATION_MESSAGE_SENDER + ", " + DBSchema.NOTIFICATION_MESSAGE_GROUP_ID
                + ", " + DBSchema.NOTIFICATION_MESSAGE_IS_GROUP + ", " + DBSchema.NOTIFICATION_MESSAGE_GLOBAL_ID + ", " + DBSchema.NOTIFICATION_MESSAGE_TYPE + ", "
                + DBSchema.NOTIFICATION_MESSAGE_TIME + ", " + DBSchema.NOTIFICATION_MESSAGE_UNREAD + ", " + DBSchema.NOTIFICATION_MESSAGE_CONTENT + ", "
                + DBSchema.NOTIFICATION_MESSAGE_STATUS + ") VALUES (@sender, @group_id, @is_group, @global_id, @type, @time, @unread, @content, @status);",
                "@sender", sender, "@group_id", groupId, "@is_group", isGroup ? 1 : 0, "@global_id", globalId, "@type", type, "@time", time,
                "@unread", unread, "@content", content ?? "", "@status", status);
            // Both messages are sent only when the insert returned a positive id, so a failed save
            // leaves open windows and the menu badge unchanged.
            if (id > 0)
            {
                // an open NotificationWindow adds it (SyncNewData reads the fields in NotificationMsgData's order)
                WeakReferenceMessenger.Default.Send(new MessengerUtil.NotificationAction
                {
                    Type = MessengerUtil.NotificationActionType.ReceiveNewMsg,
                    Param = new List<object> { id, sender, groupId, isGroup, globalId, type, time, unread == 1, content ?? "", status }
                });
                // the main menu's notification badge (NotiStatus), which NotificationWindow clears
                WeakReferenceMessenger.Default.Send(new Util.NewMvvmAction.MainMenuAction { Type = Util.NewMvvmAction.MainMenuActionType.SetNotiStutas, Param = true });
            }
        }

        public NotificationMsgData CheckNotificationMessageByGlobalID(long globalId)
        {
            // This returns the first notification with this global id, or null when there is none.
            return QuerySql("SELECT * FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.NOTIFICATION_MESSAGE_GLOBAL_ID + " = @global_id;",
                GetNotificationFromReader, "@global_id", globalId).FirstOrDefault();
        }

        public ObservableCollection<NotificationMsgData> GetNotificationMessageList()
        {
            // Rows come newest first by notification time. They are wrapped in an
            // ObservableCollection, whose change events bound views can follow.
            return new ObservableCollection<NotificationMsgData>(QuerySql("SELECT * FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " ORDER BY "
                + DBSchema.NOTIFICATION_MESSAGE_TIME + " DESC;", GetNotificationFromReader));
        }

        public void DeleteNotificationMsgById(long id)
        {
            ExecuteSql("DELETE FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@id", id);
        }

        public void DeleteNotificationMsgByGlobalId(long globalId)
        {
            // Unlike DeleteNotificationMsgById, this removes every notification that carries the
            // global id.
            ExecuteSql("DELETE FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.NOTIFICATION_MESSAGE_GLOBAL_ID + " = @global_id;", "@global_id", globalId);
        }

        public void UpdateNotificationMsgRead(long id)
        {
            // Only the unread column changes. NotificationUnreadStatus does not read this column;
            // it compares times instead.
            ExecuteSql("UPDATE " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " SET " + DBSchema.NOTIFICATION_MESSAGE_UNREAD + " = 0 WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@id", id);
        }

        // whether the room or group has a reminder not yet read
        public bool GetNotificationUnreadReminder(long groupId)
        {
            // Only the types REMINDER and REMINDER_DUE_DATE count. LIMIT 1 stops at the first
            // unread match, and any row found makes the result true.
            return ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.NOTIFICATION_MESSAGE_GROUP_ID
                + " = @group_id AND " + DBSchema.NOTIFICATION_MESSAGE_UNREAD + " = 1 AND " + DBSchema.NOTIFICATION_MESSAGE_TYPE + " IN (@reminder, @due) LIMIT 1;",
                "@group_id", groupId, "@reminder", (int)DBSchema.NotifacationMessageType.REMINDER, "@due", (int)DBSchema.NotifacationMessageType.REMINDER_DUE_DATE) != null;
        }

        public void DeleteAllNotificationMsg()
        {
            // The statement has no WHERE clause, so the table is emptied. No messenger message is
            // sent, so open views are not told.
            ExecuteSql("DELETE FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + ";");
        }

        // whether a notification came since the notification window was last opened (SettingKeys.NotificationReadTime)
        public bool NotificationUnreadStatus()
        {
            long readTime = CommonUtil.ParseToLong(GetSetting(SettingKeys.NotificationReadTime));
            // The comparison is strictly later. For example, with a read time of 1000, a
            // notification at 1000 does not count but one at 1001 does.
            return ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.NOTIFICATION_MESSAGE_TIME
                + " > @read_time LIMIT 1;", "@read_time", readTime) != null;
        }

        // sets the given columns (name -> value) of the notifications that match the condition (name -> value)
        public void UpdateNotification(Dictionary<string, string> values, Dictionary<string, string> conditions)
        {
            List<object> args = new List<object>();
            // Placeholders are numbered by position: values {a:"1", b:"0"} and conditions {id:"5"}
            // give "SET a = @v0, b = @v1 WHERE id = @c0". This works because a Dictionary
            // enumerates Keys and Values in matching order. Column names are pasted into the SQL,
            // and only the values are bound.
            string sql = "UPDATE " + DBSchema.NOTIFICATION_MESSAGE_TABLE_NAME + " SET " + string.Join(", ", values.Keys.Select((k, i) => k + " = @v" + i))
                + " WHERE " + string.Join(" AND ", conditions.Keys.Select((k, i) => k + " = @c" + i)) + ";";
            // n is the running placeholder number. It follows the same order as the Select index
            // above, so @v0 gets the first value and @v1 the second.
            int n = 0;
            foreach (string value in values.Values)
            {
                args.Add("@v" + n++);
                args.Add(value);
            }
            // The counter restarts so the condition values line up with @c0, @c1 and so on, as
            // produced by the second Select.
            n = 0;
            foreach (string value in conditions.Values)
            {
                args.Add("@c" + n++);
                args.Add(value);
            }
            // Every value is bound as a string. For the example above, args reads [@v0, "1", @v1,
            // "0", @c0, "5"].
            ExecuteSql(sql, args.ToArray());
        }

        // keeps the message a reminder was set on (RemindWindow), from the one-to-one or the group messages, for GetReminderMsg
        public void SaveReminderMsg(long globalId)
        {
            // This column order must match both SELECT lists below. The last two columns receive
            // the creation time and the group flag.
            string columns = " (" + DBSchema.REMINDER_MESSAGE_GLOBAL_ID + ", " + DBSchema.REMINDER_MESSAGE_CHATROOM_ID + ", " + DBSchema.REMINDER_MESSAGE_MSG + ", "
                + DBSchema.REMINDER_MESSAGE_TYPE + ", " + DBSchema.REMINDER_MESSAGE_OWNER + ", " + DBSchema.REMINDER_MESSAGE_CREATE_TIME + ", " + DBSchema.REMINDER_MESSAGE_IS_GROUP + ") ";
            // The two SELECTs take the same global id from the one-to-one table (flag 0) and the
            // group table (flag 1). LIMIT 1 applies to the whole UNION ALL, so at most one row is
            // copied. When neither table holds the id, nothing is inserted. Whether an existing
            // reminder is replaced depends on the table's unique keys.
            ExecuteSql("INSERT OR REPLACE INTO " + DBSchema.REMINDER_MESSAGE_TABLE_NAME + columns
                + "SELECT " + DBSchema.MESSAGE_GLOBAL_ID + ", " + DBSchema.MESSAGE_CHAT_ROOM_ID + ", " + DBSchema.MESSAGE_MSG + ", " + DBSchema.MESSAGE_TYPE + ", "
                + DBSchema.MESSAGE_OWNER + ", @time, 0 FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_GLOBAL_ID + " = @global_id "
                + "UNION ALL SELECT " + DBSchema.GROUP_MESSAGE_GLOBAL_ID + ", " + DBSchema.GROUP_MESSAGE_GROUP_ID + ", " + DBSchema.GROUP_MESSAGE_MSG + ", "
                + DBSchema.GROUP_MESSAGE_TYPE + ", " + DBSchema.GROUP_MESSAGE_OWNER + ", @time, 1 FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME
                + " WHERE " + DBSchema.GROUP_MESSAGE_GLOBAL_ID + " = @global_id LIMIT 1;",
                "@global_id", globalId, "@time", TimeUtil.GetCurrentMilliseconds());
        }

        // the reminder kept for a message: its message, its owner, its room and its message type (MessageHandler reads [2] and [3])
        public string[] GetReminderMsg(long globalId)
        {
            // Each row becomes four strings in this order: message, owner, room id, type. The room
            // id and type therefore come back as text.
            var rows = QuerySql("SELECT " + DBSchema.REMINDER_MESSAGE_MSG + ", " + DBSchema.REMINDER_MESSAGE_OWNER + ", " + DBSchema.REMINDER_MESSAGE_CHATROOM_ID + ", "
                + DBSchema.REMINDER_MESSAGE_TYPE + " FROM " + DBSchema.REMINDER_MESSAGE_TABLE_NAME
                + " WHERE " + DBSchema.REMINDER_MESSAGE_GLOBAL_ID + " = @global_id;",
                reader => new string[] { reader[DBSchema.REMINDER_MESSAGE_MSG].ToString(), reader[DBSchema.REMINDER_MESSAGE_OWNER].ToString(),
                    reader[DBSchema.REMINDER_MESSAGE_CHATROOM_ID].ToString(), reader[DBSchema.REMINDER_MESSAGE_TYPE].ToString() },
                "@global_id", globalId);
            // Returns null when no reminder is kept for this global id.
            return rows.FirstOrDefault();
        }

        #endregion

        #region drafts

        public string GetDraft(string identifyId)
        {
            // Returns "" both for a missing draft and for a NULL stored value.
            return ScalarSql("SELECT " + DBSchema.DRAFT_VALUE + " FROM " + DBSchema.DRAFT_TABLE_NAME + " WHERE " + DBSchema.DRAFT_IDENTIFY_ID + " = @id;",
                "@id", identifyId)?.ToString() ?? "";
        }

        // keeps (or, when empty, removes) the draft of a card or post
        public void SetDraft(bool isEmpty, string identifyId, string value)
        {
            // Emptiness is decided by the caller's flag; value itself is not checked. A true flag
            // removes the draft whatever value holds.
            if (isEmpty)
            {
                DeleteDraft(identifyId);
                return;
            }
            // REPLACE deletes a row that conflicts on a unique key before inserting. With a unique
            // identify id, each id therefore keeps a single draft.
            ExecuteSql("REPLACE INTO " + DBSchema.DRAFT_TABLE_NAME + " (" + DBSchema.DRAFT_IDENTIFY_ID + ", " + DBSchema.DRAFT_VALUE + ") VALUES (@id, @value);",
                "@id", identifyId, "@value", value);
        }

        public void DeleteDraft(string identifyId)
        {
            ExecuteSql("DELETE FROM " + DBSchema.DRAFT_TABLE_NAME + " WHERE " + DBSchema.DRAFT_IDENTIFY_ID + " = @id;", "@id", identifyId);
        }

        #endregion

        #region tasks and message states

        public TaskData GetTaskData(int priority)
        {
            // This returns the oldest task, by lowest id, that has exactly this priority, or null
            // when there is none.
            return QuerySql("SELECT * FROM " + DBSchema.TASK_TABLE_NAME + " WHERE " + DBSchema.TASK_PRIORITY + " = @priority ORDER BY " + DBSchema.COMMON_ID + " LIMIT 1;",
                reader => new TaskData(reader[DBSchema.TASK_TOPIC].ToString(), Convert.ToInt64(reader[DBSchema.TASK_START_SEQUENCE_ID]),
                    Convert.ToInt64(reader[DBSchema.TASK_SEQUENCE_ID]), Convert.ToInt32(reader[DBSchema.TASK_PRIORITY])),
                "@priority", priority).FirstOrDefault();
        }

        // keeps how far the topic's messages are fetched: returns 1 for a new task, 0 for one updated
        public int UpdateTask(string topic, long startSequenceId, long sequenceId)
        {
            // Update first: only the sequence id changes, so the start sequence id stays as it was
            // first inserted. The insert below runs only when no row has this topic.
            int updated = ExecuteSql("UPDATE " + DBSchema.TASK_TABLE_NAME + " SET " + DBSchema.TASK_SEQUENCE_ID + " = @sequence_id WHERE " + DBSchema.TASK_TOPIC + " = @topic;",
                "@sequence_id", sequenceId, "@topic", topic);
            if (updated > 0)
            {
                return 0;
            }
            InsertSql("INSERT INTO " + DBSchema.TASK_TABLE_NAME + " (" + DBSchema.TASK_TOPIC + ", " + DBSchema.TASK_START_SEQUENCE_ID + ", " + DBSchema.TASK_SEQUENCE_ID
                + ") VALUES (@topic, @start, @sequence_id);", "@topic", topic, "@start", startSequenceId, "@sequence_id", sequenceId);
            // The return value tells which path ran. It does not report whether the insert itself
            // succeeded.
            return 1;
        }

        public void UpdateTaskDone(string topic, long sequenceId)
        {
            // This writes the start column, not the sequence column. For example, a task with
            // start 100 and sequence 150 that is done at 150 ends with start 150 and sequence 150.
            ExecuteSql("UPDATE " + DBSchema.TASK_TABLE_NAME + " SET " + DBSchema.TASK_START_SEQUENCE_ID + " = @sequence_id WHERE " + DBSchema.TASK_TOPIC + " = @topic;",
                "@sequence_id", sequenceId, "@topic", topic);
        }

        public void DeleteTask(string topic)
        {
            ExecuteSql("DELETE FROM " + DBSchema.TASK_TABLE_NAME + " WHERE " + DBSchema.TASK_TOPIC + " = @topic;", "@topic", topic);
        }

        public void InitMessageState(string topic, long sequenceId)
        {
            // A null scalar means the topic has no state row. Only then is one inserted, so an
            // existing row keeps its target sequence id.
            if (ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.MESSAGE_STATE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_STATE_TOPIC + " = @topic;",
                "@topic", topic) == null)
            {
                SaveMessageState(topic, sequenceId);
            }
        }

        /// <summary>
        /// Keeps the last sequence id the server has for topic: returns DBUpdateType.Insert for a topic not known yet, else Update.
        /// </summary>
        public int SaveMessageState(string topic, long targetSequenceId)
        {
            // This follows the same update-then-insert pattern as UpdateTask. None is returned
            // when the insert gives an id of 0 or less.
            int updated = ExecuteSql("UPDATE " + DBSchema.MESSAGE_STATE_TABLE_NAME + " SET " + DBSchema.MESSAGE_STATE_TARGET_SEQUENCE_ID + " = @target WHERE "
                + DBSchema.MESSAGE_STATE_TOPIC + " = @topic;", "@target", targetSequenceId, "@topic", topic);
            if (updated > 0)
            {
                return (int)DBUpdateType.Update;
            }
            long id = InsertSql("INSERT INTO " + DBSchema.MESSAGE_STATE_TABLE_NAME + " (" + DBSchema.MESSAGE_STATE_TOPIC + ", " + DBSchema.MESSAGE_STATE_TARGET_SEQUENCE_ID
                + ") VALUES (@topic, @target);", "@topic", topic, "@target", targetSequenceId);
            return id > 0 ? (int)DBUpdateType.Insert : (int)DBUpdateType.None;
        }

        public void UpdateMessageState(string topic, long sequenceId)
        {
            // This writes the sequence column, which is separate from the target column that
            // SaveMessageState fills. A topic without a row gets no new row here.
            ExecuteSql("UPDATE " + DBSchema.MESSAGE_STATE_TABLE_NAME + " SET " + DBSchema.MESSAGE_STATE_SEQUENCE_ID + " = @sequence_id WHERE "
                + DBSchema.MESSAGE_STATE_TOPIC + " = @topic;", "@sequence_id", sequenceId, "@topic", topic);
        }

        public void SetMessageStatePriority(string topic, int priority)
        {
            // Like UpdateMessageState, this changes an existing row only and never inserts one.
            ExecuteSql("UPDATE " + DBSchema.MESSAGE_STATE_TABLE_NAME + " SET " + DBSchema.MESSAGE_STATE_PRIORITY + " = @priority WHERE "
                + DBSchema.MESSAGE_STATE_TOPIC + " = @topic;", "@priority", priority, "@topic", topic);
        }

        // removes the states of topic, or of every topic but it when keep is "1"
        public void DeleteMessageStateData(string topic, string keep)
        {
            // Only the exact string "1" flips the test; any other value, including null, deletes
            // just this topic. For example, topic "a" with keep "1" deletes every row except topic
            // "a"'s.
            ExecuteSql("DELETE FROM " + DBSchema.MESSAGE_STATE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_STATE_TOPIC + (keep == "1" ? " != " : " = ") + "@topic;",
                "@topic", topic);
        }

        #endregion

        #region clean-up

        // drops the call keys kept longer than 30 days (DataOverTimeChecker, once a day)
        public void DeleteOverTimeMessage()
        {
            // The cutoff is now minus 2,592,000,000 ms (30 × 24 × 60 × 60 × 1000). The (long) cast
            // makes the product long, because in int it would exceed 2,147,483,647. Rows saved
            // before the cutoff are removed.
            ExecuteSql("DELETE FROM " + DBSchema.RTC_CALL_TABLE_NAME + " WHERE " + DBSchema.RTC_CALL_SAVE_TIME + " < @time;",
                "@time", TimeUtil.GetCurrentMilliseconds() - (long)30 * 24 * 60 * 60 * 1000);
        }

        #endregion

        #region deletions to sync and requests waiting to be sent again

        // isDeleted: 0 deleted on this computer, Common.DELETED_MESSAGE_IS_RECEIVED (1) deleted on another device
        public void SaveDeletedMessage(long globalId, long time, int isDeleted = 0)
        {
            // Given a unique key on the global id, saving the same id again overwrites its time
            // and flag instead of adding a row.
            ExecuteSql("REPLACE INTO " + DBSchema.DELETED_MESSAGE_TABLE_NAME + " (" + DBSchema.DELETED_MESSAGE_GLOBAL_ID + ", " + DBSchema.DELETED_MESSAGE_SERVER_TIME + ", "
                + DBSchema.DELETED_MESSAGE_IS_DELETED + ") VALUES (@global_id, @time, @is_deleted);", "@global_id", globalId, "@time", time, "@is_deleted", isDeleted);
        }

        public void SaveDeletedMessages(JsonArray globalIds, long time, int isDeleted = 0)
        {
            foreach (JsonNode globalId in globalIds)
            {
                // Each id is saved by its own statement, with no transaction. A null or
                // non-numeric element makes the (long) cast throw, which ends the loop while
                // keeping the ids already saved.
                SaveDeletedMessage((long)globalId, time, isDeleted);
            }
        }

        public void SaveDeletedChatroom(string chatroomName, long period, int isDeleted = 0)
        {
            // The period argument is what gets stored as the room's delete time.
            ExecuteSql("REPLACE INTO " + DBSchema.DELETED_CHATROOM_TABLE_NAME + " (" + DBSchema.DELETED_CHATROOM_NAME + ", " + DBSchema.DELETED_CHATROOM_DELETE_TIME + ", "
                + DBSchema.DELETED_CHATROOM_IS_DELETED + ") VALUES (@name, @time, @is_deleted);", "@name", chatroomName, "@time", period, "@is_deleted", isDeleted);
        }

        public void SaveDeletedChatroom(List<string> nameList, long period, int isDeleted = 0)
        {
            foreach (string name in nameList)
            {
                SaveDeletedChatroom(name, period, isDeleted);
            }
        }

        // the rooms (name -> time) whose deletion the server confirmed: marked unless deleted again later
        public void SaveDeletedMultiChatrooms(Dictionary<string, long> removeChatrooms)
        {
            foreach (KeyValuePair<string, long> item in removeChatrooms)
            {
                // Only rows deleted before the confirmed time are reset. For example, a stored
                // time of 500 with confirmed time 600 sets the flag to 0, while a stored time of
                // 700 stays unchanged. Names not in the table are left alone.
                ExecuteSql("UPDATE " + DBSchema.DELETED_CHATROOM_TABLE_NAME + " SET " + DBSchema.DELETED_CHATROOM_IS_DELETED + " = 0 WHERE " + DBSchema.DELETED_CHATROOM_NAME
                    + " = @name AND " + DBSchema.DELETED_CHATROOM_DELETE_TIME + " < @time;", "@name", item.Key, "@time", item.Value);
            }
        }

        // keeps a request that waits to be sent again (SchedulerManager) and returns its task id
        public long SaveUnfinishedTask(int controlType, string payload)
        {
            // This returns InsertSql's id, which RemoveUnfinishedTask later takes. A null payload
            // is stored as "".
            return InsertSql("INSERT INTO " + DBSchema.UNFINISHED_TASK_TABLE_NAME + " (" + DBSchema.UNFINISHED_TASK_CONTROL_TYPE + ", " + DBSchema.UNFINISHED_TASK_PAYLOAD
                + ") VALUES (@type, @payload);", "@type", controlType, "@payload", payload ?? "");
        }

        public void RemoveUnfinishedTask(long taskId)
        {
            ExecuteSql("DELETE FROM " + DBSchema.UNFINISHED_TASK_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@id", taskId);
        }

        #endregion

        #region temporary messages

        public bool SaveTempMessageDatas(List<GetMessageData> datas)
        {
            bool saved = true;
            foreach (GetMessageData data in datas)
            {
                // The &= operator always evaluates its right side, so one failed insert makes the
                // result false but the remaining messages are still inserted. An empty list
                // returns true.
                saved &= InsertSql("INSERT INTO " + DBSchema.TEMP_MESSAGE_TABLE_NAME + " (" + DBSchema.TEMP_MESSAGE_TOPIC + ", " + DBSchema.TEMP_MESSAGE_MESSAGE + ", "
                    + DBSchema.TEMP_MESSAGE_CHATROOM_TOPIC + ", " + DBSchema.TEMP_MESSAGE_SERVER_TIME + ") VALUES (@topic, @message, @chatroom_topic, @server_time);",
                    "@topic", data.GetTopic(), "@message", data.GetMessage(), "@chatroom_topic", data.GetChatroomTopic(), "@server_time", data.GetServerTime()) > 0;
            }
            return saved;
        }

        /// <summary>
        /// Reads the kept messages into tempMessagesMap by their room's topic; returns the highest id read (0 when none).
        /// </summary>
        public long LoadTempMessagesMap(Dictionary<string, List<TempMessage>> tempMessagesMap)
        {
            long maxId = 0;
            // Rows are read in id order, so each room's list holds its messages in the order they
            // were saved.
            foreach (TempMessage tempMessage in QuerySql("SELECT * FROM " + DBSchema.TEMP_MESSAGE_TABLE_NAME + " ORDER BY " + DBSchema.COMMON_ID + ";",
                reader => new TempMessage(Convert.ToInt64(reader[DBSchema.COMMON_ID]), reader[DBSchema.TEMP_MESSAGE_TOPIC].ToString(),
                    reader[DBSchema.TEMP_MESSAGE_MESSAGE].ToString(), reader[DBSchema.TEMP_MESSAGE_CHATROOM_TOPIC].ToString(),
                    Convert.ToInt64(reader[DBSchema.TEMP_MESSAGE_SERVER_TIME]))))
            {
                // A list is created only for a missing or null entry. Lists already present in the
                // caller's map are appended to, never replaced.
                if (!tempMessagesMap.ContainsKey(tempMessage.ChatroomTopic) || tempMessagesMap[tempMessage.ChatroomTopic] == null)
                {
                    tempMessagesMap[tempMessage.ChatroomTopic] = new List<TempMessage>();
                }
                tempMessagesMap[tempMessage.ChatroomTopic].Add(tempMessage);
                // The highest id read goes to DeleteAllTempMessages. For example, a load that read
                // ids 1 to 5 returns 5, and a row 6 saved in the meantime survives the delete of
                // id <= 5.
                maxId = Math.Max(maxId, tempMessage.ID);
            }
            return maxId;
        }

        // drops the kept messages up to maxTempId (those LoadTempMessagesMap handed on)
        public void DeleteAllTempMessages(long maxTempId)
        {
            // A result of 0 from an empty load deletes nothing.
            if (maxTempId <= 0)
            {
                return;
            }
            ExecuteSql("DELETE FROM " + DBSchema.TEMP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " <= @id;", "@id", maxTempId);
        }

        public long GetTempMessagesCount()
        {
            object count = ScalarSql("SELECT COUNT(*) FROM " + DBSchema.TEMP_MESSAGE_TABLE_NAME + ";");
            // COUNT(*) always yields one row. The null check covers ScalarSql returning null, and
            // the value is converted to a long.
            return count == null ? 0 : Convert.ToInt64(count);
        }

        public void DeleteTempMessage(long id)
        {
            ExecuteSql("DELETE FROM " + DBSchema.TEMP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@id", id);
        }

        #endregion

        #region safe box

        private const string SAFE_BOX_UPDATE_SQL = "UPDATE " + Data.SafeBoxMessage.TABLE + " SET ";

        public void DeleteSafeBoxMessageById(long id)
        {
            ExecuteSql("DELETE FROM " + Data.SafeBoxMessage.TABLE + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@id", id);
        }

        public void UpdateSafeBoxKeepIdAndCreateTime(long id, long keepId, long createTime)
        {
            // keepId is written to the column named SAFE_BOX_FIELD_USER_ID, and the row is matched
            // by its local id.
            ExecuteSql(SAFE_BOX_UPDATE_SQL + DBSchema.SAFE_BOX_FIELD_USER_ID + " = @keep_id, " + DBSchema.SAFE_BOX_MESSAGE_CREATE_TIME + " = @create_time WHERE "
                + DBSchema.COMMON_ID + " = @id;", "@keep_id", keepId, "@create_time", createTime, "@id", id);
        }

        public void UpdateSafeBoxMessage(long id, long keepId, string objectId, long createTime)
        {
            // objectId is written to the column SAFE_BOX_MESSAGE_FIELD_DATA, along with the same
            // keep id and create time as above.
            ExecuteSql(SAFE_BOX_UPDATE_SQL + DBSchema.SAFE_BOX_FIELD_USER_ID + " = @keep_id, " + DBSchema.SAFE_BOX_MESSAGE_FIELD_DATA + " = @object_id, "
                + DBSchema.SAFE_BOX_MESSAGE_CREATE_TIME + " = @create_time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@keep_id", keepId, "@object_id", objectId, "@create_time", createTime, "@id", id);
        }

        public void UpdateSafeBoxMessageById(long id, string msg)
        {
            // msg is written to the column SAFE_BOX_MESSAGE_FIELD_TYPE.
            ExecuteSql(SAFE_BOX_UPDATE_SQL + DBSchema.SAFE_BOX_MESSAGE_FIELD_TYPE + " = @msg WHERE " + DBSchema.COMMON_ID + " = @id;", "@msg", msg, "@id", id);
        }

        public void UpdateSafeBoxStatusById(long id, int downloadStatus)
        {
            ExecuteSql(SAFE_BOX_UPDATE_SQL + DBSchema.SAFE_BOX_MESSAGE_FIELD_STATUS + " = @status WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@status", downloadStatus, "@id", id);
        }

        #endregion

        #region notes waiting to upload

        // a note waiting to upload (table Note), as the post it becomes
        private PostData GetPostDataFromValues(long localNoteId, long serverNoteId, string roomId, string payload, long expireTime, string type,
            string action, string receivers, int status)
        {
            // The account id and account come from the DataManager singleton, so every post built
            // here carries the current user as its creator. The payload string is parsed into a
            // JSON object by CommonUtil.GetJsonObjectFromString.
            DataManager dataManager = DataManager.GetInstance();
            return new PostData(localNoteId, serverNoteId, roomId, dataManager.GetAccountId(), dataManager.GetAccount(), "", "",
                CommonUtil.GetJsonObjectFromString(payload), expireTime, type, action, receivers, status);
        }

        public PostData GetPostDataFromReader(SQLiteDataReader reader)
        {
            // This reads the Note columns from a live reader and hands them to
            // GetPostDataFromValues, as the dictionary version below does.
            return GetPostDataFromValues(Convert.ToInt64(reader[DBSchema.NOTE_LOCAL_NOTE_ID]), Convert.ToInt64(reader[DBSchema.NOTE_SERVER_NOTE_ID]),
                reader[DBSchema.NOTE_ROOM_ID].ToString(), reader[DBSchema.NOTE_PAYLOAD].ToString(), Convert.ToInt64(reader[DBSchema.NOTE_EXPIRE_TIME]),
                reader[DBSchema.NOTE_TYPE].ToString(), reader[DBSchema.NOTE_ACTION].ToString(), reader[DBSchema.NOTE_RECEIVERS].ToString(),
                Convert.ToInt32(reader[DBSchema.NOTE_STATUS]));
        }

        public PostData GetPostDataFromDictionary(Dictionary<string, Value> row)
        {
            // The same columns are read from a name-to-Value row. The Dictionary indexer throws
            // KeyNotFoundException when a column is missing from the row.
            return GetPostDataFromValues(GetLongValue(row[DBSchema.NOTE_LOCAL_NOTE_ID]), GetLongValue(row[DBSchema.NOTE_SERVER_NOTE_ID]),
                GetStringValue(row[DBSchema.NOTE_ROOM_ID]), GetStringValue(row[DBSchema.NOTE_PAYLOAD]), GetLongValue(row[DBSchema.NOTE_EXPIRE_TIME]),
                GetStringValue(row[DBSchema.NOTE_TYPE]), GetStringValue(row[DBSchema.NOTE_ACTION]), GetStringValue(row[DBSchema.NOTE_RECEIVERS]),
                GetIntValue(row[DBSchema.NOTE_STATUS]));
        }

        /// <summary>
        /// Keeps a note (and its files) that waits to upload; returns it as a post with its files, null when it fails.
        /// </summary>
        public PostData SaveUnfinishedPost(string type, string action, string roomId, long serverNoteId, string payload, List<string> zipList, List<string> thumbList,
            List<string> nameList, List<System.Drawing.Size> sizeList, List<long> fileSizeList, string receivers, long expireTime)
        {
            // -1 marks failure. The catch block sets it back to -1, and the return line turns -1
            // into null.
            long localNoteId = -1;
            // dbLock serialises this method with other code that locks it. isBusy is set and
            // cleared inside the lock.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    SQLiteConnection connection = CreateConnection(true);
                    // The note row and its file rows commit together. If anything throws before
                    // Commit, disposing the transaction rolls it back, so no note is left without
                    // its files.
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // Every new note starts with status 0. Its local id is assigned by the
                        // database.
                        command.CommandText = "INSERT INTO " + DBSchema.NOTE_TABLE_NAME + " (" + DBSchema.NOTE_SERVER_NOTE_ID + ", " + DBSchema.NOTE_TYPE + ", "
                            + DBSchema.NOTE_ACTION + ", " + DBSchema.NOTE_ROOM_ID + ", " + DBSchema.NOTE_PAYLOAD + ", " + DBSchema.NOTE_RECEIVERS + ", "
                            + DBSchema.NOTE_EXPIRE_TIME + ", " + DBSchema.NOTE_STATUS + ") VALUES (@server_note_id, @type, @action, @room_id, @payload, @receivers, @expire_time, 0);";
                        AddParameters(command, new object[] { "@server_note_id", serverNoteId, "@type", type ?? "", "@action", action ?? "", "@room_id", roomId ?? "",
                            "@payload", payload ?? "", "@receivers", receivers ?? "", "@expire_time", expireTime });
                        command.ExecuteNonQuery();
                        // The id is read right after the note insert on the same connection, then
                        // stored in each file row as the link back to the note.
                        localNoteId = connection.LastInsertRowId;

                        command.CommandText = "INSERT INTO " + DBSchema.NOTE_FILE_TABLE_NAME + " (" + DBSchema.NOTE_FILE_LOCAL_NOTE_ID + ", " + DBSchema.NOTE_FILE_NAME + ", "
                            + DBSchema.NOTE_FILE_PATH + ", " + DBSchema.NOTE_FILE_THUMB_PATH + ", " + DBSchema.NOTE_FILE_SIZE + ", " + DBSchema.NOTE_FILE_WIDTH + ", "
                            + DBSchema.NOTE_FILE_HEIGHT + ") VALUES (@local_note_id, @file_name, @file_path, @thumb_path, @file_size, @width, @height);";
                        // Every list is indexed up to zipList.Count. If nameList, thumbList,
                        // sizeList or fileSizeList is shorter, an ArgumentOutOfRangeException
                        // rolls the save back and the method returns null.
                        for (int i = 0; i < zipList.Count; i++)
                        {
                            // AddParameters adds to the command's parameters. Clearing first drops
                            // the note's parameters and the previous file's, so each file row
                            // binds only its own values.
                            command.Parameters.Clear();
                            AddParameters(command, new object[] { "@local_note_id", localNoteId, "@file_name", nameList[i] ?? "", "@file_path", zipList[i] ?? "",
                                "@thumb_path", thumbList[i] ?? "", "@file_size", fileSizeList[i], "@width", sizeList[i].Width, "@height", sizeList[i].Height });
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed. Callers see only the null result.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "SaveUnfinishedPost: " + e.Message);
                    localNoteId = -1;
                }
                finally
                {
                    // The finally block clears isBusy even when the save failed.
                    isBusy = false;
                }
            }
            // The saved note is read back after the lock is released, so the returned post carries
            // the stored columns and its file list.
            return localNoteId == -1 ? null : GetUnfinishedPostByLocalNoteId(localNoteId);
        }

        public PostData GetUnfinishedPostByLocalNoteId(long localNoteId)
        {
            PostData post = QuerySql("SELECT * FROM " + DBSchema.NOTE_TABLE_NAME + " WHERE " + DBSchema.NOTE_LOCAL_NOTE_ID + " = @id;", GetPostDataFromReader,
                "@id", localNoteId).FirstOrDefault();
            if (post != null)
            {
                // SetPostFiles attaches the note's file rows when the note exists; a missing note
                // returns null.
                SetPostFiles(post);
            }
            return post;
        }

        public void SetPostFiles(List<PostData> postList)
        {
            foreach (PostData post in postList)
            {
                SetPostFiles(post);
            }
        }

        public void SetPostFiles(PostData postData)
        {
            // Each file row is mapped with the post's ThumbPath as the creator thumbnail. A note
            // without files gets an empty collection.
            postData.SetPostFiles(new ObservableCollection<PostFileData>(QuerySql("SELECT * FROM " + DBSchema.NOTE_FILE_TABLE_NAME + " WHERE "
                + DBSchema.NOTE_FILE_LOCAL_NOTE_ID + " = @id;", reader => GetPostFileDataFromReader(reader, postData.ThumbPath), "@id", postData.LocalNoteId)));
        }

        public void DeleteUnfinishedPost(long localNoteId)
        {
            // File rows go first, then the note, in two separate statements with no transaction.
            ExecuteSql("DELETE FROM " + DBSchema.NOTE_FILE_TABLE_NAME + " WHERE " + DBSchema.NOTE_FILE_LOCAL_NOTE_ID + " = @id;", "@id", localNoteId);
            ExecuteSql("DELETE FROM " + DBSchema.NOTE_TABLE_NAME + " WHERE " + DBSchema.NOTE_LOCAL_NOTE_ID + " = @id;", "@id", localNoteId);
        }

        public void UpdateNoteFileObjectId(long id, string objectId)
        {
            ExecuteSql("UPDATE " + DBSchema.NOTE_FILE_TABLE_NAME + " SET " + DBSchema.NOTE_FILE_OBJECT_ID + " = @object_id WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@object_id", objectId, "@id", id);
        }

        public void UpdateNoteFileThumbObjId(long id, string thumbObjId)
        {
            ExecuteSql("UPDATE " + DBSchema.NOTE_FILE_TABLE_NAME + " SET " + DBSchema.NOTE_FILE_THUMB_OBJ_ID + " = @object_id WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@object_id", thumbObjId, "@id", id);
        }

        public void UpdateNoteStatus(long localNoteId, int status)
        {
            ExecuteSql("UPDATE " + DBSchema.NOTE_TABLE_NAME + " SET " + DBSchema.NOTE_STATUS + " = @status WHERE " + DBSchema.NOTE_LOCAL_NOTE_ID + " = @id;",
                "@status", status, "@id", localNoteId);
        }

        // keeps the file of a post this computer fetched as the post's local file
        public void DownloadPostFile(PostFileData postFileData)
        {
            // The row is matched by object id, so every file row with that object id gets the
            // path. A null LocalPath is stored as "".
            ExecuteSql("UPDATE " + DBSchema.NOTE_FILE_TABLE_NAME + " SET " + DBSchema.NOTE_FILE_PATH + " = @path WHERE " + DBSchema.NOTE_FILE_OBJECT_ID + " = @object_id;",
                "@path", postFileData.LocalPath ?? "", "@object_id", postFileData.ObjectId);
        }

        #endregion

        #region announcements and broadcast messages

        public ObservableCollection<BaseMessage> GetAnnounces(Contact contact, int limits, int offset)
        {
            long chatRoomId = GetChatRoomIdByAccountName(contact.AccountName, 1);
            // Rows come newest first by id and are paged. For example, limits 20 with offset 40
            // returns the third page of twenty.
            return new ObservableCollection<BaseMessage>(QuerySql("SELECT * FROM " + DBSchema.ANNOUNCE_TABLE_NAME + " WHERE " + DBSchema.ANNOUNCE_CHATROOM_ID
                + " = @chat_room_id ORDER BY " + DBSchema.COMMON_ID + " DESC LIMIT @limits OFFSET @offset;", reader => (BaseMessage)GetAnnounceFromReader(reader),
                "@chat_room_id", chatRoomId, "@limits", limits, "@offset", offset));
        }

        public void UpdateAnnounceContentAndType(long id, string content, int msgType)
        {
            // The content and message type are changed together in one statement, matched by the
            // announcement's id.
            ExecuteSql("UPDATE " + DBSchema.ANNOUNCE_TABLE_NAME + " SET " + DBSchema.ANNOUNCE_CONTENT + " = @content, " + DBSchema.ANNOUNCE_MSG_TYPE + " = @type WHERE "
                + DBSchema.COMMON_ID + " = @id;", "@content", content, "@type", msgType, "@id", id);
        }

        public void UpdateAnnounceMsgTypeByID(long id, int msgType)
        {
            ExecuteSql("UPDATE " + DBSchema.ANNOUNCE_TABLE_NAME + " SET " + DBSchema.ANNOUNCE_MSG_TYPE + " = @type WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@type", msgType, "@id", id);
        }

        /// <summary>
        /// Saves a message sent to the members of a tag (table BroadcastMessage) and returns its id, -1 when it fails.
        /// </summary>
        public long SaveBroadcastMessage(long tagId, int msg_type, long tr_id, string owner, string receiver, string msg, int hash_type, long hash_id,
            string hash_content_key, long tr_time, bool updateLast, int fromDevice, long sendTime, long global_id, long server_time, string uuid, long duedate = 0,
            long read_to_delete_millisecond = 0, int status = 0)
        {
            // @tr_time fills both TR_TIME and TIME. Null strings are stored as "". The id from
            // InsertSql is returned as-is, so the -1 failure case reaches the caller unchanged.
            return InsertSql("INSERT INTO " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " (" + DBSchema.BROADCAST_MESSAGE_TAG_ID + ", " + DBSchema.BROADCAST_MESSAGE_TYPE + ", "
                + DBSchema.BROADCAST_MESSAGE_TR_ID + ", " + DBSchema.BROADCAST_MESSAGE_OWNER + ", " + DBSchema.BROADCAST_MESSAGE_RECEIVER + ", " + DBSchema.BROADCAST_MESSAGE_MSG + ", "
                + DBSchema.BROADCAST_MESSAGE_HASH_TYPE + ", " + DBSchema.BROADCAST_MESSAGE_HASH_ID + ", " + DBSchema.BROADCAST_MESSAGE_HASH_CONTENT_KEY + ", "
                + DBSchema.BROADCAST_MESSAGE_TR_TIME + ", " + DBSchema.BROADCAST_MESSAGE_TIME + ", " + DBSchema.BROADCAST_MESSAGE_FROM_DEVICE + ", "
                + DBSchema.BROADCAST_MESSAGE_SEND_TIME + ", " + DBSchema.BROADCAST_MESSAGE_GLOBAL_ID + ", " + DBSchema.BROADCAST_MESSAGE_SERVER_TIME + ", "
                + DBSchema.BROADCAST_MESSAGE_FROM_UUID + ", " + DBSchema.BROADCAST_MESSAGE_DUEDATE + ", " + DBSchema.BROADCAST_MESSAGE_READ_TO_DELETE_MILLISEC + ", "
                + DBSchema.BROADCAST_MESSAGE_STATUS + ") VALUES (@tag_id, @msg_type, @tr_id, @owner, @receiver, @msg, @hash_type, @hash_id, @hash_content_key, "
                + "@tr_time, @tr_time, @from_device, @send_time, @global_id, @server_time, @uuid, @duedate, @read_to_delete, @status);",
                "@tag_id", tagId, "@msg_type", msg_type, "@tr_id", tr_id, "@owner", owner ?? "", "@receiver", receiver ?? "", "@msg", msg ?? "",
                "@hash_type", hash_type, "@hash_id", hash_id, "@hash_content_key", hash_content_key ?? "", "@tr_time", tr_time, "@from_device", fromDevice,
                "@send_time", sendTime, "@global_id", global_id, "@server_time", server_time, "@uuid", uuid ?? "", "@duedate", duedate,
                "@read_to_delete", read_to_delete_millisecond, "@status", status);
        }

        public BroadcastMessage GetBroadcastMessageByID(long id)
        {
            return QuerySql("SELECT * FROM " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id LIMIT 1;",
                GetBroadcastMessageFromReader, "@id", id).FirstOrDefault();
        }

        public ObservableCollection<BaseMessage> GetBroadcastMessages(long tagId, int limits)
        {
            // Ordering by server time DESC with LIMIT keeps only the newest `limits` messages of
            // this tag.
            var list = QuerySql("SELECT * FROM " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.BROADCAST_MESSAGE_TAG_ID + " = @tag_id ORDER BY "
                + DBSchema.BROADCAST_MESSAGE_SERVER_TIME + " DESC LIMIT @limits;", reader => (BaseMessage)GetBroadcastMessageFromReader(reader),
                "@tag_id", tagId, "@limits", limits);
            list.Reverse();
            return new ObservableCollection<BaseMessage>(list);
        }

        public void UpdateBroadcastMessageById(long id, string message)
        {
            // A null message is stored as "".
            ExecuteSql("UPDATE " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " SET " + DBSchema.BROADCAST_MESSAGE_MSG + " = @msg WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@msg", message ?? "", "@id", id);
        }

        public void UpdateBroadcastMessageStatusById(long id, int status)
        {
            ExecuteSql("UPDATE " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " SET " + DBSchema.BROADCAST_MESSAGE_STATUS + " = @status WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@status", status, "@id", id);
        }

        // a message sent again: sending (3) from trTime on
        public void UpdateBroadcastMessageTrTimeById(long id, long trTime)
        {
            // One value is written to the transfer time, the time and the server time, so the
            // resent message sorts by its new time.
            ExecuteSql("UPDATE " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " SET " + DBSchema.BROADCAST_MESSAGE_STATUS + " = 3, " + DBSchema.BROADCAST_MESSAGE_TR_TIME + " = @time, "
                + DBSchema.BROADCAST_MESSAGE_TIME + " = @time, " + DBSchema.BROADCAST_MESSAGE_SERVER_TIME + " = @time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@time", trTime, "@id", id);
        }

        public void SetBroadcastMessageDelete(long id)
        {
            // The row is kept, with its type set to DB_MESSAGE_TYPE_DELETE and its text emptied.
            ExecuteSql("UPDATE " + DBSchema.BROADCAST_MESSAGE_TABLE_NAME + " SET " + DBSchema.BROADCAST_MESSAGE_TYPE + " = @type, " + DBSchema.BROADCAST_MESSAGE_MSG
                + " = '' WHERE " + DBSchema.COMMON_ID + " = @id;", "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, "@id", id);
        }

        #endregion

        #region feedback

        private FeedbackMessage GetFeedbackFromReader(SQLiteDataReader reader, bool isGroup)
        {
            // isGroup selects only the global id and room/group id column names. The other columns
            // are read under the same names from either table.
            return new FeedbackMessage(
                Convert.ToInt64(reader[isGroup ? DBSchema.FEEDBACK_GROUP_MESSAGE_GLOBAL_ID : DBSchema.FEEDBACK_MESSAGE_GLOBAL_ID]),
                Convert.ToInt64(reader[isGroup ? DBSchema.FEEDBACK_GROUP_MESSAGE_GROUP_ID : DBSchema.FEEDBACK_MESSAGE_CHATROOM_ID]),
                Convert.ToInt32(reader[DBSchema.FEEDBACK_MESSAGE_TYPE]),
                Convert.ToInt32(reader[DBSchema.FEEDBACK_MESSAGE_VALUE]),
                reader[DBSchema.FEEDBACK_MESSAGE_COMMENT].ToString(),
                Convert.ToInt64(reader[DBSchema.FEEDBACK_MESSAGE_FEEDBACK_ID]),
                Convert.ToInt64(reader[DBSchema.FEEDBACK_MESSAGE_SERVER_TIME]),
                reader[DBSchema.FEEDBACK_MESSAGE_OWNER].ToString(),
                Convert.ToInt64(reader[DBSchema.FEEDBACK_MESSAGE_DUEDATE]),
                isGroup);
        }

        /// <summary>
        /// Keeps a reaction to localMessage and returns the message's new feedback record.
        /// </summary>
        public string SaveFeedbackMessage(FeedbackMessage feedbackMessage, BaseMessage localMessage)
        {
            bool isGroup = feedbackMessage.IsGroup;
            string table = isGroup ? DBSchema.FEEDBACK_GROUP_MESSAGE_TABLE_NAME : DBSchema.FEEDBACK_MESSAGE_TABLE_NAME;
            // With no column list, the values must follow the table's column order: global id,
            // room, type, value, comment, feedback id, server time, owner, due date. Given a
            // unique key, a newer reaction with the same key replaces the old one.
            ExecuteSql("REPLACE INTO " + table + " VALUES (@global_id, @chatroom_id, @type, @value, @comment, @feedback_id, @server_time, @owner, @duedate);",
                "@global_id", feedbackMessage.GlobalId, "@chatroom_id", feedbackMessage.ChatroomId, "@type", feedbackMessage.FeedbackType,
                "@value", feedbackMessage.FeedbackValue, "@comment", feedbackMessage.FeedbackComment, "@feedback_id", feedbackMessage.FeedbackGlobalId,
                "@server_time", feedbackMessage.ServerTime, "@owner", feedbackMessage.Owner, "@duedate", feedbackMessage.Duedate);

            // the record: whether there are reactions, and how many of each value
            JsonArray values = new JsonArray();
            // This reads each owner's latest reaction, without the cancelled ones, and groups them
            // by value. For example, owners reacting 1, 1 and 2, plus one cancel, give
            // [{value:1,count:2},{value:2,count:1}].
            foreach (var group in GetFeedbackMessagesByFeedbackGlobalId(feedbackMessage.FeedbackGlobalId, isGroup, false).GroupBy(f => f.FeedbackValue))
            {
                values.Add(new JsonObject { ["value"] = group.Key, ["count"] = group.Count() });
            }
            // With no reactions left, the record is {"exist":0,"values":[]}. Otherwise "exist" is
            // 1.
            string record = new JsonObject { ["exist"] = values.Count > 0 ? 1 : 0, ["values"] = values }.ToJsonString();
            localMessage.FeedbackRecord = record;
            // kept on the message's row too, which the callers read back and show
            if (isGroup || localMessage is AlbumMediaData)
            {
                // Group messages and album images go through UpdateGroupMessageFeedbackRecord,
                // with a flag telling whether the row is an album image. One-to-one messages are
                // updated directly below.
                UpdateGroupMessageFeedbackRecord(localMessage.ID, localMessage is AlbumMediaData, record);
            }
            else
            {
                ExecuteSql("UPDATE " + DBSchema.MESSAGE_TABLE_NAME + " SET " + DBSchema.MESSAGE_FEEDBACK_RECORD + " = @record WHERE " + DBSchema.COMMON_ID + " = @id;",
                    "@record", record, "@id", localMessage.ID);
            }
            return record;
        }

        // each member's latest reaction to the message with feedbackGlobalId (by server time), the newest first; withCancel keeps the cancelled ones too
        public ObservableCollection<FeedbackMessage> GetFeedbackMessagesByFeedbackGlobalId(long feedbackGlobalId, bool isGroup, bool withCancel)
        {
            string table = isGroup ? DBSchema.FEEDBACK_GROUP_MESSAGE_TABLE_NAME : DBSchema.FEEDBACK_MESSAGE_TABLE_NAME;
            // Rows arrive newest first, and GroupBy keeps source order within each group, so
            // g.First() is each owner's newest reaction. The cancel filter runs afterwards, so an
            // owner whose latest reaction is a cancel is dropped rather than shown with an older
            // one.
            var list = QuerySql("SELECT * FROM " + table + " WHERE " + DBSchema.FEEDBACK_MESSAGE_FEEDBACK_ID + " = @feedback_id ORDER BY "
                + DBSchema.FEEDBACK_MESSAGE_SERVER_TIME + " DESC;", reader => GetFeedbackFromReader(reader, isGroup), "@feedback_id", feedbackGlobalId)
                .GroupBy(f => f.Owner).Select(g => g.First()).ToList();
            if (!withCancel)
            {
                list = list.Where(f => f.FeedbackValue != ConstantUtil.FEED_BACK_VALUE_CANCEL).ToList();
            }
            return new ObservableCollection<FeedbackMessage>(list);
        }

        public FeedbackMessage GetLastFeedbackMessageByOwner(string owner, long feedbackGlobalId, bool isGroup)
        {
            string table = isGroup ? DBSchema.FEEDBACK_GROUP_MESSAGE_TABLE_NAME : DBSchema.FEEDBACK_MESSAGE_TABLE_NAME;
            // This returns the owner's newest row, which may be a cancel, or null when the owner
            // has none.
            return QuerySql("SELECT * FROM " + table + " WHERE " + DBSchema.FEEDBACK_MESSAGE_FEEDBACK_ID + " = @feedback_id AND " + DBSchema.FEEDBACK_MESSAGE_OWNER
                + " = @owner ORDER BY " + DBSchema.FEEDBACK_MESSAGE_SERVER_TIME + " DESC LIMIT 1;", reader => GetFeedbackFromReader(reader, isGroup),
                "@feedback_id", feedbackGlobalId, "@owner", owner).FirstOrDefault();
        }

        #endregion

        #region search and summary

        /// <summary>
        /// Contacts and groups whose name holds searchText, and the rooms whose messages hold it.
        /// </summary>
        public ObservableCollection<GlobalSearchData> GlobalSearch(string searchText)
        {
            ObservableCollection<GlobalSearchData> result = new ObservableCollection<GlobalSearchData>();
            // The text is wrapped in % for a contains match. Any % or _ in searchText also acts as
            // a LIKE wildcard, and SQLite's LIKE ignores case for ASCII letters by default.
            string like = "%" + searchText + "%";
            // Contacts marked deleted are skipped. A match on either the display name or the
            // edited name counts.
            foreach (Contact contact in QuerySql("SELECT * FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_IS_DELETE + " = 0 AND ("
                + DBSchema.CONTACT_DISPLAY_NAME + " LIKE @text OR " + DBSchema.CONTACT_EDIT_NAME + " LIKE @text);", GetContactFromReader, "@text", like))
            {
                result.Add(new GlobalSearchData(contact.IsBotAccount() ? 7 : -1, false, 0, contact.Favorite, contact.ID, 0, contact.AccountName,
                    contact.GetDisplayName(), contact.AccountName, contact.Official != 0, contact.Mute, 0, 0));
            }
            foreach (var group in QuerySql("SELECT " + DBSchema.COMMON_ID + ", " + DBSchema.GROUP_INFO_GROUP_NAME + " FROM " + DBSchema.GROUP_INFO_TABLE_NAME
                + " WHERE " + DBSchema.GROUP_INFO_GROUP_NAME + " LIKE @text;",
                reader => (Convert.ToInt64(reader[DBSchema.COMMON_ID]), reader[DBSchema.GROUP_INFO_GROUP_NAME].ToString()), "@text", like))
            {
                // Only the id and name come from the query; the rest comes from DataManager. When
                // that group info is null, each field falls back to 0 or false.
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(group.Item1);
                result.Add(new GlobalSearchData(groupInfo != null && groupInfo.IsOfficial == 1 ? 8 : 9, true, groupInfo?.GroupType ?? 0, groupInfo?.Favorite ?? false, 0, 0,
                    group.Item1.ToString(), group.Item2, group.Item2, groupInfo != null && groupInfo.IsOfficial == 1, groupInfo?.Mute ?? false,
                    groupInfo?.DisbandTimestamp ?? 0, groupInfo?.MainChatroomId ?? 0));
            }
            // The condition uses the one-to-one message columns and keeps only DB_MESSAGE_TYPE_MSG
            // rows, newest first.
            foreach (Message message in GetMessagesWhere(DBSchema.MESSAGE_MSG + " LIKE @text AND " + DBSchema.MESSAGE_TYPE + " = @type ORDER BY "
                + DBSchema.MESSAGE_SERVER_TIME + " DESC;", "@text", like, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_MSG))
            {
                ChatRoom room = GetChatRoomByID(message.ChatRoomID);
                // Messages whose room, or whose room's contact, cannot be found are left out of
                // the results.
                if (room == null || room.Contact == null)
                {
                    continue;
                }
                // Entries made by this loop have AllMsgList set, so later hits in the same account
                // are appended to one entry. The entry is created with the first, and therefore
                // newest, hit's global id.
                GlobalSearchData data = result.FirstOrDefault(d => !d.IsGroup && d.AccountName == room.AccountName && d.AllMsgList != null);
                if (data == null)
                {
                    data = new GlobalSearchData(0, false, 0, room.Contact.Favorite, room.Contact.ID, message.GlobalID, room.AccountName,
                        room.Contact.GetDisplayName(), room.AccountName, room.Contact.Official != 0, room.Contact.Mute, 0, 0);
                    data.AllMsgList = new List<GlobalSearchData>();
                    result.Add(data);
                }
                data.AppendMsgList(searchText, message.GlobalID, message.Msg, MessageDateTimeConverter.GetOutputDateTimeString(message.ServerTime), "", room.Contact.GetDisplayName(), room.AccountName);
                // SetLastMessage is called after every append, so the entry reflects the messages
                // added so far.
                data.SetLastMessage();
            }
            return result;
        }

        /// <summary>
        /// The days of the month of date that have messages, each as {"date": yyyy-MM-dd, "count": n}.
        /// </summary>
        public JsonArray GetSummaryCalendar(DateTime date)
        {
            JsonArray result = new JsonArray();
            foreach (var day in GetChatDatesByChatroomIdAll(date))
            {
                result.Add(new JsonObject { ["date"] = day.Key, ["count"] = day.Value });
            }
            return result;
        }

        private Dictionary<string, int> GetChatDatesByChatroomIdAll(DateTime date)
        {
            // The DateTime has no Kind, so DateTimeOffset applies the local offset. The range runs
            // from the month's first local midnight up to, but not including, the next month's;
            // AddMonths carries December into the next year.
            long start = new DateTimeOffset(new DateTime(date.Year, date.Month, 1)).ToUnixTimeMilliseconds();
            long end = new DateTimeOffset(new DateTime(date.Year, date.Month, 1).AddMonths(1)).ToUnixTimeMilliseconds();
            Dictionary<string, int> days = new Dictionary<string, int>();
            // Both tables are read with the same server time column name, and their counts are
            // added into one dictionary.
            foreach (string table in new[] { DBSchema.MESSAGE_TABLE_NAME, DBSchema.GROUP_MESSAGE_TABLE_NAME })
            {
                foreach (long time in QuerySql("SELECT " + DBSchema.MESSAGE_SERVER_TIME + " FROM " + table + " WHERE " + DBSchema.MESSAGE_SERVER_TIME
                    + " >= @start AND " + DBSchema.MESSAGE_SERVER_TIME + " < @end;", reader => Convert.ToInt64(reader[DBSchema.MESSAGE_SERVER_TIME]),
                    "@start", start, "@end", end))
                {
                    // Each message is bucketed by its local calendar day. Because the query has no
                    // ORDER BY, nothing here sorts the days.
                    string day = DateTimeOffset.FromUnixTimeMilliseconds(time).LocalDateTime.ToString("yyyy-MM-dd");
                    // For example, three messages on the same local day leave that day's count at
                    // 3.
                    days[day] = days.TryGetValue(day, out int n) ? n + 1 : 1;
                }
            }
            return days;
        }

        #endregion

        // one more use of the contact's key
        public void AddContactKeyUsage(long contactId, int count, long hashId)
        {
            // The addition happens in SQL, so there is no separate read. For example, a send count
            // of 4 with count 1 becomes 5. Only the row matching both the contact id and the hash
            // id changes.
            ExecuteSql("UPDATE " + DBSchema.CONTACT_KEY_TABLE_NAME + " SET " + DBSchema.CONTACT_KEY_SEND_COUNT + " = " + DBSchema.CONTACT_KEY_SEND_COUNT
                + " + @count WHERE " + DBSchema.CONTACT_KEY_CONTACT_ID + " = @contact_id AND " + DBSchema.CONTACT_KEY_HASH_ID + " = @hash_id;",
                "@count", count, "@contact_id", contactId, "@hash_id", hashId);
        }

        // the last sequence id fetched of a topic, and the server time it came with
        public void SetLastSequenceID(string topic, long sequence_id, long serverTime)
        {
            // With a unique key on the topic, REPLACE keeps one row per topic holding the latest
            // sequence id and server time.
            ExecuteSql("REPLACE INTO " + DBSchema.SEQUENCE_ID_TABLE_NAME + " (" + DBSchema.SEQUENCE_ID_TOPIC + ", " + DBSchema.SEQUENCE_ID_SID + ", "
                + DBSchema.SEQUENCE_ID_SERVER_TIME + ") VALUES (@topic, @sequence_id, @server_time);",
                "@topic", topic, "@sequence_id", sequence_id, "@server_time", serverTime);
        }

        // from DBManager.CallAndEditsOtherVersion, reading this version's NoteFile columns (it read another version's)
        public PostFileData GetPostFileDataFromReader(SQLiteDataReader dataReader, string thumbPath)
        {
            // Size, width and height pass through ToString and Parse. A NULL column turns into ""
            // and Parse throws a FormatException.
            var postFileData = new PostFileData(0, dataReader[DBSchema.NOTE_FILE_OBJECT_ID].ToString(), DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetAccountId(), "", dataReader[DBSchema.NOTE_FILE_NAME].ToString(),
                long.Parse(dataReader[DBSchema.NOTE_FILE_SIZE].ToString()), int.Parse(dataReader[DBSchema.NOTE_FILE_WIDTH].ToString()),
                int.Parse(dataReader[DBSchema.NOTE_FILE_HEIGHT].ToString()), 0, dataReader[DBSchema.NOTE_FILE_THUMB_OBJ_ID].ToString(),
                dataReader[DBSchema.NOTE_FILE_PATH].ToString());
            // The id and thumbnail path are set after construction. A null thumbPath argument
            // becomes "".
            postFileData.ID = long.Parse(dataReader[DBSchema.COMMON_ID].ToString());
            postFileData.ThumbPath = dataReader[DBSchema.NOTE_FILE_THUMB_PATH].ToString();
            postFileData.CreatorThumbPath = thumbPath ?? "";

            return postFileData;
        }

        // from DBManager.DropTablesMemberCheckOtherVersion, as it stood
        public void DeleteAllTableV2()
        {
            // The lock and the isBusy flag work as in SaveUnfinishedPost. Each statement runs
            // separately, and IF EXISTS makes a drop of an absent table do nothing.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    string sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    // Every statement below goes through the object that GetDBInstance returns,
                    // one Execute call each.
                    LetstalkDb letstalkDb = GetDBInstance();
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    // int.Parse throws when the setting is missing or not a number. The catch
                    // below then ends the method, skipping all later statements.
                    int dbVersion = int.Parse(DataManager.GetInstance().GetSetting(SettingKeys.LocalDBVersion));
                    // This branch chooses which table to drop. For example, a stored version of
                    // "40" drops the post table, while "41" drops the new schedule notification
                    // table.
                    if (dbVersion <= 40)
                    {
                        sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                        letstalkDb.Execute(sql);
                    }
                    else
                    {
                        sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                        letstalkDb.Execute(sql);
                    }

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "CREATE TABLE IF NOT EXISTS " + DBSchema.GROUP_SCHEDULE_TABLE_NAME + DBSchema.GROUP_SCHEDULE_TABLE_SCHEME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_PET_EVENT_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.RTC_CALL_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.RTC_CALL_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_READ_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.TAG_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.TAG_CONTACT_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.GROUP_SCHEDULE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_PET_EVENT_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);
                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged. Statements already executed are not undone
                    // here.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteAllTableV2() " + ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public bool GetScreenShotSetting()
        {
            // Only the exact stored string "1" turns the setting on; anything else, including a
            // missing value, reads as false.
            return GetSetting(SettingKeys.ScreenShotWithoutLTWindow) == "1" ? true : false;
        }

        public void SetScreenShotSetting(bool check)
        {
            // The flag is stored as "1" or "0", the form GetScreenShotSetting compares against.
            SetSetting(SettingKeys.ScreenShotWithoutLTWindow, check ? "1" : "0");
        }
    }
}
