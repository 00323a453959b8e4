namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of the JSON that MqttMainHandler reads: the user notify message and the incoming call answers.
    /// </summary>
    internal class Json
    {
        public const string MSGTYE = "msgType";
        public const string STATUS = "status";
        public const string CODE = "code";
        public const string PAYLOAD = "payload";
        public const string MESSAGE = "message";
        public const string EID = "eid";
        public const string CHAT_HASH = "chat_hash";
        public const string MSGPACK_PAYLOAD = "msgpack_payload";
    }
}
