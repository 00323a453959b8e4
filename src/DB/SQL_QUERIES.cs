/*
 * Supplies SQL fragments concatenated into one query. MESSAGE_SELECT_V2 opens a subselect that
 * renames the message columns. A room-id piece for the group or one-to-one table closes it, and
 * the AND pieces then narrow the rows. Parameters bind in text order: the room id first, then the
 * two times.
 */
namespace LorraRex.DB
{
    /// <summary>
    /// The pieces GetMessageByTimeConditionV2 (DBManager.TimeRangeAndEmptyTags) joins into its query on the native store:
    /// the messages of one room (one "?" for its id), optionally between two times (two "?").
    /// </summary>
    internal static class SQL_QUERIES
    {
        public const string MESSAGE_TABLE_NAME = DBSchema.MESSAGE_TABLE_NAME;
        public const string GROUP_MESSAGE_TABLE_NAME = DBSchema.GROUP_MESSAGE_TABLE_NAME;

        public const string COLUMN_SENDER_MID = "sender_mid";
        public const string COLUMN_REVERSE_CONTENT = "reverse_content";
        public const string COLUMN_SENDER_ACCOUNT = "sender_account";
        public const string COLUMN_SENDER_NICKNAME = "sender_nickname";
        public const string COLUMN_SEND_TIME = "send_time";
        public const string COLUMN_TYPE = "type";
        public const string COLUMN_DISPLAY_TYPE = "display_type";
        public const string COLUMN_MDATE = "mdate";

        /// <summary>
        /// The text ends with "show, ", so exactly one of the two room-id pieces must follow to
        /// finish the column list, the FROM and the outer WHERE.
        /// </summary>
        public const string MESSAGE_SELECT_V2 = "SELECT * FROM (SELECT id AS sender_mid, msg AS reverse_content, owner AS sender_account, owner AS sender_nickname, "
            + "send_time, status AS type, msg_type AS display_type, server_time AS mdate, show, ";
        /// <summary>
        /// Both room pieces alias their id column to room_id, so the outer filter and the later
        /// conditions are the same for either table.
        /// </summary>
        public const string GROUP_CHATROOM_ID_CONDITION_V2 = "group_id AS room_id FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + ") WHERE room_id = ?";
        public const string FRIEND_CHATROOM_ID_CONDITION_V2 = "chat_room_id AS room_id FROM " + DBSchema.MESSAGE_TABLE_NAME + ") WHERE room_id = ?";
        public const string MESSAGE_DATA_CONDITION_V2 = " AND reverse_content != ''";
        public const string FRIEND_MESSAGE_CONDITION_V2 = " AND show = 1";
        // {0} the table, {1} and {2} the member disclosure values: the shown message types of the room
        public const string MESSAGE_SELECT_DISPLAYTYPE_CONDITION_V2 = " AND display_type IN (SELECT DISTINCT msg_type FROM {0} WHERE {1} <= {2})";
        /// <summary>
        /// With both values "0", the {1} &lt;= {2} test becomes 0 &lt;= 0, which holds for every
        /// row. The subquery then returns every distinct msg_type in the table.
        /// </summary>
        public const string GROUP_MEMBER_DISCLOSURE = "0";
        public const string MAX_MEMBER_DISCLOSURE = "0";
        public const string MESSAGE_ORDER_BY_GROUP_V2 = "";
        /// <summary>
        /// Both bounds are inclusive against server_time (aliased mdate). Bind the start time
        /// first, then the end time.
        /// </summary>
        public const string MESSAGE_SELECT_DISPLAY_TIME_CONDITION_V2 = " AND mdate >= ? AND mdate <= ?";

        public const string MESSAGE_READ_ERROR = "GetMessageByTimeConditionV2: can't read row ";
        public const string MESSAGE_READ_ERROR_LOG = "GetMessageByTimeConditionV2: ";
    }
}
