using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    /// <summary>
    /// Keys of a note (a moment post or album) and of its files, as the note API's JSON carries them, and the note types.
    /// </summary>
    public static class DbConsts
    {
        public const string NOTE_TYPE_POST = ConstantUtil.NOTE_TYPE_POST;
        public const string NOTE_TYPE_FILE = "file";

        // a note
        public const string KEY_NOTE_ID = "note_id";
        // the note's room, as its files carry it (KEY_FILE_ROOMID)
        public const string KEY_NOTE_ROOMID = "room_id";
        public const string KEY_NOTE_Creator_ID = DataConstant.JSON_KEY_CREATOR_ID;
        public const string KEY_NOTE_Creator_Name = DataConstant.JSON_KEY_CREATOR_NAME;
        public const string KEY_NOTE_CREATOR_DISPLAYNAME = "creator_display_name";
        public const string KEY_NOTE_CREATOR_PHOTOKEY = "creator_photo_key";
        public const string KEY_NOTE_PAYLOAD = "payload";
        public const string KEY_NOTE_CLASS = "class";
        public const string KEY_NOTE_TYPE = "type";
        public const string KEY_NOTE_CREATE_TIME = DataConstant.JSON_KEY_CREATED_TIME;
        public const string KEY_NOTE_MODIFY_TIME = "modified_time";
        public const string KEY_NOTE_LIKE_COUNT = "like_count";
        public const string KEY_NOTE_REPLY_COUNT = "reply_count";
        public const string KEY_NOTE_IS_LIKED = "is_liked";
        public const string KEY_NOTE_EXPIRETIME = "expire_time";
        public const string KEY_NOTE_PREVIEW_IMAGE = "preview_image";
        public const string KEY_NOTE_FILES = "files";
        public const string KEY_UPLOADERS = "uploaders";

        // one file of a note
        public const string KEY_FILE_ROOMID = "room_id";
        public const string KEY_FILE_OBJECTID = DataConstant.JSON_KEY_FILE_OBJ_ID;
        public const string KEY_FILE_THUMBNAIL_OBJECTID = DataConstant.JSON_KEY_THUMB_OBJ_ID;
        public const string KEY_FILE_SIZE = DataConstant.JSON_KEY_FILE_SIZE;
        public const string KEY_FILE_CREATETIME = DataConstant.JSON_KEY_CREATED_TIME;
        public const string KEY_FILE_CREATOR_NAME = DataConstant.JSON_KEY_CREATOR_NAME;
        public const string KEY_FILE_CREATOR_DISPLAYNAME = "creator_display_name";

        // the note's payload (PostData reads the same keys)
        public const string KEY_MEDIAINFO_MSG = "text";
        public const string KEY_MEDIAINFO_PASSWORD = "zipPassword";
        public const string KEY_MEDIAINFO_MODE = "parse_mode";
        public const string KEY_MEDIAINFO_PARSETEXT = "parse_text";

        // the preview of a link in the post
        public const string KEY_POST_PREVIEWTITLE = "preview_title";
        public const string KEY_POST_PREVIEWDESC = "preview_desc";
        public const string KEY_POST_PREVIEWURL = "preview_url";
        public const string KEY_POST_PREVIEWIMAGEURL = "preview_image_url";
    }
}
