/*
 * Collects the JSON key strings that the board data classes pass to the CommonUtil readers, so
 * each key is spelled in one place. Being internal, the constants are visible only within this
 * assembly.
 */
namespace LorraRex.DB.Data
{
    /// <summary>
    /// Keys of boards, cards, tags, files and members as the board API's JSON carries them.
    /// </summary>
    internal static class KanbanKeys
    {
        public const string KANBAN_ID = "kanban_id";
        public const string ROOM_ID = "room_id";
        public const string BOARD_ID = "board_id";
        /// <summary>
        /// The array of lists inside a board object; KanbanData turns each object entry into a
        /// KanbanBoardData.
        /// </summary>
        public const string BOARDS = "boards";
        public const string CARD_ID = "card_id";
        /// <summary>
        /// Shared by boards, cards and labels, which each read their own title under this same key.
        /// </summary>
        public const string TITLE = "title";
        public const string CONTENT = "content";
        public const string POSITION = "position";
        public const string EXPIRE = "expire";
        public const string FILES = "files";
        public const string TAGS = "tags";
        public const string DELEGATES = "delegates";
        public const string CHECK_LIST = "check_list";
        public const string COVER_OBJECT = "cover_object";
        public const string ARCHIVE = "archive";
        public const string ARCHIVE_TIME = "archive_time";
        public const string COLOR = "color";
        public const string TAG_ID = "tag_id";
        /// <summary>
        /// Read for a delegate's and a viewer's user id, and also for the creator id of a card
        /// file.
        /// </summary>
        public const string USER_ID = "user_id";
        public const string USER_NAME = "user_name";
        /// <summary>
        /// KanbanDelegateData passes its user name as the fallback when reading this key.
        /// </summary>
        public const string DISPLAY_NAME = "display_name";
        public const string OBJECT_ID = "object_id";
        public const string FILE_NAME = "file_name";
        public const string CREATOR_NAME = "creator_name";
        public const string BACKGROUND = "background";
        public const string FAVORITE = "favorite";
        public const string LAST_LOG_TIME = "last_log_time";
        public const string READ_LOG_TIME = "read_log_time";
        public const string READ_TIME = "read_time";
        public const string VIEWERS = "viewers";
        public const string LOG_ID = "log_id";
        public const string REPLY_ID = "reply_id";
        public const string MODIFY_TIME = "modify_time";
        public const string OWNER = "owner";
        public const string UNREAD = "unread";
    }
}
