/*
 * Gives the sending side its message JSON keys. Most are aliases of MessageKeyConstant, so sender
 * and receiver share one string per field. FROM_UUID, KEY_VERSION, VER, DEVICE and OWNER are
 * literals defined only here.
 */
using LorraRex.Mqtt;

namespace LorraRex.Util
{
    // メッセージのJSONキー(受け取る側のMessageKeyConstantと同じ)
    public class MsgConstants
    {
        public const string ORIGINAL_ID = MessageKeyConstant.ID;
        public const string ORIGINAL_TIME = MessageKeyConstant.TIME;
        /// <summary>
        /// FROM is the sender's account key, while FROM_DEVICE below maps to
        /// MessageKeyConstant.FROM. Go by the target constant, not the name.
        /// </summary>
        public const string FROM = MessageKeyConstant.ACCOUNT;
        public const string NICK = MessageKeyConstant.DISPLAY_NAME;
        public const string TYPE = MessageKeyConstant.TYPE;
        public const string CRYPTO = MessageKeyConstant.HASH_TYPE;
        public const string HASH = MessageKeyConstant.HASH_CONTENT;
        public const string CONTENTKEY = MessageKeyConstant.HASH_CONTENT_KEY;
        public const string KEY_ID = MessageKeyConstant.HASH_ID;
        public const string FROM_DEVICE = MessageKeyConstant.FROM;
        public const string TO = MessageKeyConstant.RECEIVER;
        public const string MSG_DATE = MessageKeyConstant.SEND_TIME;
        public const string MSG_UUID = MessageKeyConstant.USER_CODE;
        public const string FROM_UUID = "ori_user_code";
        public const string MSG_GLUUID = MessageKeyConstant.GLOBAL_ID;
        /// <summary>
        /// Despite its name, KEY_HASH is the key-creation-date key.
        /// </summary>
        public const string KEY_HASH = MessageKeyConstant.KEY_CREATE_DATE;
        public const string READ_TODELETE_TIME = MessageKeyConstant.READ_TO_DELETE_MILLISEC;
        public const string KEY_VERSION = "key_version";
        public const string VER = "version";
        public const string DEVICE = "device";
        public const string OWNER = "owner";
    }
}
