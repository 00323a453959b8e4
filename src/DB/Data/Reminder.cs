/*
 * Builds one Me-window item, either from server JSON (MakeReminder, MakeSchedule) or from a
 * database row (MakeSummaryByDBData). The JSON path runs through ReadCommon, which fills the
 * shared fields, derives MsgText and then resolves the room title. SetTitle and SetThumb both look
 * the room up through DataManager: groups by ChatroomId, one-to-one chats by the segment of Topic
 * after the first '/'. Display properties such as image paths, brushes and row flags raise
 * PropertyChanged; the plain auto-properties do not, so they should be settled before binding.
 */
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows.Media;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One item of the Me window: a reminder (DataType 0), a schedule (1) or a message of the day's summary (2).
    /// </summary>
    public class Reminder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            // The null-conditional call makes raising an event with no subscribers a no-op.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public const int DATA_TYPE_REMINDER = 0;
        public const int DATA_TYPE_SCHEDULE = 1;
        public const int DATA_TYPE_SUMMARY = 2;

        // keys of a reminder / schedule as the server's JSON carries them
        private const string KEY_ID = "id";
        private const string KEY_TOPIC = "topic";
        private const string KEY_CHATROOM_ID = "chatroomId";
        private const string KEY_GLOBAL_ID = "globalId";
        private const string KEY_MESSAGE = "message";
        private const string KEY_MESSAGE_TYPE = "msgType";
        private const string KEY_TRIGGER_TIME = "triggerTime";
        private const string KEY_IS_GROUP = "isGroup";
        private const string KEY_PAYLOAD = "payload";

        public Reminder()
        {
        }

        /// <summary>
        /// This copies the data fields but leaves UnreadCount, ThumbPath, Header, Tail, ShowMore,
        /// OverLimitRow and the brushes at their defaults. AlbumMedias and OriPayload are reference
        /// assignments, so both items share the same collection and JSON object.
        /// </summary>
        public Reminder(Reminder other)
        {
            DataType = other.DataType;
            ReminderId = other.ReminderId;
            Topic = other.Topic;
            ChatroomId = other.ChatroomId;
            ChatroomTitle = other.ChatroomTitle;
            GlobalId = other.GlobalId;
            RowId = other.RowId;
            OriMsg = other.OriMsg;
            OriPayload = other.OriPayload;
            MsgType = other.MsgType;
            MsgText = other.MsgText;
            MsgImgPath = other.MsgImgPath;
            VoiceUrl = other.VoiceUrl;
            EndTime = other.EndTime;
            IsGroup = other.IsGroup;
            IsAlbum = other.IsAlbum;
            IsExpired = other.IsExpired;
            DueDate = other.DueDate;
            AlbumMedias = other.AlbumMedias;
        }

        public int DataType { get; set; }
        public long ReminderId { get; set; }
        public string Topic { get; set; } = "";
        public long ChatroomId { get; set; }
        public string ChatroomTitle { get; set; } = "";
        public long GlobalId { get; set; }
        /// <summary>
        /// RowId is a string; summary items fill it from a long row id with ToString.
        /// </summary>
        public string RowId { get; set; } = "0";
        public string OriMsg { get; set; } = "";
        public JsonObject OriPayload { get; set; }
        public int MsgType { get; set; }
        public string MsgText { get; set; } = "";
        public long EndTime { get; set; }
        public bool IsGroup { get; set; }
        public bool IsAlbum { get; set; }
        public bool IsExpired { get; set; }
        /// <summary>
        /// DueDate only means that a trigger time is set (EndTime &gt; 0). It does not mean the
        /// time has passed.
        /// </summary>
        public bool DueDate { get; set; }
        public int UnreadCount { get; set; }
        public ObservableCollection<Reminder> AlbumMedias { get; set; }

        private string msgImgPath = "";
        public string MsgImgPath
        {
            get { return msgImgPath; }
            set { msgImgPath = value; NotifyPropertyChanged(nameof(MsgImgPath)); }
        }

        private string voiceUrl = "";
        public string VoiceUrl
        {
            get { return voiceUrl; }
            set { voiceUrl = value; NotifyPropertyChanged(nameof(VoiceUrl)); }
        }

        private string thumbPath = "";
        public string ThumbPath
        {
            get { return thumbPath; }
            set { thumbPath = value; NotifyPropertyChanged(nameof(ThumbPath)); }
        }

        private bool header;
        public bool Header
        {
            get { return header; }
            set { header = value; NotifyPropertyChanged(nameof(Header)); }
        }

        private bool tail;
        public bool Tail
        {
            get { return tail; }
            set { tail = value; NotifyPropertyChanged(nameof(Tail)); }
        }

        private bool showMore;
        public bool ShowMore
        {
            get { return showMore; }
            set { showMore = value; NotifyPropertyChanged(nameof(ShowMore)); }
        }

        private bool overLimitRow;
        public bool OverLimitRow
        {
            get { return overLimitRow; }
            set { overLimitRow = value; NotifyPropertyChanged(nameof(OverLimitRow)); }
        }

        private Brush bkColor;
        public Brush BKColor
        {
            get { return bkColor; }
            set { bkColor = value; NotifyPropertyChanged(nameof(BKColor)); }
        }

        private Brush reminderBorder;
        public Brush ReminderBorder
        {
            get { return reminderBorder; }
            set { reminderBorder = value; NotifyPropertyChanged(nameof(ReminderBorder)); }
        }

        private Brush reminderBackground;
        public Brush Reminder_Background
        {
            get { return reminderBackground; }
            set { reminderBackground = value; NotifyPropertyChanged(nameof(Reminder_Background)); }
        }

        private Brush chatroomFontBrush;
        public Brush ChatroomFontBrush
        {
            get { return chatroomFontBrush; }
            set { chatroomFontBrush = value; NotifyPropertyChanged(nameof(ChatroomFontBrush)); }
        }

        private void ReadCommon(JsonObject obj)
        {
            // Missing keys fall back to 0 or "". ReminderId, GlobalId and EndTime are read as
            // longs, with EndTime in milliseconds.
            ReminderId = CommonUtil.GetLongFromJson(obj, KEY_ID, 0);
            Topic = CommonUtil.GetStringFromJson(obj, KEY_TOPIC, "");
            ChatroomId = CommonUtil.GetLongFromJson(obj, KEY_CHATROOM_ID, 0);
            GlobalId = CommonUtil.GetLongFromJson(obj, KEY_GLOBAL_ID, 0);
            OriMsg = CommonUtil.GetStringFromJson(obj, KEY_MESSAGE, "");
            MsgType = CommonUtil.GetIntFromJson(obj, KEY_MESSAGE_TYPE, 0);
            EndTime = CommonUtil.GetLongFromJson(obj, KEY_TRIGGER_TIME, 0);
            // Only the integer 1 marks a group; any other value or a missing key means one-to-one.
            IsGroup = CommonUtil.GetIntFromJson(obj, KEY_IS_GROUP, 0) == 1;
            OriPayload = CommonUtil.GetJsonObjectFromJson(obj, KEY_PAYLOAD);
            // MsgText is the "text" value of the message parsed as JSON, and the raw message
            // string is passed as the fallback.
            MsgText = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(OriMsg), "text", OriMsg);
            // SetTitle reads IsGroup, ChatroomId and Topic, so it has to run after they are
            // filled.
            SetTitle();
        }

        private void SetTitle()
        {
            if (IsGroup)
            {
                GroupInfo group = DataManager.GetInstance().GetGroupInfo(ChatroomId);
                // A group or contact that is not found gives an empty title. A one-to-one topic
                // without '/' leaves ChatroomTitle as it was.
                ChatroomTitle = group == null ? "" : group.DisplayGroupTitle;
            }
            else if (Topic.Contains('/'))
            {
                // Contains('/') guarantees that index 1 exists. For a topic "a/b/c" the contact
                // looked up is "b".
                Contact contact = DataManager.GetInstance().GetContact(Topic.Split('/')[1], false);
                ChatroomTitle = contact == null ? "" : contact.GetDisplayName();
            }
        }

        public bool MakeReminder(JsonObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            try
            {
                DataType = DATA_TYPE_REMINDER;
                ReadCommon(obj);
                // An EndTime of 0 means no trigger time, so the item is neither expired nor due.
                // Otherwise EndTime is compared in milliseconds with the current time.
                IsExpired = EndTime > 0 && EndTime < TimeUtil.GetCurrentMilliseconds();
                DueDate = EndTime > 0;
                return true;
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, at debug level. Fields that ReadCommon had
                // already set stay on the object.
                LogUtil.GetInstance().Debug(typeof(Reminder), e.StackTrace);
                return false;
            }
        }

        public bool MakeSchedule(JsonObject obj, DateTime date, bool header, bool tail)
        {
            if (obj == null)
            {
                return false;
            }
            try
            {
                DataType = DATA_TYPE_SCHEDULE;
                ReadCommon(obj);
                // a day to keep (the Me window's day); EditScheduleViewModel passes no day (default) for a room's whole list
                DateTime end = DateTimeOffset.FromUnixTimeMilliseconds(EndTime).LocalDateTime;
                if (EndTime > 0 && date != default && end.Date != date.Date)
                {
                    // ReadCommon has already overwritten this object's fields, so a false result
                    // leaves a filled but rejected item.
                    return false;
                }
                Header = header;
                Tail = tail;
                DueDate = EndTime > 0;
                IsExpired = EndTime > 0 && EndTime < TimeUtil.GetCurrentMilliseconds();
                return true;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(Reminder), e.StackTrace);
                return false;
            }
        }

        public void MakeSummaryByDBData(string msg, string chatroomId, long rowId, int msgType, long serverTime, long endTime,
            string topic, string owner, int unreadCount, bool isGroup)
        {
            DataType = DATA_TYPE_SUMMARY;
            OriMsg = msg ?? "";
            // A chatroom id that does not parse leaves ChatroomId at 0.
            long.TryParse(chatroomId, out long id);
            ChatroomId = id;
            RowId = rowId.ToString();
            MsgType = msgType;
            // For summary items GlobalId holds the message's server time.
            GlobalId = serverTime;
            EndTime = endTime;
            Topic = topic ?? "";
            UnreadCount = unreadCount;
            IsGroup = isGroup;
            // IsAlbum is set only here; items built from JSON keep false unless it is copied from
            // another item.
            IsAlbum = msgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM;
            MsgText = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(OriMsg), "text", OriMsg);
            // Unlike the JSON path, this sets no IsExpired or DueDate; only the title is resolved.
            SetTitle();
        }

        /// <summary>
        /// This uses the same lookup rule as SetTitle but is not called by any Make* method, so
        /// callers invoke it separately when a thumbnail is needed.
        /// </summary>
        public void SetThumb()
        {
            if (IsGroup)
            {
                GroupInfo group = DataManager.GetInstance().GetGroupInfo(ChatroomId);
                ThumbPath = group == null ? "" : group.ThumbPath;
            }
            else if (Topic.Contains('/'))
            {
                Contact contact = DataManager.GetInstance().GetContact(Topic.Split('/')[1], false);
                ThumbPath = contact == null ? "" : contact.ThumbPath;
            }
        }
    }
}
