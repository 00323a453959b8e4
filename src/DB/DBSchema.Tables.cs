/*
 * Builds the SQL text that creates each table of the local store, plus one view with an update
 * trigger, as static methods that return strings and touch no connection or shared state. Each
 * method interpolates the column and table name constants of the partial class into a statement.
 * Most use CREATE TABLE IF NOT EXISTS with every column NOT NULL and a default, so running them
 * again on an existing database changes nothing. Three builders near the end use a plain create
 * table with looser column types, and the safe box and album builders spell some column names
 * inline instead of using constants.
 */
using System;

namespace LorraRex.DB
{
    /// <summary>
    /// The tables of the local database, made from the column names above (CreateTable runs them on a new database).
    /// </summary>
    internal partial class DBSchema
    {
        // the settings (DBManager.GetSetting/SetSetting), key and value
        public static string GetCreateSetting()
        {
            // The key is a TEXT primary key, so each setting name holds one row; a second plain
            // INSERT of the same key fails with a constraint error, and a write that changes a
            // value has to update the row or use INSERT OR REPLACE. Because both columns are NOT
            // NULL, an explicit NULL value is rejected, while a column left out of an INSERT gets
            // the empty string.
            return $@"CREATE TABLE IF NOT EXISTS {SETTING_TABLE_NAME} (
                    key TEXT NOT NULL DEFAULT '',
                    value TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY(key)
                    );";
        }

        // the contacts (Contact)
        public static string GetCreateContactTable()
        {
            // COMMON_ID is INTEGER PRIMARY KEY AUTOINCREMENT, which in SQLite makes it the rowid
            // and keeps ids from being reused after a delete: if rows 1 to 3 exist and 3 is
            // deleted, the next insert still gets 4. The account name is UNIQUE and defaults to
            // '', so two contacts inserted without an account name collide on the second insert.
            // Flags such as favorite, mute and block are stored as INTEGER, and every column
            // defaults to 0 or ''.
            return $@"CREATE TABLE IF NOT EXISTS {CONTACT_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {CONTACT_ACCOUNT_NAME} TEXT NOT NULL DEFAULT '' UNIQUE,
                    {CONTACT_DISPLAY_NAME} TEXT NOT NULL DEFAULT '',
                    {CONTACT_EMAIL} TEXT NOT NULL DEFAULT '',
                    {CONTACT_FAVORITE} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_FRIEND} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_PUB_KEY} TEXT NOT NULL DEFAULT '',
                    {CONTACT_PRI_KEY} TEXT NOT NULL DEFAULT '',
                    {CONTACT_MUTE} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_KEY_SERIAL} TEXT NOT NULL DEFAULT '',
                    {CONTACT_EDIT_NAME} TEXT NOT NULL DEFAULT '',
                    {CONTACT_PHOTO_KEY} TEXT NOT NULL DEFAULT '',
                    {CONTACT_ENCODE_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_NO_READ} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_NEW_FRIEND} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_CONFIRM_DATE} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_HAVE_KEY} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_PKEY_CREATE_DATE} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_STATUS} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_BLOCK} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_READ_TO_DELETE_MILLISEC} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_STATUS_MESSAGE} TEXT NOT NULL DEFAULT '',
                    {CONTACT_USER_ID} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_TEXT_BUBBLE_COLOR} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_IS_DELETE} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_REMARK} TEXT NOT NULL DEFAULT '',
                    {CONTACT_OFFICIAL} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_MSG_DELETE_MILLISECOND} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_ILLEGAL_ALERT} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_CUSTOM_ID} TEXT NOT NULL DEFAULT '',
                    {CONTACT_PQ_VERSION} INTEGER NOT NULL DEFAULT 0,
                    {CONTACT_PQ_KEY_VERSION} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the one-to-one chat rooms (ChatRoom)
        public static string GetCreateChatRoomTable()
        {
            // A room points at its contact through CHATROOM_CONTACT_ID, but this column has no
            // UNIQUE or foreign key constraint. The database therefore allows several rooms for
            // one contact and keeps rooms whose contact row is gone, so the code that writes these
            // rows has to enforce any such rule.
            return $@"CREATE TABLE IF NOT EXISTS {CHATROOM_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {CHATROOM_LAST_UPDATE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {CHATROOM_INPUT_TEXT} TEXT NOT NULL DEFAULT '',
                    {CHATROOM_LAST_MESSAGE_ID} INTEGER NOT NULL DEFAULT 0,
                    {CHATROOM_CONTACT_ID} INTEGER NOT NULL DEFAULT 0,
                    {CHATROOM_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {CHATROOM_BACKGROUND_FILE_NAME} TEXT NOT NULL DEFAULT '',
                    {CHATROOM_DRAFT_TIME} INTEGER NOT NULL DEFAULT 0,
                    {CHATROOM_SHOW} INTEGER NOT NULL DEFAULT 0,
                    {CHATROOM_LAST_SHOW_TIME} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the messages of one-to-one chats (Message)
        public static string GetCreateMessageTable()
        {
            // Messages reach their room through MESSAGE_CHAT_ROOM_ID, and neither that column nor
            // MESSAGE_GLOBAL_ID or MESSAGE_UNIQUE_ID is declared unique or indexed here. An
            // incoming message seen twice can therefore be stored twice unless the writer checks
            // first. Owner and receiver are TEXT, while the room link is an INTEGER that matches
            // the room's COMMON_ID.
            return $@"CREATE TABLE IF NOT EXISTS {MESSAGE_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {MESSAGE_STATUS} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_READ_COUNT} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_OWNER} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_RECEIVER} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_MSG} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_CHAT_ROOM_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_DUEDATE} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_SHOW} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_TR_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_TR_TIME} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_HASH_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_HASH_CONTENT_KEY} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_FROM_DEVICE} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_SEND_TIME} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_EDIT} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_FROM_UUID} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_READ_TO_DELETE_MILLISEC} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_BURN_TIME} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_FEEDBACK_RECORD} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_UNIQUE_ID} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_TOPIC_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_IS_CHECKED_KEYWORD} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the groups (GroupInfo)
        public static string GetCreateGroupInfoTable()
        {
            // The member list and bot ids are single TEXT columns, so any list is kept as one
            // string that the reading code must split. No column other than COMMON_ID is unique,
            // so two groups with the same hash id or name can coexist. GROUP_INFO_ENCRYPT_MODE is
            // TEXT with a default of '' rather than an INTEGER like the other mode and status
            // columns.
            return $@"CREATE TABLE IF NOT EXISTS {GROUP_INFO_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {GROUP_INFO_MEMBER_LIST} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_GROUP_NAME} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_PHOTO_KEY} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_LAST_UPDATE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_INPUT_TEXT} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_LAST_MESSAGE_ID} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_FAVORITE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_LAST_ANNOUNCE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_MUTE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_STATUS} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_INVITER} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_NO_READ} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_RECEIVE_INVITE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_SUB_TOPIC_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_NEW_INVITE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_CHECK_INSTANT_MESSAGE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_CONFIRM_DATE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_SEND_DUE_DATE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_READ_TO_DELETE_MILLISEC} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_BOT_IDS} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_MEMBER_ADMIN_LEVEL} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_BACKGROUND_KEY} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_CHATROOM_FUNCTION_CONTROL} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_MEMBER_MODIFY_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_MEMBER_COUNT} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_RELATION} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_ANONYMOUS_NAME} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_INTRODUCTION} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_CLASSIFICATION} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_BACKGROUND_FILE_NAME} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_DRAFT_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_OFFICIAL_GROUP} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_MSG_DELETE_MILLISECOND} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_SPEAKING_FREQUENCY} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_BAN_EXPIRE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_LAST_SEND_MSG_TIME} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_SWITCH_CHAT} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_SHOW} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_DISBAND_TIMESTAMP} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_ENCRYPT_MODE} TEXT NOT NULL DEFAULT '',
                    {GROUP_INFO_ILLEGAL_ALERT} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_MAIN_CHATROOM_ID} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_IS_PRIVATE} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_IS_MENTIONED} INTEGER NOT NULL DEFAULT 0,
                    {GROUP_INFO_LAST_SHOW_TIME} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the notifications
        public static string GetCreateNotificationMessageTable()
        {
            // Rows are told apart only by the autoincrement id. The same sender, group and global
            // id can appear in more than one notification, and NOTIFICATION_MESSAGE_IS_GROUP
            // decides whether the group id column applies to the row.
            return $@"CREATE TABLE IF NOT EXISTS {NOTIFICATION_MESSAGE_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {NOTIFICATION_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {NOTIFICATION_MESSAGE_SENDER} TEXT NOT NULL DEFAULT '',
                    {NOTIFICATION_MESSAGE_GROUP_ID} INTEGER NOT NULL DEFAULT 0,
                    {NOTIFICATION_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {NOTIFICATION_MESSAGE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {NOTIFICATION_MESSAGE_UNREAD} INTEGER NOT NULL DEFAULT 0,
                    {NOTIFICATION_MESSAGE_CONTENT} TEXT NOT NULL DEFAULT '',
                    {NOTIFICATION_MESSAGE_IS_GROUP} INTEGER NOT NULL DEFAULT 0,
                    {NOTIFICATION_MESSAGE_STATUS} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the images of album messages (AlbumMediaData)
        public static string GetCreateAlbumMediaTable()
        {
            // ALBUM_MEDIA_ID together with ALBUM_MEDIA_INDEX places one image within its album,
            // but the pair is not a key, so the same position can be written twice. The last two
            // columns are named inline instead of through constants, so a query that reads them
            // has to use those exact literal names.
            return $@"CREATE TABLE IF NOT EXISTS {ALBUM_MEDIA_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {ALBUM_MEDIA_ID} TEXT NOT NULL DEFAULT '',
                    {ALBUM_MEDIA_INDEX} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_MSG} TEXT NOT NULL DEFAULT '',
                    {ALBUM_MEDIA_TR_TIME} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_STATUS} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_FEEDBACK_RECORD} TEXT NOT NULL DEFAULT '',
                    {ALBUM_MEDIA_MSG_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_SHOW} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_OWNER} TEXT NOT NULL DEFAULT '',
                    {ALBUM_MEDIA_READ_COUNT} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_CHATROOM_ID} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_IS_GROUP} INTEGER NOT NULL DEFAULT 0,
                    {ALBUM_MEDIA_UNIQUE_ID} TEXT NOT NULL DEFAULT '',
                    {ALBUM_MEDIA_TOPIC_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                    function_type INTEGER NOT NULL DEFAULT 0,
                    album_temp INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the notes waiting to upload
        public static string GetCreateNoteTable()
        {
            // Here the autoincrement key is NOTE_LOCAL_NOTE_ID rather than COMMON_ID, and
            // NOTE_SERVER_NOTE_ID starts at 0, a value that a note written with the defaults keeps
            // until a later update sets it.
            return $@"CREATE TABLE IF NOT EXISTS {NOTE_TABLE_NAME} (
                    {NOTE_LOCAL_NOTE_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {NOTE_SERVER_NOTE_ID} INTEGER NOT NULL DEFAULT 0,
                    {NOTE_TYPE} TEXT NOT NULL DEFAULT '',
                    {NOTE_ACTION} TEXT NOT NULL DEFAULT '',
                    {NOTE_ROOM_ID} TEXT NOT NULL DEFAULT '',
                    {NOTE_PAYLOAD} TEXT NOT NULL DEFAULT '',
                    {NOTE_RECEIVERS} TEXT NOT NULL DEFAULT '',
                    {NOTE_EXPIRE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {NOTE_STATUS} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the files of the notes waiting to upload (PostFileData)
        public static string GetCreateNoteFileTable()
        {
            // Each file row points at its note through NOTE_FILE_LOCAL_NOTE_ID, which holds the
            // local note id from the note table. No foreign key is declared, so deleting a note
            // leaves its file rows behind unless they are deleted as well, and SQLite does not
            // check that the referenced note exists.
            return $@"CREATE TABLE IF NOT EXISTS {NOTE_FILE_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {NOTE_FILE_LOCAL_NOTE_ID} INTEGER NOT NULL DEFAULT 0,
                    {NOTE_FILE_NAME} TEXT NOT NULL DEFAULT '',
                    {NOTE_FILE_PATH} TEXT NOT NULL DEFAULT '',
                    {NOTE_FILE_THUMB_PATH} TEXT NOT NULL DEFAULT '',
                    {NOTE_FILE_SIZE} INTEGER NOT NULL DEFAULT 0,
                    {NOTE_FILE_WIDTH} INTEGER NOT NULL DEFAULT 0,
                    {NOTE_FILE_HEIGHT} INTEGER NOT NULL DEFAULT 0,
                    {NOTE_FILE_OBJECT_ID} TEXT NOT NULL DEFAULT '',
                    {NOTE_FILE_THUMB_OBJ_ID} TEXT NOT NULL DEFAULT ''
                    );";
        }

        // the drafts of cards and posts
        public static string GetCreateCardDraftTable()
        {
            // One draft per identify id: the TEXT primary key makes a second INSERT with the same
            // id fail. The value column holds the whole draft as a single string.
            return $@"CREATE TABLE IF NOT EXISTS {DRAFT_TABLE_NAME} (
                    {DRAFT_IDENTIFY_ID} TEXT NOT NULL DEFAULT '',
                    {DRAFT_VALUE} TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY({DRAFT_IDENTIFY_ID})
                    );";
        }

        // the state of the message topics
        public static string GetCreateMessageStateTable()
        {
            // A topic is not declared unique, so several rows can share one topic, and a lookup by
            // topic may return more than one row. The sequence id, target sequence id and priority
            // all default to 0.
            return $@"CREATE TABLE IF NOT EXISTS {MESSAGE_STATE_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {MESSAGE_STATE_TOPIC} TEXT NOT NULL DEFAULT '',
                    {MESSAGE_STATE_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_STATE_TARGET_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                    {MESSAGE_STATE_PRIORITY} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the message sequences already handled
        public static string GetCreateProcessedTable()
        {
            // The composite key (topic, sequence id) records each handled pair once. For example,
            // ("a", 5) and ("b", 5) can both be stored, but a second ("a", 5) is rejected, so an
            // insert attempt that fails on this key is a way to see that the sequence was already
            // handled.
            return $@"CREATE TABLE IF NOT EXISTS {PROCESSED_TABLE_NAME} (
                    {PROCESSED_TOPIC} TEXT NOT NULL DEFAULT '',
                    {PROCESSED_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                    {PROCESSED_CREATE_TIME} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({PROCESSED_TOPIC}, {PROCESSED_SEQUENCE_ID})
                    );";
        }

        // the post-quantum keys (ContactPQKey)
        public static string GetCreatePQKeyTable()
        {
            // The key (contact name, version) keeps one row per version of each contact's keys. A
            // newer version is added as a new row rather than replacing the old one, so older
            // versions stay stored until they are deleted.
            return $@"CREATE TABLE IF NOT EXISTS {PQ_KEY_TABLE_NAME} (
                    {PQ_KEY_CONTACT_NAME} TEXT NOT NULL DEFAULT '',
                    {PQ_KEY_VERSION} INTEGER NOT NULL DEFAULT 0,
                    {PQ_KEY_KEM_SECRET} TEXT NOT NULL DEFAULT '',
                    {PQ_KEY_ECDH_SECRET} TEXT NOT NULL DEFAULT '',
                    {PQ_KEY_SELF_VERSION} INTEGER NOT NULL DEFAULT 0,
                    {PQ_KEY_CONTACT_VERSION} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({PQ_KEY_CONTACT_NAME}, {PQ_KEY_VERSION})
                    );";
        }

        /// <summary>
        /// Builds the post read table with plain create table and no IF NOT EXISTS, so SQLite
        /// rejects the statement when the table already exists. It should only be run where the
        /// table is known to be absent.
        /// </summary>
        public static String GetCreatePostReadTable()
        {
            // The leading spaces are harmless to SQL. varchar(30) and bigint carry TEXT and
            // INTEGER affinity in SQLite, and the length is not enforced. There is no primary key
            // and no NOT NULL constraint, so the same note id can be stored several times and a
            // missing note id is stored as NULL.
            String insertSql = "    " +
                                "create table "
                                + POST_READ_TABLE_NAME
                                + "("
                                + POST_NOTE_ID
                                + " varchar(30) "
                                + ","
                                + POST_READ_TIME
                                + " bigint default 0"
                                + ")"
                                + ";";
            // The string is returned unexecuted, and running it is left to the caller.
            return insertSql;
        }

        /// <summary>
        /// Like the post read builder, this uses plain create table, so running it against a
        /// database that already has the tag table raises an error instead of being skipped.
        /// </summary>
        public static String GetCreateTagTable()
        {
            // TAG_ID is the TEXT primary key. TAG_NAME is declared with a numeric default of 0
            // rather than '', and TAG_MEMBER_COUNT has no default, so a row inserted without a
            // count stores NULL there instead of 0.
            String insertSql = "    " +
                                "create table "
                                + TAG_TABLE_NAME
                                + "("
                                + TAG_ID
                                + " varchar(30) primary key "
                                + ","
                                + TAG_NAME
                                + " varchar(100) default 0 "
                                + ", "
                                + TAG_MEMBER_COUNT
                                + " int "
                                + ","
                                + TAG_STATUS
                                + " int default 0"
                                + ")"
                                + ";";
            // The string is returned as built, with no terminating newline.
            return insertSql;
        }
        /// <summary>
        /// This also uses plain create table with no IF NOT EXISTS, so it fails if the tag contact
        /// table already exists.
        /// </summary>
        public static String GetCreateTagContactTable()
        {
            // The constraint named pk makes the triple (tag id, user id, type) the key. The same
            // user can appear in the same tag once for each type: (t1, u1, 0) and (t1, u1, 1) can
            // both be stored, but a second (t1, u1, 0) is rejected. The user id is varchar with a
            // numeric default of 0.
            String insertSql = "    " +
                                "create table "
                                + TAG_CONTACT_TABLE_NAME
                                + "("
                                + TAG_CONTACT_ID
                                + " varchar(30) "
                                + ","
                                + TAG_CONTACT_USER_NAME
                                + " varchar(100) default 0 "
                                + ","
                                + TAG_CONTACT_USER_ID
                                + " varchar(30) default 0"
                                + ","
                                + TAG_CONTACT_TYPE
                                + " int default 0"
                                + ","
                                + TAG_CONTACT_STATUS
                                + " int default 0"
                                + ", constraint pk primary key (" + TAG_CONTACT_ID + "," + TAG_CONTACT_USER_ID + "," + TAG_CONTACT_TYPE + "))"
                                + ";";
            // The string holds a single statement, so a caller that runs only the first statement
            // of a batch still executes all of it.
            return insertSql;
        }

        // the messages sent to the members of a tag (BroadcastMessage)
        public static string GetCreateBroadcastMessageTable()
        {
            // Unlike every other show column in this file, BROADCAST_MESSAGE_SHOW defaults to 1,
            // so a broadcast row inserted without that column starts out shown, whereas a
            // one-to-one message starts at 0. The received member and read member columns are
            // single TEXT columns, so member lists are kept as strings.
            return $@"CREATE TABLE IF NOT EXISTS {BROADCAST_MESSAGE_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {BROADCAST_MESSAGE_STATUS} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_READ_COUNT} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_OWNER} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_RECEIVER} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_RECEIVED_MEMBER} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_MSG} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_TAG_ID} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_DUEDATE} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_SHOW} INTEGER NOT NULL DEFAULT 1,
                    {BROADCAST_MESSAGE_TR_ID} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_TR_TIME} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_HASH_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_READ_MEMBER} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_HASH_CONTENT_KEY} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_FROM_DEVICE} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_SEND_TIME} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_EDIT} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_FROM_UUID} TEXT NOT NULL DEFAULT '',
                    {BROADCAST_MESSAGE_READ_TO_DELETE_MILLISEC} INTEGER NOT NULL DEFAULT 0,
                    {BROADCAST_MESSAGE_BURN_TIME} INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the messages deleted on another device (SaveDeletedMessage)
        public static string GetCreateDeletedMessageTable()
        {
            // A message global id is the key, so each deleted message is recorded once, and a
            // second INSERT for the same id fails unless the write replaces the row. The
            // is-deleted column defaults to 0 for a row written without it.
            return $@"CREATE TABLE IF NOT EXISTS {DELETED_MESSAGE_TABLE_NAME} (
                    {DELETED_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {DELETED_MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {DELETED_MESSAGE_IS_DELETED} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({DELETED_MESSAGE_GLOBAL_ID})
                    );";
        }

        // the rooms deleted on another device (SaveDeletedChatroom)
        public static string GetCreateDeletedChatroomTable()
        {
            // The room name, stored as TEXT, is the key, so each name has at most one deletion row
            // holding its delete time and flag.
            return $@"CREATE TABLE IF NOT EXISTS {DELETED_CHATROOM_TABLE_NAME} (
                    {DELETED_CHATROOM_NAME} TEXT NOT NULL DEFAULT '',
                    {DELETED_CHATROOM_DELETE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {DELETED_CHATROOM_IS_DELETED} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({DELETED_CHATROOM_NAME})
                    );";
        }

        // the requests to the server that wait to be sent again (UnfinishedTaskData)
        public static string GetCreateUnfinishedTaskTable()
        {
            // A task is kept only as a control type and a payload string. The autoincrement id
            // gives the order in which tasks were queued, so reading them by ascending id replays
            // them in that order.
            return $@"CREATE TABLE IF NOT EXISTS {UNFINISHED_TASK_TABLE_NAME} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    {UNFINISHED_TASK_CONTROL_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {UNFINISHED_TASK_PAYLOAD} TEXT NOT NULL DEFAULT ''
                    );";
        }

        // the notes kept in the safe box (SafeBoxMessage), with the columns DBManager.SafeBoxDeleteAndTypes and DBManager.SafeBoxLookupAndSave write and read:
        // id is the local row, _id the keep id of the server
        public static string GetCreateSafeBoxMessageTable()
        {
            // The table name comes from Data.SafeBoxMessage.TABLE, and the columns are spelled
            // inline, so the DBManager code that reads them has to use the same literal names.
            // object_id is the only column here that is nullable and has no default, so an insert
            // that leaves it out stores NULL instead of ''. Both time_of_creation and create_time
            // exist as separate columns.
            return $@"CREATE TABLE IF NOT EXISTS {Data.SafeBoxMessage.TABLE} (
                    {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                    _id INTEGER NOT NULL DEFAULT 0,
                    time_of_creation INTEGER NOT NULL DEFAULT 0,
                    server_time INTEGER NOT NULL DEFAULT 0,
                    message_type INTEGER NOT NULL DEFAULT 0,
                    message TEXT NOT NULL DEFAULT '',
                    complete_status INTEGER NOT NULL DEFAULT 0,
                    time_of_server_recv INTEGER NOT NULL DEFAULT 0,
                    account_id TEXT NOT NULL DEFAULT '',
                    download_status INTEGER NOT NULL DEFAULT 0,
                    display_status INTEGER NOT NULL DEFAULT 0,
                    object_id TEXT,
                    create_time INTEGER NOT NULL DEFAULT 0
                    );";
        }

        // the messages a reminder was set on (GetReminderMsg reads them by the message's global id)
        public static string GetCreateReminderMessageTable()
        {
            // The message's global id is the key, so a message can have only one reminder row, and
            // setting a second reminder needs an update or replace. The is-group column tells
            // whether the chatroom id column refers to a room or a group.
            return $@"CREATE TABLE IF NOT EXISTS {REMINDER_MESSAGE_TABLE_NAME} (
                    {REMINDER_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_CHATROOM_ID} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_MSG} TEXT NOT NULL DEFAULT '',
                    {REMINDER_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_OWNER} TEXT NOT NULL DEFAULT '',
                    {REMINDER_MESSAGE_CREATE_TIME} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_TRIGGER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_IS_GROUP} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_UNREAD} INTEGER NOT NULL DEFAULT 0,
                    {REMINDER_MESSAGE_UPDATE_TIME} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({REMINDER_MESSAGE_GLOBAL_ID})
                    );";
        }

        // the new-friend flag as DBManager.InviteNewFriendOtherVersion (UpdateNewContact, ResetNewFriend) names it: the contact table's
        // new_friend, under the name account_contact, keyed by the account name
        public static string GetCreateAccountContactView()
        {
            // The string holds three statements: the view, the trigger, and the trigger's inner
            // UPDATE. Whatever runs it must execute the whole batch, not just the first statement.
            // accountId and accountName both come from the account name, and requestTime is always
            // 0. The trigger copies only newFriend, so UPDATE account_contact SET newFriend = 0
            // WHERE accountId = 'x' becomes an update of new_friend on the contact whose account
            // name is 'x', and changes to any other view column are dropped. Inserts and deletes
            // on the view have no trigger, so SQLite rejects them.
            return $@"CREATE VIEW IF NOT EXISTS account_contact AS SELECT {CONTACT_ACCOUNT_NAME} AS accountId, {CONTACT_ACCOUNT_NAME} AS accountName,
                    {CONTACT_NEW_FRIEND} AS newFriend, 0 AS requestTime FROM {CONTACT_TABLE_NAME};
                    CREATE TRIGGER IF NOT EXISTS account_contact_update INSTEAD OF UPDATE ON account_contact
                    BEGIN UPDATE {CONTACT_TABLE_NAME} SET {CONTACT_NEW_FRIEND} = NEW.newFriend WHERE {CONTACT_ACCOUNT_NAME} = OLD.accountId; END;";
        }

        // the previews of links (UrlLinkData)
        public static string GetCreateUrlPreviewTable()
        {
            // The link text is the key, so each URL has one cached preview. Refreshing a preview
            // has to replace the row, and the update time column can be compared to decide whether
            // a stored preview is stale.
            return $@"CREATE TABLE IF NOT EXISTS {URL_PREVIEW_TABLE_NAME} (
                    {URL_PREVIEW_LINK} TEXT NOT NULL DEFAULT '',
                    {URL_PREVIEW_TITLE} TEXT NOT NULL DEFAULT '',
                    {URL_PREVIEW_DESCRIPTION} TEXT NOT NULL DEFAULT '',
                    {URL_PREVIEW_IMAGE_URL} TEXT NOT NULL DEFAULT '',
                    {URL_PREVIEW_UPDATE_TIME} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({URL_PREVIEW_LINK})
                    );";
        }

        // the reactions to one-to-one messages (FeedbackMessage), one a member and message
        public static string GetCreateFeedbackTable()
        {
            // The key (global id, owner) allows one reaction row per member per message: a second
            // reaction by the same owner on the same message conflicts, while different owners can
            // each react to that message.
            return $@"CREATE TABLE IF NOT EXISTS {FEEDBACK_MESSAGE_TABLE_NAME} (
                    {FEEDBACK_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_MESSAGE_CHATROOM_ID} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_MESSAGE_VALUE} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_MESSAGE_COMMENT} TEXT NOT NULL DEFAULT '',
                    {FEEDBACK_MESSAGE_FEEDBACK_ID} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_MESSAGE_OWNER} TEXT NOT NULL DEFAULT '',
                    {FEEDBACK_MESSAGE_DUEDATE} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({FEEDBACK_MESSAGE_GLOBAL_ID}, {FEEDBACK_MESSAGE_OWNER})
                    );";
        }

        // the reactions to group messages (FeedbackMessage), one a member and message
        public static string GetCreateGroupFeedbackTable()
        {
            // This mirrors the one-to-one reaction table, but with a group id in place of the
            // chatroom id. It uses the same (global id, owner) key, so each member has one
            // reaction per group message.
            return $@"CREATE TABLE IF NOT EXISTS {FEEDBACK_GROUP_MESSAGE_TABLE_NAME} (
                    {FEEDBACK_GROUP_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_GROUP_MESSAGE_GROUP_ID} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_GROUP_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_GROUP_MESSAGE_VALUE} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_GROUP_MESSAGE_COMMENT} TEXT NOT NULL DEFAULT '',
                    {FEEDBACK_GROUP_MESSAGE_FEEDBACK_ID} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_GROUP_MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                    {FEEDBACK_GROUP_MESSAGE_OWNER} TEXT NOT NULL DEFAULT '',
                    {FEEDBACK_GROUP_MESSAGE_DUEDATE} INTEGER NOT NULL DEFAULT 0,
                    PRIMARY KEY({FEEDBACK_GROUP_MESSAGE_GLOBAL_ID}, {FEEDBACK_GROUP_MESSAGE_OWNER})
                    );";
        }
    }
}
