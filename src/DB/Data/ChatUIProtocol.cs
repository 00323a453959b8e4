using LorraRex.Mqtt;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// The topic a one-to-one chat's messages come on, and the payload key that names the other account.
    /// </summary>
    public static class ChatUIProtocol
    {
        public const string CHAT_TOPIC_FORMAT = MqttTopics.TOPIC_MESSAGEBOX;
        public const string PAYLOAD_ACCOUNT = MessageKeyConstant.ACCOUNT;
    }
}
