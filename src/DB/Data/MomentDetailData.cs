/*
 * Wraps either a moment or one of its replies as a row of the detail view, and DataType tells
 * which of MomentData and ReplyData is set. The count texts and the moment itself raise change
 * events so the row updates in place.
 */
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A line of the moment detail window: the moment itself (DataType 0) or a reply (2).
    /// </summary>
    public class MomentDetailData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public const int DATA_TYPE_MOMENT = 0;
        public const int DATA_TYPE_REPLY = 2;

        public MomentDetailData(MomentData momentData)
        {
            DataType = DATA_TYPE_MOMENT;
            UpdateMomentData(momentData);
        }

        public MomentDetailData(MomentReplyData replyData, string roomId)
        {
            DataType = DATA_TYPE_REPLY;
            ReplyData = replyData;
            // replyData must not be null, since the next line reads from it.
            RoomId = roomId ?? "";
            // Only direct replies to the moment (ReferReplyId 0) start shown; replies to a reply
            // start hidden.
            ShowReply = replyData.ReferReplyId == 0;
        }

        public int DataType { get; set; }
        public string RoomId { get; set; } = "";
        public MomentData MomentData { get; set; }
        public MomentReplyData ReplyData { get; set; }
        public bool ShowReply { get; set; }

        private string olderCountText = "";
        public string OlderCountText
        {
            get { return olderCountText; }
            set { if (olderCountText != value) { olderCountText = value; NotifyPropertyChanged(nameof(OlderCountText)); } }
        }

        private string newerCountText = "";
        public string NewerCountText
        {
            get { return newerCountText; }
            set { if (newerCountText != value) { newerCountText = value; NotifyPropertyChanged(nameof(NewerCountText)); } }
        }

        public void SetOlderCountText(int count)
        {
            // A count of zero or less gives empty text, so nothing is shown; e.g. 3 gives "3".
            OlderCountText = count > 0 ? count.ToString() : "";
        }

        public void SetNewerCountText(int count)
        {
            NewerCountText = count > 0 ? count.ToString() : "";
        }

        /// <summary>
        /// Needs a non-null moment. RoomId follows the moment's room without a change event.
        /// MomentData is an auto property, so its event is raised by hand.
        /// </summary>
        public void UpdateMomentData(MomentData momentData)
        {
            MomentData = momentData;
            RoomId = momentData.RoomId;
            NotifyPropertyChanged(nameof(MomentData));
        }
    }
}
