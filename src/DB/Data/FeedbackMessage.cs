/*
 * Holds one reaction to a message, built either from stored column values or from a chat or group
 * message whose Msg JSON carries the reaction fields. Both message constructors set IsGroup first
 * and then share SetFromMessage, which reads the target message ID, type, value and comment out of
 * that JSON. IsValid is true only when the reaction points at a message, that is when
 * FeedbackGlobalId is above zero.
 */
using LorraRex.Mqtt;
using LorraRex.Util;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A reaction (agree, heart, comment...) to a message (tables FeedbackMessge / FeedbackGroupMessge).
    /// </summary>
    public class FeedbackMessage
    {
        public FeedbackMessage(long globalId, long chatroomId, int feedbackType, int feedbackValue, string feedbackComment,
            long feedbackGlobalId, long serverTime, string owner, long duedate, bool isGroup)
        {
            GlobalId = globalId;
            ChatroomId = chatroomId;
            FeedbackType = feedbackType;
            FeedbackValue = feedbackValue;
            // Null text arguments become empty strings, so FeedbackComment and Owner are never
            // null after this constructor.
            FeedbackComment = feedbackComment ?? "";
            FeedbackGlobalId = feedbackGlobalId;
            ServerTime = serverTime;
            Owner = owner ?? "";
            Duedate = duedate;
            IsGroup = isGroup;
            // A target ID of 0 or below marks the reaction as invalid.
            IsValid = feedbackGlobalId > 0;
        }

        // an empty reaction (none chosen yet): a reaction is sent as type 1, which SetFeedbackDialog and the store read as one
        public FeedbackMessage()
        {
            FeedbackType = 1;
        }

        public FeedbackMessage(Message message)
        {
            IsGroup = false;
            // On a null message only IsGroup is set, so every other field keeps its default and
            // IsValid stays false.
            if (message != null)
            {
                SetFromMessage(message, message.ChatRoomID);
            }
        }

        public FeedbackMessage(GroupMessage message)
        {
            IsGroup = true;
            if (message != null)
            {
                SetFromMessage(message, message.GroupID);
            }
        }

        /// <summary>
        /// chatroomId is the room the reaction belongs to: ChatRoomID for a one-to-one message and
        /// GroupID for a group message.
        /// </summary>
        private void SetFromMessage(BaseMessage message, long chatroomId)
        {
            GlobalId = message.GlobalID;
            ChatroomId = chatroomId;
            ServerTime = message.ServerTime;
            Owner = message.Owner ?? "";
            Duedate = message.Duedate;
            JsonObject obj = CommonUtil.GetJsonObjectFromString(message.Msg);
            // Each key that the JSON lacks falls back to 0 or "". For example, a Msg without the
            // target ID gives FeedbackGlobalId 0, which makes IsValid false.
            FeedbackGlobalId = CommonUtil.GetLongFromJson(obj, MessageKeyConstant.FEEDBACK_GLOBAL_ID, 0);
            FeedbackType = CommonUtil.GetIntFromJson(obj, MessageKeyConstant.FEEDBACK_TYPE, 0);
            FeedbackValue = CommonUtil.GetIntFromJson(obj, MessageKeyConstant.FEEDBACK_VALUE, 0);
            FeedbackComment = CommonUtil.GetStringFromJson(obj, MessageKeyConstant.FEEDBACK_COMMENT, "");
            IsValid = FeedbackGlobalId > 0;
        }

        public long GlobalId { get; set; }
        public long ChatroomId { get; set; }
        public int FeedbackType { get; set; }
        public int FeedbackValue { get; set; }
        public string FeedbackComment { get; set; } = "";
        public long FeedbackGlobalId { get; set; }
        public long ServerTime { get; set; }
        public string Owner { get; set; } = "";
        public long Duedate { get; set; }
        public bool IsGroup { get; set; }
        public bool IsValid { get; set; }
        // set by the feedback dialog when the user picked another value
        public bool HasChanged { get; set; }
    }
}
