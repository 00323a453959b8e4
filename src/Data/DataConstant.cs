/*
 * Holds string constants used by the note and chat code: JSON keys for the API response and for
 * file information, icon resource paths for chat bubbles, and two color codes. DbConsts reuses
 * several of the file keys.
 */
namespace LorraRex.Data
{
    public class DataConstant
    {
        // 既定のリモート設定を使う言語(なし)
        public const string BACK_LANGUAGE = "";

        // ノートのAPIの応答とファイル情報のキー(応答の結果は他のAPIと同じ"status"、1が成功)
        public const string ERROR_CODE = "status";
        public const string JSON_DATA = "data";
        public const string JSON_KEY_URL = "url";
        public const string JSON_KEY_FIELDS = "fields";
        public const string JSON_KEY_KEY = "key";
        /// <summary>
        /// DbConsts.KEY_FILE_OBJECTID points here, so renaming this key changes how note files are
        /// read.
        /// </summary>
        public const string JSON_KEY_FILE_OBJ_ID = "object_id";
        public const string JSON_KEY_THUMB_OBJ_ID = "thumbnail_object_id";
        public const string JSON_KEY_CREATOR_ID = "creator_id";
        public const string JSON_KEY_CREATOR_NAME = "creator_name";
        public const string JSON_KEY_FILE_NAME = "file_name";
        public const string JSON_KEY_FILE_WIDTH = "width";
        public const string JSON_KEY_FILE_HEIGHT = "height";
        public const string JSON_KEY_FILE_SIZE = "size";
        /// <summary>
        /// The same key serves both a note's create time and a file's create time in DbConsts.
        /// </summary>
        public const string JSON_KEY_CREATED_TIME = "created_time";

        // 吹き出しのアイコン(明るい色と暗い色)
        public class IMAGES
        {
            /// <summary>
            /// Each icon comes as a pair: the plain name is the dark file and the suffixed name is
            /// the light file.
            /// </summary>
            public const string COMMENT = "/Resources/image_chat_comment_dark.png";
            public const string COMMENT_BLACK = "/Resources/image_chat_comment_light.png";
            public const string VOICE = "/Resources/image_chat_voice_dark.png";
            public const string VOICE_BLUE = "/Resources/image_chat_voice_light.png";
            public const string VOICE_PAUSE = "/Resources/image_chat_voice_pause_dark.png";
            public const string VOICE_PAUSE_BLACK = "/Resources/image_chat_voice_pause_light.png";
            public const string CALL = "/Resources/image_chat_call_dark.png";
            public const string CALL_BLACK = "/Resources/image_chat_call_light.png";
            public const string RECALL = "/Resources/image_chat_recall_dark.png";
            public const string RECALL_BLACK = "/Resources/image_chat_recall_light.png";
        }

        public class COLOR_CODE
        {
            /// <summary>
            /// Colors use #AARRGGBB form; the leading FF makes them fully opaque.
            /// </summary>
            public const string WHITE = "#FFFFFFFF";
            public const string TBACK = "#FF25160A";
        }
    }
}
