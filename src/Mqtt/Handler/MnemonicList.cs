/*
 * Holds only string constants: JSON field names, the group topic prefix with two separators, and
 * fixed log texts.
 */
namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys and log texts of MessageHandler: the announcement and anonymous room messages and the chat key answer.
    /// </summary>
    internal class MnemonicList
    {
        // JSON keys
        public const string ID = "id";
        /// <summary>
        /// TYPE, TIME, TEXT, DATA, KEY and VERSION are plain lowercase field names; VERSION and
        /// RESULT repeat the values of ApiContext.RES_KEY_VERSION and RES_RET.
        /// </summary>
        public const string TYPE = "type";
        public const string TIME = "time";
        public const string TEXT = "text";
        public const string DATA = "data";
        public const string KEY = "key";
        public const string VERSION = "version";
        public const string RESULT = "result";
        public const string SENDER = "sender";
        public const string RECEIVE_TIME = "receive_time";
        public const string __CONTACT_TYPE__ = "topic";
        public const string __MESSAGE_CONTENT__ = "content_type";

        // topic prefix of a group
        public const string GROUP = "chatroom/";
        public const string GROUP_ID_SPERATOR = "|";
        public const string ANY_SERACH_DELIMITER = " ";

        // log texts
        public const string EXECEPTION_MARK = "Exception: ";
        /// <summary>
        /// Each log text is a fixed English phrase; the ones ending in ": " or "="
        /// (ON_MESSAGE_ARRIVED, GET_CHAT_KEY_REPEAT and the PART1 and PART2 texts) read as prefixes
        /// for a value appended after them.
        /// </summary>
        public const string ON_MESSAGE_ARRIVED = "onMessageArrived: ";
        public const string MESSAGE_DUPLICATED = "message duplicated";
        public const string MESSAGE_HAS_BEEN_DELETED = "message has been deleted";
        public const string ANONYMOUS_ID_NOT_EXIST_SKIP = "anonymous id does not exist, skip";
        public const string GET_CHAT_KEY_REPEAT = "getting chat key already: ";
        public const string CHAT_KEY_ALREADY_DELETE_PART1 = "chat key was deleted: ";
        public const string GET_FRIEND_CHAT_KEY_FAIL_PART1 = "get friend chat key fail, result=";
        public const string GET_FRIEND_CHAT_KEY_FAIL_PART2 = "get friend chat key fail: ";
    }
}
