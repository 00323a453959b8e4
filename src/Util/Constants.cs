/*
 * Collects the app's string keys, path parts, theme colors and numeric codes, with nested classes
 * and enums for message types, topics, chat room keys and request keys. Many members alias others,
 * either in this class or in Common, ConstantUtil, the database schema or the MQTT message types,
 * so one meaning keeps one value. Only CONTACT_SERVICE_LINK and GetDefaultErrorMsg compute
 * anything, on each call, and no member holds state.
 */
namespace LorraRex.Util
{
    public class Constants
    {
        // ファイル、フォルダ
        public const string BAR = "\\sticker\\";
        /// <summary>
        /// A single backslash, the same value as ThumbnailFolder. BAR wraps "sticker" in two of
        /// them, so root + BAR + "1.png" gives "root\sticker\1.png".
        /// </summary>
        public const string SLASH = "\\";
        public const string PNG = ".png";
        /// <summary>
        /// Same value as PNG.
        /// </summary>
        public const string PNG_TYPE = ".png";
        /// <summary>
        /// Starts with a backslash, so it is appended to a folder path without a separator of its
        /// own.
        /// </summary>
        public const string IMAGE_POST_FIX = "\\announce";
        public const string ThumbnailFolder = "\\";
        // 削除された連絡先の画像
        public const string EMPTY_CONTACT_IMAGE = "/Resources/default_img_circle.png";
        /// <summary>
        /// Plain folder names with no separators, unlike the backslash-framed BAR.
        /// </summary>
        public const string ChatFolderName = "chat";
        public const string GGChatFolderName = "group";

        // 文字と値
        public const string ANNOUNCE_TITLE_PREFIX = "[";
        /// <summary>
        /// Together with ANNOUNCE_TITLE_PREFIX, a title becomes a bracketed first line, for example
        /// "[Notice]" and a newline before the body.
        /// </summary>
        public const string ANNOUNCE_TITLE_POSTFIX = "]\n";
        public const string FALSE = "N";
        /// <summary>
        /// Same "N" as FALSE.
        /// </summary>
        public const string No = "N";
        /// <summary>
        /// The name of Visibility.Collapsed as text, which WPF's converters turn back into that
        /// value.
        /// </summary>
        public const string Off = "Collapsed";
        public const string EXCEPTION = "Exception: ";
        public const string KeyError = "Error";
        public const string ForPhrase = "";
        public const string OPERATE_CANCEL = "CANCEL";
        public const string TransToAlbum = "TransToAlbum";
        public const string BotPrefix = "um";
        public const string PINNED_FRIEND_MARKER = "#";
        /// <summary>
        /// Ties this to Common.GROUP_ACCOUNT_PREFIX, which is "g_".
        /// </summary>
        public const string GROUP_PREFIX = Common.GROUP_ACCOUNT_PREFIX;
        public const string POST_PREFIX = "post_";
        /// <summary>
        /// Same 12 as Common.CREATE_SECRETBASE_LENGTH and the length of COSNT.ChatInternalPrefix
        /// "#secretbase_".
        /// </summary>
        public const int CHARACTER_OF_HIDDEN_BASE = 12;
        public const int FROM_SELF = 1;
        public const string SHOW_HIDE_STATUS_HIDE = "hide";

        // モーメントと投稿
        public const string ROOM_ID_MOMENT_PUBLIC = ConstantUtil.PUBLIC_POST_ROOM_ID;
        /// <summary>
        /// The room ids come from ConstantUtil, so these names and the ConstantUtil ones always
        /// compare equal.
        /// </summary>
        public const string ROOM_ID_SPECIFIC = ConstantUtil.SPECIFIC_POST_ROOM_ID;
        public const string ROOM_ID_MOMENT_PRIVATE = ConstantUtil.PRIVATE_POST_ROOM_ID;
        public const string ROOM_ID_MOMENT_FRIENDS = ConstantUtil.FRIEND_POST_ROOM_ID;
        public const string POST_TYPE_MOMENT = "moment";
        public const string POST_TYPE_DIARY = "diary";
        /// <summary>
        /// Same "diary" as POST_TYPE_DIARY.
        /// </summary>
        public const string NOTE_TYPE_DIARY = "diary";
        public const string KeyArticle = ConstantUtil.NOTE_TYPE_POST;
        // ルームの投稿の数(応答のキー)
        public const string ROOM_NOTE_SECTION = "room_section";
        public const string NOTE_COUNT = "note_count";
        // 問い合わせ先のページ(サーバーのアドレスは設定から)
        public static string CONTACT_SERVICE_LINK
        {
            // The API domain is fetched on every read, and "/contact" is appended to it.
            get { return ServerConstant.GetApiDomain() + "/contact"; }
        }

        // スタンプ
        public const string GIF_STK_PREFIX = ConstantUtil.STICKER_TYPE_LOTTIE_PREFIX;
        /// <summary>
        /// The sticker kind prefixes are aliases of ConstantUtil constants, not literals.
        /// </summary>
        public const string GIF_CCSTK_PREFIX = ConstantUtil.STICKER_TYPE_CUSTOMIZE_PREFIX;
        public const string STICKER_TYPE_ORIGINAL = "original";
        public const string KEY_INFO = "info";
        public const string KEY_PRODUCT_ID = "productId";
        public const string KEY_STICKER = "sticker";
        public const string KEY_STICKER_ID = "stickerId";
        public const string KEY_TYPE = "type";
        public const string KEY_VERSION = "version";

        // JSONのキー
        public const string CHATROOMS = "chatrooms";
        public const string FIELDS = "fields";
        public const string KEY = "key";
        public const string RESULT = "result";
        public const string STATUS = "status";
        public const string QRCODE_TOKEN = "qrcode_token";
        public const string CONTACT_INFO = "contact_info";
        /// <summary>
        /// GLOBAL_ID, MESSAGE_KEY_GLOBAL_ID and Common.COLUMN_NAME_GLOBALID all hold "global_id".
        /// </summary>
        public const string GLOBAL_ID = "global_id";
        public const string MESSAGE_ID = "message_id";
        public const string MESSAGE_TYPE = "message_type";
        public const string MESSAGE_KEY_GLOBAL_ID = "global_id";
        public const string MESSAGE_FILE_KEY = "file";
        public const string TIMESTAMP = "timestamp";
        public const string userId = "userId";
        public const string SRC_PATH = "srcPath";
        public const string PNG_DIRECTORY = "pngDirectory";
        public const string GIF_PATH = "gifPath";
        public const string GIF_URL = "gif_url";
        /// <summary>
        /// Same "data" key as Common.COLUMN_NAME_DATA.
        /// </summary>
        public const string JSON_DATA_KEY = "data";
        public const string JSON_EXPIRED_KEY = "expired";
        public const string JSON_FILE_NAME_KEY = "file_name";
        public const string JSON_FILE_SIZE_KEY = "file_size";
        /// <summary>
        /// Same key as MESSAGE_ID.
        /// </summary>
        public const string JSON_MESSAGE_ID_KEY = "message_id";
        public const string JSON_URL_KEY = "url";
        public const string KeyCardId = "cardId";
        public const string KeyContent = "content";
        public const string KeyFileName = "fileName";
        public const string KeyFilePath = "filePath";
        public const string KeyFileURL = "fileUrl";
        public const string KeyKBID = "kanbanId";
        public const string KeyMaxPhotoQty = "maxPhotoQty";
        public const string KeyNoteId = "noteId";
        /// <summary>
        /// The RESPONSE_KEY_ names repeat STATUS, RESULT and KEY with the same strings.
        /// </summary>
        public const string RESPONSE_KEY_STATUS = "status";
        public const string RESPONSE_KEY_RESULT = "result";
        public const string RESPONSE_KEY_KEY = "key";
        public const string GET_SCHEDULE_PRESIGNED_LINK_KEY_FILE = "file";
        /// <summary>
        /// Both this and MEDIA_KEY_IMAGE are "url", the same as JSON_URL_KEY.
        /// </summary>
        public const string MEDIA_KEY_ORIGINIAL = "url";
        public const string MEDIA_KEY_THUMBNAIL = "thumbURL";
        public const string MEDIA_KEY_IMAGE = "url";
        public const string MEDIA_KEY_PATH = "path";

        // 画面の文字列とアイコン(言語の辞書のキー)
        public const string MESSAGE_CANCLED_LABEL_KEY = "MessageCanceled";
        public const string SDS_EXCEPTION_MSG = "SdsExceptionMsg";
        public const string FreeSpaceNotEnough = "FreeSpaceNotEnough";
        public const string FreeSpaceNotEnoughContent = "FreeSpaceNotEnoughContent";
        public const string RESOURCE_STRING_Insufficient_Space = "Insufficient_Space";
        public const string RESOURCE_ICON_SCHEDULE_ON = "ScheduleIconOn";
        public const string RESOURCE_ICON_SCHEDULE_OFF = "";

        // テーマの色
        public const string APP_THEME_GREEN_COLOR = "#FF1BB50F";
        /// <summary>
        /// All colors are #AARRGGBB strings with full alpha FF, the form
        /// ColorConverter.ConvertFromString parses.
        /// </summary>
        public const string APP_THEME_BLUE_COLOR = "#FF448BF4";
        public const string APP_THEME_L_BLUE_COLOR = "#FF3AB0ED";
        public const string APP_THEME_L_GREEN_COLOR = "#FF7ED03D";
        public const string APP_THEME_PINK_COLOR = "#FFB96DE6";
        public const string APP_THEME_RED_COLOR = "#FFE16373";
        public const string APP_THEME_PURPLE_COLOR = "#FF9570E8";
        public const string APP_THEME_DARK_PINK_COLOR = "#FFB04693";
        public const string APP_THEME_BROWN_COLOR = "#FFD78F25";
        public const string APP_THEME_DARK_BLUE_COLOR = "#FF0072BC";
        public const string APP_THEME_NAVY_COLOR = "#FF247BA0";
        public const string APP_THEME_BLACK_COLOR = "#FF4B4B4B";
        public const string APP_THEME_ORANGE_COLOR = "#FFEA9F0A";
        public const string APP_THEME_DARK_GREEN_COLOR = "#FF5E875A";
        public const string APP_THEME_DARK_RED_COLOR = "#FFC23141";
        public const string APP_THEME_DARK_L_BLUE_COLOR = "#FF755BB6";
        public const string APP_THEME_BLOOD_ORANGE_COLOR = "#FF6EAC50";
        public const string APP_THEME_GRADIENT_DARK_COLOR = "#FF555555";
        public const string APP_THEME_GRADIENT_COLOR = "#FFFFFFFF";

        // スタンプの商品(スタンプの情報、キーワードのJSONのキー)
        public const string KEY_STATUS = "status";
        public const string KEY_AUTHOR = "author";
        public const string KEY_TITLE = "title";
        /// <summary>
        /// The description is read under the short key "desc".
        /// </summary>
        public const string KEY_DESCRIPTION = "desc";
        public const string KEY_KEYWORD = "keyword";
        public const string KEY_PRICE = "price";
        // 最近使ったスタンプの仮の商品のID(商品の一覧の先頭)
        public const string STICKER_HISTORY_PRODUCT_ID = "product";
        // スタンプの画面の幅とGIFの行の高さ(StickerGiphyWindow.xaml)
        public const int STICKER_WINDOW_WIDTH = 380;
        public const int GIPHY_FIXED_HEIGHT = 80;

        // 保存するファイルの既定の名前とフォルダ
        public const string FOLDER_FILE = "file";
        public const string FILE_NAME_PREFIX = "file_";
        /// <summary>
        /// A DateTime format of 14 digits with no separators: year, month, day, 24-hour hour,
        /// minute and second. Names built with FILE_NAME_PREFIX therefore sort in time order and
        /// change every second.
        /// </summary>
        public const string FILE_NAME_FORMAT = "yyyyMMddHHmmss";
        public const string FILE_TYPE_MP4 = ".mp4";
        public const string FILE_TYPE_WAV = ".wav";
        public const string UNDERLINE = "_";
        public const string MINUS = "-";
        /// <summary>
        /// U+2028 LINE SEPARATOR, a line break that is not "\n", so text split on "\n" keeps such
        /// lines together.
        /// </summary>
        public const string EXTENDED_NEW_LINE = "\u2028";

        // メッセージのコピー(時刻、名前、本文)
        public const string COPY_MESSAGE_TEMPLATE = "{0} {1}: {2}";
        /// <summary>
        /// Both templates take three values. COPY_MESSAGE_TEMPLATE gives for example "10:05 Sender:
        /// hello", while this one separates all three with plain spaces.
        /// </summary>
        public const string COPY_INFO_TEMPLATE = "{0} {1} {2}";

        // 検出用のページのアドレスの後ろ(QRコードの情報、検出の情報のキー)
        public const string DETECT_QR_INFO = "?qrcode=";
        /// <summary>
        /// Just two slashes, unlike DETECT_QR_INFO, which opens a query string with "?qrcode=".
        /// </summary>
        public const string DETECT_INFO = "//";

        // カードの詳細の応答のキー
        public const string KANBAN_ROLE = "kanban_role";
        public const string CARD_ROLE = "card_role";
        public const string DELETED = "deleted";
        // かんばんの下書きの設定のキー(かんばん、リスト、カード)
        public const string KEY_KANBAN_DRAFT = "kanban_draft_{0}_{1}_{2}";
        // ルームのノートの一覧の応答のキー
        public const string RESPONSE_KEY_NOTE_LIST = "note_list";

        // 友だちの検索と認証コード(VerifyCodeWindow)
        public const string VERIFY_MODE_SEARCH = "search";
        public const string VERIFY_MODE_ADD = "add";
        public const string CAPTCHA_PICTURE = "capPic";
        public const string CAPTCHA_ID = "captchaId";
        public const string KEY_CODE = "code";
        public const string SEARCH_TYPE_ID = "id";
        public const string SEARCH_TYPE_MOBILE = "mobile";

        // カードの検索の応答の件数のキー(KanbanBoardWindow)
        public const string KEY_TOTAL_AMOUNT = "total_amount";
        // カスタマートークのルームIDの印(この版にはそのルームはない)
        public const string CUSTOMERTALK_ROOM_MAGIC_KEY = "#customer_talk_";
        // サーバーにない写真の代わりの画像と、サムネイルの一時フォルダ
        public const string NOT_EXIST_IMAGE_PATH = "/Resources/default_img.jpg";
        public const string TEMP_THUMB_FOLDER = "temp_thumb";
        // 連絡先の状態(Contact の status: 知らない相手、友だち)
        public const int CONTACT_STATUS_UNDEFINED = 0;
        public const int CONTACT_STATUS_FRIEND = 1;

        // 投稿を作る画面の種類と、アルバム名の文字数の表示
        public const string CREATE_MOMENT_TYPE_NEW = "new";
        public const string ALBUM_NAME_COUNT_PREFIX = "0/";

        /// <summary>
        /// Looks up "ServiceError" in the application's resources and returns it as text. A missing
        /// entry gives an empty string rather than null.
        /// </summary>
        public static string GetDefaultErrorMsg()
        {
            return System.Windows.Application.Current.Resources["ServiceError"]?.ToString() ?? "";
        }

        /// <summary>
        /// Members without values are numbered from 0, so ImgInput is 0 and the enum's default.
        /// </summary>
        public enum CreateMomentWindowType { ImgInput, FileInput }
        public enum DetectInfoType { NONE = 0, GOLBAL_QR = 1 }
        /// <summary>
        /// Only the listed codes have names: any other number still casts to HttpResponseCode and
        /// matches no member. SUCCESS is the same 1 as Common.REQUEST_SUCCESS.
        /// </summary>
        public enum HttpResponseCode { SUCCESS = 1, NICKNAME_DUPLICATED = 38, QR_CODE_NOT_EXIST = 410, QR_CODE_WRONG = 411 }
        /// <summary>
        /// UNREAD is 0, so a default ReadStatus reads as unread.
        /// </summary>
        public enum ReadStatus { UNREAD = 0, READ = 1 }
        public enum CONTACT_TYPE { NORMAL = 0, EMP = 1 }

        /// <summary>
        /// Plain int constants rather than an enum, so they compare directly with int fields.
        /// </summary>
        public class BackgroundType
        {
            public const int CONTACT = 0;
            public const int GROUP = 1;
        }

        public class GroupType
        {
            public const int DEFAULT = 0;
            public const int ANONYMOUS = 1;
        }

        /// <summary>
        /// ONE_TO_ONE and GROUP_CHAT come through the private CompoundChatRoomType below, and
        /// ANNOUNCE comes straight from ChatRoomType.OFFICIAL.
        /// </summary>
        public class ConversationType
        {
            public const int ONE_TO_ONE = CompoundChatRoomType.CHATROOM_SINGLE;
            public const int GROUP_CHAT = CompoundChatRoomType.CHATROOM_GROUP;
            public const int ANNOUNCE = LorraRex.DB.Data.Types.ChatRoomType.OFFICIAL;
        }

        public class MomentRoomId
        {
            /// <summary>
            /// Same id as ROOM_ID_SPECIFIC.
            /// </summary>
            public const string ContactRoomId = ConstantUtil.SPECIFIC_POST_ROOM_ID;
        }

        // the topics a room's read state is filed under (as ModiChatListWindow's read receipts name them)
        public class Topic
        {
            /// <summary>
            /// Each is a string.Format template. For id 42, GROUP gives "groupchat/42" and
            /// GROUP_CHANNEL gives "group/42".
            /// </summary>
            public const string ONE_TO_ONE_CHAT_ONLY = "user/{0}";
            public const string GROUP = "groupchat/{0}";
            public const string GROUP_CHANNEL = "group/{0}";
        }

        // メッセージの種別(DBの種別)
        public class MessageType
        {
            /// <summary>
            /// Values follow the database schema's message types, so they compare with stored type
            /// numbers. MSG is another name for TEXT.
            /// </summary>
            public const int TEXT = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG;
            public const int MSG = TEXT;
            public const int STICKER = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER;
            public const int IMAGE = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE;
            public const int VOICETALK = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE;
            public const int VIDEO = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO;
            public const int GIF = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GIF;
            public const int FILE = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_FILE;
            public const int IMAGE_INDEXED = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM;
            /// <summary>
            /// EMOTICON and STICKER_RICH are the same number as STICKER, so a stored type cannot
            /// tell these three apart.
            /// </summary>
            public const int EMOTICON = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER;
            public const int STICKER_RICH = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER;
            public const int COMMENT = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_FEEDBACK_MSG;
            public const int DELETE = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE;
            public const int READ = (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_READ_TO_DELETE;
            /// <summary>
            /// The MSG_TYPE_ and _LINK names repeat IMAGE, FILE and IMAGE_INDEXED.
            /// </summary>
            public const int MSG_TYPE_IMAGE = IMAGE;
            public const int MSG_TYPE_FILE = FILE;
            public const int IMAGE_LINK = IMAGE;
            public const int IMAGE_LINKS = IMAGE_INDEXED;
            public const int FILE_LINK = FILE;
            /// <summary>
            /// These three come from the MQTT message types instead of the schema. READ above comes
            /// from the schema's read-to-delete type, a different source from ONE_TO_ONE_CHAT_READ.
            /// </summary>
            public const int SCHEDULE_MESSAGE = (int)LorraRex.Mqtt.MqttMessage.MessageType.SCHEDULE_MSG;
            public const int ONE_TO_ONE_CHAT_READ = (int)LorraRex.Mqtt.MqttMessage.MessageType.READ;
            public const int GROUP_READ = (int)LorraRex.Mqtt.MqttMessage.MessageType.READ_TIME;
            // 他の種別(この版のメッセージにはない)
            public const int MENTION = -101;
            /// <summary>
            /// Negative numbers in two runs, -101 to -105 and -110 to -123, each used only once in
            /// this class.
            /// </summary>
            public const int REPLY = -102;
            public const int QUESTIONNAIRE = -103;
            public const int RECORD_SHARING = -104;
            public const int RECITE_SHARING = -105;
            public const int SECRET_BASE_NEW = -110;
            public const int SECRET_BASE_JOIN = -111;
            public const int SECRET_BASE_PWD = -112;
            public const int SECRET_BASE_QUESTION = -113;
            public const int SECRET_BASE_APPROVE_QUESTION = -114;
            public const int SECRET_BASE_COMPLETE = -115;
            public const int SECRET_BASE_RENAME = -116;
            public const int SECRET_BASE_OUT = -117;
            public const int SECRET_BASE_EXPORED = -118;
            public const int SECRET_LOG_PLAYER_OPEN = -119;
            public const int SECRET_BASE_REPORT = -120;
            public const int SECRET_BASE_BAN = -121;
            public const int SECRET_BASE_UNBAN = -122;
            public const int SECRET_BASE_SET_USER_LIMIT = -123;
        }

        // ブロードキャスト(announce)の応答のキー
        public class ChatRoom
        {
            public const string USERS = "users";
            /// <summary>
            /// Same "chatrooms" as Constants.CHATROOMS.
            /// </summary>
            public const string CHATROOMS = "chatrooms";
            public const string ACCOUNT = "account";
            public const string ID = "id";
            public const string BIO = "bio";
            public const string BMP = "bmp";
            public const string BMT = "bmt";
            public const string PC = "pc";
            public const string COUNT = "count";
            public const string TYPE = "type";
            public const string STATUS = "status";
            public const string START_TIME = "start_time";
            public const string MEMBER_LIST = "member_list";
            public const string MEMBER_COUNT = "member_count";
            public const string ADMIN_COUNT = "admin_count";
            public const string CLIENT_MODIFY_TIME = "client_modify_time";
            public const string ENCRYPTED_KEY_TIME = "encrypted_key_time";
            public const string EXPIRED_TIME = "expired_time";
            public const string LOCKED_TIME = "locked_time";
            public const string MEM_TOKEN = "mem_token";
            public const string MEM_UPDATE_TIME = "mem_update_time";
            public const string REMOTE_CONTROL_TIME = "remote_control_time";
            public const string SUB_GUEST_TIME = "sub_guest_time";
            public const string SUB_TOPIC_TIME = "sub_topic_time";
        }

        public class Request
        {
            /// <summary>
            /// ID and STATUS repeat the outer "id" and "status".
            /// </summary>
            public const string ID = "id";
            public const string STATUS = "status";
            public const string NICKNAME = "nickname";
            public const string EMAIL = "email";
        }

        public class MqttMessage
        {
            public const string ID = "id";
            public const string STATUS = "status";
            public const string PHOTO = "photo";
            public const string CHATROOM_ID = "chatroom_id";
            /// <summary>
            /// A prefix beginning with "#", in the same form as COSNT.ChatInternalPrefix and
            /// CUSTOMERTALK_ROOM_MAGIC_KEY.
            /// </summary>
            public const string FROM_GROUP = "#chatroom_";
            public const string REMOTE_CONTROL_LIST = "remote_control_list";
        }

        /// <summary>
        /// Private, yet the other nested classes of Constants, such as ConversationType, may read
        /// it. It copies the chat room kinds from CompoundChatRoom.
        /// </summary>
        private class CompoundChatRoomType
        {
            public const int CHATROOM_SINGLE = LorraRex.DB.Data.CompoundChatRoom.CHATROOM_SINGLE;
            public const int CHATROOM_GROUP = LorraRex.DB.Data.CompoundChatRoom.CHATROOM_GROUP;
        }
    }
}
