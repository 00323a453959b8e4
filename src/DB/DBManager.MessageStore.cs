/*
 * Reads and writes chat messages, mostly for one-to-one rooms, in the SQLite database through the
 * partial DBManager, and also deletes or fetches some group messages, announces, quotes and group
 * info. Most methods build SQL from DBSchema column names and hand "@name", value pairs to
 * ExecuteSql, InsertSql, ScalarSql or QuerySql. Row reads go through GetMessagesWhere, which maps
 * each row with GetMessageFromReader. The methods that branch on ConstantUtil.USE_LETSTALK_STORE
 * run either an SQLite path on CreateConnection or a V2 path on GetDBInstance with positional
 * Value arrays; the delete and tr_time methods among them set the shared isBusy flag while they
 * run and clear it in finally. Messages saved with status -2 are later read by
 * GetDecodeFailMessages, decoded by DecodeFailedText and written back by DecodeDecodeFailMessage.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using LorraRex.Util;
using System.Data.SQLite;
using WelsaLin;
using System.Text;

namespace LorraRex.DB
{
    /// <summary>
    /// The messages of one-to-one chats (table message), on the SQLite database.
    /// </summary>
    internal partial class DBManager
    {
        /// <summary>
        /// Ends with " WHERE ", so every caller of GetMessagesWhere passes a condition and appends
        /// any ORDER BY or LIMIT after it; an empty condition leaves the statement ending in WHERE.
        /// </summary>
        private const string MESSAGE_SELECT_SQL = "SELECT * FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE ";
        private const string MESSAGE_UPDATE_SQL = "UPDATE " + DBSchema.MESSAGE_TABLE_NAME + " SET ";

        /// <summary>
        /// Saves a message of a chat room and returns its id (-1 when it fails); a shown message becomes the room's last message.
        /// </summary>
        public long SaveMessage(long chatRoomId, int msgType, int status, long trId, string owner, string msg, long time, long hashId,
            string hashContentKey, int readCount, bool show, long sendTime, long trTime, long serverTime, string fromUuid,
            long readToDeleteMillisecond = 0, long globalId = 0, int fromDevice = 0, string uniqueId = "", long topicSequenceId = 0,
            int hashType = -1)
        {
            // Each "@name", value pair binds one placeholder of the VALUES list, in the same order
            // as the column list. Null strings are stored as "" (owner null becomes ""), and show
            // is stored as 1 or 0. The id comes from InsertSql, and the summary's -1 means
            // failure.
            long id = InsertSql("INSERT INTO " + DBSchema.MESSAGE_TABLE_NAME + " (" + DBSchema.MESSAGE_CHAT_ROOM_ID + ", " + DBSchema.MESSAGE_TYPE + ", "
                + DBSchema.MESSAGE_STATUS + ", " + DBSchema.MESSAGE_TR_ID + ", " + DBSchema.MESSAGE_OWNER + ", " + DBSchema.MESSAGE_MSG + ", "
                + DBSchema.MESSAGE_TIME + ", " + DBSchema.MESSAGE_HASH_ID + ", " + DBSchema.MESSAGE_HASH_CONTENT_KEY + ", " + DBSchema.MESSAGE_READ_COUNT + ", "
                + DBSchema.MESSAGE_SHOW + ", " + DBSchema.MESSAGE_SEND_TIME + ", " + DBSchema.MESSAGE_TR_TIME + ", " + DBSchema.MESSAGE_SERVER_TIME + ", "
                + DBSchema.MESSAGE_FROM_UUID + ", " + DBSchema.MESSAGE_READ_TO_DELETE_MILLISEC + ", " + DBSchema.MESSAGE_GLOBAL_ID + ", "
                + DBSchema.MESSAGE_FROM_DEVICE + ", " + DBSchema.MESSAGE_UNIQUE_ID + ", " + DBSchema.MESSAGE_TOPIC_SEQUENCE_ID + ", " + DBSchema.MESSAGE_HASH_TYPE
                + ") VALUES (@chat_room_id, @msg_type, @status, @tr_id, @owner, @msg, @time, @hash_id, @hash_content_key, @read_count, @show, @send_time, "
                + "@tr_time, @server_time, @from_uuid, @read_to_delete, @global_id, @from_device, @unique_id, @topic_sequence_id, @hash_type);",
                "@chat_room_id", chatRoomId, "@msg_type", msgType, "@status", status, "@tr_id", trId, "@owner", owner ?? "", "@msg", msg ?? "",
                "@time", time, "@hash_id", hashId, "@hash_content_key", hashContentKey ?? "", "@read_count", readCount, "@show", show ? 1 : 0,
                "@send_time", sendTime, "@tr_time", trTime, "@server_time", serverTime, "@from_uuid", fromUuid ?? "",
                "@read_to_delete", readToDeleteMillisecond, "@global_id", globalId, "@from_device", fromDevice, "@unique_id", uniqueId ?? "",
                "@topic_sequence_id", topicSequenceId, "@hash_type", hashType);
            // Only a stored and shown row becomes the room's last message, with serverTime, not
            // time, as the room's update time. A hidden row, such as a deleted entry from
            // SaveHandledMessages, leaves the room's last message and time as they were.
            if (id > 0 && show)
            {
                ExecuteSql("UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_LAST_MESSAGE_ID + " = @id, " + DBSchema.CHATROOM_LAST_UPDATE_TIME
                    + " = @time WHERE " + DBSchema.COMMON_ID + " = @chat_room_id;", "@id", id, "@time", serverTime, "@chat_room_id", chatRoomId);
            }
            return id;
        }

        /// <summary>
        /// Appends condition to MESSAGE_SELECT_SQL, and QuerySql binds args as name/value pairs.
        /// Each row goes to GetMessageFromReader with a fresh SQLiteCommand on a new
        /// CreateConnection(true) connection. Rows keep the query's order, and the list is empty
        /// when nothing matches, so callers use FirstOrDefault to get null.
        /// </summary>
        private List<Message> GetMessagesWhere(string condition, params object[] args)
        {
            return QuerySql(MESSAGE_SELECT_SQL + condition, reader => GetMessageFromReader(new System.Data.SQLite.SQLiteCommand(CreateConnection(true)), reader), args);
        }

        /// <summary>
        /// Writes only the text column; the type, status and hash columns stay as they are, so a
        /// change that also switches encoding goes through UpdateMessageAndHashType or EditMessage.
        /// </summary>
        public void UpdateMessageById(long id, string msg)
        {
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_MSG + " = @msg WHERE " + DBSchema.COMMON_ID + " = @id;", "@msg", msg, "@id", id);
        }

        /// <summary>
        /// Sets the status of the one row with this id; an id with no row changes nothing.
        /// </summary>
        public void UpdateMessageStatusById(long id, int status)
        {
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_STATUS + " = @status WHERE " + DBSchema.COMMON_ID + " = @id;", "@status", status, "@id", id);
        }

        /// <summary>
        /// show is taken as an int and stored as given, unlike SaveMessage, which turns a bool into
        /// 1 or 0; reads such as GetLastMessage and GetMessages only list rows whose show is 1.
        /// </summary>
        public void UpdateMessageShowById(long id, int show)
        {
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_SHOW + " = @show WHERE " + DBSchema.COMMON_ID + " = @id;", "@show", show, "@id", id);
        }

        /// <summary>
        /// Text and hash type change in one statement, so a reader never sees the new text paired
        /// with the old hash type.
        /// </summary>
        public void UpdateMessageAndHashType(long id, string msg, int hashType)
        {
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_MSG + " = @msg, " + DBSchema.MESSAGE_HASH_TYPE + " = @hash_type WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@msg", msg, "@hash_type", hashType, "@id", id);
        }

        /// <summary>
        /// The table depends on isGroup, but both tables are addressed with the MESSAGE_STATUS and
        /// MESSAGE_UNIQUE_ID column names, so both must carry those names. Every row with this
        /// unique id takes the status.
        /// </summary>
        public void UpdateMessageStatusByUniqueId(string uniqueId, int status, bool isGroup)
        {
            string table = isGroup ? DBSchema.GROUP_MESSAGE_TABLE_NAME : DBSchema.MESSAGE_TABLE_NAME;
            ExecuteSql("UPDATE " + table + " SET " + DBSchema.MESSAGE_STATUS + " = @status WHERE " + DBSchema.MESSAGE_UNIQUE_ID + " = @unique_id;",
                "@status", status, "@unique_id", uniqueId);
        }

        /// <summary>
        /// Writes the edit flag, status, text and send time of one row by id in a single statement.
        /// </summary>
        public void UpdateMessageEditStatus(long id, int edit, int status, string msg, long sendTime, string hashContentKey, int hashType)
        {
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_EDIT + " = @edit, " + DBSchema.MESSAGE_STATUS + " = @status, " + DBSchema.MESSAGE_MSG + " = @msg, "
                + DBSchema.MESSAGE_SEND_TIME + " = @send_time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@edit", edit, "@status", status, "@msg", msg, "@send_time", sendTime, "@id", id);
        }

        /// <summary>
        /// The server's id and time of a sent message; updateLast makes it the room's last message.
        /// </summary>
        public void UpdateMessageTimeAndGID(long id, long globalId, long serverTime, bool updateLast)
        {
            // The message's global id and server time are written first. With updateLast, any chat
            // room whose last message id is this message then takes serverTime as its update time.
            // A room whose last message is already another one matches nothing and keeps its time.
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_GLOBAL_ID + " = @global_id, " + DBSchema.MESSAGE_SERVER_TIME + " = @server_time WHERE "
                + DBSchema.COMMON_ID + " = @id;", "@global_id", globalId, "@server_time", serverTime, "@id", id);
            if (updateLast)
            {
                ExecuteSql("UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_LAST_UPDATE_TIME + " = @time WHERE "
                    + DBSchema.CHATROOM_LAST_MESSAGE_ID + " = @id;", "@time", serverTime, "@id", id);
            }
        }

        /// <summary>
        /// This user has read the messages of account up to readTime: returns how many were unread.
        /// </summary>
        public int UpdateSelfMessageRead(string account, long readTime)
        {
            // The room comes from the account name. Only rows in that room owned by account, sent
            // at or before readTime and still at read_count 0 change. With unread rows at server
            // times 100, 200 and 300 and readTime 250, two rows match; a second call with the same
            // readTime matches none, because read_count is already 1.
            long chatRoomId = GetChatRoomIdByAccountName(account);
            return ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_READ_COUNT + " = 1 WHERE " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND "
                + DBSchema.MESSAGE_OWNER + " = @account AND " + DBSchema.MESSAGE_SERVER_TIME + " <= @read_time AND " + DBSchema.MESSAGE_READ_COUNT + " = 0;",
                "@chat_room_id", chatRoomId, "@account", account, "@read_time", readTime);
        }

        // the id of the message account sent at messageTime (or with messageId as its global id), -1 when there is none
        public long CheckMessageDuplicate(string messageFrom, long messageTime, long messageId)
        {
            // Owner plus either the same time or the same global id counts as a duplicate. There
            // is no ORDER BY, so when several rows match, which id comes back is not fixed.
            object id = ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_OWNER + " = @owner AND ("
                + DBSchema.MESSAGE_TIME + " = @time OR " + DBSchema.MESSAGE_GLOBAL_ID + " = @global_id);",
                "@owner", messageFrom, "@time", messageTime, "@global_id", messageId);
            // A null result means no row and maps to -1; any other value is converted to long.
            return id == null ? -1 : Convert.ToInt64(id);
        }

        public bool CheckMessageGlobalIdExists(long globalId)
        {
            // LIMIT 1 because only existence matters; SaveHandledMessages calls this for each
            // entry to skip global ids already stored.
            return ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_GLOBAL_ID
                + " = @global_id LIMIT 1;", "@global_id", globalId) != null;
        }

        public Message GetMessageByUniqueID(string uniqueId)
        {
            // The condition ends in ";" with no ORDER BY, so the first row in the database's order
            // is returned, or null when none has the unique id.
            return GetMessagesWhere(DBSchema.MESSAGE_UNIQUE_ID + " = @unique_id;", "@unique_id", uniqueId).FirstOrDefault();
        }

        // the album message one of whose images has globalId (not a deleted one when ignoreDelete)
        public Message GetMessageByAlbumGlobalID(long globalId, bool ignoreDelete = false)
        {
            // The subquery gives the unique id of the first album media row with this global id,
            // and LIMIT 1 keeps it to one value for "=". When no media row matches, it yields
            // NULL, no message matches and the result is null. With ignoreDelete, rows of the
            // delete type are filtered out.
            return GetMessagesWhere(DBSchema.MESSAGE_UNIQUE_ID + " = (SELECT " + DBSchema.ALBUM_MEDIA_ID + " FROM " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " WHERE "
                + DBSchema.ALBUM_MEDIA_GLOBAL_ID + " = @global_id LIMIT 1)" + (ignoreDelete ? " AND " + DBSchema.MESSAGE_TYPE + " != @deleted;" : ";"),
                "@global_id", globalId, "@deleted", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE).FirstOrDefault();
        }

        // the keyword check of a message is done (on the native store)
        public void UpdateMessageCheckedKeywordV2(long msgId, bool isCheckedKeyword, bool isGroup)
        {
            // Uses "?" placeholders because the native store's Execute binds a positional Value
            // array; the array's order, check flag then msgId, must follow the two "?" in the
            // text. The bool is stored as 1 or 0.
            string sql = "UPDATE " + (isGroup ? DBSchema.GROUP_MESSAGE_TABLE_NAME : DBSchema.MESSAGE_TABLE_NAME) + " SET " + DBSchema.MESSAGE_IS_CHECKED_KEYWORD
                + " = ? WHERE " + DBSchema.COMMON_ID + " = ?;";
            GetDBInstance().Execute(sql, new WelsaLin.Value[] { new WelsaLin.Value.Integer(isCheckedKeyword ? 1 : 0), new WelsaLin.Value.Integer(msgId) });
        }

        /// <summary>
        /// The messages that could not be decoded (status -2, read as DB_MESSAGE_TYPE_DECODE_FAIL), by their sender.
        /// </summary>
        public Dictionary<string, List<Message>> GetDecodeFailMessages()
        {
            // Groups the status -2 rows by Owner. The query is ordered by server time ascending,
            // so each owner's list is oldest first: rows (A,10), (B,20), (A,30) give A: [10, 30]
            // and B: [20].
            Dictionary<string, List<Message>> result = new Dictionary<string, List<Message>>();
            foreach (Message message in GetMessagesWhere(DBSchema.MESSAGE_STATUS + " = -2 ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + ";"))
            {
                if (!result.TryGetValue(message.Owner, out List<Message> list))
                {
                    list = new List<Message>();
                    result[message.Owner] = list;
                }
                list.Add(message);
            }
            return result;
        }

        /// <summary>
        /// Marks a message deleted (DB_MESSAGE_TYPE_DELETE, text dropped, shown as msg_show) and drops the notifications of its global id.
        /// </summary>
        public void SetMessageDelete(long id, int msg_show, long globalId)
        {
            // Type, show and empty text are written in one UPDATE. The row is kept, so lookups by
            // id or global id still find it, now with the delete type.
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_SHOW + " = @show, " + DBSchema.MESSAGE_TYPE + " = @type, " + DBSchema.MESSAGE_MSG + " = '' WHERE "
                + DBSchema.COMMON_ID + " = @id;", "@show", msg_show, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, "@id", id);
            DeleteMessageNotifications(globalId);
        }

        // the notifications of a deleted message go, and the notification list is told
        private void DeleteMessageNotifications(long globalId)
        {
            // Only global ids above 1 are acted on; 0, the SaveMessage default, or 1 skips both
            // the notification delete and the broadcast.
            if (globalId > 1)
            {
                DeleteNotificationMsgByGlobalId(globalId);
                // Sent after the database delete, so a recipient of this NotificationAction that
                // reloads notifications on it no longer finds the removed ones.
                WeakReferenceMessenger.Default.Send(new Util.MessengerUtil.NotificationAction
                {
                    Type = Util.MessengerUtil.NotificationActionType.DeleteMsg,
                    Param = globalId
                });
            }
        }

        // the room's newest shown message
        public Message GetLastMessage(long chatroomId)
        {
            // Only shown rows count; ties on server time go to the larger tr_time. Null when the
            // room has no shown message.
            return GetMessagesWhere(DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_SHOW + " = 1 ORDER BY "
                + DBSchema.MESSAGE_SERVER_TIME + " DESC, " + DBSchema.MESSAGE_TR_TIME + " DESC LIMIT 1;", "@chat_room_id", chatroomId).FirstOrDefault();
        }

        public Message GetLastUnreadMessage(long chatRoomId)
        {
            // Unread here means owned by someone other than the current account and still at
            // read_count 0. Unlike GetLastMessage, there is no show filter, so a hidden row can be
            // returned.
            return GetMessagesWhere(DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_OWNER + " != @account AND "
                + DBSchema.MESSAGE_READ_COUNT + " = 0 ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + " DESC LIMIT 1;",
                "@chat_room_id", chatRoomId, "@account", DataManager.GetInstance().GetAccount()).FirstOrDefault();
        }

        // the last message this user sent in the room within a day (the one an edit changes)
        public Message GetMineLastMessage(long chatRoomId)
        {
            // since is now minus 86,400,000 ms. At now = 1,000,000,000 it is 913,600,000, and
            // because the test is strict, a message at exactly that time is not returned. There is
            // no show filter.
            return GetMessagesWhere(DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_OWNER + " = @account AND "
                + DBSchema.MESSAGE_SERVER_TIME + " > @since ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + " DESC LIMIT 1;",
                "@chat_room_id", chatRoomId, "@account", DataManager.GetInstance().GetAccount(),
                "@since", Util.TimeUtil.GetCurrentMilliseconds() - 1000L * 60 * 60 * 24).FirstOrDefault();
        }

        /// <summary>
        /// The newest messages of the contact's room; limits of them, from the offset'th newest on; empty tells whether none are unread.
        /// </summary>
        public ObservableCollection<BaseMessage> GetMessages(Contact contact, int offset, int limits, out bool fUnreadEmpty)
        {
            // Stays true unless the page holds at least one unread message.
            fUnreadEmpty = true;
            long chatRoomId = GetChatRoomIdByAccountName(contact.AccountName);
            // The query returns newest first, and OFFSET pages backward: offset 20 and limits 20
            // give the 21st to 40th newest shown messages.
            List<Message> list = GetMessagesWhere(DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_SHOW + " = 1 ORDER BY "
                + DBSchema.MESSAGE_SERVER_TIME + " DESC, " + DBSchema.MESSAGE_TR_TIME + " DESC LIMIT @limits OFFSET @offset;",
                "@chat_room_id", chatRoomId, "@limits", limits, "@offset", offset);
            // Reverses the page so the collection runs oldest to newest.
            list.Reverse();
            foreach (Message message in list)
            {
                // Unread is set only on the in-memory object and is not written back. Messages
                // from the current account are never marked, whatever their read_count.
                if (message.Owner != DataManager.GetInstance().GetAccount() && message.ReadCount == 0)
                {
                    message.Unread = true;
                    fUnreadEmpty = false;
                }
            }
            return new ObservableCollection<BaseMessage>(list);
        }

        /// <summary>
        /// Up to limits shown messages of the room older (newer) than target, oldest first; the newest ones when target is null.
        /// </summary>
        public List<BaseMessage> GetMessagesByTarget(long chatRoomId, BaseMessage target, int limits, bool newer)
        {
            // Without a target, this base condition plus the descending order gives the newest
            // limits shown messages.
            string condition = DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_SHOW + " = 1";
            string order = " ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + " DESC, " + DBSchema.MESSAGE_TR_TIME + " DESC";
            if (target != null)
            {
                if (newer)
                {
                    // A strict tuple compare on (server_time, tr_time) with the ascending order
                    // below lets LIMIT take the messages nearest after target. For target (100,
                    // 5), rows (100, 6) and (101, 0) qualify, and (100, 5) itself does not.
                    condition += " AND (" + DBSchema.MESSAGE_SERVER_TIME + " > @server_time OR (" + DBSchema.MESSAGE_SERVER_TIME + " = @server_time AND "
                        + DBSchema.MESSAGE_TR_TIME + " > @tr_time))";
                    order = " ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + " ASC, " + DBSchema.MESSAGE_TR_TIME + " ASC";
                }
                else
                {
                    // The mirror compare keeps the descending order, so LIMIT takes the messages
                    // nearest before target rather than the oldest in the room.
                    condition += " AND (" + DBSchema.MESSAGE_SERVER_TIME + " < @server_time OR (" + DBSchema.MESSAGE_SERVER_TIME + " = @server_time AND "
                        + DBSchema.MESSAGE_TR_TIME + " < @tr_time))";
                }
            }
            List<BaseMessage> messageList = new List<BaseMessage>();
            // Without a target, 0 is bound for both times; the SQL then has no placeholder for
            // them.
            foreach (Message message in GetMessagesWhere(condition + order + " LIMIT @limits;", "@chat_room_id", chatRoomId,
                "@server_time", target?.ServerTime ?? 0, "@tr_time", target?.TrTime ?? 0, "@limits", limits))
            {
                // Rows of the newer query already come ascending and are appended. Descending rows
                // are inserted at the front, which reverses them, so the list is oldest first in
                // all three cases.
                if (target != null && newer)
                {
                    messageList.Add(message);
                }
                else
                {
                    messageList.Insert(0, message);
                }
            }
            return messageList;
        }

        /// <summary>
        /// The messages around target: limits older ones, target, limits newer ones; index is target's place.
        /// </summary>
        public ObservableCollection<BaseMessage> GetMessagesByTargetMsg(long chatRoomId, Message target, int limits, out int index)
        {
            // Excludes target's own row by id so it is not counted in either half; target is added
            // once, between them.
            string condition = DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_SHOW + " = 1 AND " + DBSchema.COMMON_ID + " != @id AND ";
            // The older half uses <= and the newer half >, so another message sharing target's
            // server time lands in the older half. Neither half breaks ties on tr_time.
            List<Message> older = GetMessagesWhere(condition + DBSchema.MESSAGE_SERVER_TIME + " <= @server_time ORDER BY " + DBSchema.MESSAGE_SERVER_TIME
                + " DESC LIMIT @limits;", "@chat_room_id", chatRoomId, "@id", target.ID, "@server_time", target.ServerTime, "@limits", limits);
            // The older half comes newest first and is reversed so the whole list runs oldest to
            // newest.
            older.Reverse();
            List<Message> newer = GetMessagesWhere(condition + DBSchema.MESSAGE_SERVER_TIME + " > @server_time ORDER BY " + DBSchema.MESSAGE_SERVER_TIME
                + " ASC LIMIT @limits;", "@chat_room_id", chatRoomId, "@id", target.ID, "@server_time", target.ServerTime, "@limits", limits);
            List<BaseMessage> list = new List<BaseMessage>(older);
            // index is the number of older messages found: with limits 10 and only 4 older, target
            // sits at index 4.
            index = list.Count;
            // Marks the caller's own Message object, which is then placed in the list itself.
            target.IsPinSelected = true;
            list.Add(target);
            list.AddRange(newer);
            return new ObservableCollection<BaseMessage>(list);
        }

        /// <summary>
        /// Messages of a room (or group) with text in them, from member (all when empty) and since date (all when 0).
        /// </summary>
        public ObservableCollection<BaseMessage> SearchMessage(bool isGroup, long chatroomId, string member, string text, long date)
        {
            // The group and one-to-one tables share the message column names used here and differ
            // only in the room column.
            string table = isGroup ? DBSchema.GROUP_MESSAGE_TABLE_NAME : DBSchema.MESSAGE_TABLE_NAME;
            string roomColumn = isGroup ? DBSchema.GROUP_MESSAGE_GROUP_ID : DBSchema.MESSAGE_CHAT_ROOM_ID;
            // Only rows of DB_MESSAGE_TYPE_MSG are searched, and the text is matched anywhere in
            // the msg column.
            string sql = "SELECT * FROM " + table + " WHERE " + roomColumn + " = @room AND " + DBSchema.MESSAGE_MSG + " LIKE @text AND "
                + DBSchema.MESSAGE_TYPE + " = @type";
            if (!string.IsNullOrEmpty(member))
            {
                sql += " AND " + DBSchema.MESSAGE_OWNER + " = @member";
            }
            if (date > 0)
            {
                sql += " AND " + DBSchema.MESSAGE_SERVER_TIME + " >= @date";
            }
            sql += " ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + " DESC;";
            // text is wrapped in %, so "cat" binds as "%cat%". All five pairs are passed whichever
            // optional clauses were added above.
            object[] args = { "@room", chatroomId, "@text", "%" + text + "%", "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_MSG, "@member", member, "@date", date };
            if (isGroup)
            {
                // Group rows are mapped with GetGroupMessageFromReader and one-to-one rows with
                // GetMessageFromReader, both cast to BaseMessage, so callers get one collection
                // type either way.
                return new ObservableCollection<BaseMessage>(QuerySql(sql, reader => (BaseMessage)GetGroupMessageFromReader(new System.Data.SQLite.SQLiteCommand(CreateConnection(true)), reader), args));
            }
            return new ObservableCollection<BaseMessage>(QuerySql(sql, reader => (BaseMessage)GetMessageFromReader(new System.Data.SQLite.SQLiteCommand(CreateConnection(true)), reader), args));
        }

        /// <summary>
        /// The days (yyyyMMdd, whose day the search calendar reads from its 7th character) of the month of date on which the room (or group) has messages.
        /// </summary>
        public List<string> GetChatDatesByChatroomId(bool isGroup, long chatroomId, DateTime date)
        {
            string table = isGroup ? DBSchema.GROUP_MESSAGE_TABLE_NAME : DBSchema.MESSAGE_TABLE_NAME;
            string roomColumn = isGroup ? DBSchema.GROUP_MESSAGE_GROUP_ID : DBSchema.MESSAGE_CHAT_ROOM_ID;
            // new DateTime(year, month, 1) has unspecified kind, which DateTimeOffset reads as
            // local time, so start is local midnight on the first of the month in Unix ms.
            long start = new DateTimeOffset(new DateTime(date.Year, date.Month, 1)).ToUnixTimeMilliseconds();
            // AddMonths(1) rolls December into January of the next year, and the query uses the
            // half-open range from start up to, but not including, end.
            long end = new DateTimeOffset(new DateTime(date.Year, date.Month, 1).AddMonths(1)).ToUnixTimeMilliseconds();
            List<long> times = QuerySql("SELECT " + DBSchema.MESSAGE_SERVER_TIME + " FROM " + table + " WHERE " + roomColumn + " = @room AND "
                + DBSchema.MESSAGE_SERVER_TIME + " >= @start AND " + DBSchema.MESSAGE_SERVER_TIME + " < @end;",
                reader => Convert.ToInt64(reader[DBSchema.MESSAGE_SERVER_TIME]), "@room", chatroomId, "@start", start, "@end", end);
            // Each time becomes a local yyyyMMdd string, and Distinct keeps the first occurrence.
            // Two messages on the 3rd and one on the 17th give two strings, ending in "03" and
            // "17".
            return times.Select(t => DateTimeOffset.FromUnixTimeMilliseconds(t).LocalDateTime.ToString("yyyyMMdd")).Distinct().ToList();
        }

        // the pinned messages of the contact's room
        public ObservableCollection<BaseMessage> GetPinMessages(Contact contact)
        {
            long chatRoomId = GetChatRoomIdByAccountName(contact.AccountName);
            // Returns every pin row of the room, newest first; there is no show filter, so hidden
            // pins are included.
            return new ObservableCollection<BaseMessage>(GetMessagesWhere(DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_TYPE
                + " = @type ORDER BY " + DBSchema.MESSAGE_SERVER_TIME + " DESC;", "@chat_room_id", chatRoomId, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN));
        }

        public void DeleteAllPinMessages(long chatRoomId)
        {
            // Only rows of the pin type in this room go; the room's other messages stay.
            ExecuteSql("DELETE FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_TYPE + " = @type;",
                "@chat_room_id", chatRoomId, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN);
        }

        // removes the contact's pins older than serverTime, but the one with globalId
        public void DeleteOlderPinMessages(Contact contact, long serverTime, long globalId)
        {
            long chatRoomId = GetChatRoomIdByAccountName(contact.AccountName);
            // Strictly older pins go, except the one with globalId. With pins at 100, 200 and 300,
            // serverTime 300 and the 100 pin's global id, only the 200 pin is deleted.
            ExecuteSql("DELETE FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_TYPE
                + " = @type AND " + DBSchema.MESSAGE_SERVER_TIME + " < @server_time AND " + DBSchema.MESSAGE_GLOBAL_ID + " != @global_id;",
                "@chat_room_id", chatRoomId, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN, "@server_time", serverTime, "@global_id", globalId);
        }

        public void DeleteChatRoomMessageBeforePeriod(ChatRoom chatRoom, long time)
        {
            // Deletes by chatRoom.ID and strict server time; the room's last message id is not
            // touched here.
            ExecuteSql("DELETE FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND "
                + DBSchema.MESSAGE_SERVER_TIME + " < @time;", "@chat_room_id", chatRoom.ID, "@time", time);
        }

        // removes every message older than time
        public void DeleteChatDataBeforePeriod(long time)
        {
            // Two separate statements, one per table, each on its own server time column; the
            // group delete runs even if the first changes no rows.
            ExecuteSql("DELETE FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_SERVER_TIME + " < @time;", "@time", time);
            ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " < @time;", "@time", time);
        }

        /// <summary>
        /// Saves the messages MessageHandler decoded (global id -> message JSON) into the chat room: the decoded content as the
        /// message, or the content as it came with the decode-fail status (-2) when it could not be decoded.
        /// </summary>
        public void SaveHandledMessages(Dictionary<long, JsonObject> handledList, ChatRoom chatRoom)
        {
            // Entries whose global id is already stored are skipped, so a batch delivered twice
            // adds no duplicates.
            foreach (KeyValuePair<long, JsonObject> item in handledList)
            {
                if (CheckMessageGlobalIdExists(item.Key))
                {
                    continue;
                }
                JsonObject json = item.Value;
                // A missing server timestamp gives 0, which also becomes time, serverTime and the
                // default send time of the saved row.
                long serverTime = Util.CommonUtil.GetLongFromJson(json, Mqtt.MqttMessage.KEY_SERVER_TIMESTAMP, 0);
                // an entry with no type is a message deleted before it came (MessageHandler keeps its global id): kept hidden as deleted
                int type = json[Mqtt.MessageKeyConstant.TYPE] == null ? (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE
                    : Messages.SendMessageManager.GetDbType((Mqtt.MqttMessage.MessageType)Util.CommonUtil.GetIntFromJson(json, Mqtt.MessageKeyConstant.TYPE, 0));
                // Entries carrying the MQTT_HANDLED key are stored with status -2; all others get
                // status 1.
                int status = json[Mqtt.Handler.ApiContext.MQTT_HANDLED] != null ? -2 : 1;
                // Field mapping: tr id from ID, owner from ACCOUNT, text from KEY_DATA, trTime
                // from TIME, fromUuid from USER_CODE, the global id from the dictionary key,
                // hashType defaulting to -1, read count 0. show is false for the delete type, so
                // SaveMessage does not make a deleted entry the room's last message.
                SaveMessage(chatRoom.ID, type, status, Util.CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.ID, 0),
                    Util.CommonUtil.GetStringFromJson(json, Mqtt.MessageKeyConstant.ACCOUNT, ""), Util.CommonUtil.GetStringFromJson(json, Mqtt.MqttMessage.KEY_DATA, ""), serverTime,
                    Util.CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.HASH_ID, 0),
                    Util.CommonUtil.GetStringFromJson(json, Mqtt.MessageKeyConstant.HASH_CONTENT_KEY, ""), 0, type != (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE,
                    Util.CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.SEND_TIME, serverTime), Util.CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.TIME, 0),
                    serverTime, Util.CommonUtil.GetStringFromJson(json, Mqtt.MessageKeyConstant.USER_CODE, ""),
                    Util.CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.READ_TO_DELETE_MILLISEC, 0), item.Key, 0, "", 0,
                    Util.CommonUtil.GetIntFromJson(json, Mqtt.MessageKeyConstant.HASH_TYPE, -1));
            }
        }

        // the room (chat room or group) of the message with globalId, -1 when there is none
        public long CheckMessageDuplicateByGlobalId(long globalId)
        {
            // Looks in both tables with UNION ALL, and LIMIT 1 applies to the whole union. The
            // value is a chat room id or a group id with nothing to tell which; -1 when neither
            // table has the global id.
            object id = ScalarSql("SELECT " + DBSchema.MESSAGE_CHAT_ROOM_ID + " FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_GLOBAL_ID + " = @global_id"
                + " UNION ALL SELECT " + DBSchema.GROUP_MESSAGE_GROUP_ID + " FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GLOBAL_ID
                + " = @global_id LIMIT 1;", "@global_id", globalId);
            return id == null ? -1 : Convert.ToInt64(id);
        }

        public void UpdateMessageServerTime(long id, long serverTime)
        {
            // Server time orders every listing read above, so changing it moves the message within
            // its room's order.
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_SERVER_TIME + " = @server_time WHERE " + DBSchema.COMMON_ID + " = @id;", "@server_time", serverTime, "@id", id);
        }

        /// <summary>
        /// A new lifetime (duedate, from 5 minutes to 40 years) for the room's messages: those older than expireTime are deleted
        /// (their texts returned, for their files), the others expire that long after they came.
        /// </summary>
        public List<string> UpdateMessageDuedate(long chatroomId, long duedate, long expireTime)
        {
            // Bounds are 300,000 ms (5 minutes) and 1,261,440,000,000 ms (40 years). The 40L keeps
            // the product in long, since it is past int's range. Out of range returns an empty
            // list and changes nothing.
            if (duedate < 5 * 60 * 1000 || duedate >= 40L * 365 * 24 * 60 * 60 * 1000)
            {
                return new List<string>();
            }
            const string room = " WHERE " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @room AND ";
            // The texts are read before the delete because they are gone afterwards and the caller
            // receives them.
            List<string> expired = QuerySql("SELECT " + DBSchema.MESSAGE_MSG + " FROM " + DBSchema.MESSAGE_TABLE_NAME + room + DBSchema.MESSAGE_SERVER_TIME + " < @expire;",
                reader => reader[DBSchema.MESSAGE_MSG].ToString(), "@room", chatroomId, "@expire", expireTime);
            ExecuteSql("DELETE FROM " + DBSchema.MESSAGE_TABLE_NAME + room + DBSchema.MESSAGE_SERVER_TIME + " < @expire;", "@room", chatroomId, "@expire", expireTime);
            // The due date becomes server_time + duedate only where it is unset (0) or later than
            // that, so a shorter lifetime tightens rows and a longer one never extends them. With
            // server_time 1,000,000 and duedate 600,000, rows at 0 or 2,000,000 get 1,600,000; a
            // row at 1,200,000 keeps it.
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_DUEDATE + " = " + DBSchema.MESSAGE_SERVER_TIME + " + @duedate" + room + "(" + DBSchema.MESSAGE_DUEDATE
                + " = 0 OR " + DBSchema.MESSAGE_DUEDATE + " > " + DBSchema.MESSAGE_SERVER_TIME + " + @duedate);", "@room", chatroomId, "@duedate", duedate);
            return expired;
        }

        /// <summary>
        /// Does the same as UpdateMessageDuedate on the group table and its GROUP_* columns, with
        /// the same bounds and the same order of select, delete, then update.
        /// </summary>
        public List<string> UpdateGroupMessageDuedate(long groupId, long duedate, long expireTime)
        {
            if (duedate < 5 * 60 * 1000 || duedate >= 40L * 365 * 24 * 60 * 60 * 1000)
            {
                return new List<string>();
            }
            const string room = " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @room AND ";
            List<string> expired = QuerySql("SELECT " + DBSchema.GROUP_MESSAGE_MSG + " FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + room + DBSchema.GROUP_MESSAGE_SERVER_TIME
                + " < @expire;", reader => reader[DBSchema.GROUP_MESSAGE_MSG].ToString(), "@room", groupId, "@expire", expireTime);
            ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + room + DBSchema.GROUP_MESSAGE_SERVER_TIME + " < @expire;", "@room", groupId, "@expire", expireTime);
            ExecuteSql("UPDATE " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " SET " + DBSchema.GROUP_MESSAGE_DUEDATE + " = " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " + @duedate"
                + room + "(" + DBSchema.GROUP_MESSAGE_DUEDATE + " = 0 OR " + DBSchema.GROUP_MESSAGE_DUEDATE + " > " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " + @duedate);",
                "@room", groupId, "@duedate", duedate);
            return expired;
        }

        // from DBManager.MessageDeletesTrTimeOtherVersion, on this version's key column (id; it named another version's msg_id/message_id)
        public void DeleteGroupMessage(long id)
        {
            // The native store is chosen by ConstantUtil.USE_LETSTALK_STORE; the SQLite branch
            // below deletes by the id column.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteGroupMessageV2(id);
            }
            else
            {
                // The connection is opened before the try, so a failure there is not caught by the
                // handler below.
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM group_message WHERE id = @id";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@id", id);
                    int ret = sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Failures are only logged with the stack trace; the caller gets no signal
                    // that the delete did not happen.
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void DeleteGroupMessageV2(long id)
        {
            try
            {
                isBusy = true;

                // This path matches the msg_id column, while the SQLite path matches id.
                var query = "DELETE FROM group_message WHERE msg_id = @id";
                Value[] param = [new Value.Integer(id)];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                // Logs only the exception message; isBusy is still cleared in finally.
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Same shape as DeleteGroupMessage, on the Announce table, with errors logged and
        /// swallowed.
        /// </summary>
        public void DeleteAnnounce(long id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteAnnounceV2(id);
            }
            else
            {
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM Announce WHERE id = @id";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@id", id);
                    int ret = sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void DeleteAnnounceV2(long id)
        {
            // The delete itself runs through GetDBInstance below.
            var conn = CreateConnection(true);
            try
            {
                isBusy = true;

                var query = "DELETE FROM Announce WHERE id = @id";
                Value[] param = [
                    new Value.Integer(id)
                ];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error : " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Same switch as DeleteGroupMessage; here the SQLite command sits in a using block, so it
        /// is disposed after the delete.
        /// </summary>
        public void DeleteMessage(long id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteMessageV2(id);
            }
            else
            {

                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "DELETE FROM message WHERE id = @id";
                    using (SQLiteCommand sqLiteCommand = new SQLiteCommand(conn))
                    {
                        sqLiteCommand.Parameters.AddWithValue("@id", id);

                        sqLiteCommand.CommandText = query;
                        int ret = sqLiteCommand.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void DeleteMessageV2(long id)
        {
            try
            {
                isBusy = true;

                // This path matches the message_id column, while the SQLite path matches id.
                var query = $"DELETE FROM message WHERE message_id = @id";
                var param = new Value[]
                {
                    new Value.Integer(id)
                };
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Changes only tr_time, which breaks ties between equal server times in GetLastMessage,
        /// GetMessages and GetMessagesByTarget.
        /// </summary>
        public void UpdateMessageTrTimeById(long id, long trTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateMessageTrTimeByIdV2(id, trTime);
            }
            else
            {
                SQLiteConnection conn = CreateConnection(true);
                try
                {
                    isBusy = true;

                    string query = "UPDATE message SET tr_time = @trTime Where id = @id";
                    SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                    sqLiteCommand.CommandText = query;
                    sqLiteCommand.Parameters.AddWithValue("@trTime", trTime);
                    sqLiteCommand.Parameters.AddWithValue("@id", id);
                    int ret = sqLiteCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void UpdateMessageTrTimeByIdV2(long id, long trTime)
        {
            try
            {
                isBusy = true;

                // The Value array's order, trTime then id, follows the order in which @trTime and
                // @id appear in the text.
                var query = $"UPDATE message SET tr_time = @trTime WHERE message_id = @id";
                Value[] param = [
                    new Value.Integer(trTime),
                    new Value.Integer(id)
                ];
                var _letstalkDb = GetDBInstance();
                _letstalkDb.Execute(query, param);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), "error: " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        // an edited message: its text, how it is encoded, its state and the time of the edit
        public void EditMessage(long id, int hash_type, int status, string msg, long serverTime, string hash_content_key = "", long hash_id = -1)
        {
            // Writing server time also moves the edited message in every listing that sorts by
            // server time. A null msg is stored as "".
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_HASH_TYPE + " = @hash_type, " + DBSchema.MESSAGE_STATUS + " = @status, " + DBSchema.MESSAGE_MSG + " = @msg, "
                + DBSchema.MESSAGE_SERVER_TIME + " = @server_time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@hash_type", hash_type, "@status", status, "@msg", msg ?? "", "@server_time", serverTime, "@id", id);
        }

        /// <summary>
        /// The call message with callKey (MessageHandler.SaveCallMessage keeps the call's key as the message's hash content key).
        /// </summary>
        public Message GetCallMessage(string hashContenKey)
        {
            // Type is compared with ConstantUtil.MQTT_MSG_TYPE_CALL, and LIMIT 1 returns one row,
            // or null when none has this hash content key.
            return GetMessagesWhere(DBSchema.MESSAGE_TYPE + " = @type AND " + DBSchema.MESSAGE_HASH_CONTENT_KEY + " = @key LIMIT 1;",
                "@type", ConstantUtil.MQTT_MSG_TYPE_CALL, "@key", hashContenKey).FirstOrDefault();
        }

        // a call message brought up to date: its duration (the message's text), state, time, global id and the device that sent it
        public void UpdateCallMessage(long id, long duaration, int status, long serverTime, long globalId, string uuid)
        {
            // The duration is stored as decimal text in the msg column, so 125 becomes "125"; a
            // null uuid is stored as "".
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_MSG + " = @msg, " + DBSchema.MESSAGE_STATUS + " = @status, " + DBSchema.MESSAGE_SERVER_TIME + " = @server_time, "
                + DBSchema.MESSAGE_GLOBAL_ID + " = @global_id, " + DBSchema.MESSAGE_FROM_UUID + " = @uuid WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@msg", duaration.ToString(), "@status", status, "@server_time", serverTime, "@global_id", globalId, "@uuid", uuid ?? "", "@id", id);
        }

        // a message sent again takes the contact's present read-to-delete time
        public void SetMessageReadToDeleteMillisecond(long id, long sec)
        {
            // One column of one row by id; the rest of the message is not touched.
            ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_READ_TO_DELETE_MILLISEC + " = @sec WHERE " + DBSchema.COMMON_ID + " = @id;", "@sec", sec, "@id", id);
        }

        // from DBManager.GlobalIdLookupsOtherVersion, as it stood
        /// <summary>
        /// if QuoteMessage submitted, get last submitted older message or, deleted message holder
        /// </summary>
        /// <returns>QuoteMessage</returns>
        public QuoteMessage GetQuoteMessageByGlobalID(Int64 globalId, bool isGroup)
        {
            // The native store path is GetQuoteMessageByGlobalIDV2.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetQuoteMessageByGlobalIDV2(globalId, isGroup);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                // Group quotes are looked up by QUOTE_QUOTE_ID and one-to-one quotes by
                // QUOTE_USER_ID.
                string query = "SELECT * FROM " + TABLE_QUOTE;
                if (isGroup)
                {
                    query += " WHERE " + QUOTE_QUOTE_ID + " = " + globalId + ";";
                }
                else
                {
                    query += " WHERE " + QUOTE_USER_ID + " = " + globalId + ";";
                }

                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                QuoteMessage quoteMessage = null;
                // The loop keeps the last row read when several match.
                while (reader.Read())
                {
                    quoteMessage = this.GetQuoteMessageFromReader(reader, false);
                }
                reader.Close();

                // 没找到的时候，需要去delated的去找

                if (quoteMessage == null)
                {
                    // The reader is closed before the command runs again; rows read here are
                    // mapped with the deleted flag set to true.
                    cmd.CommandText = "SELECT * FROM " + TABLE_QUOTE_DEELTED + " WHERE " + QUOTE_DELETED_QUOTE_ID + " = " + globalId + ";";
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        quoteMessage = this.GetQuoteMessageFromReader(reader, true);
                    }
                    reader.Close();
                }

                return quoteMessage;
            }
        }

        public QuoteMessage GetQuoteMessageByGlobalIDV2(Int64 globalId, bool isGroup)
        {
            QuoteMessage quoteMessage = null;
            // Only the column name is chosen by isGroup; the global id is bound as a "?"
            // parameter.
            string query = $@"SELECT * FROM {TABLE_QUOTE} WHERE {(isGroup ? QUOTE_QUOTE_ID : QUOTE_USER_ID)} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(globalId) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            // The loop stops at the first row, while the SQLite path keeps the last.
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                quoteMessage = this.GetQuoteMessageFromDictionary(row, false);
                break;
            }

            // 没找到的时候，需要去delated的去找
            if (quoteMessage == null)
            {
                // The deleted table has one lookup column for both kinds, so the same one-value
                // args array is reused.
                query = $@"SELECT * FROM {TABLE_QUOTE_DEELTED} WHERE {QUOTE_DELETED_QUOTE_ID} = ?;";
                reader = letsDB.Query(query, args);
                foreach (var r in reader.rows)
                {
                    var row = RowToDictionary(reader.columns, r);
                    quoteMessage = this.GetQuoteMessageFromDictionary(row, true);
                    break;
                }
            }

            return quoteMessage;
        }

        /// <summary>
        /// USER_ID or GROUP_ID
        /// for message list display
        /// </summary>
        public Message GetMessageByGlobalID(Int64 globalId)
        {
            // The native store path is GetMessageByGlobalIDV2.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMessageByGlobalIDV2(globalId);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                string query =
                    "SELECT * FROM " + TABLE_MESSAGE + " WHERE " + MESSAGE_GLOBAL_ID + " = " + globalId + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                Message message = null;
                // The loop keeps the last matching row, and each row is mapped with a new command
                // on the same connection; null when none matches.
                while (reader.Read())
                {
                    message = this.GetMessageFromReader(new SQLiteCommand(connection), reader);
                }

                reader.Close();
                return message;
            }
        }

        /// <summary>
        /// Binds the global id as a "?" parameter and maps the first row with
        /// GetMessageFromDictionary; null when no row matches.
        /// </summary>
        public Message GetMessageByGlobalIDV2(Int64 globalId)
        {
            Message message = null;
            string query = $@"SELECT * FROM {TABLE_MESSAGE} WHERE {MESSAGE_GLOBAL_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(globalId) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                message = this.GetMessageFromDictionary(row);
                break;
            }
            return message;
        }

        public Message GetMessageByID(Int64 id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMessageByIDV2(id);
            }
            else
            {
                // Ids of 0 or below return null without a query on this path only; the V2 path
                // queries them.
                if (id <= 0)
                    return null;
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_MESSAGE + " WHERE " + MESSAGE_ID + " = " + id + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                Message message = null;
                while (reader.Read())
                {
                    message = GetMessageFromReader(new SQLiteCommand(connection), reader);
                }

                reader.Close();
                return message;
            }
        }

        /// <summary>
        /// Same row-to-dictionary mapping as GetMessageByGlobalIDV2, keyed by MESSAGE_ID; null when
        /// no row matches.
        /// </summary>
        public Message GetMessageByIDV2(Int64 id)
        {
            Message message = null;
            string query = $@"SELECT * FROM {TABLE_MESSAGE} WHERE {MESSAGE_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                message = this.GetMessageFromDictionary(row);
                break;
            }
            return message;
        }

        /// <summary>
        /// SQLite path keeps the last row read, the V2 path the first; both return null when no
        /// announce has the id.
        /// </summary>
        public Announce GetAnnounceByID(Int64 id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetAnnounceByIDV2(id);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_ANNOUNCE + " WHERE " + ANNOUNCE_ID + " = " + id + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                Announce announce = null;
                while (reader.Read())
                {
                    announce = GetAnnounceFromReader(reader);
                }

                reader.Close();
                return announce;
            }
        }

        /// <summary>
        /// The id is bound as a "?" parameter, and the first row is mapped with
        /// GetAnnounceFromDictionary.
        /// </summary>
        public Announce GetAnnounceByIDV2(Int64 id)
        {
            Announce announce = null;
            string query = $"SELECT * FROM {TABLE_ANNOUNCE} WHERE {ANNOUNCE_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                announce = GetAnnounceFromDictionary(row);
                break;
            }
            return announce;
        }

        /// <summary>
        /// Same switch and row handling as GetAnnounceByID, on the group info table and
        /// GetGroupInfoFromReader or GetGroupInfoFromDictionary.
        /// </summary>
        public GroupInfo GetGroupInfoByID(Int64 id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetGroupInfoByIDV2(id);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_GROUP_INFO + " WHERE " + GROUP_INFO_ID + " = " + id + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                GroupInfo groupInfo = null;
                while (reader.Read())
                {
                    groupInfo = this.GetGroupInfoFromReader(reader);
                }
                reader.Close();

                return groupInfo;
            }
        }

        /// <summary>
        /// The id is bound as a "?" parameter, and the first row is mapped with
        /// GetGroupInfoFromDictionary.
        /// </summary>
        public GroupInfo GetGroupInfoByIDV2(Int64 id)
        {
            GroupInfo groupInfo = null;
            string query = $"SELECT * FROM {TABLE_GROUP_INFO} WHERE {GROUP_INFO_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                groupInfo = this.GetGroupInfoFromDictionary(row);
                break;
            }
            return groupInfo;
        }

        // from DBManager.DeleteMessageSavesOtherVersion, its call of SaveMessage in the form SaveMessage has (it passed the values in another order)
        public void SaveDeleteMessage(string owner,
            long id,
            long tr_time,
            int fromDevice,
            long chatRoomId,
            long globalId,
            string uuid,
            int msg_show)
        {
            // The values map onto SaveMessage's parameters in order: type 400, status 11, id as
            // the tr id, empty text, tr_time as time, send, tr and server time, and hash type 1.
            // show is msg_show == 1, so only then does the row become the room's last message. The
            // new row's id is discarded.
            SaveMessage(
                chatRoomId,
                400,
                11,
                id,
                owner,
                "",
                tr_time,
                0,
                "",
                0,
                msg_show == 1,
                tr_time,
                tr_time,
                tr_time,
                uuid,
                0,
                globalId,
                fromDevice,
                "",
                0,
                1
            );
        }

        // the messages of the room with the key hashId that could not be decoded (status -2): those of hash type 10 with that type,
        // the others those this user sent (fromSelf) or received
        public List<Message> GetDecodeFailMessages(long hashId, int hashType, long chatroomId, bool fromSelf)
        {
            // Every match has this key id, this room and status -2.
            string condition = DBSchema.MESSAGE_HASH_ID + " = @hash_id AND " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_STATUS + " = -2 AND ";
            // Hash type 10 filters on hash type; any other type filters on owner: fromSelf false
            // gives "owner != @account", the messages others sent.
            condition += hashType == 10 ? DBSchema.MESSAGE_HASH_TYPE + " = @hash_type;" : DBSchema.MESSAGE_OWNER + (fromSelf ? " = " : " != ") + "@account;";
            // All four pairs are passed whichever branch built the condition.
            return GetMessagesWhere(condition, "@hash_id", hashId, "@chat_room_id", chatroomId, "@hash_type", hashType, "@account", DataManager.GetInstance().GetAccount());
        }

        public List<Message> GetDecodeFailBotMessages(long hash_id, long chatroomId)
        {
            // No owner or hash type filter: every status -2 row of the room with this key id.
            return GetMessagesWhere(DBSchema.MESSAGE_HASH_ID + " = @hash_id AND " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_STATUS + " = -2;",
                "@hash_id", hash_id, "@chat_room_id", chatroomId);
        }

        /// <summary>
        /// Decodes the room's messages that could not be decoded before the key keyId came (GetDecodeFailMessages), and keeps the
        /// decoded ones as verified and shown (read when the contact's read receipt is later); returns them.
        /// </summary>
        public List<Message> DecodeDecodeFailMessage(long keyId, ContactKey contactKey, int hashType, ChatRoom chatRoom, bool fromSelf)
        {
            // The returned list is this list, so it holds every candidate, including those that
            // stay undecoded.
            List<Message> decodeFailMessageList = GetDecodeFailMessages(keyId, hashType, chatRoom.ID, fromSelf);
            LogUtil.GetInstance().Debug(typeof(DBManager), "DecodeDecodeFailMessage : size = " + decodeFailMessageList.Count);
            foreach (Message decodeFailMessage in decodeFailMessageList)
            {
                try
                {
                    // For hash type 10 the key is regenerated from each message's own
                    // HashContentKey before decoding, so contactKey.Key can differ between
                    // messages.
                    if (decodeFailMessage.HashType == 10)
                    {
                        contactKey.GenerateKey(decodeFailMessage.HashContentKey);
                    }
                    string resMsg = DecodeFailedText(contactKey.Key, decodeFailMessage);
                    // Skipping here also skips SetMsgTypeTemplate below, and the database row
                    // keeps status -2, though DecodeFailedText may already have changed the object
                    // in memory.
                    if (resMsg == null)
                    {
                        continue;
                    }
                    decodeFailMessage.Show = 1;
                    decodeFailMessage.Status = ConstantUtil.VERIFY;
                    if (decodeFailMessage.Owner != DataManager.GetInstance().GetAccount())
                    {
                        string keyName = string.Format(ConstantUtil.SYNC_READ_MAP_KEY, decodeFailMessage.Owner);
                        // The read time stored for the owner marks the message read only when
                        // strictly later: readTime 500 and ServerTime 400 give ReadCount 1; at 500
                        // it is left as it was.
                        if (DataManager.GetInstance().SyncReadMap().TryGetValue(keyName, out long readTime) && readTime > decodeFailMessage.ServerTime)
                        {
                            decodeFailMessage.ReadCount = 1;
                        }
                    }
                    // Text, show, hash type, which may have gone from ratchet to dynamic, status
                    // and read count are written in one statement, so the row does not stay
                    // half-updated.
                    ExecuteSql(MESSAGE_UPDATE_SQL + DBSchema.MESSAGE_MSG + " = @msg, " + DBSchema.MESSAGE_SHOW + " = 1, " + DBSchema.MESSAGE_HASH_TYPE + " = @hash_type, "
                        + DBSchema.MESSAGE_STATUS + " = @status, " + DBSchema.MESSAGE_READ_COUNT + " = @read_count WHERE " + DBSchema.COMMON_ID + " = @id;",
                        "@msg", resMsg, "@hash_type", decodeFailMessage.HashType, "@status", decodeFailMessage.Status, "@read_count", decodeFailMessage.ReadCount,
                        "@id", decodeFailMessage.ID);
                }
                catch (Exception e)
                {
                    // Any failure, such as non-JSON text from DecodeFailedText, is logged and
                    // leaves the row as it was.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                // Runs for decoded messages and for those whose decoding threw, but not for those
                // skipped above.
                decodeFailMessage.SetMsgTypeTemplate();
            }
            return decodeFailMessageList;
        }

        // the text of a message that could not be decoded, decoded with key (DecodeDecodeFailMessage, DecodeDecodeFailGroupMessage): null when it
        // still can't be, or when it is not of a kind kept decoded; the message takes the text, its first type and a dynamic key in place of a ratchet
        private static string DecodeFailedText(string key, BaseMessage message)
        {
            // KeyShuffle combines the key with the message's own content key; the first two
            // entries, as hex strings, become the two byte arrays DecryptAESMessage takes.
            string[] keySet = SecureUtil.KeyShuffle(key, message.HashContentKey);
            string resMsg = message.OriMsg;
            try
            {
                resMsg = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(keySet[0]), SecureUtil.ConvertHexStringToByte(keySet[1]), resMsg);
            }
            catch (Exception)
            {
                // When decryption throws, the stored text is kept only if CheckContentDecoded
                // accepts it as already decoded for its type; otherwise the message stays
                // undecoded.
                if (!CommonUtil.CheckContentDecoded(resMsg, message.MsgType))
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "OriMsgType : " + message.MsgType + " Fail to decrypt :" + resMsg);
                    return null;
                }
            }
            // The parse result is discarded: it throws on text that is not JSON, and
            // DecodeDecodeFailMessage catches that, so such a message is not written back.
            JsonNode.Parse(resMsg);
            message.Msg = resMsg;
            // A ratchet hash type is rewritten to dynamic before the row is saved.
            if (message.HashType == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
            {
                message.HashType = ConstantUtil.SEND_MESSAGE_HASH_TYPE_DYNAMIC;
            }
            // MsgType goes back to OriMsgType before the type check below.
            message.MsgType = message.OriMsgType;
            // Only these types return their text; any other gives null, even though Msg, HashType
            // and MsgType have already been changed on the object.
            if (message.MsgType != ConstantUtil.SEND_MESSAGE
                && message.MsgType != ConstantUtil.MESSAGE_KEEP
                && message.MsgType != ConstantUtil.MESSAGE_NULL
                && message.MsgType != ConstantUtil.SELF_DESTRUCTION_MESSAGE_MSG
                && message.MsgType != ConstantUtil.SELF_DESTRUCTION_FILE_MSG
                && message.MsgType != ConstantUtil.SELF_DESTRUCTION_ENCODE_FILE_MSG
                && message.MsgType != MsgType.ImojiFile)
            {
                return null;
            }
            return resMsg;
        }

        // from DBManager.JointGroupPQKeysOtherVersion, on this version's message tables and key column (it named another version's group_list/message_list and msg_id)
        public void UpdateMessageCheckedKeyword(long msgId, bool isCheckedKeyword, bool isGroup)
        {
            // The native store path returns early, so the SQLite code below runs only when that
            // flag is off.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateMessageCheckedKeywordV2(msgId, isCheckedKeyword, isGroup);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            // $-prefixed names are another parameter form System.Data.SQLite accepts, and the
            // column names are written literally rather than taken from DBSchema.
            string sql = "UPDATE " + (isGroup ? DBSchema.GROUP_MESSAGE_TABLE_NAME : DBSchema.MESSAGE_TABLE_NAME)
                   + " SET is_checked_keyword = $is_checked_keyword WHERE id = $msg_id";
            SQLiteCommand cmd = new(conn);
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$is_checked_keyword", isCheckedKeyword ? 1 : 0);
            cmd.Parameters.AddWithValue("$msg_id", msgId);
            // No try or catch here: unlike the delete methods, a failure reaches the caller.
            cmd.ExecuteNonQuery();
        }
    }
}
