/*
 * Gathers the table names, column names, room-type numbers, message JSON keys and tag member kinds
 * that other code reads. Most entries alias DBSchema, CompoundChatRoom, MessageKeyConstant or
 * ConstantUtil values, so those sources stay the single definition; a few are literals that follow
 * no source. Most members are const, and C# substitutes a const into the reading code when it
 * compiles, so a changed source value reaches callers only once they are rebuilt.
 */
using LorraRex.DB;
using LorraRex.Mqtt;

namespace LorraRex.Util
{
    public class DBConstant
    {
        // AlbumMediaテーブル
        public const string ALBUM_MEDIA_TABLE = DBSchema.ALBUM_MEDIA_TABLE_NAME;
        /// <summary>
        /// Resolves to the same table name as ALBUM_MEDIA_TABLE, so the two are interchangeable in
        /// queries.
        /// </summary>
        public const string ALBUMIMG_TABLE = DBSchema.ALBUM_MEDIA_TABLE_NAME;
        public const string ALBUM_MEDIA_COLUMN_ALBUM_ID = DBSchema.ALBUM_MEDIA_ID;
        public const string ALBUM_MEDIA_COLUMN_INDEX = DBSchema.ALBUM_MEDIA_INDEX;
        public const string ALBUM_MEDIA_COLUMN_MSG = DBSchema.ALBUM_MEDIA_MSG;
        public const string ALBUM_MEDIA_COLUMN_TR_TIME = DBSchema.ALBUM_MEDIA_TR_TIME;
        public const string ALBUM_MEDIA_COLUMN_SERVER_TIME = DBSchema.ALBUM_MEDIA_SERVER_TIME;
        public const string ALBUM_MEDIA_COLUMN_STATUS = DBSchema.ALBUM_MEDIA_STATUS;
        public const string ALBUM_MEDIA_COLUMN_GLOBAL_ID = DBSchema.ALBUM_MEDIA_GLOBAL_ID;
        public const string ALBUM_MEDIA_COLUMN_FEEDBACK_RECORD = DBSchema.ALBUM_MEDIA_FEEDBACK_RECORD;
        public const string ALBUM_MEDIA_COLUMN_TYPE = DBSchema.ALBUM_MEDIA_MSG_TYPE;
        public const string ALBUM_MEDIA_COLUMN_OWNER = DBSchema.ALBUM_MEDIA_OWNER;
        public const string ALBUM_MEDIA_COLUMN_IS_READ = DBSchema.ALBUM_MEDIA_READ_COUNT;
        public const string ALBUM_MEDIA_COLUMN_CHATROOM_ID = DBSchema.ALBUM_MEDIA_CHATROOM_ID;
        public const string ALBUM_MEDIA_COLUMN_IS_GROUP = DBSchema.ALBUM_MEDIA_IS_GROUP;
        public const string ALBUM_MEDIA_COLUMN_UNIQUE_ID = DBSchema.ALBUM_MEDIA_UNIQUE_ID;
        public const string ALBUM_MEDIA_COLUMN_IS_DELETE = DBSchema.ALBUM_MEDIA_SHOW;
        /// <summary>
        /// These two column names are literals rather than DBSchema entries, so renaming a column
        /// in DBSchema leaves them unchanged.
        /// </summary>
        public const string ALBUM_MEDIA_COLUMN_ALBUM_TEMP = "album_temp";
        public const string ALBUM_MEDIA_COLUMN_FUNCTION_TYPE = "function_type";

        // アップロード待ちの投稿(Noteテーブル)
        public static readonly string POST_TABLE = DBSchema.NOTE_TABLE_NAME;
        /// <summary>
        /// POST_TABLE and POST_COLUMN_ROOM_ID are static readonly, so they are read at run time.
        /// Unlike POST_COLUMN_STATUS, they cannot appear where C# needs a constant, such as a
        /// switch case label or another const.
        /// </summary>
        public static readonly string POST_COLUMN_ROOM_ID = DBSchema.NOTE_ROOM_ID;
        public const string POST_COLUMN_STATUS = DBSchema.NOTE_STATUS;

        // トークルームの種別(CompoundChatRoom.IsGroup)
        public const int TYPE_ONE_ON_ONE = DB.Data.CompoundChatRoom.CHATROOM_SINGLE;
        /// <summary>
        /// Both are const ints taken from CompoundChatRoom, so they can serve as switch labels and
        /// compare directly with stored room types.
        /// </summary>
        public const int TYPE_GROUP = DB.Data.CompoundChatRoom.CHATROOM_GROUP;

        // メッセージのJSONキー(MessageKeyConstantと同じ)
        public const string VALUE_URL = MessageKeyConstant.VIDEO_KEY;
        public const string VALUE_PATH = MessageKeyConstant.VIDEO_PATH;
        public const string VALUE_THUMB_PATH = MessageKeyConstant.VIDEO_THUMB_PATH;
        public const string VALUE__ZIP_PASSWORD = MessageKeyConstant.VIDEO_ZIP_PASSWORD;
        public const string VALUE_GIF_URL = MessageKeyConstant.GIF_URL;
        public const string VALUE_GIF_PATH = MessageKeyConstant.GIF_PATH;
        public const string VALUE_MOV_SIZE = MessageKeyConstant.VIDEO_SIZE;
        public const string VALUE_LENGTH = MessageKeyConstant.VIDEO_DURATION;
        public const string VALUE_NAME = MessageKeyConstant.FILE_NAME;
        // 送るファイルのフォルダ
        public const string VALUE_FILE_DIR = "\\file\\";

        // タグのメンバーの種別(ConstantUtil.TAGCONTACTDATA_CONTACT_TYPE_*)
        public enum TagContactType
        {
            /// <summary>
            /// Enum members take ConstantUtil's numbers, so casting a stored contact type to
            /// TagContactType and back keeps the same integer.
            /// </summary>
            USER = ConstantUtil.TAGCONTACTDATA_CONTACT_TYPE_CONTACT,
            GROUP = ConstantUtil.TAGCONTACTDATA_CONTACT_TYPE_GROUP,
            /// <summary>
            /// BOT is a literal, not a ConstantUtil value, so it follows no shared definition.
            /// </summary>
            BOT = 4
        }
    }
}
