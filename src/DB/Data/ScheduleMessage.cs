/*
 * Wraps one scheduled message for display. The constructor copies the raw fields, picks the text
 * to show and formats the trigger time from taskTime once. Only Msg and DisplayMsg raise
 * PropertyChanged.
 */
using System;
using System.Text.Json.Nodes;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    class ScheduleMessage : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        public string TaskId { get; set; }
        public Int64 ChatroomId { get; set; }
        public int MsgType { get; set; }
        private string msg;
        public string Msg
        {
            get
            {
                return msg;
            }
            set
            {
                if (msg != value)
                {
                    msg = value;
                    NotifyPropertyChanged(nameof(Msg));
                }
            }
        }
        private string displayMsg;
        public string DisplayMsg
        {
            get
            {
                return displayMsg;
            }
            set
            {
                if (displayMsg != value)
                {
                    displayMsg = value;
                    NotifyPropertyChanged(nameof(DisplayMsg));
                }
            }
        }

        public Int64 CreateTime { get; set; }
        public Int64 TaskTime { get; set; }
        public string TriggerTime { get; set; }

        public bool IsGroup { get; set; }

        public ScheduleMessage(string taskId, Int64 chatroomId, int msgType, string msg, Int64 createTime, Int64 taskTime,bool isGroup)
        {
            TaskId = taskId;
            ChatroomId = chatroomId;
            MsgType = msgType;
            Msg = msg;
            // Type 4 shows the IMAGE_TAG application resource instead of the raw text; if that key
            // is missing, the lookup gives null and ToString throws.
            DisplayMsg = msgType == 4 ? App.Current.Resources["IMAGE_TAG"].ToString(): msg;
            CreateTime = createTime;
            TaskTime = taskTime;
            IsGroup = isGroup;
            // TriggerTime is set only here, so assigning TaskTime later does not recompute it.
            TriggerTime = MessageDateTimeConverter.GetScheduleOutputDateTimeString(taskTime);
        }
    }
}
