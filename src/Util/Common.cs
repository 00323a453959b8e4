/*
 * Holds the keys, prefixes and numbers of the delete and draft sync. Several are taken from the
 * MQTT message types or from each other, so related values stay equal. A nested enum adds a file
 * kind, and nested classes hold the resource keys of note type titles.
 */
namespace LorraRex.Util
{
    // 同期(削除、下書き)のAPIのキーと値
    public class Common
    {
        /// <summary>
        /// Same value as Constants.HttpResponseCode.SUCCESS.
        /// </summary>
        public const int REQUEST_SUCCESS = 1;
        public const string EMPTY_STRING = "";
        public const long INVALID_NUM_VALUE = -1;
        public const long INVALID_IS_READ_TIME_VALUE = 0;
        public const int INVITE_FRIEND_FALSE = 0;
        public const int INVITE_FRIEND_TRUE = 1;
        public const int TOPIC_ACCOUNT_INDEX = 1;
        /// <summary>
        /// Equal to Constants.CHARACTER_OF_HIDDEN_BASE and to the 12-character length of
        /// COSNT.ChatInternalPrefix.
        /// </summary>
        public const int CREATE_SECRETBASE_LENGTH = 12;
        public const int MAX_DUE_DATE_QUEUE_COUNT = 100;
        public const int DELETED_MESSAGE_LIMIT_PER_PAGE = 1000;
        public const int DELETED_CHATROOM_LIMIT_PER_PAGE = 1000;
        public const int DELETED_MESSAGE_IS_RECEIVED = 1;
        public const int MESSAGE_IS_NOT_DELETED_BY_MANAGER = 0;
        public const int MESSAGE_IS_DELETED_BY_MANAGER = 1;
        public const bool UNUSED_ADMIN_DELETE = false;
        public const long UNUSED_GLOBALID = -1;
        public const string CHINESE_TODAY = "";

        // 同期削除のトークルーム名の接頭辞
        public const string CHATROOM_PREFIX_PAIR = "pr_";
        /// <summary>
        /// A prefix is joined to an id, so for example this prefix with id 42 gives "u_42".
        /// </summary>
        public const string CHATROOM_PREFIX_ONECHAT = "u_";
        public const string CHATROOM_PREFIX_GROUP = "g_";
        /// <summary>
        /// Unlike the other chatroom prefixes, this one carries no trailing underscore.
        /// </summary>
        public const string CHATROOM_PREFIX_BASE = "all";
        /// <summary>
        /// Same string as CHATROOM_PREFIX_GROUP, so group accounts and group chatroom names both
        /// begin with "g_".
        /// </summary>
        public const string GROUP_ACCOUNT_PREFIX = "g_";

        // 未完了の作業の種別(送る制御メッセージの種別)
        public const int PENDING_SET_DELETED_MESSAGES = (int)LorraRex.Mqtt.MqttMessage.MessageType.SYNC_DELETE_MESSAGES;
        /// <summary>
        /// Each pending kind is cast from an MQTT MessageType, so a stored pending task and the
        /// control message it sends share one number. PENDING_SET_DELETE_MESSAGE_TTL is a literal
        /// instead.
        /// </summary>
        public const int PENDING_SET_DELETED_CHATROOM = (int)LorraRex.Mqtt.MqttMessage.MessageType.SYNC_DELETE_CHATROOM;
        public const int PENDING_SAVE_DRAFT = (int)LorraRex.Mqtt.MqttMessage.MessageType.SYNC_DRAFT;
        public const int PENDING_SET_DELETED_MULTI_CHATROOM = (int)LorraRex.Mqtt.MqttMessage.MessageType.SYNC_DELETED_MULTI_CHATROOM;
        public const int PENDING_SET_DELETE_MESSAGE_TTL = 76;

        // APIのJSONキー
        public const string COLUMN_NAME_STATUS = "status";
        public const string COLUMN_NAME_DATA = "data";
        public const string COLUMN_NAME_NAME = "name";
        public const string COLUMN_NAME_PERIOD = "period";
        public const string COLUMN_NAME_CHATROOM = "chatroom";
        public const string COLUMN_NAME_CHATROOM_NAME = "chatroom_name";
        public const string COLUMN_NAME_DELETED_MESGAES = "deleted_messages";
        public const string COLUMN_NAME_DELETED_CHATROOMS = "deleted_chatrooms";
        public const string COLUMN_NAME_DELETED_TIME = "deleted_time";
        /// <summary>
        /// Same key as COLUMN_NAME_DELETED_TIME, so both constants read and write "deleted_time".
        /// </summary>
        public const string COLUMN_NAME_DELETED_CHATROOM_TIME = "deleted_time";
        /// <summary>
        /// Same key as Constants.GLOBAL_ID.
        /// </summary>
        public const string COLUMN_NAME_GLOBALID = "global_id";
        public const string COLUMN_NAME_DUEDATE = "duedate";
        public const string COLUMN_NAME_ACCOUNT = "account";
        public const string COLUMN_NAME_TOPIC = "topic";
        public const string COLUMN_NAME_PAYLOAD = "payload";
        public const string COLUMN_NAME_UUID = "uuid";
        public const string COLUMN_NAME_INPUT_TEXT = "input_text";
        public const string COLUMN_NAME_UPDATED_TIME = "updated_time";
        public const string COLUMN_NAME_CREATED_TIME = "created_time";
        public const string COLUMN_NAME_TXT = "txt";
        public const string COLUMN_NAME_TYPE = "type";
        /// <summary>
        /// A format holding only a placeholder, so string.Format with account "abc" yields the key
        /// "abc" itself.
        /// </summary>
        public const string DATA_KEY_ACCOUNT = "{0}";

        // 暗号化の鍵の名前({0}はグループIDかアカウント)
        public const string QUICK_REPLAY_INTEGRITY_KEY = "draft_{0}";
        /// <summary>
        /// Filled by string.Format. For example, group 42 gives "chatroom_42" here and
        /// "chatroom_random_42" with TEMPLATE_GROUP_RANDOM_KEY_NAME.
        /// </summary>
        public const string TEMPLATE_GROUP_KEY_NAME = "chatroom_{0}";
        public const string TEMPLATE_GROUP_RANDOM_KEY_NAME = "chatroom_random_{0}";
        public const string TEMPLATE_RANDOM_KEY_NAME = "user_random_{0}";
        /// <summary>
        /// Its "secretbase_" is COSNT.ChatInternalPrefix without the leading "#".
        /// </summary>
        public const string TEMPLATE_HIDDEN_RANDOM_KEY_NAME = "secretbase_{0}";

        /// <summary>
        /// Explicit 0 and 1 keep stored numbers fixed even if members are reordered, and NORMAL is
        /// the default value.
        /// </summary>
        public enum FILE_TYPE
        {
            NORMAL = 0,
            INTERNAL_TASK = 1
        }

        /// <summary>
        /// MainViewModel here is only a holder of string constants.
        /// </summary>
        public class Constants
        {
            // ノートの種類の見出し(言語の辞書のキー)
            public class MainViewModel
            {
                public const string RemindType = "NoteType_Remind";
                public const string AnnounceType = "NoteType_Announce";
                public const string Message = "NoteType_Message";
            }
        }
    }
}
