/*
 * Carries one message received on a topic, with its id and server time. The constructor fills in
 * ChatroomTopic at once, so later code that builds notifications can read it without checking it
 * again. Building an instance reads the current account from DataManager. When the topic is the
 * user's own chat topic, it also parses Message as JSON.
 */
using LorraRex.Data;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    class TempMessage
    {
        //Cloud上的訊息的識別ID，每個Client為流水號
        public long ID { get; set; }
        //群組 ID or 好友Account
        public string Topic { get; set; }
        //訊息
        public string Message { get; set; }
        //好有通知ID or chatroom 群組ID
        public string ChatroomTopic { get; set; }
        //伺服器上此訊息的時間(UTC格式)
        public long ServerTime { get; set; }


        /// <summary>
        /// Leaving chatroomTopic at its default empty string makes CheckChatroomTopic derive it,
        /// and serverTime defaults to 0.
        /// </summary>
        public TempMessage(long id, string topic, string message, string chatroomTopic = "", long serverTime = 0)
        {
            ID = id;
            Topic = topic;
            Message = message;
            ChatroomTopic = chatroomTopic;
            ServerTime = serverTime;
            //因為在初始化Notification時，有需判斷是否有ChatroomTopic，如無則需由Db查詢
            //因此在初始化時，先判斷是否有ChatroomTopic，便不需要反覆判斷
            CheckChatroomTopic();
        }

        /// <summary>
        /// A non-empty ChatroomTopic is kept. Otherwise it falls back to Topic, and when Topic is
        /// the account's own chat topic it becomes the chat topic of the account named in the
        /// payload. An absent or own account, or a parse failure, leaves Topic.
        /// </summary>
        private void CheckChatroomTopic()
        {
            if (!this.ChatroomTopic.Equals("")) return;
            ChatroomTopic = Topic;

            string myTopic = string.Format(ChatUIProtocol.CHAT_TOPIC_FORMAT, DataManager.GetInstance().GetAccount());
            if (Topic.Equals(myTopic))
            {
                try
                {
                    // A JSON value that is not an object gives null through the cast, while
                    // malformed text throws and is caught below.
                    JsonObject dicMessageData = JsonNode.Parse(Message) as JsonObject;
                    string userName = Util.CommonUtil.GetStringFromJson(dicMessageData, ChatUIProtocol.PAYLOAD_ACCOUNT, "");
                    if (userName.Equals("") || userName.Equals(DataManager.GetInstance().GetAccount())) return;
                    ChatroomTopic = string.Format(ChatUIProtocol.CHAT_TOPIC_FORMAT, userName);
                }
                catch (Exception)
                {
                    //Nothing
                }
            }
        }

        /// <summary>
        /// ChatroomTopic and ServerTime are left out of this log text.
        /// </summary>
        public override string ToString()
        {
            return this.ID + ": TOPIC:" + this.Topic + ", MSG:" + this.Message + "]";
        }
    }
}
