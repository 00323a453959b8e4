/*
 * Maps the short constant names the DBManager partial class uses onto DBSchema's table and column
 * names, and builds a few fixed SQL strings from them, so the query code in the class's other
 * pieces never spells a table name itself. Every member here is a compile-time const, so a changed
 * DBSchema name flows into these strings at build time. Two small enums tie delivery and
 * message-type comparisons to values from NetworkConstant and DBSchema.
 */
using LorraRex.DB.Data;

namespace LorraRex.DB
{
    /// <summary>
    /// The names the DBManager pieces use bare for this version's tables and columns (DBSchema), and the states they compare.
    /// </summary>
    internal partial class DBManager
    {
        // settings and processed sequence ids (DBManager.SettingsAndSequenceChecks)
        private const string SETTING_TABLE = DBSchema.SETTING_TABLE_NAME;
        private const string MESSAGE_PROCESS_TABLE = DBSchema.PROCESSED_TABLE_NAME;
        /// <summary>
        /// Resolves to the same table as DB_CONTACT_KEY_TABLE below, so both names reach the
        /// contact key table.
        /// </summary>
        private const string E2EE_KEYS_TABLE = DBSchema.CONTACT_KEY_TABLE_NAME;
        private const string GROUP_MESSAGE_TABLE = DBSchema.GROUP_MESSAGE_TABLE_NAME;
        private const string GROUP_MESSAGE_TABLE_GROUP_ID = DBSchema.GROUP_MESSAGE_GROUP_ID;
        /// <summary>
        /// The sender id is the column DBSchema names the group message owner.
        /// </summary>
        private const string GROUP_MESSAGE_TABLE_SENDER_ID = DBSchema.GROUP_MESSAGE_OWNER;
        private const string GROUP_MESSAGE_TABLE_DELETE_TIME = DBSchema.GROUP_MESSAGE_BURN_TIME;
        private const string GROUP_MESSAGE_TABLE_RECALL_TIME = DBSchema.GROUP_MESSAGE_EDIT;

        // the contacts' keys and the rooms (DBManager.KeySavesRoomDeletesOtherVersion)
        private const string DB_CONTACT_KEY_TABLE = DBSchema.CONTACT_KEY_TABLE_NAME;
        /// <summary>
        /// DB_CONTACT_KEY_ID and DB_CONTACT_KEY_CONTACT_ID both resolve to the contact id column,
        /// so either name selects the same value.
        /// </summary>
        private const string DB_CONTACT_KEY_ID = DBSchema.CONTACT_KEY_CONTACT_ID;
        private const string DB_CONTACT_KEY_TYPE = DBSchema.CONTACT_KEY_HASH_TYPE;
        private const string DB_CONTACT_KEY_KEY = DBSchema.CONTACT_KEY_KEY;
        private const string DB_CONTACT_KEY_HASH_ID = DBSchema.CONTACT_KEY_HASH_ID;
        private const string DB_CONTACT_KEY_CONTACT_ID = DBSchema.CONTACT_KEY_CONTACT_ID;
        /// <summary>
        /// Despite the READ name, this resolves to the key's send count column.
        /// </summary>
        private const string DB_CONTACT_KEY_READ = DBSchema.CONTACT_KEY_SEND_COUNT;
        private const string DB_CONTACT_KEY_CREATED_DATE = DBSchema.CONTACT_KEY_CREATE_DATE;
        // the contact's key with the hash id and type (contact id, hash id, hash type)
        private const string DB_CONTACT_KEY_QUERY = "SELECT * FROM " + DBSchema.CONTACT_KEY_TABLE_NAME + " WHERE " + DBSchema.CONTACT_KEY_CONTACT_ID + " = ? AND "
            + DBSchema.CONTACT_KEY_HASH_ID + " = ? AND " + DBSchema.CONTACT_KEY_HASH_TYPE + " = ?;";
        /// <summary>
        /// A chat room is keyed by the shared COMMON_ID column, and its messages point back to it
        /// through MESSAGE_CHAT_ROOM_ID.
        /// </summary>
        private const string DB_CHAT_ROOM_TABLE = DBSchema.CHATROOM_TABLE_NAME;
        private const string DB_CHAT_ROOM_ID = DBSchema.COMMON_ID;
        private const string DB_CHAT_MESSAGE_TABLE = DBSchema.MESSAGE_TABLE_NAME;
        private const string DB_CHAT_MESSAGE_CHAT_ROOM_ID = DBSchema.MESSAGE_CHAT_ROOM_ID;

        // a new group's message task (DBManager.CreateGroupOtherVersion): the group's message topic, its fetch task dropped and made again
        private const string MULTI_CHAT_ID_FORMAT2 = Mqtt.MqttTopics.TOPIC_GROUP_MESSAGEBOX;
        private const string SQL_TASK_DELETE = "DELETE FROM " + DBSchema.TASK_TABLE_NAME + " WHERE " + DBSchema.TASK_TOPIC + " = @localGroupId;";
        private const string SQL_TASK_INSERT_ALL = "INSERT INTO " + DBSchema.TASK_TABLE_NAME + " (" + DBSchema.TASK_TOPIC + ", " + DBSchema.TASK_START_SEQUENCE_ID + ", "
            + DBSchema.TASK_SEQUENCE_ID + ", " + DBSchema.TASK_PRIORITY + ") VALUES (@localGroupId, 0, 0, 0);";

        // messages, quotes, announcements and groups by id (DBManager.GlobalIdLookupsOtherVersion)
        private const string TABLE_MESSAGE = DBSchema.MESSAGE_TABLE_NAME;
        private const string MESSAGE_ID = DBSchema.COMMON_ID;
        private const string MESSAGE_GLOBAL_ID = DBSchema.MESSAGE_GLOBAL_ID;
        private const string MESSAGE_TR_ID = DBSchema.MESSAGE_TR_ID;
        private const string MESSAGE_TR_TIME = DBSchema.MESSAGE_TR_TIME;
        private const string MESSAGE_USER_ID = DBSchema.MESSAGE_OWNER;
        private const string MESSAGE_YIELD = DBSchema.MESSAGE_HASH_CONTENT_KEY;
        private const string MESSAGE_LAST_ISREAD = DBSchema.MESSAGE_READ_COUNT;
        private const string MESSAGE_SECRET_DELETE_TIME = DBSchema.MESSAGE_READ_TO_DELETE_MILLISEC;
        /// <summary>
        /// Unlike most names here, these two are literal column names rather than DBSchema
        /// constants.
        /// </summary>
        private const string MESSAGE_IS_SECRET = "is_secret";
        private const string MESSAGE_FILE_MIMI_TYPE = "file_mime_type";
        /// <summary>
        /// Quotes are rows of the message table itself, matched by the message global id; deleted
        /// ones are matched by the deleted message table's global id.
        /// </summary>
        private const string TABLE_QUOTE = DBSchema.MESSAGE_TABLE_NAME;
        private const string QUOTE_QUOTE_ID = DBSchema.MESSAGE_GLOBAL_ID;
        private const string QUOTE_USER_ID = DBSchema.MESSAGE_GLOBAL_ID;
        private const string TABLE_QUOTE_DEELTED = DBSchema.DELETED_MESSAGE_TABLE_NAME;
        private const string QUOTE_DELETED_QUOTE_ID = DBSchema.DELETED_MESSAGE_GLOBAL_ID;
        private const string TABLE_ANNOUNCE = DBSchema.ANNOUNCE_TABLE_NAME;
        /// <summary>
        /// Announcements and group info rows are keyed by the shared COMMON_ID column, like
        /// messages and rooms.
        /// </summary>
        private const string ANNOUNCE_ID = DBSchema.COMMON_ID;
        private const string TABLE_GROUP_INFO = DBSchema.GROUP_INFO_TABLE_NAME;
        private const string GROUP_INFO_ID = DBSchema.COMMON_ID;

        /// <summary>
        /// Casting FAIL to int yields NetworkConstant's sending-fail value.
        /// </summary>
        public enum SendState
        {
            FAIL = NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL
        }

        // the message types DBManager.ReadToDeleteAndReadMarks leaves unread: a reaction answers a message, it is not read
        public enum MessageType
        {
            /// <summary>
            /// Casting REPLY to int yields DBSchema's feedback message type.
            /// </summary>
            REPLY = DBSchema.MessageType.DB_MESSAGE_TYPE_FEEDBACK_MSG
        }
    }
}
