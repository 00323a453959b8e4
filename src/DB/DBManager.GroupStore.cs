/*
 * Stores groups, their messages and per-account read times, and turns their rows into GroupInfo
 * and GroupMessage objects. Most methods build SQL from DBSchema column constants and run it
 * through the shared ExecuteSql, QuerySql and ScalarSql helpers with named @ parameters. A few
 * instead go to the native store from GetDBInstance with positional Value parameters, chosen by a
 * ConstantUtil flag. A group's last message id and last update time are kept in step with its
 * messages, and chat-list visibility compares that update time with the time the group was last
 * shown or hidden. Some methods only return SQL text, which UpdateGroupData then runs as one
 * batch.
 */
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text.Json.Nodes;
using WelsaLin;
using static LorraRex.DB.SQLGenerator;

namespace LorraRex.DB
{
    /// <summary>
    /// Groups (table group_info), their messages (table group_message) and who read them (table GroupRead), on the SQLite database.
    /// </summary>
    internal partial class DBManager
    {
        private const string GROUP_MESSAGE_UPDATE_SQL = "UPDATE " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " SET ";
        /// <summary>
        /// Shared prefix for every group-info update; used the same way as the message prefix
        /// above, including by the methods that return SQL text instead of running it.
        /// </summary>
        private const string GROUP_INFO_UPDATE_SQL = "UPDATE " + DBSchema.GROUP_INFO_TABLE_NAME + " SET ";

        /// <summary>
        /// Backs all the single-message lookups below. The caller's condition is pasted straight
        /// after WHERE, so it may carry ORDER BY, LIMIT and a closing semicolon, as
        /// GetDecodeFailGroupMessages and the unread lookups do. Values must go through args as @
        /// parameters, not into condition.
        /// </summary>
        private List<GroupMessage> GetGroupMessagesWhere(string condition, params object[] args)
        {
            // Each row of the result is mapped by GetGroupMessageFromReader. The returned list is
            // empty when nothing matches, which the FirstOrDefault callers turn into null.
            return QuerySql("SELECT * FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + condition,
                reader => GetGroupMessageFromReader(new SQLiteCommand(CreateConnection(true)), reader), args);
        }

        /// <summary>
        /// Every key read below must be present in rowMap, because the Dictionary indexer throws
        /// KeyNotFoundException for a missing column. The int flags become bools only when they
        /// equal exactly 1, so a stored 2 reads as false.
        /// </summary>
        public GroupInfo GetGroupInfoFromDictionary(Dictionary<string, Value> rowMap)
        {
            // The arguments follow the GroupInfo constructor's parameter order, not the table's
            // column order. A new column needs its value inserted at the matching position. The
            // final "" is the same for every row and is never read from rowMap.
            return new GroupInfo(
                GetLongValue(rowMap[DBSchema.COMMON_ID]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_MEMBER_LIST]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_GROUP_NAME]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_PHOTO_KEY]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_LAST_UPDATE_TIME]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_INPUT_TEXT]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_LAST_MESSAGE_ID]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_FAVORITE]) == 1,
                GetLongValue(rowMap[DBSchema.GROUP_INFO_LAST_ANNOUNCE]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_MUTE]) == 1,
                GetIntValue(rowMap[DBSchema.GROUP_INFO_STATUS]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_INVITER]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_HASH_ID]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_NO_READ]) == 1,
                GetLongValue(rowMap[DBSchema.GROUP_INFO_RECEIVE_INVITE_TIME]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_SUB_TOPIC_TIME]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_NEW_INVITE]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_CHECK_INSTANT_MESSAGE]) == 1,
                GetLongValue(rowMap[DBSchema.GROUP_INFO_CONFIRM_DATE]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_SEND_DUE_DATE]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_BOT_IDS]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_MEMBER_ADMIN_LEVEL]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_BACKGROUND_KEY]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_CHATROOM_FUNCTION_CONTROL]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_MEMBER_MODIFY_TIME]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_MEMBER_COUNT]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_RELATION]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_TYPE]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_ANONYMOUS_NAME]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_INTRODUCTION]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_CLASSIFICATION]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_BACKGROUND_FILE_NAME]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_DRAFT_TIME]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_OFFICIAL_GROUP]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_MSG_DELETE_MILLISECOND]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_SPEAKING_FREQUENCY]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_BAN_EXPIRE_TIME]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_LAST_SEND_MSG_TIME]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_READ_TO_DELETE_MILLISEC]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_SWITCH_CHAT]) == 1,
                GetIntValue(rowMap[DBSchema.GROUP_INFO_SHOW]) == 1,
                GetLongValue(rowMap[DBSchema.GROUP_INFO_DISBAND_TIMESTAMP]),
                GetStringValue(rowMap[DBSchema.GROUP_INFO_ENCRYPT_MODE]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_ILLEGAL_ALERT]),
                GetLongValue(rowMap[DBSchema.GROUP_INFO_MAIN_CHATROOM_ID]),
                GetIntValue(rowMap[DBSchema.GROUP_INFO_IS_PRIVATE]) == 1,
                GetIntValue(rowMap[DBSchema.GROUP_INFO_IS_MENTIONED]) == 1,
                "");
        }

        /// <summary>
        /// Overwrites only the message text. The type, status and show flag stay as they are;
        /// SetGroupMessageDelete is the method that changes those together.
        /// </summary>
        public void UpdateGroupMessageById(long id, string msg)
        {
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_MSG + " = @msg WHERE " + DBSchema.COMMON_ID + " = @id;", "@msg", msg, "@id", id);
        }

        /// <summary>
        /// Status values come from elsewhere. GetDecodeFailGroupMessages reads -2 and
        /// GetSendFailGroupMessages reads NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL from this
        /// same column.
        /// </summary>
        public void UpdateGroupMessageStatusById(long id, int status)
        {
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_STATUS + " = @status WHERE " + DBSchema.COMMON_ID + " = @id;", "@status", status, "@id", id);
        }

        /// <summary>
        /// The server's id and time of a sent group message; updateLast makes it the group's last message.
        /// </summary>
        public void UpdateGroupMessageTimeAndGID(long id, long globalId, long serverTime, bool updateLast)
        {
            // The server time is always written. The global id is added only when the server
            // returned one.
            string sql = GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = @server_time";
            // A globalId of 0 leaves the stored global id as it was. For example, id 7, globalId 0
            // and serverTime 1000 produce only "SET server_time = @server_time WHERE id = @id".
            if (globalId != 0)
            {
                sql += ", " + DBSchema.GROUP_MESSAGE_GLOBAL_ID + " = @global_id";
            }
            // The same five argument pairs are passed whether or not the SQL contains @global_id.
            ExecuteSql(sql + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@server_time", serverTime, "@global_id", globalId, "@id", id);
            // The group is found by its last message id rather than by group id. This updates only
            // groups whose last message is this one, so a newer message that already became last
            // is not pushed back in time.
            if (updateLast)
            {
                // Moving the last update time forward also feeds GetHaveMessageGroupList: a group
                // hidden with UpdateGroupShow reappears once this time passes its last show time.
                ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_LAST_UPDATE_TIME + " = @time WHERE " + DBSchema.GROUP_INFO_LAST_MESSAGE_ID + " = @id;",
                    "@time", serverTime, "@id", id);
            }
        }

        /// <summary>
        /// This user (under myUserName) has read the group's messages up to readTime: returns how many were unread.
        /// </summary>
        public int UpdateSelfGroupMessageRead(long groupId, long readTime, string myUserName)
        {
            // Matches only messages from other accounts with server time at or before readTime
            // that still have read count 0, and sets them to 1. A second call with the same
            // readTime therefore matches nothing again. GetLastUnreadGroupMessage and
            // GetFirstUnreadGroupMessage use the same owner and read-count test.
            return ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_READ_COUNT + " = 1 WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_OWNER + " != @account AND " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " <= @read_time AND "
                + DBSchema.GROUP_MESSAGE_READ_COUNT + " = 0;", "@group_id", groupId, "@account", myUserName, "@read_time", readTime);
        }

        /// <summary>
        /// The caller supplies both values. ResetGroupLastMessage passes -1 for both when a group
        /// has no message left.
        /// </summary>
        public void UpdateGroupLastMessageID(long groupId, long messageId, long time)
        {
            // The last update time changes only when time is positive. For example, (groupId 5,
            // messageId 9, time 0) sets just the last message id. ResetGroupLastMessage's call
            // with time -1 likewise leaves the stored time alone.
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_LAST_MESSAGE_ID + " = @message_id" + (time > 0 ? ", " + DBSchema.GROUP_INFO_LAST_UPDATE_TIME + " = @time" : "")
                + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@message_id", messageId, "@time", time, "@id", groupId);
        }

        /// <summary>
        /// The member list is stored as given. GetFirstJointGroup later parses this column as a
        /// JSON array of member objects, so callers must pass text in that form.
        /// </summary>
        public void UpdateGroupMember(long groupId, string memberList)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MEMBER_LIST + " = @member_list WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@member_list", memberList, "@id", groupId);
        }

        /// <summary>
        /// CheckGroupMemberUpdate compares this stored time with the server's, so writing it after
        /// a member fetch stops that group from being reported again.
        /// </summary>
        public void UpdateGroupMemberModifyTime(long groupId, long modifyTime)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MEMBER_MODIFY_TIME + " = @time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@time", modifyTime, "@id", groupId);
        }

        public void UpdateGroupBotIds(long groupId, string botIds)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_BOT_IDS + " = @bot_ids WHERE " + DBSchema.COMMON_ID + " = @id;", "@bot_ids", botIds, "@id", groupId);
        }

        /// <summary>
        /// Keeps a group this user joined (table group_info) and returns its id, -1 when it is there already or fails;
        /// a joined group (status 1) gets a new fetch task for its message topic.
        /// </summary>
        public long CreateNewGroup(long groupId, int relation, string inviter, long joinTime, string memeberList, string groupName, int status, bool selfCreate,
            int groupType = 0, string me = "", int isOfficial = 0, bool favorite = false, long adminLevel = 0, long speakingFrequency = 0, string photoKey = "",
            string backgroundImg = "", long senDueDate = 0, bool switchChat = true, long disbandTime = 0, long mainChatroomId = 0, bool isPrivate = false,
            bool isMentioned = false)
        {
            // INSERT OR IGNORE adds nothing when the group id is already in the table, leaving the
            // existing row untouched. New rows start with last message id -1 (no message), show 1,
            // and the current time as last update time. Null strings are stored as "". The insert
            // sets only the columns listed here; every other column of the row is left to the
            // table's own defaults.
            int inserted = ExecuteSql("INSERT OR IGNORE INTO " + DBSchema.GROUP_INFO_TABLE_NAME + " (" + DBSchema.COMMON_ID + ", " + DBSchema.GROUP_INFO_MEMBER_LIST + ", "
                + DBSchema.GROUP_INFO_GROUP_NAME + ", " + DBSchema.GROUP_INFO_PHOTO_KEY + ", " + DBSchema.GROUP_INFO_LAST_UPDATE_TIME + ", " + DBSchema.GROUP_INFO_LAST_MESSAGE_ID + ", "
                + DBSchema.GROUP_INFO_FAVORITE + ", " + DBSchema.GROUP_INFO_STATUS + ", " + DBSchema.GROUP_INFO_INVITER + ", " + DBSchema.GROUP_INFO_RECEIVE_INVITE_TIME + ", "
                + DBSchema.GROUP_INFO_SEND_DUE_DATE + ", " + DBSchema.GROUP_INFO_MEMBER_ADMIN_LEVEL + ", " + DBSchema.GROUP_INFO_BACKGROUND_KEY + ", "
                + DBSchema.GROUP_INFO_RELATION + ", " + DBSchema.GROUP_INFO_TYPE + ", " + DBSchema.GROUP_INFO_OFFICIAL_GROUP + ", " + DBSchema.GROUP_INFO_SPEAKING_FREQUENCY + ", "
                + DBSchema.GROUP_INFO_SWITCH_CHAT + ", " + DBSchema.GROUP_INFO_SHOW + ", " + DBSchema.GROUP_INFO_DISBAND_TIMESTAMP + ", " + DBSchema.GROUP_INFO_MAIN_CHATROOM_ID + ", "
                + DBSchema.GROUP_INFO_IS_PRIVATE + ", " + DBSchema.GROUP_INFO_IS_MENTIONED + ") VALUES (@id, @member_list, @group_name, @photo_key, @time, -1, @favorite, "
                + "@status, @inviter, @join_time, @send_due_date, @admin_level, @background, @relation, @type, @official, @speaking_frequency, @switch_chat, 1, "
                + "@disband_time, @main_chatroom_id, @is_private, @is_mentioned);",
                "@id", groupId, "@member_list", memeberList ?? "", "@group_name", groupName ?? "", "@photo_key", photoKey ?? "", "@time", TimeUtil.GetCurrentMilliseconds(),
                "@favorite", favorite ? 1 : 0, "@status", status, "@inviter", inviter ?? "", "@join_time", joinTime, "@send_due_date", senDueDate,
                "@admin_level", adminLevel, "@background", backgroundImg ?? "", "@relation", relation, "@type", groupType, "@official", isOfficial,
                "@speaking_frequency", speakingFrequency, "@switch_chat", switchChat ? 1 : 0, "@disband_time", disbandTime, "@main_chatroom_id", mainChatroomId,
                "@is_private", isPrivate ? 1 : 0, "@is_mentioned", isMentioned ? 1 : 0);
            // A count of 0 means the insert was ignored (the group already exists) or nothing was
            // written, and the caller gets -1 either way. The task rows below are then not
            // touched.
            if (inserted <= 0)
            {
                return -1;
            }
            // Only status 1 gets the task rows; any other status returns the id without them.
            if (status == 1)
            {
                // The delete and the insert run as a pair under taskDbLock, so another holder of
                // that lock cannot run task SQL between them.
                lock (taskDbLock)
                {
                    // The task statements key on a text id built from the group id with
                    // MULTI_CHAT_ID_FORMAT2, not on the numeric id.
                    string groupLocalId = string.Format(MULTI_CHAT_ID_FORMAT2, groupId);
                    ExecuteSql(SQL_TASK_DELETE, "@localGroupId", groupLocalId);
                    ExecuteSql(SQL_TASK_INSERT_ALL, "@localGroupId", groupLocalId);
                }
            }
            // On success the caller gets back the id it passed in, which lets it tell success from
            // the -1 result.
            return groupId;
        }

        /// <summary>
        /// Marks a group message deleted (DB_MESSAGE_TYPE_DELETE; its text {"admin":1} when an admin deleted it) and drops the notifications of its global id.
        /// </summary>
        public void SetGroupMessageDelete(long id, int msg_show, long globalId, bool isAdminDelete = false)
        {
            // A user's own delete stores an empty text. An admin delete stores a small JSON
            // object, which marks who deleted the message.
            string content = isAdminDelete ? new JsonObject { ["admin"] = 1 }.ToString() : "";
            // Show, type and text change in one statement, so the row never has the delete type
            // with its old text.
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_SHOW + " = @show, " + DBSchema.GROUP_MESSAGE_TYPE + " = @type, " + DBSchema.GROUP_MESSAGE_MSG
                + " = @msg WHERE " + DBSchema.COMMON_ID + " = @id;", "@show", msg_show, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, "@msg", content, "@id", id);
            // Runs after the row update, with the global id the caller passed.
            DeleteMessageNotifications(globalId);
        }

        // drops the announcement rooms (groups) and their messages
        public void DeleteAnnounceChatRoom(List<long> idList)
        {
            // Each id is handled on its own, with no transaction around the loop. A failure part
            // way leaves the earlier ids already removed, and an empty list does nothing.
            foreach (long groupId in idList)
            {
                // Messages go before the group row. Removing the row first would leave messages
                // whose group no longer exists until this statement ran.
                ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @id;", "@id", groupId);
                // Unlike DeleteChatRoom, which keeps the group row, this removes the group itself.
                ExecuteSql("DELETE FROM " + DBSchema.GROUP_INFO_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@id", groupId);
            }
        }

        // empties the groups' rooms: their messages go, they have no last message
        public void DeleteChatRoom(List<GroupInfo> groups)
        {
            // The group rows stay in place, so the group remains in GetGroupList but drops out of
            // GetHaveMessageGroupList, which needs a shown message.
            foreach (GroupInfo group in groups)
            {
                // Removes every message of the group, whatever its type or show flag.
                ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @id;", "@id", group.ID);
                // Writes the same "no message" state that CreateNewGroup starts with (last message
                // id -1), and also zeroes the last update time.
                ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_LAST_UPDATE_TIME + " = 0, " + DBSchema.GROUP_INFO_LAST_MESSAGE_ID + " = -1 WHERE "
                    + DBSchema.COMMON_ID + " = @id;", "@id", group.ID);
            }
        }

        // the groups a query gives, each as the cache holds it (cached when it is not there yet)
        private System.Collections.ObjectModel.ObservableCollection<GroupInfo> GetCachedGroups(string sql)
        {
            // An ObservableCollection is returned so that list views bound to it see later
            // additions; the order follows the query's rows.
            System.Collections.ObjectModel.ObservableCollection<GroupInfo> groupList = new System.Collections.ObjectModel.ObservableCollection<GroupInfo>();
            // Each row is first read into a fresh GroupInfo, which is dropped whenever the cache
            // already holds that id.
            foreach (GroupInfo group in QuerySql(sql, GetGroupInfoFromReader))
            {
                // Returning the cached instance means every caller shares one object per group, so
                // changes made through the cache show up in these lists too.
                GroupInfo info = DataManager.GetInstance().GetGroupInfoFromCache(group.ID);
                if (info == null)
                {
                    info = group;
                    // A group missing from the cache is added to it here, so a second query
                    // returns the same instance instead of a new one.
                    DataManager.GetInstance().SetGroupInfo(info.ID, info);
                }
                groupList.Add(info);
            }
            return groupList;
        }

        /// <summary>
        /// Every group of this user (only those with a name when hasName), each from the cache when it is there.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GroupInfo> GetGroupList(bool hasName = false)
        {
            // With hasName, rows whose name is "" are left out. CreateNewGroup stores "" when the
            // name is null, so groups created without a name are excluded.
            string sql = "SELECT * FROM " + DBSchema.GROUP_INFO_TABLE_NAME + (hasName ? " WHERE " + DBSchema.GROUP_INFO_GROUP_NAME + " != ''" : "") + ";";
            return GetCachedGroups(sql);
        }

        public bool CheckGroupMessageGlobalIdExists(long globalId)
        {
            // The query asks for at most one row, and a null scalar means no message has that
            // global id.
            return ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GLOBAL_ID
                + " = @global_id LIMIT 1;", "@global_id", globalId) != null;
        }

        /// <summary>
        /// Saves the messages a sync handed over (global id -> message JSON) into the group (SaveGroupMessage, which also keeps reads and mentions).
        /// </summary>
        public void SaveHandledGroupMessages(Dictionary<long, JsonObject> handledList, GroupInfo groupInfo, string myUserName)
        {
            foreach (KeyValuePair<long, JsonObject> item in handledList)
            {
                // Messages whose global id is already kept are skipped, so the same sync can be
                // handed over twice without creating duplicates.
                if (CheckGroupMessageGlobalIdExists(item.Key))
                {
                    continue;
                }
                JsonObject json = item.Value;
                // Missing keys fall back to the defaults given. The server time also serves as the
                // default send time further down, so a JSON without a send time gets its server
                // time instead.
                long serverTime = CommonUtil.GetLongFromJson(json, Mqtt.MqttMessage.KEY_SERVER_TIMESTAMP, 0);
                string owner = CommonUtil.GetStringFromJson(json, Mqtt.MessageKeyConstant.ACCOUNT, "");
                // The type in the JSON is the transport's message type;
                // SendMessageManager.GetDbType maps it to the type stored in the table.
                int type = Messages.SendMessageManager.GetDbType((Mqtt.MqttMessage.MessageType)CommonUtil.GetIntFromJson(json, Mqtt.MessageKeyConstant.TYPE, 0));
                // The second-to-last three-way value is -2 when the JSON carries the MQTT_HANDLED
                // key. Otherwise it is 0 for a message owned by myUserName and 1 for anyone
                // else's. The argument order must match SaveGroupMessage's parameter list exactly,
                // since almost all of them are positional literals.
                SaveGroupMessage(groupInfo.ID, type, CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.ID, 0), owner, "",
                    CommonUtil.GetStringFromJson(json, Mqtt.MqttMessage.KEY_DATA, ""),
                    CommonUtil.GetIntFromJson(json, Mqtt.MessageKeyConstant.HASH_TYPE, -1), CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.HASH_ID, 0),
                    CommonUtil.GetStringFromJson(json, Mqtt.MessageKeyConstant.HASH_CONTENT_KEY, ""), CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.TIME, 0), true, 0,
                    CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.SEND_TIME, serverTime), item.Key, serverTime,
                    CommonUtil.GetStringFromJson(json, Mqtt.MessageKeyConstant.USER_CODE, ""), 0,
                    CommonUtil.GetLongFromJson(json, Mqtt.MessageKeyConstant.READ_TO_DELETE_MILLISEC, 0),
                    json[Mqtt.Handler.ApiContext.MQTT_HANDLED] != null ? -2 : owner == myUserName ? 0 : 1, "", 0);
            }
        }

        // the reactions of a group message (or of an image of an album) as its feedback record
        public void UpdateGroupMessageFeedbackRecord(long id, bool isAlbum, string feedbackRecord)
        {
            // Album images live in their own table with their own feedback column. The id is
            // matched against that table's id column, not the message table's.
            string table = isAlbum ? DBSchema.ALBUM_MEDIA_TABLE_NAME : DBSchema.GROUP_MESSAGE_TABLE_NAME;
            string column = isAlbum ? DBSchema.ALBUM_MEDIA_FEEDBACK_RECORD : DBSchema.GROUP_MESSAGE_FEEDBACK_RECORD;
            ExecuteSql("UPDATE " + table + " SET " + column + " = @record WHERE " + DBSchema.COMMON_ID + " = @id;", "@record", feedbackRecord ?? "", "@id", id);
        }

        /// <summary>
        /// The groups of the chat list: those with a shown message and not deleted from the list (UpdateGroupShow) unless a message
        /// came after (every group when showAll), each from the cache when it is there.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<GroupInfo> GetHaveMessageGroupList(bool showAll = false)
        {
            // With showAll every group row is returned. Otherwise a group needs at least one
            // message with show 1, and must either be shown or have a last update time later than
            // its last show time. For example, hiding a group at 500 stores show 0 and last show
            // time 500; a message at 600 raises the last update time to 600, and the group is
            // listed again.
            string sql = "SELECT * FROM " + DBSchema.GROUP_INFO_TABLE_NAME + (showAll ? ";" : " WHERE " + DBSchema.COMMON_ID + " IN (SELECT "
                + DBSchema.GROUP_MESSAGE_GROUP_ID + " FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_SHOW + " = 1) AND ("
                + DBSchema.GROUP_INFO_SHOW + " = 1 OR " + DBSchema.GROUP_INFO_LAST_UPDATE_TIME + " > " + DBSchema.GROUP_INFO_LAST_SHOW_TIME + ");");
            return GetCachedGroups(sql);
        }

        // removes the groups this user is no longer in (every one whose id is not in exceptList)
        public void DeleteGroupsWithExceptList(List<long> exceptList)
        {
            List<object> args = new List<object>();
            // NotInCondition builds the NOT IN clause for the id column and adds its values to
            // args. Only group rows are removed; their messages and read rows are not deleted
            // here.
            ExecuteSql("DELETE FROM " + DBSchema.GROUP_INFO_TABLE_NAME + NotInCondition(DBSchema.COMMON_ID, exceptList, args) + ";", args.ToArray());
        }

        /// <summary>
        /// The group messages that could not be decoded (status -2, read as DB_MESSAGE_TYPE_DECODE_FAIL), by their group.
        /// </summary>
        public Dictionary<long, List<GroupMessage>> GetDecodeFailGroupMessages()
        {
            Dictionary<long, List<GroupMessage>> result = new Dictionary<long, List<GroupMessage>>();
            // Sorting by server time before grouping leaves each group's list oldest-first,
            // because messages are added in the order they arrive.
            foreach (GroupMessage message in GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_STATUS + " = -2 ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + ";"))
            {
                // A group's list is created the first time one of its messages is seen, so only
                // groups with at least one failed message appear as keys.
                if (!result.TryGetValue(message.GroupID, out List<GroupMessage> list))
                {
                    list = new List<GroupMessage>();
                    result[message.GroupID] = list;
                }
                list.Add(message);
            }
            return result;
        }

        public GroupMessage GetGroupMessageByUniqueID(string uniqueId)
        {
            // If several messages shared the unique id, the first row the query returns is used;
            // null when there is none.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_UNIQUE_ID + " = @unique_id;", "@unique_id", uniqueId).FirstOrDefault();
        }

        // the group's album message one of whose images has globalId (not a deleted one when ignoreDelete)
        public GroupMessage GetGroupMessageByAlbumGlobalID(long globalId, bool ignoreDelete = false)
        {
            // The subquery picks one album media id (LIMIT 1) for the image's global id and
            // matches it against the message's unique id. The @deleted parameter is passed even
            // when ignoreDelete leaves it out of the SQL.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_UNIQUE_ID + " = (SELECT " + DBSchema.ALBUM_MEDIA_ID + " FROM " + DBSchema.ALBUM_MEDIA_TABLE_NAME + " WHERE "
                + DBSchema.ALBUM_MEDIA_GLOBAL_ID + " = @global_id LIMIT 1)" + (ignoreDelete ? " AND " + DBSchema.GROUP_MESSAGE_TYPE + " != @deleted;" : ";"),
                "@global_id", globalId, "@deleted", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE).FirstOrDefault();
        }

        public GroupMessage GetGroupMessageByID(long id)
        {
            return GetGroupMessagesWhere(DBSchema.COMMON_ID + " = @id;", "@id", id).FirstOrDefault();
        }

        public GroupMessage GetGroupMessageByGlobalID(long globalId)
        {
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GLOBAL_ID + " = @global_id;", "@global_id", globalId).FirstOrDefault();
        }

        // the time after which a read group message burns
        public void SetGroupMessageReadToDeleteMillisecond(long id, long sec)
        {
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_READ_TO_DELETE_MILLISEC + " = @sec WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@sec", sec, "@id", id);
        }

        // the group's newest shown message, on the native store
        public GroupMessage GetLastGroupMessageV2(long groupId)
        {
            // Uses positional "?" placeholders because this query goes to the native store, not to
            // the SQLite helpers. Messages with the same server time are ordered by TR time, so
            // the result is the same on every call.
            string sql = "SELECT * FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = ? AND " + DBSchema.GROUP_MESSAGE_SHOW
                + " = 1 ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " DESC, " + DBSchema.GROUP_MESSAGE_TR_TIME + " DESC LIMIT 1;";
            // The single Value must line up with the single placeholder; a group id that is a long
            // goes in as Value.Integer.
            QueryResult result = GetDBInstance().Query(sql, new Value[] { new Value.Integer(groupId) });
            // An empty result gives null. Otherwise the first row is turned into a column-to-value
            // map and read by GetGroupMessageFromDictionary.
            return result.rows.Length == 0 ? null : GetGroupMessageFromDictionary(RowToDictionary(result.columns, result.rows[0]));
        }

        public GroupMessage GetLastUnreadGroupMessage(GroupInfo groupInfo)
        {
            // The newest message from another account still at read count 0. The account compared
            // is the one CommonUtil.GetMyUserName returns for this group, so it is looked up per
            // group rather than passed in.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_OWNER + " != @account AND "
                + DBSchema.GROUP_MESSAGE_READ_COUNT + " = 0 ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " DESC LIMIT 1;",
                "@group_id", groupInfo.ID, "@account", CommonUtil.GetMyUserName(groupInfo.ID)).FirstOrDefault();
        }

        private GroupMessage GetFirstUnreadGroupMessage(GroupInfo groupInfo)
        {
            // The same filter as GetLastUnreadGroupMessage, sorted ascending, so it returns the
            // oldest unread message instead of the newest.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_OWNER + " != @account AND "
                + DBSchema.GROUP_MESSAGE_READ_COUNT + " = 0 ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " ASC LIMIT 1;",
                "@group_id", groupInfo.ID, "@account", CommonUtil.GetMyUserName(groupInfo.ID)).FirstOrDefault();
        }

        // the group's messages whose sending failed
        private List<BaseMessage> GetSendFailGroupMessages(long groupId)
        {
            // Oldest first by TR time, so messages can be resent in the order they were created.
            // Cast turns each GroupMessage into a BaseMessage and does not copy it.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_STATUS + " = @status ORDER BY "
                + DBSchema.GROUP_MESSAGE_TR_TIME + " ASC;", "@group_id", groupId, "@status", NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL).Cast<BaseMessage>().ToList();
        }

        // the groups whose read receipts are not sent
        public List<long> GetNoReadGroupList()
        {
            // Only ids are read; the no-read column is set by UpdateGroupNoRead.
            return QuerySql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.GROUP_INFO_TABLE_NAME + " WHERE " + DBSchema.GROUP_INFO_NO_READ + " = 1;",
                reader => Convert.ToInt64(reader[DBSchema.COMMON_ID]));
        }

        public void DeleteGroupAllPinMessages(long groupId)
        {
            // Only pin-type rows of the group are deleted; the group's other messages are kept.
            ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_TYPE + " = @type;", "@group_id", groupId, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN);
        }

        public void DeleteGroupMessagesBeforePeriod(long groupId, long time)
        {
            // The comparison is strict, so a message whose server time equals time is kept. For
            // example, with time 1000 a message at 999 is deleted and one at 1000 stays.
            ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_SERVER_TIME + " < @time;", "@group_id", groupId, "@time", time);
        }

        /// <summary>
        /// Who read the group's messages, and up to when (account -> read time); only those who read up to readTime or later.
        /// </summary>
        public Dictionary<string, long> GetGroupRead(long groupId, long readTime = 0)
        {
            Dictionary<string, long> map = new Dictionary<string, long>();
            // The default readTime of 0 keeps every account with a read time of 0 or more.
            foreach (var item in QuerySql("SELECT * FROM " + DBSchema.GROUP_READ_TABLE_NAME + " WHERE " + DBSchema.GROUP_READ_ID + " = @group_id AND "
                + DBSchema.GROUP_READ_TIME + " >= @read_time;",
                reader => (reader[DBSchema.GROUP_READ_ACCOUNT].ToString(), Convert.ToInt64(reader[DBSchema.GROUP_READ_TIME])),
                "@group_id", groupId, "@read_time", readTime))
            {
                // If the same account appeared twice, the row read last would win.
                map[item.Item1] = item.Item2;
            }
            return map;
        }

        public bool SaveGroupReadV2(long groupId, string account, long readTime)
        {
            try
            {
                // REPLACE writes the time unconditionally. Unlike SaveGroupRead, which first
                // checks for a newer kept time, this can store an older time over a newer one.
                string sql = "REPLACE INTO " + DBSchema.GROUP_READ_TABLE_NAME + " (" + DBSchema.GROUP_READ_ID + ", " + DBSchema.GROUP_READ_ACCOUNT + ", "
                    + DBSchema.GROUP_READ_TIME + ") VALUES (?, ?, ?);";
                // The order is group id, account, read time, matching the three placeholders and
                // the column list above.
                Value[] args = { new Value.Integer(groupId), new Value.Text(account), new Value.Integer(readTime) };
                GetDBInstance().Execute(sql, args);
                return true;
            }
            catch (Exception e)
            {
                // Any exception from the store is logged with its message and reported as false,
                // not rethrown.
                LogUtil.GetInstance().Debug(typeof(DBManager), "SaveGroupReadV2: " + e.Message);
                return false;
            }
        }

        // messages deleted by their senders: shown as deleted from now on
        public void SaveDeleteNotifications(List<JsonObject> deletedList, ChatRoom chatRoom)
        {
            foreach (JsonObject deleted in deletedList)
            {
                long globalId = CommonUtil.GetLongFromJson(deleted, Mqtt.MessageKeyConstant.GLOBAL_ID, 0);
                // Works on the one-to-one message table, matched by chat room id and global id.
                // The text is emptied and the type set to deleted, while the show flag is left as
                // it is.
                ExecuteSql("UPDATE " + DBSchema.MESSAGE_TABLE_NAME + " SET " + DBSchema.MESSAGE_TYPE + " = @type, " + DBSchema.MESSAGE_MSG + " = '' WHERE "
                    + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND " + DBSchema.MESSAGE_GLOBAL_ID + " = @global_id;",
                    "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, "@chat_room_id", chatRoom.ID, "@global_id", globalId);
            }
        }

        public void SaveGroupDeleteNotifications(List<JsonObject> deletedList, GroupInfo groupInfo, string myUserName)
        {
            foreach (JsonObject deleted in deletedList)
            {
                long globalId = CommonUtil.GetLongFromJson(deleted, Mqtt.MessageKeyConstant.GLOBAL_ID, 0);
                // The group counterpart of SaveDeleteNotifications: the group message with this
                // global id gets the deleted type and an empty text.
                ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_TYPE + " = @type, " + DBSchema.GROUP_MESSAGE_MSG + " = '' WHERE "
                    + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_GLOBAL_ID + " = @global_id;",
                    "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, "@group_id", groupInfo.ID, "@global_id", globalId);
            }
        }

        public void UpdateGroupAnnounceContentAndType(long id, string content, int msgType)
        {
            // Text and type change together, so a changed announcement never shows its new text
            // under the old type, or the other way round.
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_MSG + " = @msg, " + DBSchema.GROUP_MESSAGE_TYPE + " = @type WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@msg", content, "@type", msgType, "@id", id);
        }

        public void UpdateGroupAnnounceMsgTypeById(long id, int msgType)
        {
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_TYPE + " = @type WHERE " + DBSchema.COMMON_ID + " = @id;", "@type", msgType, "@id", id);
        }

        public void UpdateGroupPhotoKey(long groupID, string photoKey)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_PHOTO_KEY + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", photoKey ?? "", "@id", groupID);
        }

        public void UpdateGroupMute(long groupId, bool mute)
        {
            // Bools are stored as 1 or 0, matching GetGroupInfoFromDictionary, which reads only 1
            // as true.
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MUTE + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", mute ? 1 : 0, "@id", groupId);
        }

        public void UpdateGroupFavorite(long groupId, bool favorite)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_FAVORITE + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", favorite ? 1 : 0, "@id", groupId);
        }

        public void UpdateGroupIsOfficial(long groupId, int isOfficial)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_OFFICIAL_GROUP + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", isOfficial, "@id", groupId);
        }

        /// <summary>
        /// Shows the group in the chat list again or takes it out of it ("delete chat"), in the cache too; returns the time it was done.
        /// </summary>
        public long UpdateGroupShow(long groupId, bool show)
        {
            // One time value goes to both the database and the return value, so the caller can
            // keep exactly the last show time that GetHaveMessageGroupList compares against.
            long time = TimeUtil.GetCurrentMilliseconds();
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_SHOW + " = @show, " + DBSchema.GROUP_INFO_LAST_SHOW_TIME + " = @time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@show", show ? 1 : 0, "@time", time, "@id", groupId);
            // The cache gets the same show flag, so lists built from cached instances agree with
            // the row without being reloaded.
            DataManager.GetInstance().SetGroupDetail(groupId, GroupDetail.UpdateShowInChatlist, show);
            return time;
        }

        /// <summary>
        /// Keeps when account read the group's messages up to; false when an equal or later read time is kept already.
        /// </summary>
        public bool SaveGroupRead(long groupId, string account, long readTime)
        {
            // Reads the one kept time for this group and account, if any.
            object kept = ScalarSql("SELECT " + DBSchema.GROUP_READ_TIME + " FROM " + DBSchema.GROUP_READ_TABLE_NAME + " WHERE " + DBSchema.GROUP_READ_ID + " = @group_id AND "
                + DBSchema.GROUP_READ_ACCOUNT + " = @account;", "@group_id", groupId, "@account", account);
            // An equal time also counts as already kept. For example, with 100 kept, readTime 100
            // returns false, while 150 goes on and replaces it.
            if (kept != null && Convert.ToInt64(kept) >= readTime)
            {
                return false;
            }
            // Returns true when the REPLACE reports a written row.
            return ExecuteSql("REPLACE INTO " + DBSchema.GROUP_READ_TABLE_NAME + " (" + DBSchema.GROUP_READ_ID + ", " + DBSchema.GROUP_READ_ACCOUNT + ", "
                + DBSchema.GROUP_READ_TIME + ") VALUES (@group_id, @account, @read_time);", "@group_id", groupId, "@account", account, "@read_time", readTime) > 0;
        }

        // how long the messages this user sends the group last (msg_delete_millisecond)
        public bool SetGroupMsgDeleteTime(long id, long time)
        {
            // True only when the helper reports a changed row; an id with no group row gives
            // false.
            return ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MSG_DELETE_MILLISECOND + " = @time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@time", time, "@id", id) > 0;
        }

        // when this user was invited to (joined) the group
        public void UpdateGroupReceiveInviteTime(long id, long inviteTime)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_RECEIVE_INVITE_TIME + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", inviteTime, "@id", id);
        }

        // when the group's message topic was last subscribed
        public void UpdateGroupSubTopicTime(long id, long subTopicTime)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_SUB_TOPIC_TIME + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", subTopicTime, "@id", id);
        }

        // a group this user was newly invited to (marked in the contact list until seen)
        public void UpdateGroupNewInvite(long id, bool newInvite)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_NEW_INVITE + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", newInvite ? 1 : 0, "@id", id);
        }

        public void ResetNewInvite()
        {
            // Has no WHERE clause, so the new-invite flag is cleared on every group at once.
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_NEW_INVITE + " = 0;");
        }

        // how long the group's messages last (its send due date)
        public void UpdateGroupSendDueDate(long groupId, long sendDueDate)
        {
            // Stored as given; no check is made on the value here.
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_SEND_DUE_DATE + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", sendDueDate, "@id", groupId);
        }

        public void UpdateGroupDisbandTime(long groupId, long disbandTime)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_DISBAND_TIMESTAMP + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", disbandTime, "@id", groupId);
        }

        public void UpdateGroupSpeakingFrequency(long groupId, long speakingFrequency)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_SPEAKING_FREQUENCY + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", speakingFrequency, "@id", groupId);
        }

        public void UpdateGroupBanExpireTime(long groupId, long banExpiredTime)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_BAN_EXPIRE_TIME + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", banExpiredTime, "@id", groupId);
        }

        public void UpdateGroupSwitchChat(long groupId, bool switchChat)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_SWITCH_CHAT + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", switchChat ? 1 : 0, "@id", groupId);
        }

        // noRead 1: read receipts are not sent to this group
        public bool UpdateGroupNoRead(long groupId, int no_read)
        {
            // Returns true only when the group row exists and was updated; GetNoReadGroupList then
            // lists groups where this value is 1.
            return ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_NO_READ + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", no_read, "@id", groupId) > 0;
        }

        // what the members may do in the group (the admin level bits)
        public void UpdateGroupAdminLevel(long groupId, long adminLevel)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MEMBER_ADMIN_LEVEL + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", adminLevel, "@id", groupId);
        }

        public void UpdateGroupFunctionControl(long groupId, long chatroomGunctionControl)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_CHATROOM_FUNCTION_CONTROL + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", chatroomGunctionControl, "@id", groupId);
        }

        // the server's key of the group's wallpaper
        public void UpdateGroupBackgroundKey(long groupId, string backgroundImg)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_BACKGROUND_KEY + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", backgroundImg ?? "", "@id", groupId);
        }

        // the statement UpdateGroupData runs to keep the group's member count
        public string UpdateGroupMemberCount(long groupId, int memberCoount)
        {
            // Builds SQL text instead of running it. The values are a long and an int put straight
            // into the text, so they need no quoting. For example, group 42 with 5 members gives
            // "UPDATE … SET member_count = 5 WHERE id = 42;". The trailing semicolon is what
            // UpdateGroupDataV2 splits a batch on.
            return GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MEMBER_COUNT + " = " + memberCoount + " WHERE " + DBSchema.COMMON_ID + " = " + groupId + ";";
        }

        // the statement UpdateGroupData runs to keep this user's relation to the group (joining, 1, keeps when: its confirm date)
        public string UpdateGroupRelation(long groupId, int relation)
        {
            // The extra condition that the relation differs means an unchanged relation matches no
            // row. So a second call with relation 1 does not refresh the confirm date; that date
            // is set only when the relation first becomes 1.
            return GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_RELATION + " = " + relation
                + (relation == 1 ? ", " + DBSchema.GROUP_INFO_CONFIRM_DATE + " = " + TimeUtil.GetCurrentMilliseconds() : "")
                + " WHERE " + DBSchema.COMMON_ID + " = " + groupId + " AND " + DBSchema.GROUP_INFO_RELATION + " != " + relation + ";";
        }

        // warns of sensitive words in the group
        public void UpdateGroupIllegalAlert(long groupId, int illegal_alert)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_ILLEGAL_ALERT + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", illegal_alert, "@id", groupId);
        }

        // the main group of a sub group
        public void UpdateGroupMainChatroomId(long groupId, long mainChatroomId)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_MAIN_CHATROOM_ID + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", mainChatroomId, "@id", groupId);
        }

        public void UpdateGroupIsPrivate(long groupId, int isPrivate)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_IS_PRIVATE + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", isPrivate, "@id", groupId);
        }

        // this user was mentioned in the group (and has not looked yet)
        public void UpdateGroupIsMentioned(long groupId, int isMentioned)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_IS_MENTIONED + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", isMentioned, "@id", groupId);
        }

        // from DBManager.GroupFieldUpdatesOtherVersion, as it stood
        public void UpdateGroupData(String sqlCom)
        {
            // The ConstantUtil flag sends the whole batch to the native-store version, and the
            // SQLite path below is skipped.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateGroupDataV2(sqlCom);
                return;
            }
            // The batch text is run as a single command text through ExecuteNonQuery.
            SQLiteConnection conn = CreateConnection(true);
            try
            {
                // isBusy stays true while the statement runs, and the finally block clears it
                // whether or not the statement failed.
                isBusy = true;
                SQLiteCommand sqLiteCommand = new SQLiteCommand(conn);
                sqLiteCommand.CommandText = sqlCom;
                sqLiteCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // Failures are only logged, with the stack trace, so the caller is not told that
                // nothing was written.
                LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void UpdateGroupDataV2(String sqlCom)
        {
            // dbLock keeps two batches from interleaving on the native store.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var queryParams = new Value[]
                {
                };
                    var db = GetDBInstance();
                    // Every statement of the batch runs inside this one transaction, which is
                    // committed only after the last statement succeeds.
                    db.BeginTransaction();
                    // The batch is cut at each ';', and empty pieces such as the one after the
                    // final semicolon are dropped. This fits the statements from
                    // UpdateGroupMemberCount and UpdateGroupRelation, which contain only numbers
                    // and end in ';'.
                    List<String> arrayChoice = new List<String>();
                    //分割字符串成数组
                    arrayChoice.AddRange(sqlCom.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    foreach (String curran in arrayChoice)
                    {
                        // Each piece runs with the same empty parameter array, because those
                        // statements carry their values inline.
                        db.Execute(curran, queryParams);
                    }
                    // Reached only when no statement threw; the commit is skipped on any error.
                    db.CommitTransaction();
                }
                catch (Exception e)
                {
                    // The error is logged with its message and not rethrown, so a failed batch
                    // looks the same to the caller as a successful one.
                    LogUtil.GetInstance().Debug(GetType(), "UpdateGroupDataV2 error: " + e.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void UpdateGroupTitle(long chat_room_id, string groupName)
        {
            // A null name is stored as "", which GetGroupList(hasName: true) then filters out.
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_GROUP_NAME + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", groupName ?? "", "@id", chat_room_id);
        }

        // the name this user goes by in an anonymous group; the group's introduction and classification
        public void UpdateAnonymousName(long chat_room_id, string anonymousName)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_ANONYMOUS_NAME + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", anonymousName ?? "", "@id", chat_room_id);
        }

        public void UpdateAnonymousIntroduction(long chat_room_id, string anonymousIntroduction)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_INTRODUCTION + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", anonymousIntroduction ?? "", "@id", chat_room_id);
        }

        public void UpdateAnonymousClassification(long chat_room_id, int classification)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_CLASSIFICATION + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", classification, "@id", chat_room_id);
        }

        /// <summary>
        /// The group this user already has with just these members (account names, comma-separated): a temporary one (it has a
        /// disband time) or not; 0 when there is none.
        /// </summary>
        public long GetFirstJointGroup(int memberCount, string memberList, bool temporaryGroup)
        {
            // The wanted accounts come from splitting memberList on commas, and duplicates
            // collapse in the set.
            HashSet<string> members = new HashSet<string>(memberList.Split(','));
            // Only groups on the chosen side of the disband test are read: a disband time above 0
            // for temporary groups, exactly 0 otherwise. Sorting by id makes the lowest matching
            // id win.
            foreach ((long id, string list) in QuerySql("SELECT " + DBSchema.COMMON_ID + ", " + DBSchema.GROUP_INFO_MEMBER_LIST + " FROM " + DBSchema.GROUP_INFO_TABLE_NAME
                + " WHERE " + DBSchema.GROUP_INFO_DISBAND_TIMESTAMP + (temporaryGroup ? " > 0" : " = 0") + " ORDER BY " + DBSchema.COMMON_ID + ";",
                reader => (Convert.ToInt64(reader[DBSchema.COMMON_ID]), reader[DBSchema.GROUP_INFO_MEMBER_LIST].ToString())))
            {
                try
                {
                    // Collects the accounts of one stored group from its JSON member list.
                    HashSet<string> accounts = new HashSet<string>();
                    // Each member must be a JSON object carrying the contact account key. A list
                    // that is not an array makes the foreach throw, and the catch below skips that
                    // group.
                    foreach (JsonNode member in JsonNode.Parse(list) as JsonArray)
                    {
                        accounts.Add(CommonUtil.GetStringFromJson(member as JsonObject, DataManager.FLAG_CONTACT_ACCOUNT));
                    }
                    // The group must have exactly one account more than memberCount and contain
                    // every wanted account. For example, memberCount 2 and "a,b" match a group
                    // with accounts {a, b, c}, but not {a, b} or {a, b, c, d}.
                    if (accounts.Count == memberCount + 1 && members.IsSubsetOf(accounts))
                    {
                        return id;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "GetFirstJointGroup: " + e.Message);
                }
            }
            // 0 means no group matched, including when every row failed to parse.
            return 0;
        }

        // the id of the group key messages to the group are encoded with, and how they are encoded
        public void UpdateGroupHashId(long group_id, long hash_id)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_HASH_ID + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", hash_id, "@id", group_id);
        }

        public void UpdateGroupEncryptMode(long group_id, string encryptMode)
        {
            ExecuteSql(GROUP_INFO_UPDATE_SQL + DBSchema.GROUP_INFO_ENCRYPT_MODE + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", encryptMode ?? "", "@id", group_id);
        }

        // from DBManager.RoomSettingsBlockedOtherVersion, as it stood
        public void UpdateAnonymousRoomSetting(long roomId, string photoKey, string groupName, string introduction, int classification = 0)
        {
            // V2 데이터베이스 적용
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                // The flag moves the whole update to the V2 method, and the SQLite path below is
                // not run.
                UpdateAnonymousRoomSettingV2(roomId, photoKey, groupName, introduction, classification);
                return;
            }

            bool result = false;

            lock (dbLock)
            {
                try
                {
                    isBusy = true;

                    SQLiteConnection conn = CreateConnection(true);

                    // Targets the room-info table through SQLGenerator's statically imported
                    // constants, not the group-info table used elsewhere in this class.
                    string query = SQLGenerator.DBUPDATE + CHATINFO + SET;
                    string setQuery = NAME + " = @nameValue";
                    setQuery += COMMA + INTRODUCTION + " = @introductionValue";
                    setQuery += COMMA + CLASSIFICATION + " = @classificationValue";

                    // The avatar key column joins the SET list only for a non-empty photoKey, so
                    // passing "" updates name, introduction and classification while leaving the
                    // stored avatar key alone.
                    if (photoKey != "")
                    {
                        setQuery += COMMA + AVATARKEY + " = @photoKeyValue";
                    }

                    query += setQuery;
                    // The room is matched by chatroom id via the @roomIdValue parameter.
                    query += WHERE + CHATROOM_ID + " = @roomIdValue";

                    // The using block disposes the command after it runs.
                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("@roomIdValue", roomId);
                        cmd.Parameters.AddWithValue("@nameValue", groupName);
                        cmd.Parameters.AddWithValue("@introductionValue", introduction);
                        cmd.Parameters.AddWithValue("@classificationValue", classification);

                        // The photo-key parameter is added only when the SQL contains its
                        // placeholder, matching the test above.
                        if (photoKey != "")
                        {
                            cmd.Parameters.AddWithValue("@photoKeyValue", photoKey);
                        }

                        // A positive affected-row count sets the local result.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void UpdateAnonymousRoomSettingV2(long roomId, string photoKey, string groupName, string introduction, int classification = 0)
        {
            try
            {
                isBusy = true;

                // Positional placeholders: name, introduction, classification, then the avatar key
                // only when photoKey is not "", and the room id last.
                string query = "UPDATE " + CHATINFO + " SET " + NAME + " = ?, "
                    + INTRODUCTION + " = ?, "
                    + CLASSIFICATION + " = ?"
                    + (photoKey == "" ? "" : ", " + AVATARKEY + " = ?")
                    + " WHERE " + CHATROOM_ID + " = ?";

                Value[] queryParams;
                // Each array must follow the placeholder order above exactly, since values are
                // bound by position. Putting the room id anywhere but last would bind it to the
                // wrong column.
                if(photoKey == "")
                {
                    queryParams = new Value[]
                    {
                        new Value.Text(groupName),
                        new Value.Text(introduction),
                        new Value.Integer(classification),
                        new Value.Integer(roomId)
                    };
                }
                else
                {
                    queryParams = new Value[]
                    {
                        new Value.Text(groupName),
                        new Value.Text(introduction),
                        new Value.Integer(classification),
                        new Value.Text(photoKey),
                        new Value.Integer(roomId)
                    };
                }

                // Runs outside dbLock and without a transaction, unlike UpdateGroupDataV2.
                TalleraDb db = GetDBInstance();
                db.Execute(query, queryParams);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        // from DBManager.EnterpriseMembersOtherVersion, as it stood
        /// <summary>
        /// 마지막 메시지 정보 갱신<br />
        /// 챗팅 메세지 삭제시 호출
        /// </summary>
        /// <param name="groupID"></param>
        public void ResetGroupLastMessage(long groupID)
        {
            // Looks up the message that should now be the group's last one.
            GroupMessage last_message = GetLastGroupMessage(groupID);

            // With no message left, the group goes back to the "no message" state used by
            // CreateNewGroup and DeleteChatRoom.
            if (last_message == null)
            {
                // Passing -1 as time keeps the stored last update time, since
                // UpdateGroupLastMessageID adds that column only for a positive time.
                UpdateGroupLastMessageID(groupID, -1, -1);
                // The cache is cleared along with the database, so the chat list stops showing a
                // message that no longer exists.
                DataManager.GetInstance().SetGroupLastMessage(groupID, null);
                // The cached GroupInfo is changed in place, so every list holding that instance
                // sees the new last message id.
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupID);
                groupInfo.LastMsgID = -1;
            }
            else
            {
                // Both the database and, below, the cache move to the remaining message; the
                // group's last update time becomes that message's server time.
                UpdateGroupLastMessageID(groupID, last_message.ID, last_message.ServerTime);
                DataManager.GetInstance().SetGroupLastMessage(groupID, last_message);

                // Same in-place update of the cached instance as in the empty branch.
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupID);
                groupInfo.LastMsgID = last_message.ID;
            }
        }

        // of the groups (id -> the server's member list time) those whose kept member list time differs, so
        // GetMessageManager.UpdateLocalGroupMemberData fetches their members and keeps the time (UpdateGroupMemberModifyTime)
        public Dictionary<long, long> CheckGroupMemberUpdate(Dictionary<long, long> groupInfo)
        {
            // Only groups that need a member refresh are put in this result.
            Dictionary<long, long> groups = new Dictionary<long, long>();
            foreach (var info in groupInfo)
            {
                // A group missing from the table also gives a null scalar, so only kept groups
                // whose time differs are returned. For example, with {5: 200} and a stored time of
                // 150, the result is {5: 200}; with 200 stored it is empty.
                if (ScalarSql("SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.GROUP_INFO_TABLE_NAME + " WHERE " + DBSchema.COMMON_ID + " = @id AND "
                    + DBSchema.GROUP_INFO_MEMBER_MODIFY_TIME + " != @time;", "@id", info.Key, "@time", info.Value) != null)
                {
                    groups.Add(info.Key, info.Value);
                }
            }
            // The values are the server times passed in, ready to be written back with
            // UpdateGroupMemberModifyTime once the members are fetched.
            return groups;
        }
    }
}
