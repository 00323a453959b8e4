/*
 * Holds one scheduled message entry as a bindable object. Some properties raise PropertyChanged
 * only when the stored value really changes, while the rest are auto-properties that raise
 * nothing. Private helpers parse a JSON message body to pull out its text, a file name or a
 * Base64-decoded id, and each one falls back to a default when parsing or lookup throws. The
 * setters are independent, so no call order is needed.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    public class Schedule : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// This is public, so callers can raise a notice by property name, which the
        /// auto-properties below never do for themselves.
        /// </summary>
        public void NotifyPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));

        /// <summary>
        /// The setter compares before assigning, so bindings see one PropertyChanged per real
        /// change and none when the same value is set again.
        /// </summary>
        private Int64 startDate = 0;
        public Int64 StartDate
        {
            get { return startDate; }
            set
            {
                if (startDate != value)
                {
                    startDate = value;
                    NotifyPropertyChanged(nameof(StartDate));
                }
            }
        }
        private Int64 endDate = 0;
        public Int64 EndDate
        {
            get { return endDate; }
            set
            {
                if (endDate != value)
                {
                    endDate = value;
                    NotifyPropertyChanged(nameof(EndDate));
                }
            }
        }
        private bool isRepeat = false;
        public bool IsRepeat
        {
            get { return isRepeat; }
            set
            {
                if (isRepeat != value)
                {
                    isRepeat = value;
                    NotifyPropertyChanged(nameof(IsRepeat));
                }
            }
        }
        /// <summary>
        /// Setting RepeatType through Date raises no PropertyChanged, so bound views refresh only
        /// if NotifyPropertyChanged is called with the name.
        /// </summary>
        public EnumRepeat RepeatType { get; set; }
        public string Month { get; set; } = "";
        public string DayOfWeek { get; set; } = "";
        public string Minutes { get; set; } = "";
        public string Hour { get; set; } = "";
        public string Date { get; set; } = "";
        private string displayMsg = "";
        public string DisplayMsg
        {
            get { return displayMsg; }
            set
            {
                if (displayMsg != value)
                {
                    displayMsg = value;
                    NotifyPropertyChanged(nameof(DisplayMsg));
                }
            }
        }
        public string OriMsg { get; set; } = "";
        private string msgDetailTime = "";
        public string MsgDetailTime
        {
            get { return msgDetailTime; }
            set
            {
                if (msgDetailTime != value)
                {
                    msgDetailTime = value;
                    NotifyPropertyChanged(nameof(MsgDetailTime));
                }
            }
        }

        /// <summary>
        /// None has the value 0, so a new Schedule's RepeatType is None until it is set.
        /// </summary>
        public enum EnumRepeat
        {
            None,
            EveryDay,
            EveryWeek,
            EveryMonth
        }
        /// <summary>
        /// The members run sun to sat, so their integer values are 0 to 6.
        /// </summary>
        public enum EnumDayOfWeek
        {
            sun,
            mon,
            tue,
            wed,
            thu,
            fri,
            sat
        }

        /// <summary>
        /// Returns the "msg" field of the parsed body; if parsing throws, the raw oriMsg comes back
        /// unchanged.
        /// </summary>
        private string GetMsg(string oriMsg)
        {
            string rt = oriMsg;
            try
            {
                // Using "as" yields null instead of throwing when the JSON root is an array or a
                // plain value.
                JsonObject msgBody = JsonNode.Parse(oriMsg) as JsonObject;
                rt = CommonUtil.GetStringFromJson(msgBody, "msg", "");
            }
            catch (Exception ex)
            {
            }
            return rt;
        }

        /// <summary>
        /// A missing "name" key gives null from the indexer, and calling ToString on it throws, so
        /// the catch returns oriMsg unchanged.
        /// </summary>
        private string GetFileName(string oriMsg)
        {
            string rt = oriMsg;
            try
            {
                JsonObject msgBody = JsonNode.Parse(oriMsg) as JsonObject;
                rt = msgBody["name"].ToString();
            }
            catch (Exception ex)
            {
            }
            return rt;
        }

        private Int64 sendTime = 0;

        public long SendTime
        {
            get { return sendTime; }
            set 
            {
                if (sendTime != value)
                {
                    sendTime = value;
                    NotifyPropertyChanged(nameof(SendTime));
                }
            }
        }

        public Int64 ChatroomId { get; set; } = 0;
        public string JobId { get; set; } = "";
        public bool ValidMsg { get; set; } = false;
        public bool IsGroup { get; set; } = false;
        public int MsgType { get; set; } = 0;
        public string Topic { get; set; } = "";

        private string fileIcon = "";
        public string FileIcon
        {
            get { return fileIcon; }
            set
            {
                if (fileIcon != value)
                {
                    fileIcon = value;
                    NotifyPropertyChanged(nameof(FileIcon));
                }
            }
        }

        /// <summary>
        /// Decoding happens only when the "ev" field reads back empty; the "id" field then goes
        /// through DecodeBase64, and any exception leaves the result empty.
        /// </summary>
        private string DecodeMessaage(JsonObject payloadObj)
        {
            string rt = "";
            if (CommonUtil.GetStringFromJson(payloadObj, "ev", "") == "")
            {
                try
                {
                    string encodingId = CommonUtil.GetStringFromJson(payloadObj, "id", "");
                    rt = SecureUtil.DecodeBase64(encodingId);
                }
                catch (Exception ex)
                {
                }
            }
            return rt;
        }
    }
}
