using LorraRex.Mqtt;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// Values a message reads its content with: keys of the message JSON (MessageKeyConstant), resource keys of its texts,
    /// names of the properties it raises PropertyChanged for, and bits of file names.
    /// </summary>
    public static class ContantValues
    {
        public const string EMPTY = "";
        public const string SLASH = "/";
        public const string UNDERSCORE = "_";
        public const string EXTENSION_PNG = ".png";

        // keys of the message JSON
        public const string QUOTE = MessageKeyConstant.QUOTE;
        public const string QUOTE_GLOBAL_ID = MessageKeyConstant.QUOTE_GLOBAL_ID;
        public const string DISPLAY_NAME = MessageKeyConstant.DISPLAY_NAME;
        public const string MESSAGE = MessageKeyConstant.MESSAGE;
        public const string TEXT = MessageKeyConstant.MESSAGE;
        public const string FILE_NAME = MessageKeyConstant.FILE_NAME;
        public const string FILE_GIPHY = MessageKeyConstant.GIPHY_URL;
        public const string PRODUCT_ID = MessageKeyConstant.STICKER_PRODUCT_ID;
        public const string STICKER_ID = MessageKeyConstant.STICKER_ID;
        public const string THUMB_LOCAL_PATH = MessageKeyConstant.IMAGE_THUMB_PATH;
        public const string ANONYMOUS_KEY = "anonymous";
        public const string IS_SERVER = "is_server";

        // an @mention tag in an anonymous group's text
        public const string TAG_REMOVE_ITEM_REGEX = "<[^>]*>";

        // icons of a quoted file or video
        public const string FILE_ICON_SMALL_PATH = "/Resources/file_icon_small.png";
        public const string VIDEO_ICON_SMALL_PATH = "/Resources/video_icon_small.png";

        // resource keys of the texts a quote shows
        public const string STR_PICTURE_CONTENT = "quote_picture";
        public const string STR_STICKER_CONTENT = "quote_sticker";
        public const string STR_CALL_LOG = "quote_call_log";
        public const string STR_NOTE_CREATE = "quote_note_create";
        public const string STR_NOTE_SHARE = "quote_note_share";
        public const string STR_NOTE_JOIN_LEFT = "quote_note_join_left";
        public const string STR_CONTACT_QUOTE_CONTENT = "quote_contact";
        public const string STR_QUOTE_NOT_FOUND = "quote_not_found";

        // names of the message's properties
        public const string IS_FIRST = "IsFirst";
        public const string IS_TEXTED = "IsTexted";
        public const string IS_STICKER_IMAGE = "IsStickerImage";
        public const string IS_CONTACT_INFO = "IsContactInfo";
        public const string SHOW_WARNING = "ShowWarning";
        public const string STICKER_IMAGE_DATA = "StickerImageData";
    }
}
