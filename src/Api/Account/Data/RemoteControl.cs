/*
 * Builds one remote-control item from a JsonObject, one field at a time. The constructor first
 * calls intData to give every property a fallback value, then copies in each key that is present,
 * so absent keys keep those fallbacks. Numeric keys are read with explicit casts on the JSON node.
 * subject and content go through CommonUtil.GetStringFromJson with an empty default, and sender
 * uses the node's ToString.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account.Data
{
    // 원격제어 - 항목 및 등록 데이터
    class RemoteControl
    {

        /// <summary>
        /// Any exception thrown while parsing is swallowed, so fields read before the failing key
        /// keep their parsed values and later ones keep intData's fallbacks. For example, if type
        /// holds a non-numeric value, id, subject, content and both dates are parsed, while sender,
        /// chatroom_id, key_id and client stay at their defaults. A null jObject throws on the
        /// first lookup, which is also caught, so every property ends at its fallback.
        /// </summary>
        public RemoteControl(JsonObject jObject)
        {
            intData();
            try
            {
                if (jObject["id"] != null)
                {
                    id = (long)jObject["id"];
                }
                if (jObject["subject"] != null)
                {
                    subject = Util.CommonUtil.GetStringFromJson(jObject, "subject", "");
                }
                if (jObject["content"] != null)
                {
                    content = Util.CommonUtil.GetStringFromJson(jObject, "content", "");
                }
                if (jObject["start_date"] != null)
                {
                    start_date = (long)jObject["start_date"];
                }
                if (jObject["end_date"] != null)
                {
                    end_date = (long)jObject["end_date"];
                }
                if (jObject["type"] != null)
                {
                    type = (int)jObject["type"];
                }
                if (jObject["sender"] != null)
                {
                    sender = jObject["sender"].ToString();
                }
                if (jObject["chatroom_id"] != null)
                {
                    chatroom_id = (long)jObject["chatroom_id"];
                }
                if (jObject["key_id"] != null)
                {
                    key_id = (long)jObject["key_id"];
                }
                if (jObject["client"] != null)
                {
                    client = (int)jObject["client"];
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Runs before any key is read, so each key missing from the JSON is left at these values;
        /// id falls back to -1, while the other numbers fall back to 0.
        /// </summary>
        private void intData()
        {
            id = -1;
            subject = "";
            content = "";
            start_date = 0;
            end_date = 0;
            type = 0;
            sender = "";
            chatroom_id = 0;
            key_id = 0;
            client = 0;
        }
        public string content { get; set; } // 공지 내용
        public long id { get; set; } //원격제어 ID
        public long end_date { get; set; } // 원격제어 종료일
        public string subject { get; set; } // 원격제어 제목
        public int type { get; set; } // 원격제어 타입
        public long start_date { get; set; } //원격제어 시작일
        public string sender { get; set; } // 원격제어 수신자
        public long key_id { get; set; } //사용된 키 ID
        public int client { get; set; } // 클라이언트 환경
        public long chatroom_id { get; set; } // 원격제어 채팅ID
        public override string ToString()
        {
            return $"\n{content}\nid:{id} end:{end_date} subject:{subject} sender:{sender} type:{type} start:{start_date} client:{client} key:{key_id}\n";
        }
    }
}
