/*
 * Holds the JSON property names for group messages, the seed strings and formats for group
 * encryption, time spans in milliseconds and the keys for anonymous group requests. Most values
 * alias MessageKeyConstant, ConstantUtil or GroupInfo, so sender and receiver share one key; the
 * rest are literals. Only the group picture address is computed, and it is recomputed on each
 * read.
 */
using LorraRex.Mqtt;

namespace LorraRex.Util
{
    public class Define
    {
        // グループメッセージのJSONキー(受け取る側のMessageKeyConstantと同じ)
        public const string PROPERTY_ID = MessageKeyConstant.ID;
        public const string PROPERTY_TIME = MessageKeyConstant.TIME;
        public const string PROPERTY_FROM = MessageKeyConstant.ACCOUNT;
        public const string PROPERTY_DISPLAY_NAME = MessageKeyConstant.DISPLAY_NAME;
        /// <summary>
        /// The key names cross the source names: PROPERTY_TYPE holds MessageKeyConstant.FROM's
        /// value and PROPERTY_SUB_TYPE holds TYPE's, so choose by the key the other side reads, not
        /// by the name.
        /// </summary>
        public const string PROPERTY_TYPE = MessageKeyConstant.FROM;
        public const string PROPERTY_SUB_TYPE = MessageKeyConstant.TYPE;
        public const string PROPERTY_MESSAGE = MessageKeyConstant.HASH_CONTENT;
        public const string PROPERTY_SHUFFLE = MessageKeyConstant.HASH_CONTENT_KEY;
        public const string PROPERTY_HASH_ID = MessageKeyConstant.HASH_ID;
        public const string PROPERTY_RECEIVER = MessageKeyConstant.RECEIVER;
        public const string PROPERTY_SEND_TIME = MessageKeyConstant.SEND_TIME;
        public const string PROPERTY_UUID = MessageKeyConstant.USER_CODE;
        public const string PROPERTY_GLOBAL_ID = MessageKeyConstant.GLOBAL_ID;
        public const string PROPERTY_KEY_CREATE_DATE = MessageKeyConstant.KEY_CREATE_DATE;
        public const string PROPERTY_B_TIME = MessageKeyConstant.READ_TO_DELETE_MILLISEC;
        /// <summary>
        /// A literal kept apart from PROPERTY_B_TIME, which comes from MessageKeyConstant; the two
        /// are separate entries.
        /// </summary>
        public const string PROPERTY_BTIME = "burn_read_time";
        public const string PROPERTY_ORI_UUID = "ori_user_code";
        /// <summary>
        /// PROPERTY_SECURE_KEY and PROPERTY_KEY_VERSION are the same key, so setting both on one
        /// JsonObject leaves a single entry holding whichever value was written last.
        /// </summary>
        public const string PROPERTY_SECURE_KEY = MessageKeyConstant.HASH_TYPE;
        public const string PROPERTY_KEY_VERSION = MessageKeyConstant.HASH_TYPE;
        public const string PROPERTY_VERSION = "version";
        public const string PROPERTY_SECURITY_VERSION = "security_version";
        public const string PROPERTY_CHAT_TYPE = "chat_type";
        public const string PROPERTY_OWNER = "owner";

        // 暗号化の種
        public const string BROADCAST_SEED = "broadcast";
        /// <summary>
        /// Filled with string.Format: for example, room 12 gives "chatroom_12", and
        /// TEMP_GROUP_SEED_FORMAT gives "anonymous_12".
        /// </summary>
        public const string REGULAR_GROUP_SEED_FORMAT = "chatroom_{0}";
        public const string TEMP_GROUP_SEED_FORMAT = "anonymous_{0}";
        public const string GROUP_ENCRYPT = ConstantUtil.ENCRYPT_MODE_GROUP_ENCRYPT;

        // 匿名グループの設定
        public const long DAY_MILLISECO = ConstantUtil.MILLISECOND_OF_DAY;
        public const long HOUR_MILLIS = ConstantUtil.MILLISECOND_OF_HOUR;
        public const long MIN_MILLIS = ConstantUtil.MILLISECOND_OF_MIN;
        public const string HTPPS = "https";
        public const string QUERY_KEY = "?key=";
        public const string STATUS = "status";
        public const string REQUEST_KEY = "key";
        public const string MEMBER_LIST = "member_list";
        /// <summary>
        /// Same text as PROPERTY_VERSION, so both name one JSON key.
        /// </summary>
        public const string VERSION = "version";
        public const string USER_ID = DB.Data.GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID;
        public const string LEVEL = DB.Data.GroupInfo.JSON_KEY_MEMBER_LIST_POSITION;

        // グループの画像のアドレス(設定のドメインから)
        public static string USER_PIC_DOWNLOAD_DOMAIN
        {
            // Read through ServerConstant on every access, so a domain change shows up on the next
            // read; "group/" is appended as is.
            get { return ServerConstant.GetPhotoS3Domain() + "group/"; }
        }
    }
}
