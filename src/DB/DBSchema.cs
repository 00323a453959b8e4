/*
 * Holds the table and column names of the local SQLite database as string constants, grouped under
 * one comment per table, plus one method that turns the announce constants into a CREATE TABLE
 * statement. The constants carry no logic: their values are the exact identifiers that SQL text
 * must contain. Changing a value only changes the SQL built afterwards, while tables already on
 * disk keep the names they were created with. Many tables reuse the same column strings, such as
 * status, show, global_id and server_time, so a name's meaning comes from the table it is paired
 * with.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LorraRex.DB
{
    internal partial class DBSchema
    {
        /// <summary>
        /// Primary key column name. In the announce table it becomes INTEGER PRIMARY KEY
        /// AUTOINCREMENT, so SQLite gives each new row an id larger than any it has handed out
        /// before, and the ids of deleted rows are not reused.
        /// </summary>
        public const String COMMON_ID = "id";

        // temp_message table columns
        public const String TEMP_MESSAGE_TABLE_NAME = "temp_message";
        /// <summary>
        /// Unlike most blocks below, the temp_message columns embed the table name in their values,
        /// so none of these four collides with a same-named column of another table in a join.
        /// </summary>
        public const String TEMP_MESSAGE_TOPIC = "temp_message_topic";
        public const String TEMP_MESSAGE_MESSAGE = "temp_message_message";
        public const String TEMP_MESSAGE_CHATROOM_TOPIC = "temp_message_chatroom_topic";
        public const String TEMP_MESSAGE_SERVER_TIME = "temp_message_server_time";

        // setting table columns
        public const String SETTING_TABLE_NAME = "setting";
        /// <summary>
        /// A second table name beside setting. SETTING_KEY and SETTING_VALUE carry no table prefix,
        /// so the same two column strings fit statements against either table.
        /// </summary>
        public const String SETTING_TABLE_NAME_NEW = "setting_new";
        public const String SETTING_KEY = "setting_key";
        public const String SETTING_VALUE = "setting_value";

        // contact table columns
        public const String CONTACT_TABLE_NAME = "contact";
        /// <summary>
        /// Contact columns are bare names, and several of them (favorite, mute, status, photo_key,
        /// no_read, confirm_date, illegal_alert) also appear in group_info. A query joining contact
        /// and group_info must qualify these with the table name, or SQLite rejects them as
        /// ambiguous.
        /// </summary>
        public const String CONTACT_ACCOUNT_NAME = "account_name";
        public const String CONTACT_DISPLAY_NAME = "display_name";
        public const String CONTACT_EMAIL = "email";
        public const String CONTACT_FAVORITE = "favorite";
        public const String CONTACT_FRIEND = "friend";
        public const String CONTACT_PUB_KEY = "pub_key";
        public const String CONTACT_PRI_KEY = "pri_key";
        public const String CONTACT_MUTE = "mute";
        public const String CONTACT_KEY_SERIAL = "key_serial";
        /// <summary>
        /// The constant and its value differ in wording here and in a few other places:
        /// CONTACT_PKEY_CREATE_DATE is default_key_create_date and CONTACT_IS_DELETE is is_deleted.
        /// When tracing a column found in the database back to code, search by the string value,
        /// not the constant name.
        /// </summary>
        public const String CONTACT_EDIT_NAME = "edit_display_name";
        public const String CONTACT_PHOTO_KEY = "photo_key";
        public const String CONTACT_ENCODE_HASH_ID = "encode_hash_id";
        public const String CONTACT_NO_READ = "no_read";
        public const String CONTACT_NEW_FRIEND = "new_friend";
        public const String CONTACT_CONFIRM_DATE = "confirm_date";
        public const String CONTACT_HAVE_KEY = "have_key";
        public const String CONTACT_PKEY_CREATE_DATE = "default_key_create_date";
        public const String CONTACT_STATUS = "status";

        public const String CONTACT_BLOCK = "block";
        /// <summary>
        /// The read_to_delete_millisecond string is used unchanged by contact, message, group_info,
        /// group_message and BroadcastMessage. msg_delete_millisecond is shared by contact and
        /// group_info.
        /// </summary>
        public const String CONTACT_READ_TO_DELETE_MILLISEC = "read_to_delete_millisecond";
        public const String CONTACT_STATUS_MESSAGE = "status_message";
        public const String CONTACT_USER_ID = "user_id";

        public const String CONTACT_TEXT_BUBBLE_COLOR = "text_bubble_color";
        public const String CONTACT_IS_DELETE = "is_deleted";
        public const String CONTACT_REMARK = "remark";
        public const String CONTACT_OFFICIAL = "official";
        public const String CONTACT_MSG_DELETE_MILLISECOND = "msg_delete_millisecond";
        public const String CONTACT_ILLEGAL_ALERT = "illegal_alert";
        public const String CONTACT_CUSTOM_ID = "custom_id";

        /// <summary>
        /// pq_key_version is also the value of PQ_KEY_VERSION in ContactPQKey. Editing one value
        /// without the other leaves the two tables with different column names for it.
        /// </summary>
        public const String CONTACT_PQ_VERSION = "pq_version";
        public const String CONTACT_PQ_KEY_VERSION = "pq_key_version";

        // chatroom table columns
        public const String CHATROOM_TABLE_NAME = "chatroom";
        /// <summary>
        /// These chatroom values are identical to group_info's for last_update_time, input_text,
        /// last_msg_id, type, background_file_name, draft_server_time and show. A statement that
        /// differs only in table name runs against both tables, as long as it uses no column
        /// outside that shared set.
        /// </summary>
        public const String CHATROOM_LAST_UPDATE_TIME = "last_update_time";
        public const String CHATROOM_INPUT_TEXT = "input_text";
        public const String CHATROOM_LAST_MESSAGE_ID = "last_msg_id";
        public const String CHATROOM_CONTACT_ID = "contact_id";
        public const String CHATROOM_TYPE = "type";
        public const String CHATROOM_BACKGROUND_FILE_NAME = "background_file_name";

        public const String CHATROOM_DRAFT_TIME = "draft_server_time";
        public const String CHATROOM_SHOW = "show";

        // message table columns
        public const String MESSAGE_TABLE_NAME = "message";
        /// <summary>
        /// The message table's column set recurs in group_message, which swaps chat_room_id for
        /// group_id and adds received_member and read_member, and again in BroadcastMessage. No
        /// constant is shared between blocks, so a new column needs its own constant in each table
        /// that should carry it.
        /// </summary>
        public const String MESSAGE_STATUS = "status";
        public const String MESSAGE_READ_COUNT = "read_count";
        public const String MESSAGE_OWNER = "owner";
        public const String MESSAGE_RECEIVER = "receiver";
        public const String MESSAGE_MSG = "msg";
        public const String MESSAGE_CHAT_ROOM_ID = "chat_room_id";
        public const String MESSAGE_TIME = "time";
        public const String MESSAGE_TYPE = "msg_type";
        public const String MESSAGE_DUEDATE = "duedate";
        public const String MESSAGE_SHOW = "show";
        public const String MESSAGE_TR_ID = "tr_id";
        public const String MESSAGE_TR_TIME = "tr_time";
        public const String MESSAGE_HASH_TYPE = "hash_type";
        public const String MESSAGE_HASH_CONTENT_KEY = "hash_content_key";
        public const String MESSAGE_HASH_ID = "hash_id";
        public const String MESSAGE_FROM_DEVICE = "from_device";
        public const String MESSAGE_SEND_TIME = "send_time";
        public const String MESSAGE_EDIT = "edit";
        public const String MESSAGE_GLOBAL_ID = "global_id";
        public const String MESSAGE_SERVER_TIME = "server_time";
        public const String MESSAGE_FROM_UUID = "from_uuid";

        public const String MESSAGE_READ_TO_DELETE_MILLISEC = "read_to_delete_millisecond";
        public const String MESSAGE_BURN_TIME = "burn_time";
        public const String MESSAGE_FEEDBACK_RECORD = "feedback_record";

        /// <summary>
        /// unique_id, topic_sequence_id and is_checked_keyword also appear in group_message.
        /// AlbumMedia repeats unique_id and topic_sequence_id but not is_checked_keyword.
        /// </summary>
        public const String MESSAGE_UNIQUE_ID = "unique_id";
        public const String MESSAGE_TOPIC_SEQUENCE_ID = "topic_sequence_id";
        public const String MESSAGE_IS_CHECKED_KEYWORD = "is_checked_keyword";



        // group_info table columns
        public const String GROUP_INFO_TABLE_NAME = "group_info";
        /// <summary>
        /// group_info declares 46 column constants besides its table name, the most of any table in
        /// this class. Its bare names overlap with both contact and chatroom, as listed in those
        /// blocks.
        /// </summary>
        public const String GROUP_INFO_MEMBER_LIST = "member_list";
        public const String GROUP_INFO_GROUP_NAME = "group_name";
        public const String GROUP_INFO_LAST_UPDATE_TIME = "last_update_time";
        public const String GROUP_INFO_INPUT_TEXT = "input_text";
        public const String GROUP_INFO_LAST_MESSAGE_ID = "last_msg_id";
        public const String GROUP_INFO_FAVORITE = "favorite";
        public const String GROUP_INFO_LAST_ANNOUNCE = "last_announce_id";
        public const String GROUP_INFO_MUTE = "mute";
        public const String GROUP_INFO_STATUS = "status";
        public const String GROUP_INFO_INVITER = "inviter";
        public const String GROUP_INFO_PHOTO_KEY = "photo_key";
        public const String GROUP_INFO_HASH_ID = "hash_id";
        public const String GROUP_INFO_NO_READ = "no_read";
        public const String GROUP_INFO_RECEIVE_INVITE_TIME = "receive_invite_time";
        public const String GROUP_INFO_SUB_TOPIC_TIME = "sub_topic_time";
        public const String GROUP_INFO_NEW_INVITE = "new_invite";
        public const String GROUP_INFO_CHECK_INSTANT_MESSAGE = "check_instant_message";
        public const String GROUP_INFO_CONFIRM_DATE = "confirm_date";
        public const String GROUP_INFO_SEND_DUE_DATE = "send_due_date";
        public const String GROUP_INFO_READ_TO_DELETE_MILLISEC = "read_to_delete_millisecond";
        public const String GROUP_INFO_BOT_IDS = "bot_ids";
        public const String GROUP_INFO_MEMBER_ADMIN_LEVEL = "member_admin_level";
        public const String GROUP_INFO_BACKGROUND_KEY = "background_key";
        public const String GROUP_INFO_CHATROOM_FUNCTION_CONTROL = "chatroom_function_control";

        public const String GROUP_INFO_MEMBER_MODIFY_TIME = "member_modify_time";
        public const String GROUP_INFO_MEMBER_COUNT = "member_count";

        public const String GROUP_INFO_RELATION = "relation";
        public const String GROUP_INFO_TYPE = "type";
        public const String GROUP_INFO_ANONYMOUS_NAME = "anonymous_name";
        public const String GROUP_INFO_INTRODUCTION = "introduction";
        public const String GROUP_INFO_CLASSIFICATION = "classification";
        public const String GROUP_INFO_BACKGROUND_FILE_NAME = "background_file_name";

        public const String GROUP_INFO_DRAFT_TIME = "draft_server_time";
        public const String GROUP_INFO_OFFICIAL_GROUP = "official_group";

        public const String GROUP_INFO_MSG_DELETE_MILLISECOND = "msg_delete_millisecond";
        public const String GROUP_INFO_SPEAKING_FREQUENCY = "speaking_frequency";
        /// <summary>
        /// The constant says EXPIRE, but the stored column is ban_expired_time. Hand-written SQL
        /// must use the value.
        /// </summary>
        public const String GROUP_INFO_BAN_EXPIRE_TIME = "ban_expired_time";
        public const String GROUP_INFO_LAST_SEND_MSG_TIME = "last_send_msg_time";

        public const String GROUP_INFO_SWITCH_CHAT = "switch_chat";
        public const String GROUP_INFO_SHOW = "show";
        public const String GROUP_INFO_DISBAND_TIMESTAMP = "disband_timestamp";

        public const String GROUP_INFO_ENCRYPT_MODE = "encrypt_mode";
        public const String GROUP_INFO_ILLEGAL_ALERT = "illegal_alert";
        public const String GROUP_INFO_MAIN_CHATROOM_ID = "main_chatroom_id";
        public const String GROUP_INFO_IS_PRIVATE = "is_private";
        public const String GROUP_INFO_IS_MENTIONED = "is_mentioned";

        // group_message table columns
        public const String GROUP_MESSAGE_TABLE_NAME = "group_message";
        public const String GROUP_MESSAGE_STATUS = "status";
        public const String GROUP_MESSAGE_READ_COUNT = "read_count";
        public const String GROUP_MESSAGE_OWNER = "owner";
        public const String GROUP_MESSAGE_RECEIVER = "receiver";
        /// <summary>
        /// Only group_message and BroadcastMessage declare received_member and read_member. The
        /// message table has the single receiver column alone.
        /// </summary>
        public const String GROUP_MESSAGE_RECEIVED_MEMBER = "received_member";
        public const String GROUP_MESSAGE_MSG = "msg";
        /// <summary>
        /// group_id takes the place of message's chat_room_id. The same group_id string is also the
        /// column of group_key, GroupRead, FeedbackGroupMessge and NotificationMessage, and the tag
        /// column of BroadcastMessage.
        /// </summary>
        public const String GROUP_MESSAGE_GROUP_ID = "group_id";
        public const String GROUP_MESSAGE_TIME = "time";
        public const String GROUP_MESSAGE_TYPE = "msg_type";
        public const String GROUP_MESSAGE_DUEDATE = "duedate";
        public const String GROUP_MESSAGE_SHOW = "show";
        public const String GROUP_MESSAGE_TR_ID = "tr_id";
        public const String GROUP_MESSAGE_TR_TIME = "tr_time";
        public const String GROUP_MESSAGE_HASH_TYPE = "hash_type";
        public const String GROUP_MESSAGE_HASH_ID = "hash_id";
        public const String GROUP_MESSAGE_READ_MEMBER = "read_member";
        public const String GROUP_MESSAGE_HASH_CONTENT_KEY = "hash_content_key";
        public const String GROUP_MESSAGE_FROM_DEVICE = "from_device";
        public const String GROUP_MESSAGE_SEND_TIME = "send_time";
        public const String GROUP_MESSAGE_EDIT = "edit";

        public const String GROUP_MESSAGE_GLOBAL_ID = "global_id";
        public const String GROUP_MESSAGE_SERVER_TIME = "server_time";
        public const String GROUP_MESSAGE_FROM_UUID = "from_uuid";

        public const String GROUP_MESSAGE_READ_TO_DELETE_MILLISEC = "read_to_delete_millisecond";
        public const String GROUP_MESSAGE_BURN_TIME = "burn_time";
        public const String GROUP_MESSAGE_FEEDBACK_RECORD = "feedback_record";

        public const String GROUP_MESSAGE_UNIQUE_ID = "unique_id";
        public const String GROUP_MESSAGE_TOPIC_SEQUENCE_ID = "topic_sequence_id";
        public const String GROUP_MESSAGE_IS_CHECKED_KEYWORD = "is_checked_keyword";

        // announce table columns
        public const String ANNOUNCE_TABLE_NAME = "announce";
        public const String ANNOUNCE_STATUS = "status";
        public const String ANNOUNCE_READ_COUNT = "read_count";
        public const String ANNOUNCE_OWNER = "owner";
        public const String ANNOUNCE_SUBJECT = "subject";
        public const String ANNOUNCE_CONTENT = "contact";
        public const String ANNOUNCE_CHATROOM_ID = "chat_room_id";
        public const String ANNOUNCE_START_DATE = "start_date";
        public const String ANNOUNCE_END_DATE = "end_date";
        public const String ANNOUNCE_ID = "announce_id";
        public const String ANNOUNCE_TYPE = "announce_type";
        public const String ANNOUNCE_MSG_TYPE = "msg_type";
        /// <summary>
        /// Returns the statement text only, and the caller must run it. IF NOT EXISTS makes repeat
        /// runs harmless, but it also leaves an existing announce table untouched. Adding or
        /// renaming a column here therefore does not reach databases that already have the table.
        /// </summary>
        public static string GetCreateAnnounceTable()
        {
            // The verbatim interpolated string keeps its line breaks and indentation, which SQLite
            // treats as whitespace, and each brace pair is replaced by the constant's value. Every
            // column except id is NOT NULL, so an insert that omits any of them fails, while an
            // omitted id is assigned automatically. announce_type comes before announce_id here,
            // unlike their declaration order above, and this is the order a positional INSERT
            // without a column list must follow.
            string createAnnounceTable = @$"CREATE TABLE IF NOT EXISTS {ANNOUNCE_TABLE_NAME} (
                                             {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                                             {ANNOUNCE_STATUS} INTEGER NOT NULL,
                                             {ANNOUNCE_READ_COUNT} INTEGER NOT NULL,
                                             {ANNOUNCE_OWNER} TEXT NOT NULL,
                                             {ANNOUNCE_SUBJECT} TEXT NOT NULL,
                                             {ANNOUNCE_CONTENT} TEXT NOT NULL,
                                             {ANNOUNCE_CHATROOM_ID} INTEGER NOT NULL,
                                             {ANNOUNCE_START_DATE} TEXT NOT NULL,
                                             {ANNOUNCE_END_DATE} TEXT NOT NULL,
                                             {ANNOUNCE_TYPE} INTEGER NOT NULL,
                                             {ANNOUNCE_ID} TEXT NOT NULL,
                                             {ANNOUNCE_MSG_TYPE} INTEGER NOT NULL
                                          );";

            // start_date and end_date are TEXT, so a comparison such as end_date > x is a string
            // comparison. It orders dates correctly only when every stored value uses one
            // fixed-width format with the most significant part first.
            return createAnnounceTable;
        }

        // group key table columns
        public const String GROUP_KEY_TABLE_NAME = "group_key";
        /// <summary>
        /// group_key and contact_key use identical column strings except group_id versus
        /// contact_id. Statements for the two differ only in the table name and that one column.
        /// </summary>
        public const String GROUP_KEY_HASH_TYPE = "hash_type";
        public const String GROUP_KEY_KEY = "key";
        public const String GROUP_KEY_HASH_ID = "hash_id";
        public const String GROUP_KEY_GROUP_ID = "group_id";
        public const String GROUP_KEY_SEND_COUNT = "send_count";
        public const String GROUP_KEY_CREATE_DATE = "create_date";
        // contact key table columns
        public const String CONTACT_KEY_TABLE_NAME = "contact_key";
        public const String CONTACT_KEY_HASH_TYPE = "hash_type";
        public const String CONTACT_KEY_KEY = "key";
        public const String CONTACT_KEY_HASH_ID = "hash_id";
        public const String CONTACT_KEY_CONTACT_ID = "contact_id";
        public const String CONTACT_KEY_SEND_COUNT = "send_count";
        public const String CONTACT_KEY_CREATE_DATE = "create_date";

        // Enterprise table columns
        public const String ENTERPRISE_TABLE_NAME = "EnterpriseMember";
        /// <summary>
        /// These four strings (account_name, display_name, photo_key, have_key) are the same as the
        /// matching contact columns, so a join between EnterpriseMember and contact must qualify
        /// each of them.
        /// </summary>
        public const String ENTERPRISE_ACCOUNT_NAME = "account_name";
        public const String ENTERPRISE_DISPLAY_NAME = "display_name";
        public const String ENTERPRISE_PHOTO_KEY = "photo_key";
        public const String ENTERPRISE_HAVE_KEY = "have_key";

        // sending table columns
        public const String SENDING_TABLE_NAME = "sending_table";
        public const String SENDING_TOPIC = "topic";
        public const String SENDING_MESSAGE = "message";
        // SequenceID table columns
        public const String SEQUENCE_ID_TABLE_NAME = "SequenceID";
        /// <summary>
        /// SequenceID pairs a topic with sequence_id and server_time. The topic and sequence_id
        /// strings also name columns in Task, ProcessedSequenceId, MessageState and Processed, and
        /// sending_table has a topic column too.
        /// </summary>
        public const String SEQUENCE_ID_TOPIC = "topic";
        public const String SEQUENCE_ID_SID = "sequence_id";
        public const String SEQUENCE_ID_SERVER_TIME = "server_time";
        // GroupRead table columns
        public const String GROUP_READ_TABLE_NAME = "GroupRead";
        /// <summary>
        /// Despite the ID suffix, this constant names the group_id column, not a row identifier.
        /// </summary>
        public const String GROUP_READ_ID = "group_id";
        public const String GROUP_READ_ACCOUNT = "account_name";
        public const String GROUP_READ_TIME = "read_time";
        // Task table columns
        public const String TASK_TABLE_NAME = "Task";
        /// <summary>
        /// Task holds a topic, two sequence columns (start_sequence_id and sequence_id) and
        /// priority. None carries a prefix, so in joins with the other topic tables each must be
        /// qualified.
        /// </summary>
        public const String TASK_TOPIC = "topic";
        public const String TASK_START_SEQUENCE_ID = "start_sequence_id";
        public const String TASK_SEQUENCE_ID = "sequence_id";
        public const String TASK_PRIORITY = "priority";
        // ProcessedSequenceId table columns
        public const String SID_TABLE_NAME = "ProcessedSequenceId";
        /// <summary>
        /// The SID_ prefix does not match the table name ProcessedSequenceId. Search by the table
        /// name value when tracing its queries.
        /// </summary>
        public const String SID_ID = "sequence_id";
        public const String SID_TOPIC = "topic";
        public const String SID_CREATE_TIME = "create_time";
        // AskKey table columns
        public const String ASK_KEY_TABLE_NAME = "AskKey";
        /// <summary>
        /// hash_id and hash_type are the same strings used by group_key, contact_key, message and
        /// group_message.
        /// </summary>
        public const String ASK_KEY_ACCOUNT = "account";
        public const String ASK_KEY_OWNER = "key_owner";
        public const String ASK_KEY_HASH_ID = "hash_id";
        public const String ASK_KEY_HASH_TYPE = "hash_type";
        public const String ASK_KEY_SEND_TIME = "send_time";
        public const String ASK_KEY_COLD_DOWN = "cold_down";


        //  schedule_message table columns
        public const String SCHEDULE_MESSAGE_TABLE_NAME = "ScheduleMessage";
        /// <summary>
        /// SCHEDULE_MESSAGE_TASK_TIME holds trigger_time, the same column string as
        /// REMINDER_MESSAGE_TRIGGER_TIME, so the constant's name and the stored column differ.
        /// </summary>
        public const String SCHEDULE_MESSAGE_TASK_ID = "task_id";
        /// <summary>
        /// ScheduleMessage, message, announce and FeedbackMessge spell this column chat_room_id,
        /// while SafeBoxMessage, ReminderMessage and AlbumMedia use chatroom_id. To SQLite the two
        /// spellings are different columns.
        /// </summary>
        public const String SCHEDULE_MESSAGE_CHATROOM_ID = "chat_room_id";
        public const String SCHEDULE_MESSAGE_TYPE = "message_type";
        public const String SCHEDULE_MESSAGE_MSG = "msg";
        public const String SCHEDULE_MESSAGE_CREATE_TIME = "create_time";
        public const String SCHEDULE_MESSAGE_TASK_TIME = "trigger_time";

        // broadcast_message table columns
        public const String BROADCAST_MESSAGE_TABLE_NAME = "BroadcastMessage";
        public const String BROADCAST_MESSAGE_STATUS = "status";
        public const String BROADCAST_MESSAGE_READ_COUNT = "read_count";
        public const String BROADCAST_MESSAGE_OWNER = "owner";
        public const String BROADCAST_MESSAGE_RECEIVER = "receiver";
        public const String BROADCAST_MESSAGE_RECEIVED_MEMBER = "received_member";
        public const String BROADCAST_MESSAGE_MSG = "msg";
        /// <summary>
        /// The constant is named for a tag, but the stored column is group_id, matching
        /// group_message. Otherwise BroadcastMessage mirrors group_message without feedback_record,
        /// unique_id, topic_sequence_id and is_checked_keyword.
        /// </summary>
        public const String BROADCAST_MESSAGE_TAG_ID = "group_id";
        public const String BROADCAST_MESSAGE_TIME = "time";
        public const String BROADCAST_MESSAGE_TYPE = "msg_type";
        public const String BROADCAST_MESSAGE_DUEDATE = "duedate";
        public const String BROADCAST_MESSAGE_SHOW = "show";
        public const String BROADCAST_MESSAGE_TR_ID = "tr_id";
        public const String BROADCAST_MESSAGE_TR_TIME = "tr_time";
        public const String BROADCAST_MESSAGE_HASH_TYPE = "hash_type";
        public const String BROADCAST_MESSAGE_HASH_ID = "hash_id";
        public const String BROADCAST_MESSAGE_READ_MEMBER = "read_member";
        public const String BROADCAST_MESSAGE_HASH_CONTENT_KEY = "hash_content_key";
        public const String BROADCAST_MESSAGE_FROM_DEVICE = "from_device";
        public const String BROADCAST_MESSAGE_SEND_TIME = "send_time";
        public const String BROADCAST_MESSAGE_EDIT = "edit";

        public const String BROADCAST_MESSAGE_GLOBAL_ID = "global_id";
        public const String BROADCAST_MESSAGE_SERVER_TIME = "server_time";
        public const String BROADCAST_MESSAGE_FROM_UUID = "from_uuid";

        public const String BROADCAST_MESSAGE_READ_TO_DELETE_MILLISEC = "read_to_delete_millisecond";
        public const String BROADCAST_MESSAGE_BURN_TIME = "burn_time";

        // DeletedMessage table columns
        public const String DELETED_MESSAGE_TABLE_NAME = "DeletedMessage";
        public const String DELETED_MESSAGE_GLOBAL_ID = "global_id";
        public const String DELETED_MESSAGE_SERVER_TIME = "server_time";
        /// <summary>
        /// DeletedMessage, DeletedChatroom and contact all use the column string is_deleted.
        /// </summary>
        public const String DELETED_MESSAGE_IS_DELETED = "is_deleted";

        // DeletedChatroom table columns
        public const String DELETED_CHATROOM_TABLE_NAME = "DeletedChatroom";
        public const String DELETED_CHATROOM_NAME = "chatroom_name";
        public const String DELETED_CHATROOM_DELETE_TIME = "delete_time";
        public const String DELETED_CHATROOM_IS_DELETED = "is_deleted";

        // UnFinishedControl table columns
        public const String UNFINISHED_TASK_TABLE_NAME = "UnFinishedControl";
        /// <summary>
        /// The UNFINISHED_TASK prefix does not match the table name UnFinishedControl. payload is
        /// also the string of NOTE_PAYLOAD in the Note table.
        /// </summary>
        public const String UNFINISHED_TASK_CONTROL_TYPE = "control_type";
        public const String UNFINISHED_TASK_PAYLOAD = "payload";


        // SafeBoxMessage table columns
        public const String SAFE_BOX_MESSAGE_TABLE_NAME = "SafeBoxMessage";
        public const String SAFE_BOX_MESSAGE_CHATROOM_ID = "chatroom_id";
        public const String SAFE_BOX_MESSAGE_KEEP_ID = "keep_id";
        public const String SAFE_BOX_MESSAGE_GLOBAL_ID = "global_id";
        public const String SAFE_BOX_MESSAGE_MSG = "msg";
        public const String SAFE_BOX_MESSAGE_TYPE = "message_type";
        public const String SAFE_BOX_MESSAGE_SERVER_TIME = "server_time";
        public const String SAFE_BOX_MESSAGE_TIME = "time";
        public const String SAFE_BOX_MESSAGE_SENDER = "sender";
        /// <summary>
        /// downloadStatus and url_imageUrl are the only mixed-case column strings here. SQLite
        /// matches column names without regard to ASCII case, so a different casing still resolves,
        /// but download_status would not.
        /// </summary>
        public const String SAFE_BOX_MESSAGE_DOWNLOAD_STATUS = "downloadStatus";
        public const String SAFE_BOX_MESSAGE_ISGROUP = "is_group";
        public const String SAFE_BOX_MESSAGE_OBJECT_ID = "object_id";
        public const String SAFE_BOX_MESSAGE_CREATE_TIME = "create_time";

        //  url_preview_links table columns
        public const String URL_PREVIEW_TABLE_NAME = "UrlPreviewLinks";
        /// <summary>
        /// All five UrlPreviewLinks column strings carry a url_ prefix, so none collides with
        /// another table's columns in a join.
        /// </summary>
        public const String URL_PREVIEW_LINK = "url_link";
        public const String URL_PREVIEW_TITLE = "url_title";
        public const String URL_PREVIEW_DESCRIPTION = "url_description";
        public const String URL_PREVIEW_IMAGE_URL = "url_imageUrl";
        public const String URL_PREVIEW_UPDATE_TIME = "url_update_time";

        // FeedbackMessge table columns
        public const String FEEDBACK_MESSAGE_TABLE_NAME = "FeedbackMessge";
        /// <summary>
        /// FeedbackMessge and FeedbackGroupMessge share every column string except chat_room_id
        /// versus group_id. SQL must use the table names exactly as spelled in these constants.
        /// </summary>
        public const String FEEDBACK_MESSAGE_GLOBAL_ID = "global_id";
        public const String FEEDBACK_MESSAGE_CHATROOM_ID = "chat_room_id";
        public const String FEEDBACK_MESSAGE_TYPE = "feedback_type";
        public const String FEEDBACK_MESSAGE_VALUE = "feedback_value";
        public const String FEEDBACK_MESSAGE_COMMENT = "feedback_comment";
        /// <summary>
        /// global_id and feedback_global_id are distinct columns in both feedback tables.
        /// </summary>
        public const String FEEDBACK_MESSAGE_FEEDBACK_ID = "feedback_global_id";
        public const String FEEDBACK_MESSAGE_SERVER_TIME = "server_time";
        public const String FEEDBACK_MESSAGE_OWNER = "owner";
        public const String FEEDBACK_MESSAGE_DUEDATE = "duedate";

        // FeedbackGroupMessge table columns
        public const String FEEDBACK_GROUP_MESSAGE_TABLE_NAME = "FeedbackGroupMessge";
        public const String FEEDBACK_GROUP_MESSAGE_GLOBAL_ID = "global_id";
        public const String FEEDBACK_GROUP_MESSAGE_GROUP_ID = "group_id";
        public const String FEEDBACK_GROUP_MESSAGE_TYPE = "feedback_type";
        public const String FEEDBACK_GROUP_MESSAGE_VALUE = "feedback_value";
        public const String FEEDBACK_GROUP_MESSAGE_COMMENT = "feedback_comment";
        public const String FEEDBACK_GROUP_MESSAGE_FEEDBACK_ID = "feedback_global_id";
        public const String FEEDBACK_GROUP_MESSAGE_SERVER_TIME = "server_time";
        public const String FEEDBACK_GROUP_MESSAGE_OWNER = "owner";
        public const String FEEDBACK_GROUP_MESSAGE_DUEDATE = "duedate";

        //  NotificationMessage table columns
        public const String NOTIFICATION_MESSAGE_TABLE_NAME = "NotificationMessage";
        /// <summary>
        /// is_group also appears in SafeBoxMessage, ReminderMessage and AlbumMedia, and unread is
        /// shared with ReminderMessage.
        /// </summary>
        public const String NOTIFICATION_MESSAGE_TYPE = "type";
        public const String NOTIFICATION_MESSAGE_SENDER = "sender";
        public const String NOTIFICATION_MESSAGE_GROUP_ID = "group_id";
        public const String NOTIFICATION_MESSAGE_GLOBAL_ID = "global_id";
        public const String NOTIFICATION_MESSAGE_TIME = "time";
        public const String NOTIFICATION_MESSAGE_UNREAD = "unread";
        public const String NOTIFICATION_MESSAGE_CONTENT = "content";
        public const String NOTIFICATION_MESSAGE_IS_GROUP = "is_group";
        public const String NOTIFICATION_MESSAGE_STATUS = "status";

        //  ReminderMessages table columns
        public const String REMINDER_MESSAGE_TABLE_NAME = "ReminderMessage";
        public const String REMINDER_MESSAGE_CHATROOM_ID = "chatroom_id";
        public const String REMINDER_MESSAGE_GLOBAL_ID = "global_id";
        public const String REMINDER_MESSAGE_MSG = "msg";
        public const String REMINDER_MESSAGE_TYPE = "message_type";
        public const String REMINDER_MESSAGE_OWNER = "owner";
        public const String REMINDER_MESSAGE_CREATE_TIME = "create_time";
        public const String REMINDER_MESSAGE_TRIGGER_TIME = "trigger_time";
        public const String REMINDER_MESSAGE_IS_GROUP = "is_group";
        public const String REMINDER_MESSAGE_UNREAD = "unread";
        public const String REMINDER_MESSAGE_UPDATE_TIME = "update_time";

        //  AlbumMedia table columns
        public const String ALBUM_MEDIA_TABLE_NAME = "AlbumMedia";
        /// <summary>
        /// Only album_id, album_index and album_msg carry the album_ prefix. Of the other thirteen
        /// strings, eleven match message-table columns, and chatroom_id and is_group match
        /// SafeBoxMessage.
        /// </summary>
        public const String ALBUM_MEDIA_ID = "album_id";
        public const String ALBUM_MEDIA_INDEX = "album_index";
        public const String ALBUM_MEDIA_MSG = "album_msg";
        public const String ALBUM_MEDIA_TR_TIME = "tr_time";
        public const String ALBUM_MEDIA_SERVER_TIME = "server_time";
        public const String ALBUM_MEDIA_STATUS = "status";
        public const String ALBUM_MEDIA_GLOBAL_ID = "global_id";
        public const String ALBUM_MEDIA_FEEDBACK_RECORD = "feedback_record";
        public const String ALBUM_MEDIA_MSG_TYPE = "msg_type";
        public const String ALBUM_MEDIA_SHOW = "show";
        public const String ALBUM_MEDIA_OWNER = "owner";
        public const String ALBUM_MEDIA_READ_COUNT = "read_count";
        public const String ALBUM_MEDIA_CHATROOM_ID = "chatroom_id";
        public const String ALBUM_MEDIA_IS_GROUP = "is_group";
        public const String ALBUM_MEDIA_UNIQUE_ID = "unique_id";
        public const String ALBUM_MEDIA_TOPIC_SEQUENCE_ID = "topic_sequence_id";

        // Note table columns
        public const String NOTE_TABLE_NAME = "Note";
        /// <summary>
        /// local_note_id is the column string shared with NoteFile, so both tables refer to a note
        /// by the same column name.
        /// </summary>
        public const String NOTE_LOCAL_NOTE_ID = "local_note_id";
        public const String NOTE_SERVER_NOTE_ID = "server_note_id";
        public const String NOTE_TYPE = "type";
        public const String NOTE_ACTION = "note_action";
        public const String NOTE_ROOM_ID = "room_id";
        public const String NOTE_PAYLOAD = "payload";
        public const String NOTE_RECEIVERS = "receivers";
        public const String NOTE_EXPIRE_TIME = "expire_time";
        public const String NOTE_STATUS = "status";

        // Note File table columns
        public const String NOTE_FILE_TABLE_NAME = "NoteFile";
        public const String NOTE_FILE_LOCAL_NOTE_ID = "local_note_id";
        public const String NOTE_FILE_NAME = "file_name";
        public const String NOTE_FILE_PATH = "file_path";
        public const String NOTE_FILE_THUMB_PATH = "thumb_path";
        public const String NOTE_FILE_SIZE = "file_size";
        public const String NOTE_FILE_WIDTH = "width";
        public const String NOTE_FILE_HEIGHT = "height";
        /// <summary>
        /// object_id is the same string as SAFE_BOX_MESSAGE_OBJECT_ID, and thumb_obj_id is a
        /// separate column in this table.
        /// </summary>
        public const String NOTE_FILE_OBJECT_ID = "object_id";
        public const String NOTE_FILE_THUMB_OBJ_ID = "thumb_obj_id";

        // Draft table columns
        public const String DRAFT_TABLE_NAME = "Draft";
        public const String DRAFT_IDENTIFY_ID = "identify_id";
        public const String DRAFT_VALUE = "value";
        //MessageState table columns
        public const String MESSAGE_STATE_TABLE_NAME = "MessageState";
        /// <summary>
        /// MessageState shares topic, sequence_id and priority with Task. The two differ in their
        /// second sequence column: target_sequence_id here and start_sequence_id in Task.
        /// </summary>
        public const String MESSAGE_STATE_TOPIC = "topic";
        public const String MESSAGE_STATE_SEQUENCE_ID = "sequence_id";
        public const String MESSAGE_STATE_TARGET_SEQUENCE_ID = "target_sequence_id";
        public const String MESSAGE_STATE_PRIORITY = "priority";

        //Processed table columns
        public const String PROCESSED_TABLE_NAME = "Processed";
        /// <summary>
        /// Processed declares the same three column strings as ProcessedSequenceId under a
        /// different table name. SQLite treats table names without regard to ASCII case, so any new
        /// table name must differ from these and the others by more than letter case.
        /// </summary>
        public const String PROCESSED_SEQUENCE_ID = "sequence_id";
        public const String PROCESSED_TOPIC = "topic";
        public const String PROCESSED_CREATE_TIME = "create_time";
        // ContactPQKey table columns
        public const String PQ_KEY_TABLE_NAME = "ContactPQKey";
        public const String PQ_KEY_CONTACT_NAME = "contact_name";
        public const String PQ_KEY_VERSION = "pq_key_version";
        public const String PQ_KEY_KEM_SECRET = "kem_secret";
        public const String PQ_KEY_ECDH_SECRET = "ecdh_secret";
        /// <summary>
        /// self_version and contact_version are separate from pq_key_version, giving this table
        /// three version columns. The contact table has its own pq_version column besides
        /// pq_key_version.
        /// </summary>
        public const String PQ_KEY_SELF_VERSION = "self_version";
        public const String PQ_KEY_CONTACT_VERSION = "contact_version";
    }
}
