using System;

namespace LorraRex.Messages.Data
{
    /// <summary>
    /// One message fetched from the server, kept as a temp message until MessageHandler handles it.
    /// </summary>
    internal class GetMessageData
    {
        private String topic = "";
        private String message = "";
        private String chatroomTopic = "";
        private long serverTime = 0;

        public GetMessageData(String topic, String message, String chatroomTopic, long serverTime)
        {
            this.topic = topic;
            this.message = message;
            this.chatroomTopic = chatroomTopic;
            this.serverTime = serverTime;
        }

        public String GetTopic() { return topic; }
        public String GetMessage() { return message; }
        public String GetChatroomTopic() { return chatroomTopic; }
        public long GetServerTime() { return serverTime; }
    }
}
