/*
 * Builds SQL schema text for message, key, sequence and cache tables. Each static method returns
 * one CREATE TABLE IF NOT EXISTS statement, filling in table and column names from constants of
 * the partial DBSchema class, and runs nothing itself. The methods share no state, so the order
 * they are called in does not matter. Every column other than an autoincrement id is NOT NULL with
 * a default of 0 or '', so an insert that omits a column stores that default. Because of IF NOT
 * EXISTS, running a statement against an existing table changes nothing, so columns added here
 * never reach tables that already exist.
 */
namespace LorraRex.DB
{
    partial class DBSchema
    {
        /// <summary>
        /// COMMON_ID is INTEGER PRIMARY KEY AUTOINCREMENT, so the database assigns each row an
        /// increasing id, and in SQLite an id freed by a delete is not reused. Member lists such as
        /// the receiver, read and received members are single TEXT columns, so any list structure
        /// lives inside the string.
        /// </summary>
        public static string GetCreateGroupMessageTable()
        {
            // The verbatim interpolated string keeps its line breaks and indentation in the SQL,
            // which the parser treats only as whitespace. The last column has no trailing comma
            // before the closing parenthesis, so a column appended at the end needs a comma added
            // to the line above it.
            string query = $@"CREATE TABLE IF NOT EXISTS {GROUP_MESSAGE_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {GROUP_MESSAGE_STATUS} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_READ_COUNT} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_OWNER} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_RECEIVER} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_RECEIVED_MEMBER} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_MSG} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_GROUP_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_TIME} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_DUEDATE} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_SHOW} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_TR_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_TR_TIME} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_HASH_TYPE} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_READ_MEMBER} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_HASH_CONTENT_KEY} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_FROM_DEVICE} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_SEND_TIME} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_EDIT} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_GLOBAL_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_FROM_UUID} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_READ_TO_DELETE_MILLISEC} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_BURN_TIME} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_FEEDBACK_RECORD} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_UNIQUE_ID} TEXT NOT NULL DEFAULT '',
                {GROUP_MESSAGE_TOPIC_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_MESSAGE_IS_CHECKED_KEYWORD} INTEGER NOT NULL DEFAULT 0
                );";
            return query;
        }

        /// <summary>
        /// Ties one autoincrement row to a group through GROUP_KEY_GROUP_ID. No uniqueness is
        /// declared on hash type, hash id or group, so the same key can be inserted twice.
        /// </summary>
        public static string GetCreateGroupKey()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {GROUP_KEY_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {GROUP_KEY_HASH_TYPE} INTEGER NOT NULL DEFAULT 0,
                {GROUP_KEY_KEY} TEXT NOT NULL DEFAULT '',
                {GROUP_KEY_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_KEY_GROUP_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_KEY_SEND_COUNT} INTEGER NOT NULL DEFAULT 0,
                {GROUP_KEY_CREATE_DATE} INTEGER NOT NULL DEFAULT 0
                );";
            return query;
        }


        /// <summary>
        /// Uses the same layout as the group key table, with a contact id in place of the group id.
        /// A change to one definition is not carried over to the other.
        /// </summary>
        public static string GetCreateContactKey()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {CONTACT_KEY_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {CONTACT_KEY_HASH_TYPE} INTEGER NOT NULL DEFAULT 0,
                {CONTACT_KEY_KEY} TEXT NOT NULL DEFAULT '',
                {CONTACT_KEY_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                {CONTACT_KEY_CONTACT_ID} INTEGER NOT NULL DEFAULT 0,
                {CONTACT_KEY_SEND_COUNT} INTEGER NOT NULL DEFAULT 0,
                {CONTACT_KEY_CREATE_DATE} INTEGER NOT NULL DEFAULT 0
                );";
            return query;
        }

        /// <summary>
        /// Stores topic, message and chat room topic as text plus an integer server time, keyed
        /// only by the autoincrement id.
        /// </summary>
        public static string GetCreateTempMessage()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {TEMP_MESSAGE_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {TEMP_MESSAGE_TOPIC} TEXT NOT NULL DEFAULT '',
                {TEMP_MESSAGE_MESSAGE} TEXT NOT NULL DEFAULT '',
                {TEMP_MESSAGE_CHATROOM_TOPIC} TEXT NOT NULL DEFAULT '',
                {TEMP_MESSAGE_SERVER_TIME} INTEGER NOT NULL DEFAULT 0
                );";
            return query;
        }

        /// <summary>
        /// Keyed by SETTING_KEY alone, so each key has at most one row. A second plain INSERT of
        /// the same key fails with a constraint error, so changing a value needs UPDATE or an
        /// INSERT with a conflict clause.
        /// </summary>
        public static string GetCreateSetting_New()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {SETTING_TABLE_NAME_NEW} (
                {SETTING_KEY} TEXT NOT NULL DEFAULT '',
                {SETTING_VALUE} TEXT NOT NULL DEFAULT '',
                PRIMARY KEY({SETTING_KEY})
                );";


            return query;
        }

        /// <summary>
        /// Keys enterprise rows by account name, so each account has one row. ENTERPRISE_HAVE_KEY
        /// is an integer column that defaults to 0.
        /// </summary>
        public static string GetEnterpriseList()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {ENTERPRISE_TABLE_NAME} (
                {ENTERPRISE_ACCOUNT_NAME} TEXT NOT NULL DEFAULT '',
                {ENTERPRISE_DISPLAY_NAME} TEXT NOT NULL DEFAULT '',
                {ENTERPRISE_PHOTO_KEY} TEXT NOT NULL DEFAULT '',
                {ENTERPRISE_HAVE_KEY} INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY({ENTERPRISE_ACCOUNT_NAME})
                );";
            return query;
        }

        /// <summary>
        /// The only key is the autoincrement id, so several rows may hold the same topic and
        /// message.
        /// </summary>
        public static string GetCreateSendingTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {SENDING_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {SENDING_TOPIC} TEXT NOT NULL DEFAULT '',
                {SENDING_MESSAGE} TEXT NOT NULL DEFAULT ''
                );";
            return query;
        }

        /// <summary>
        /// Keyed by topic, so the table holds a single sequence id and server time for each topic.
        /// </summary>
        public static string GetCreateSequenceIdTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {SEQUENCE_ID_TABLE_NAME} (
                {SEQUENCE_ID_TOPIC} TEXT NOT NULL DEFAULT '',
                {SEQUENCE_ID_SID} INTEGER NOT NULL DEFAULT 0,
                {SEQUENCE_ID_SERVER_TIME} INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY({SEQUENCE_ID_TOPIC})
                );";
            return query;
        }
        /// <summary>
        /// Uses a composite key of read id and account. One account may appear under many ids and
        /// one id under many accounts, but each pair only once, so inserting an existing pair again
        /// with a plain INSERT fails.
        /// </summary>
        public static string GetCreateGroupReadTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {GROUP_READ_TABLE_NAME} (
                {GROUP_READ_ID} INTEGER NOT NULL DEFAULT 0,
                {GROUP_READ_ACCOUNT} TEXT NOT NULL DEFAULT '',
                {GROUP_READ_TIME} INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY({GROUP_READ_ID}, {GROUP_READ_ACCOUNT})
                );";


            return query;
        }


        /// <summary>
        /// Each row carries a topic, a start sequence id, a current sequence id and a priority. No
        /// index or ordering is declared, so any ordering by priority has to come from the query
        /// that reads the rows.
        /// </summary>
        public static string GetCreateTaskTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {TASK_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {TASK_TOPIC} TEXT NOT NULL DEFAULT '',
                {TASK_START_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                {TASK_SEQUENCE_ID} INTEGER NOT NULL DEFAULT 0,
                {TASK_PRIORITY} INTEGER NOT NULL DEFAULT 0
                );";
            return query;
        }

        /// <summary>
        /// The composite key of id and topic allows only one row for each pair.
        /// </summary>
        public static string GetCreateSIDTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {SID_TABLE_NAME} (
                {SID_ID} INTEGER NOT NULL DEFAULT 0,
                {SID_TOPIC} TEXT NOT NULL DEFAULT '',
                {SID_CREATE_TIME} INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY({SID_ID}, {SID_TOPIC})
                );";
            return query;
        }


        /// <summary>
        /// Records account, owner, hash id, hash type, send time and a cold down value. Apart from
        /// the autoincrement id, none of these columns is declared unique.
        /// </summary>
        public static string GetCreateAskKeyTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {ASK_KEY_TABLE_NAME} (
                {COMMON_ID} INTEGER PRIMARY KEY AUTOINCREMENT,
                {ASK_KEY_ACCOUNT} TEXT NOT NULL DEFAULT '',
                {ASK_KEY_OWNER} TEXT NOT NULL DEFAULT '',
                {ASK_KEY_HASH_ID} INTEGER NOT NULL DEFAULT 0,
                {ASK_KEY_HASH_TYPE} INTEGER NOT NULL DEFAULT 0,
                {ASK_KEY_SEND_TIME} INTEGER NOT NULL DEFAULT 0,
                {ASK_KEY_COLD_DOWN} INTEGER NOT NULL DEFAULT 0
                );";

            return query;
        }

        /// <summary>
        /// Keyed by task id, so each task id maps to at most one scheduled message. The chat room
        /// id is stored as an integer.
        /// </summary>
        public static string GetCreateScheduleMessgeTable()
        {
            string query = $@"CREATE TABLE IF NOT EXISTS {SCHEDULE_MESSAGE_TABLE_NAME} (
                {SCHEDULE_MESSAGE_TASK_ID} INTEGER NOT NULL DEFAULT 0,
                {SCHEDULE_MESSAGE_CHATROOM_ID} INTEGER NOT NULL DEFAULT 0,
                {SCHEDULE_MESSAGE_TYPE} INTEGER NOT NULL DEFAULT 0,
                {SCHEDULE_MESSAGE_MSG} TEXT NOT NULL DEFAULT '',
                {SCHEDULE_MESSAGE_CREATE_TIME} INTEGER NOT NULL DEFAULT 0,
                {SCHEDULE_MESSAGE_TASK_TIME} INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY({SCHEDULE_MESSAGE_TASK_ID})
                );";
            return query;
        }

        /// <summary>
        /// Unlike the interpolated methods above, this one builds its statement by concatenation,
        /// so each fragment must carry its own spaces and commas. The first pieces join into the
        /// table name followed directly by an opening parenthesis with no space between them, which
        /// SQL accepts. The group id column here is TEXT.
        /// </summary>
        public static string GetCreateScheduleGroupMessgeTable()
        {
            
            // The PRIMARY KEY fragment has no trailing comma and is followed directly by the
            // closing parenthesis and semicolon, so the statement ends in PRIMARY KEY(task id));.
            string query =
                            @"CREATE TABLE IF NOT EXISTS "+ SCHEDULE_GROUP_MESSAGE_TABLE_NAME + @"(" +
                                SCHEDULE_GROUP_MESSAGE_TASK_ID+ @" INTEGER NOT NULL DEFAULT 0, " +
                                SCHEDULE_GROUP_MESSAGE_GROUP_ID + @" TEXT NOT NULL DEFAULT '', " +
                                SCHEDULE_GROUP_MESSAGE_TYPE + @" INTEGER NOT NULL DEFAULT 0, " +
                                SCHEDULE_GROUP_MESSAGE_MSG + @" TEXT NOT NULL DEFAULT '', " +
                                SCHEDULE_GROUP_MESSAGE_CREATE_TIME + @"  INTEGER NOT NULL DEFAULT 0, " +
                                SCHEDULE_GROUP_MESSAGE_TASK_TIME + @"  INTEGER NOT NULL DEFAULT 0, " +
                                "PRIMARY KEY("+ SCHEDULE_GROUP_MESSAGE_TASK_ID + ")" +
                            ");";
            
            return query;
        }

        /// <summary>
        /// Keyed by RTC_CALL_KEY, with an integer save time. The trailing space after the semicolon
        /// is ignored by the parser.
        /// </summary>
        public static string GetCreateRtcCallTable()
        {
            string query =
                @"CREATE TABLE IF NOT EXISTS " + RTC_CALL_TABLE_NAME + @"(" +
                RTC_CALL_KEY + @" TEXT NOT NULL DEFAULT '', " +
                RTC_CALL_SAVE_TIME + @" INTEGER NOT NULL DEFAULT 0, " +
                "PRIMARY KEY(" + RTC_CALL_KEY + ")" +
                "); ";

            return query;
        }

        /// <summary>
        /// Keeps one row per room id, holding post data as text with an integer update time.
        /// Storing newer data for a room that already has a row therefore needs an update or
        /// replace rather than a second insert.
        /// </summary>
        public static string GetCreatePostCacheTable()
        {
            string query =
    @"CREATE TABLE IF NOT EXISTS " + POST_TABLE_NAME + @"(" +
    POST_ROOM_ID + @" TEXT NOT NULL DEFAULT '', " +
    POST_DATA + @" TEXT NOT NULL DEFAULT '', " +
    POST_UPDATE_TIME + @" INTEGER NOT NULL DEFAULT 0, " +
    "PRIMARY KEY(" + POST_ROOM_ID + ")" +
    "); ";

            return query;
        }
    }
}
