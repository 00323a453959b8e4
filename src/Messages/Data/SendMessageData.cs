/*
 * Holds one outgoing message and converts it to and from JSON. The parameter constructor builds
 * the topic from the receiver and the group and anonymous flags, and builds the echo from the
 * message id or the current time. The JSON constructor reads topic, type, due date, payload and
 * echo, then recovers the group flag and the message id from the echo. Echo prefixes also decide
 * IsAlbum and IsControlType. TaskId is -1 after either constructor, and nothing else in the class
 * sets it.
 */
using System;
using System.Reflection.Metadata;
using System.Text.Json.Nodes;
using LorraRex.Util;

namespace LorraRex.Messages.Data
{
    internal class SendMessageData
    {
        private Boolean isGroup = false;
        private String topic = "";
        private int type = 0;
        private long duedate = 0;

        private long message_id = 0;
        private String payload = "";
        private String echo = "";

        public long TaskId { get; set; } /* 이것은 JSON에 포함되지 않습니다 */


        /// <summary>
        /// Topic examples: group receiver "7" gives "mr/7" when anonymous and "gr/7" otherwise,
        /// while a direct receiver "abc" gives "uo/abc". The echo is "m1" or "m0" plus the id, so
        /// id 42 as an album gives "m142"; when the id is 0 it is "m0" plus the current
        /// milliseconds.
        /// </summary>
        public SendMessageData(long id, String receiver, String message, int type, long duedate, 
            Boolean isGroup, Boolean isAnonymous, Boolean isAlbum = false)
        {
            this.isGroup = isGroup;
            this.type = type;
            this.duedate = duedate;
            this.message_id = id;
            this.payload = message;

            this.isGroup = isGroup;
            if (isGroup)
            {
                topic = isAnonymous ? String.Format("mr/{0}", receiver) : String.Format("gr/{0}", receiver);
                if (id == 0)
                    echo = "m0" + TimeUtil.GetCurrentMilliseconds().ToString();
                else
                    echo = (isAlbum ? "m1" : "m0") + message_id.ToString();
            }
            else
            {
                // A "u0" receiver keeps only its characters from index 12 on, while an "um"
                // receiver stays whole, so "um5" gives "um/um5", which IsBotAccount matches.
                if (receiver.StartsWith("u0"))
                    topic = String.Format("uo/{0}", receiver.Substring(12));
                else if (receiver.StartsWith("um"))
                    topic = String.Format("um/{0}", receiver);
                else
                    topic = String.Format("uo/{0}", receiver);

                if (id == 0)
                    echo = "m0" + TimeUtil.GetCurrentMilliseconds().ToString();
                else
                    echo = (isAlbum ? "m1" : "m0") + message_id.ToString();
            }

            TaskId = -1;
        }

        /// <summary>
        /// Any missing key or failed parse ends the try block, so every field read after that point
        /// keeps its default, and TaskId is set either way.
        /// </summary>
        public SendMessageData(JsonObject jsonObject)
        {
            try
            {
                type = int.Parse(jsonObject["type"].ToString());
                duedate = long.Parse(jsonObject["duedate"].ToString());
                payload = CommonUtil.GetStringFromJson(jsonObject, "payload", "");
                echo = jsonObject["echo"].ToString();

                // The message id is parsed only for echoes starting with 'p' or 'g', after every
                // g, p and m is deleted: "g123" gives 123, while an "m0..." echo gives 0 and a
                // group flag of false.
                isGroup = echo.Substring(0, 1) == "g";
                message_id = echo.StartsWith('p') || echo.StartsWith('g') ?
                    long.Parse(echo.Replace("g"
                        , "").Replace("p", "").Replace("m", "").Replace("m", "")) : 0;
                topic = jsonObject["topic"].ToString();
            }
            catch (Exception ignored)
            {

            }
            TaskId = -1;
        }
        public Boolean IsBotAccount() => topic.StartsWith("um");

        public int MsgType() => type;

        public long MsgID() => message_id;

        public Boolean IsGroup() => isGroup;

        public String GetPayload() { return payload; }

        public String GetEcho() { return echo; }
  
        public Boolean IsAlbum()
        {
            Boolean result = false;
            try
            {
                result = echo.StartsWith("m1");
            }
            catch (Exception ignored) { }
            return result;
        }

        public Boolean IsControlType() 
        {
            Boolean result = false;
            try
            {
                // a control message is sent with no message id (its echo is "m0" and the time)
                result = echo.StartsWith("m0") && message_id == 0;
            }
            catch (Exception ignored) { }
            return result;
        }

        /// <summary>
        /// Mentions come from the payload and are added only when the array is non-empty; the deep
        /// clone gives this object its own copy of those nodes.
        /// </summary>
        public JsonObject toJson()
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("topic", topic);
            jsonObject.Add("type", type);
            jsonObject.Add("duedate", duedate);
            jsonObject.Add("echo", echo);
            jsonObject.Add("payload", payload);

            JsonArray? mentions = CommonUtil.GetMentionArray(payload);
            if (mentions != null && mentions.Count > 0)
            {
                jsonObject.Add("mentions", mentions.DeepClone());
            }

            return jsonObject;
        }

        /// <summary>
        /// Builds the same object as toJson and returns it as text through ToRelaxedJson.
        /// </summary>
        public String toString()
        {
            JsonObject jsonObject = new JsonObject();
            jsonObject.Add("topic", topic);
            jsonObject.Add("type", type);
            jsonObject.Add("duedate", duedate);
            jsonObject.Add("echo", echo);
            jsonObject.Add("payload", payload);

            JsonArray? mentions = CommonUtil.GetMentionArray(payload);
            if (mentions != null && mentions.Count > 0)
            {
                jsonObject.Add("mentions", mentions.DeepClone());
            }

            return jsonObject.ToRelaxedJson();
        }

        public String GetEcho(int a) { return echo; }
    }
}
