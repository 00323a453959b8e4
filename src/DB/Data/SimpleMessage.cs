/*
 * Represents one chat message with its sender, times and status, and derives DisplayMsg from the
 * raw Msg body. The constructor sets MsgType before Msg because the Msg setter picks its parsing
 * by type. It also turns the millisecond server time into local time. Nothing in this class raises
 * PropertyChanged.
 */
using System;
using System.Text.Json.Nodes;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using LorraRex.Util;
using LorraRex.Mqtt.Handler;
using System.ComponentModel;
namespace LorraRex.DB.Data
{
    public class SimpleMessage : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void NotifyPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        public int Status = 0;
        public string OwnerDisplayName = "";
        public string OwnerAccountName = "";
        private string _msg = "";
        public int MsgType = 0;
        public Int64 Id = 0;
        public Int64 GlobalId = 0;
        public Int64 ServerTime = 0;
        public DateTime ServerDateTime;
        public string DisplayMsg = "";
        public JsonObject MemberList = new JsonObject();
        public bool IsGroup = false;

        public SimpleMessage(Int64 id, string msg, string owner, string displayName, Int64 servertime,int status,int msgType,Int64 globalId,bool isGroup)
        {
            Id = id;
            // MsgType must be set before Msg because the setter reads it; if the order were
            // swapped, every body would be parsed as type 0.
            MsgType = msgType;
            Msg = msg;
            OwnerAccountName = owner;
            OwnerDisplayName = displayName;
            ServerTime = servertime;
            Status = status;
            GlobalId = globalId;
            IsGroup = isGroup;
            // servertime counts milliseconds from the Unix epoch in UTC; for example, 3600000 is
            // one hour after the epoch, then shifted to the local zone.
            ServerDateTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(new DateTime(1970, 1, 1).AddMilliseconds(servertime), DateTimeKind.Utc), TimeZoneInfo.Local);
        }

        public string Msg
        {
            get
            {
                return _msg;
            }
            set
            {
                // The body is reparsed only when the text differs, so setting the same body again
                // leaves DisplayMsg as it is.
                if (_msg != value)
                {
                    _msg = value;
                    switch(MsgType){
                        // For type 0, an "ev" of "del" strips a leading mention such as "@user: "
                        // from the text, so "@user: hi" shows as "hi"; otherwise "msg" is used
                        // when present, and a parse error keeps the previous DisplayMsg.
                        case 0:
                            try
                            {
                                JsonObject tmp_data = JsonNode.Parse(value) as JsonObject;
                                if (tmp_data["ev"] != null && tmp_data["ev"].ToString() == "del")
                                {
                                    string tmpMsg = CommonUtil.GetStringFromJson(tmp_data, "msg", "");
                                    DisplayMsg = Regex.Replace(tmpMsg, @"^@[^:]*:\s*", string.Empty);
                                }
                                else if (tmp_data["msg"] != null)
                                {
                                    DisplayMsg = CommonUtil.GetStringFromJson(tmp_data, "msg", "");
                                }
                            }
                            catch { }
                            break;
                        // Types 1 and 2 take "msg" directly; any other type never sets DisplayMsg,
                        // so it stays "" unless assigned from outside.
                        case 1:
                        case 2:
                            try
                            {
                                JsonObject tmp_data = JsonNode.Parse(value) as JsonObject;
                                DisplayMsg = CommonUtil.GetStringFromJson(tmp_data, "msg", "");
                            }
                            catch { }
                            break;
                        default:
                            break;
                    }
                }
            }
        }
    }
}
