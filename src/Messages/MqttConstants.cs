/*
 * Only string constants live here. Each value is a JSON field name of a message, and the class has
 * no logic or state. Changing a constant's name is a local refactor. Changing its value changes
 * the field written on the wire, so whatever reads these messages by the old name would stop
 * finding the field.
 */
namespace LorraRex.Messages
{
    /// <summary>
    /// Keys of the schedule message and of the group file message that SendMessageManager builds.
    /// </summary>
    internal class MqttConstants
    {
        public const string SEND = "send";
        public const string SEND_NAME = "send_name";
        public const string COUNT = "count";
        public const string TIME = "time";
        public const string TYPE = "type";
        public const string MSGTYPE = "msg_type";
        public const string ENCMODE = "enc_mode";
        public const string MSG = "msg";
        public const string HASHID = "hash_id";
        public const string RCV = "rcv";
        public const string RCVACCNT = "rcv_account";
        public const string RCVTIME = "rcv_time";
        public const string DLVRST = "dlv_rst";
        /// <summary>
        /// Unlike the other values, this one is an abbreviation of its own, not a snake-case
        /// spelling of the constant name.
        /// </summary>
        public const string TIDX = "tidx";
        public const string MSGID = "msg_uuid";
        public const string IS_SAVE_DB = "is_save_db";
        public const string IS_PUSH = "is_push";
        /// <summary>
        /// The REFER_MSG_* and CHAT_REPLY* keys below describe a referred message, not the message
        /// itself.
        /// </summary>
        public const string KEY_CREATE_DATE = "key_create_date";
        public const string REFER_MSG_TIME = "refer_msg_time";
        public const string REFER_MSG_ACCNT = "refer_msg_account";
        public const string REFER_MSG_COUNT = "refer_msg_count";
        public const string CHAT_REPLY = "chat_reply";
        public const string CHAT_REPLY_NAMES = "chat_reply_names";
    }
}
