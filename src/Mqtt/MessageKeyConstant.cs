/*
 * String keys of the message JSON: sender and box fields, text, quote, forward, media, gif, giphy,
 * sticker, contact card, group call and feedback. Several names share one string, so those fields
 * overwrite each other if set in the same JSON object. The quote's name and text reuse
 * DISPLAY_NAME and MESSAGE. Image, video, voice and file all use "url" and "path", and image and
 * video both use "thumbURL". The contact card's name and user id take their strings from
 * ConstantUtil.
 */
namespace LorraRex.Mqtt
{
    /// <summary>
    /// Keys of the message JSON that MqttMessage builds (message box and message content).
    /// </summary>
    public class MessageKeyConstant
    {
        // message box
        public const string ACCOUNT = "account";
        public const string DISPLAY_NAME = "display_name";
        public const string ID = "id";
        public const string TIME = "time";
        public const string TYPE = "type";
        public const string HASH_TYPE = "hash_type";
        public const string HASH_CONTENT = "hash_content";
        public const string HASH_CONTENT_KEY = "hash_content_key";
        public const string HASH_ID = "hash_id";
        public const string FROM = "from";
        public const string RECEIVER = "receiver";
        public const string SEND_TIME = "send_time";
        public const string USER_CODE = "user_code";
        /// <summary>
        /// A time span in milliseconds, as the name's suffix states.
        /// </summary>
        public const string READ_TO_DELETE_MILLISEC = "read_to_delete_millisec";
        public const string DUPLICATE_CHECK_MODE = "duplicate_check_mode";
        public const string KEY_CREATE_DATE = "key_create_date";
        public const string GLOBAL_ID = "global_id";

        // text
        public const string MESSAGE = "message";
        public const string FORMAT = "format";
        public const string FORMAT_HTML = "html";
        public const string MESSAGE_FONT_SIZE = "font_size";
        public const string MENTION = "mention";
        public const string ATTACHMENT = "attachment";
        public const string ACTION = "action";
        /// <summary>
        /// The string is "expired", which differs from the constant's name; code must use the
        /// constant rather than guess the key.
        /// </summary>
        public const string EXPIRE = "expired";

        // quote (the sender's name and text under the keys Message.HandleQuote reads when no global id is given)
        public const string QUOTE = "quote";
        public const string QUOTE_ACCOUNT = "quote_account";
        /// <summary>
        /// Same string as DISPLAY_NAME and, on the next line, as MESSAGE, so a quoted name and text
        /// can't share one JSON object with the message's own name and text.
        /// </summary>
        public const string QUOTE_DISPLAY_NAME = DISPLAY_NAME;
        public const string QUOTE_CONTENT = MESSAGE;
        public const string QUOTE_GLOBAL_ID = "quote_global_id";

        // forward
        public const string FORWARD_FROM = "forward_from";
        public const string FORWARD_DISPLAY_NAME = "forward_display_name";
        // the account name of messages that come from the server itself
        public const string MCLOUD_SERVERCODE = "mcloud_server";

        // image, video, voice, file: a local path, and the key once uploaded
        public const string IMAGE_THUMB_KEY = "thumbURL";
        public const string IMAGE_THUMB_PATH = "thumbPath";
        public const string IMAGE_KEY = "url";
        public const string IMAGE_PATH = "path";
        public const string IMAGE_WIDTH = "width";
        public const string IMAGE_HEIGHT = "height";
        /// <summary>
        /// The video keys repeat the image keys' strings ("thumbURL", "thumbPath", "url", "path"),
        /// so one object describes one media item.
        /// </summary>
        public const string VIDEO_THUMB_KEY = "thumbURL";
        public const string VIDEO_THUMB_PATH = "thumbPath";
        public const string VIDEO_KEY = "url";
        public const string VIDEO_PATH = "path";
        public const string VIDEO_SIZE = "size";
        public const string VIDEO_DURATION = "duration";
        /// <summary>
        /// Two distinct keys: "zipPassword" (camel case, with the video) and "zip_password" (snake
        /// case); they don't match each other.
        /// </summary>
        public const string VIDEO_ZIP_PASSWORD = "zipPassword";
        public const string ZIP_PASSWORD = "zip_password";
        public const string VOICE_KEY = "url";
        public const string VOICE_PATH = "path";
        /// <summary>
        /// Same string as VIDEO_DURATION.
        /// </summary>
        public const string DURATION = "duration";
        public const string FILE_NAME = "fileName";
        public const string FILE_ORI_PATH = "oriPath";
        public const string FILE_PATH = "path";
        public const string FILE_KEY = "url";
        public const string FILE_SIZE = "fileSize";
        public const string ALBUM_CHILD_LIST = "child_list";

        // gif, giphy, sticker
        public const string GIF_KEY = "gif_key";
        public const string GIF_PATH = "gif_path";
        public const string GIF_URL = "gif_url";
        public const string GIF_WIDTH = "gif_width";
        public const string GIF_HEIGHT = "gif_height";
        public const string GIPHY_KEY = "giphy_key";
        public const string GIPHY_URL = "giphy_url";
        public const string GIPHY_WIDTH = "giphy_width";
        public const string GIPHY_HEIGHT = "giphy_height";
        public const string STICKER_PRODUCT_ID = "productId";
        public const string STICKER_ID = "stickerId";
        public const string STICKER_NAME = "stickerName";

        // contact card (under the keys the receiver's checkContact reads)
        public const string CONTACT_ACCOUNT = "account";
        /// <summary>
        /// These values come from ConstantUtil, so they follow any change to the keys defined
        /// there.
        /// </summary>
        public const string CONTACT_DISPLAY_NAME = Util.ConstantUtil.MQTT_KEY_MESSAGE_BODY;
        public const string CONTACT_USERID = Util.ConstantUtil.MQTT_KEY_USER_ID;
        /// <summary>
        /// The contact's photo key travels under "status", not under a photo-named key.
        /// </summary>
        public const string CONTACT_PHOTO_KEY = "status";

        // group call
        public const string GROUP_CALL_TYPE = "call_type";

        // feedback
        public const string FEEDBACK_GLOBAL_ID = "feedback_global_id";
        public const string FEEDBACK_TYPE = "feedback_type";
        public const string FEEDBACK_VALUE = "feedback_value";
        public const string FEEDBACK_COMMENT = "feedback_comment";
    }
}
