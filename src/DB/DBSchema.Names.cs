namespace LorraRex.DB
{
    /// <summary>
    /// Other names the DBManager pieces give the tables and columns above: each stands for the column of this
    /// version's table that holds the same value (a plain name where no table holds it).
    /// </summary>
    internal partial class DBSchema
    {
        // the message table, as the read and burn updates name it
        public static class Message
        {
            public const string TABLE_NAME = MESSAGE_TABLE_NAME;
            public const string ID = COMMON_ID;
            public const string READ = MESSAGE_READ_COUNT;
            public const string MESSAGE_TYPE = DBSchema.MESSAGE_TYPE;
            public const string CHATROOM_ID = MESSAGE_CHAT_ROOM_ID;
            public const string SENDER_ACCOUNT_NAME = MESSAGE_OWNER;
            public const string SENDER_UUID = MESSAGE_FROM_UUID;
            public const string SERVER_TIME = MESSAGE_SERVER_TIME;
            public const string STATE = MESSAGE_STATUS;
            // a message not edited (0)
            public const string NO_CHECK = MESSAGE_EDIT;
        }

        public static class Contact
        {
            public const string TABLE_NAME = CONTACT_TABLE_NAME;
            public const string ID = COMMON_ID;
            public const string READ_TO_DELETE_MILLESCOND = CONTACT_READ_TO_DELETE_MILLISEC;
        }

        public static class Group
        {
            public const string TABLE_NAME = GROUP_INFO_TABLE_NAME;
            public const string ID = COMMON_ID;
            public const string READ_TO_DELETE_MILLESCOND = GROUP_INFO_READ_TO_DELETE_MILLISEC;
        }

        // the group messages, as GetSelfLastGroupMessageTime names them
        public static class MessageTable
        {
            public const string MESSAGE_TIME = GROUP_MESSAGE_SERVER_TIME;
            public const string GROUP_ID = GROUP_MESSAGE_GROUP_ID;
            public const string MESSAGE_TYPE = GROUP_MESSAGE_TYPE;
            // 0 for a message not burnt (never Message.DeleteType.ALL or EXIT_READER)
            public const string DELETE_TYPE = GROUP_MESSAGE_BURN_TIME;
            public const string FROM = GROUP_MESSAGE_OWNER;
        }

        // when a room was last taken out of the chat list or shown in it again (UpdateChatroomShow, UpdateGroupShow)
        public const string CHATROOM_LAST_SHOW_TIME = "last_show_time";
        public const string GROUP_INFO_LAST_SHOW_TIME = "last_show_time";

        public const string MESSAGE_HISTORY_TABLE = GROUP_MESSAGE_TABLE_NAME;
        public const string GROUP_MEMBERS_TABLE = "group_members";
        public const string GROUP_INFO_TABLE = GROUP_INFO_TABLE_NAME;

        // the start of a query on the messages of a room
        public const string UNCRYPT_MESSAGE_SELECT = "SELECT * FROM " + MESSAGE_TABLE_NAME + " WHERE ";

        // the rooms and messages deleted on another device (DBManager.Tag)
        public const string BAND_CHATROOM_STATUS_TABLE_NAME = DELETED_CHATROOM_TABLE_NAME;
        public const string CHATROOM_NAME = DELETED_CHATROOM_NAME;
        public const string CHATROOM_STATUS = DELETED_CHATROOM_IS_DELETED;
        public const string CHATROOM_SERVER_TIME = DELETED_CHATROOM_DELETE_TIME;
        public const string CHATROOM_CLIENT_TIME = DELETED_CHATROOM_DELETE_TIME;
        public const string BAND_MESSAGE_DELETE_TABLE_NAME = DELETED_MESSAGE_TABLE_NAME;

        // the tables DeleteAllTableV2 drops that this version no longer has
        public const string SCHEDULE_NOTIFICATION_TABLE = "schedule_notification";
        public const string SCHEDULE_NOTIFICATION_TABLE_NEW = "schedule_notification_new";
        public const string SCHEDULE_REVISION_TABLE_NEW = "schedule_revision_new";
        public const string SCHEDULE_PET_EVENT_TABLE_NAME = "schedule_pet_event";
        public const string GROUP_SCHEDULE_TABLE_NAME = "schedule_group_message";
        public const string GROUP_SCHEDULE_TABLE_SCHEME = "(task_id INTEGER NOT NULL DEFAULT 0, group_id TEXT NOT NULL DEFAULT '', type INTEGER NOT NULL DEFAULT 0, "
            + "msg TEXT NOT NULL DEFAULT '', create_time INTEGER NOT NULL DEFAULT 0, task_time INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(task_id));";

        // the safe box rows, as DBManager.RowReadersAndCallKey reads them (in the order of the SafeBoxMessage constructor): the columns DBManager.SafeBoxLookupAndSave writes
        public const string SAFE_BOX_MESSAGE_ID = COMMON_ID;
        public const string SAFE_BOX_FIELD_USER_ID = "_id";
        public const string SAFE_BOX_MEMBER_ID = "server_time";
        public const string SAFE_BOX_MESSAGE_FIELD_IS_MY_MESSAGE = "message_type";
        public const string SAFE_BOX_MESSAGE_FIELD_TYPE = "message";
        public const string SAFE_BOX_MESSAGE_FIELD_TIME = "time_of_server_recv";
        public const string SAFE_BOX_MESSAGE_FIELD_STATUS = "download_status";
        public const string SAFE_BOX_MESSAGE_FIELD_DATA = "object_id";

        // the requests waiting to be sent again
        public const string UNFINISHED_TASK_FIELD_TASK_ID = COMMON_ID;
        public const string UNFINISHED_TASK_FIELD_TYPE = UNFINISHED_TASK_CONTROL_TYPE;
        public const string UNFINISHED_TASK_FIELD_JSON = UNFINISHED_TASK_PAYLOAD;

        // the link previews
        public const string URL_LINK_FIELD_LINK_URL = URL_PREVIEW_LINK;
        public const string URL_LINK_FIELD_THUMBNAIL_URL = URL_PREVIEW_TITLE;
        public const string URL_LINK_FIELD_THUMBNAIL_VIDEO_URL = URL_PREVIEW_DESCRIPTION;
        public const string URL_LINK_FIELD_TITLE = URL_PREVIEW_IMAGE_URL;

        // the reactions, as DBManager.RowReadersAndCallKey reads them (in the order of the FeedbackMessage constructor)
        public const string FEEDBACK_MESSAGE_FIELD_MSGID = FEEDBACK_MESSAGE_GLOBAL_ID;
        public const string FEEDBACK_MESSAGE_FIELD_GROUP_ID = FEEDBACK_GROUP_MESSAGE_GROUP_ID;
        public const string FEEDBACK_MESSAGE_FIELD_RECEIVER = FEEDBACK_MESSAGE_CHATROOM_ID;
        public const string FEEDBACK_MESSAGE_FIELD_DATA_MESSAGE_ID = FEEDBACK_MESSAGE_TYPE;
        public const string FEEDBACK_MESSAGE_FIELD_SERVER_MESSAGE_ID = FEEDBACK_MESSAGE_VALUE;
        public const string FEEDBACK_MESSAGE_FIELD_DATA = FEEDBACK_MESSAGE_COMMENT;
        public const string FEEDBACK_MESSAGE_END_USER = FEEDBACK_MESSAGE_FEEDBACK_ID;
        public const string FEEDBACK_MESSAGE_FIELD_GROUP_MESSAGE_INDEX = FEEDBACK_MESSAGE_SERVER_TIME;
        public const string FEEDBACK_MESSAGE_FIELD_SENDER = FEEDBACK_MESSAGE_OWNER;
        public const string FEEDBACK_MESSAGE_FIELD_SENDTIME = FEEDBACK_MESSAGE_DUEDATE;

        // columns the tag members table does not have (read in a try)
        public const string TAG_CONTACT_GROUP_DELETED = "group_deleted";
        public const string TAG_CONTACT_USER_DELETED = "user_deleted";
        public const string TAG_CONTACT_GROUP_CHANGE = "group_change";

        /// <summary>
        /// The message types a day's summary lists (text, media, files), joined with ",".
        /// </summary>
        public static string GetSummaryMessageTypes()
        {
            return string.Join(",", new[] {
                (int)MessageType.DB_MESSAGE_TYPE_MSG, (int)MessageType.DB_MESSAGE_TYPE_IMAGE, (int)MessageType.DB_MESSAGE_TYPE_VOICE,
                (int)MessageType.DB_MESSAGE_TYPE_VIDEO, (int)MessageType.DB_MESSAGE_TYPE_GIF, (int)MessageType.DB_MESSAGE_TYPE_FILE,
                (int)MessageType.DB_MESSAGE_TYPE_ALBUM, (int)MessageType.DB_MESSAGE_TYPE_STICKER });
        }
    }
}
