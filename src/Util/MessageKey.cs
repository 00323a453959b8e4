/*
 * Holds the JSON key strings for chat messages and for moment and kanban notifications.
 */
namespace LorraRex.Util
{
    public class MessageKey
    {
        // メッセージのJSONキー
        public const string CONTENT = "content";
        public const string C_TIME = "c_time";
        public const string TIME = "time";
        public const string SEQ = "seq";
        public const string CLIENT_TYPE = "client_type";
        public const string DELETE_AFTER = "delete_after";
        public const string ATTACHMENT = "attachment";
        /// <summary>
        /// Both INT_STATUS and the notification key Status are "status". One JSON object can't hold
        /// both meanings.
        /// </summary>
        public const string INT_STATUS = "status";
        public const string ORIGINAL_ID = "original_id";
        public const string RANDOM = "random";
        public const string TO_ORIGINAL_ID = "to_original_id";
        public const string SENDER_READ_TIME = "sender_read_time";
        public const string CHANGE = "change";
        public const string THUMBNAIL = "thumbnail";
        public const string PREVIEW = "preview";
        public const string WIDTH = "width";
        public const string HIGH_RES = "high_res";
        /// <summary>
        /// This is the same "url" string that JsonKeys.JK_FILE_ID uses.
        /// </summary>
        public const string URL = "url";
        public const string NAME = "name";

        // 通知(モーメント、かんばん)のJSONキー
        public const string Status = "status";
        public const string RoomId = "roomId";
        public const string NoteId = "noteId";
        public const string ReplyId = "replyId";
        public const string ReferReplyId = "referReplyId";
        public const string Note = "note";
        public const string Replies = "replies";
        public const string Refers = "refers";
        public const string NewFromReplyIdCnt = "newFromReplyIdCnt";
        public const string OldFromReplyIdCnt = "oldFromReplyIdCnt";
        /// <summary>
        /// The notification keys are camelCase, while the message keys above are snake_case. Each
        /// new key must follow the casing of the payload it belongs to.
        /// </summary>
        public const string BoardID = "boardId";
        public const string PostID = "postId";
        public const string PostDisplayName = "postDisplayName";
    }
}
