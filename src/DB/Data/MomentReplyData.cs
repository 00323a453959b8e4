/*
 * Reads one moment reply from its JSON object; the room id comes from the caller, not from the
 * JSON.
 */
using LorraRex.Util;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A reply to a moment, or a reply to such a reply (ReferReplyId).
    /// </summary>
    public class MomentReplyData
    {
        // keys of a reply as the moment API's JSON carries it
        private const string KEY_REPLY_ID = "reply_id";
        private const string KEY_CONTENT = "content";
        private const string KEY_CREATOR_ID = "creator_id";
        private const string KEY_CREATOR_NAME = "creator_name";
        private const string KEY_CREATE_TIME = "create_time";
        private const string KEY_REFER_COUNT = "refer_count";
        private const string KEY_REFER_REPLY_ID = "refer_reply_id";

        public MomentReplyData(JsonObject jsonObject, string roomId)
        {
            // A null room id becomes empty, so later users of RoomId always get a string.
            RoomId = roomId ?? "";
            ReplyId = CommonUtil.GetLongFromJson(jsonObject, KEY_REPLY_ID, 0);
            Content = CommonUtil.GetStringFromJson(jsonObject, KEY_CONTENT, "");
            CreatorId = CommonUtil.GetLongFromJson(jsonObject, KEY_CREATOR_ID, 0);
            CreatorName = CommonUtil.GetStringFromJson(jsonObject, KEY_CREATOR_NAME, "");
            CreateTime = CommonUtil.GetLongFromJson(jsonObject, KEY_CREATE_TIME, 0);
            ReferCount = CommonUtil.GetIntFromJson(jsonObject, KEY_REFER_COUNT, 0);
            // A value of 0 marks a reply to the moment itself; MomentDetailData uses this to show
            // only such replies at first.
            ReferReplyId = CommonUtil.GetLongFromJson(jsonObject, KEY_REFER_REPLY_ID, 0);
            // A reply counts as valid only with a positive id; e.g. a reply_id of 0 or a negative
            // id makes IsValid false.
            IsValid = ReplyId > 0;
        }

        public string RoomId { get; set; }
        public long ReplyId { get; set; }
        public long ReferReplyId { get; set; }
        public int ReferCount { get; set; }
        public string Content { get; set; }
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public long CreateTime { get; set; }
        public bool IsValid { get; set; }
    }
}
