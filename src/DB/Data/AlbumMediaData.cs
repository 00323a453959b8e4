using System;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One image or video of an album message (table AlbumMedia); AlbumId is the album message's unique id.
    /// </summary>
    public class AlbumMediaData : BaseMessage
    {
        public AlbumMediaData(long id, string albumId, int albumIndex, string msg, long trTime, long serverTime, int status,
            long globalId, string feedbackRecord, int msgType, string owner, int readCount, long chatRoomId, bool isGroup,
            string uniqueId, long topicSequenceId)
        {
            ID = id;
            AlbumId = albumId ?? "";
            AlbumIndex = albumIndex;
            Msg = msg ?? "";
            OriMsg = Msg;
            TrTime = trTime;
            ServerTime = serverTime;
            Status = status;
            GlobalID = globalId;
            FeedbackRecord = feedbackRecord ?? "";
            MsgType = msgType;
            OriMsgType = msgType;
            Owner = owner ?? "";
            ReadCount = readCount;
            ChatRoomID = chatRoomId;
            IsGroup = isGroup;
            UniqueId = uniqueId ?? "";
            TopicSequenceId = topicSequenceId;
        }

        public string AlbumId { get; set; }
        public int AlbumIndex { get; set; }
        public bool IsGroup { get; set; }

        // an album that holds this one image only
        public bool IsSingleImage { get; set; }

        public void SetFeedbackView()
        {
            SetFeedbackView(FeedbackRecord);
        }
    }
}
