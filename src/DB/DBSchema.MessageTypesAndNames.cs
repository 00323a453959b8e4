/*
 * Declares the integer codes used to store key kinds, message kinds, notification kinds and
 * notification statuses, plus the table and column names for scheduled group messages, call
 * records, posts, post reads, tags and tag members. The enums carry explicit values, so the stored
 * numbers stay the same if members are reordered. GetSupportMessageTypes is the only method: it
 * casts a fixed list of MessageType members to int and joins their decimal strings with commas.
 * Nothing here keeps state beyond the static name fields.
 */
namespace LorraRex.DB
{
    partial class DBSchema
    {
        // key type
        public enum KeyType
        {
            /// <summary>
            /// Each member has an explicit value from 0 to 3, so casting a stored number back gives
            /// the same member even if the declaration order changes.
            /// </summary>
            KEY_VER_RSA = 0,
            KEY_VER_AES = 1,
            KEY_VER_AES_DECODE= 2,
            KEY_VER_SAFEBOX_AES = 3,
        };
        /// <summary>
        /// The values are not contiguous: they group by family, with 100s for announcements, 400s
        /// for deletion, expiry and decode failure, 700s for posts, notes and albums, and 900s for
        /// kanban events. Casting a stored int with no member, such as 4, 5 or 908, still succeeds
        /// in C# and yields an unnamed enum value rather than an error.
        /// </summary>
        public enum MessageType
        {
            DB_MESSAGE_TYPE_MSG = 0,
            DB_MESSAGE_TYPE_CALL = 1,
            DB_MESSAGE_TYPE_IMAGE = 2,
            DB_MESSAGE_TYPE_VOICE = 3,
            DB_MESSAGE_TYPE_VIDEO = 6,
            DB_MESSAGE_TYPE_GIF = 7,
            DB_MESSAGE_TYPE_FILE = 8, // share file
            DB_MESSAGE_TYPE_ALBUM = 9,
            DB_MESSAGE_TYPE_PIN = 30, 
            DB_MESSAGE_TYPE_STICKER = 33,
            DB_MESSAGE_TYPE_CONTACT_INFO = 34, // share contact
            DB_MESSAGE_TYPE_GROUP_ANNOUNCE = 100,
            DB_MESSAGE_TYPE_ANNOUNCE_MSG = 101,
            DB_MESSAGE_TYPE_ANNOUNCE_IMAGE = 102,
            DB_MESSAGE_TYPE_ANNOUNCE_UNKNOWN = 103,
            DB_MESSAGE_TYPE_ANNOUNCE_LOADING = 104,
            DB_MESSAGE_TYPE_ANNOUNCE_FILE = 105,
            DB_MESSAGE_TYPE_GROUP_CALL = 130,
            DB_MESSAGE_TYPE_FEEDBACK_MSG = 200,
            DB_MESSAGE_TYPE_HELLO = 300,
            DB_MESSAGE_TYPE_DELETE = 400,
            DB_MESSAGE_TYPE_EXPIRED = 401,
            DB_MESSAGE_TYPE_DECODE_FAIL = 402,
            DB_MESSAGE_TYPE_READ_TO_DELETE = 504,
            DB_MESSAGE_TYPE_NEW_POST = 700,
            DB_MESSAGE_TYPE_SHARE_POST = 701,
            DB_MESSAGE_TYPE_NEW_COMMENT = 702,
            DB_MESSAGE_TYPE_CREATE_NOTE = 710,
            DB_MESSAGE_TYPE_ADD_ALBUM_PHOTO = 711,
            DB_MESSAGE_TYPE_DELETE_ALBUM_PHOTO = 712,
            DB_MESSAGE_TYPE_DELETE_ALBUM = 713,
            DB_MESSAGE_TYPE_CHANGE_ALBUM_NAME = 714,
            DB_MESSAGE_TYPE_CHANGE_ALBUM_COVER = 715,
            DB_MESSAGE_TYPE_TRANSFER_POINT = 800,
            DB_MESSAGE_TYPE_KANBAN_NEW_CARD = 900, // New card
            DB_MESSAGE_TYPE_KANBAN_MOVE_BOARD = 901, // Move board
            DB_MESSAGE_TYPE_KANBAN_NEW_COMMENT = 902, // New comment
            DB_MESSAGE_TYPE_KANBAN_EXPIRE_SOON = 903, // Due date will be over, in 24h, in 1h, etc
            DB_MESSAGE_TYPE_KANBAN_EXPIRED = 904, // Due date is up
            DB_MESSAGE_TYPE_KANBAN_DELEGATE = 905, // Set as a delegate
            DB_MESSAGE_TYPE_KANBAN_SHARE_CARD = 906, // Card share
            DB_MESSAGE_TYPE_KANBAN_MOVE_ALL_CARDS = 907, // Move all in column
            DB_MESSAGE_TYPE_KANBAN_EDIT_EXPIRE_DATE = 909, //Edit Expire date
            /// <summary>
            /// The negative code sits outside every other range, so it cannot collide with any of
            /// the positive codes.
            /// </summary>
            DB_MESSAGE_TYPE_UNKOWN = -88
        };

        /// <summary>
        /// NONE uses -1 so that 0 stays free for MENTION_MESSAGE. Some codes match MessageType
        /// numbers, such as 905 for the kanban delegate and 401 for the due-date reminder. The two
        /// are separate enum types, so such matches only line up when both are compared as ints.
        /// </summary>
        public enum NotifacationMessageType
        {
            NONE = -1,
            MENTION_MESSAGE = 0,
            FEEDBACK_AGREE = 1,
            FEEDBACK_DISAGREE = 2,
            FEEDBACK_HEART = 3,
            ADD_FRIEND = 4,
               
            JOIN_GROUP = 5,
            JOIN_ANNONYMOUS_GROUP = 6,

            DELETE_MESSAGE = 70,

            FEEDBACK_EMOJI = 200,

            REMINDER = 400,
            REMINDER_DUE_DATE = 401,

            LIKE_POST = 703,
            CREATE_POST = 704,
            POST_MENTION = 705,
            REPLY_USERPOST = 706,
            CONTACT_CREATE_POST = 707,
            REPLY_POST_REPLY = 708,

            KANBAN_DELEGATE_SET = 905,
            KANBAN_SHARE = 908,
        }

        /// <summary>
        /// The values 0, 1 and 9 are explicit, and the gaps between them have no members.
        /// </summary>
        public enum NotifacationMessageStatus
        {
            DEFAULT = 0,
            REMINDER_UNREAD = 1,
            WAIT_FOR_PROCESS = 9,
        };

        /// <summary>
        /// Each group of fields names one table followed by its columns, and queries are meant to
        /// use these names instead of literal strings.
        /// </summary>
        public static string SCHEDULE_GROUP_MESSAGE_TABLE_NAME = "schedule_group_message";
        public static string SCHEDULE_GROUP_MESSAGE_TASK_ID = "task_id";
        public static string SCHEDULE_GROUP_MESSAGE_GROUP_ID = "group_id";
        public static string SCHEDULE_GROUP_MESSAGE_TYPE = "type";
        public static string SCHEDULE_GROUP_MESSAGE_MSG = "msg";
        public static string SCHEDULE_GROUP_MESSAGE_CREATE_TIME = "create_time";
        public static string SCHEDULE_GROUP_MESSAGE_TASK_TIME = "task_time";
        public static string RTC_CALL_TABLE_NAME = "rtc_call";
        public static string RTC_CALL_KEY = "rkey";
        public static string RTC_CALL_SAVE_TIME = "save_time";
        public static string POST_TABLE_NAME = "post";
        public static string POST_ROOM_ID = "room_id";
        public static string POST_DATA = "data";
        public static string POST_UPDATE_TIME = "update_time";
        /// <summary>
        /// The post_read table's columns are the two fields after this one, while POST_ROOM_ID,
        /// POST_DATA and POST_UPDATE_TIME belong to the post table above.
        /// </summary>
        public static string POST_READ_TABLE_NAME = "post_read";
        public static string POST_NOTE_ID = "note_id";
        public static string POST_READ_TIME = "read_time";
        public static string TAG_TABLE_NAME = "tag";
        public static string TAG_ID = "tag_id";
        public static string TAG_NAME = "name";
        public static string TAG_MEMBER_COUNT = "tag_cnt";
        public static string TAG_STATUS = "status"; // 1: valid 9: invalid
        /// <summary>
        /// TAG_CONTACT_ID and TAG_CONTACT_STATUS hold the same strings as TAG_ID and TAG_STATUS,
        /// tag_id and status, so the two tag tables share those column names.
        /// </summary>
        public static string TAG_CONTACT_TABLE_NAME = "tag_contact";
        public static string TAG_CONTACT_ID = "tag_id";
        public static string TAG_CONTACT_USER_NAME = "user_name";
        public static string TAG_CONTACT_USER_ID = "user_id";
        public static string TAG_CONTACT_TYPE = "type"; // 1: add, 2: delete
        public static string TAG_CONTACT_STATUS = "status"; // 1: valid 9: invalid

        /// <summary>
        /// The result does not depend on the argument; every call returns the same string, built
        /// from the list below.
        /// </summary>
        public static string GetSupportMessageTypes(int idx = 0)
        {
            // The list is written out by hand, so a new MessageType member is left out of the
            // result until it is added here. Each entry casts to int before ToString, so the
            // string holds the number rather than the member name, for example "30" for
            // DB_MESSAGE_TYPE_PIN and "-88" for DB_MESSAGE_TYPE_UNKOWN.
            string[] msgs = new string[]{
                ((int)MessageType.DB_MESSAGE_TYPE_MSG).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_MSG).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_CALL).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_IMAGE).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_VOICE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_VIDEO).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_GIF).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_FILE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_ALBUM).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_PIN).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_PIN).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_STICKER).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_CONTACT_INFO).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_GROUP_ANNOUNCE).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_ANNOUNCE_IMAGE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_ANNOUNCE_UNKNOWN).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_ANNOUNCE_LOADING).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_ANNOUNCE_FILE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_GROUP_CALL).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_FEEDBACK_MSG).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_HELLO).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_DELETE).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_EXPIRED).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_DECODE_FAIL).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_READ_TO_DELETE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_NEW_POST).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_SHARE_POST).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_NEW_COMMENT).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_CREATE_NOTE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_ADD_ALBUM_PHOTO).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_DELETE_ALBUM_PHOTO).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_DELETE_ALBUM).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_CHANGE_ALBUM_NAME).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_CHANGE_ALBUM_COVER).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_TRANSFER_POINT).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_NEW_CARD).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_MOVE_BOARD).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_NEW_COMMENT).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_EXPIRE_SOON).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_EXPIRED).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_DELEGATE).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_SHARE_CARD).ToString(), ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_MOVE_ALL_CARDS).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_KANBAN_EDIT_EXPIRE_DATE).ToString(),
                ((int)MessageType.DB_MESSAGE_TYPE_UNKOWN).ToString()
            };
            // Join puts commas only between entries, so the string ends with the last code and has
            // no trailing comma. The list ends with the kanban codes and the unknown code, so the
            // string ends ",907,909,-88".
            return string.Join(",", msgs);
        }
    }
}
