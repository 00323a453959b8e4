namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of the chat key answer and of the received messages that MessageHandler decodes.
    /// </summary>
    internal class ApiContext
    {
        // chat key answer
        public const string RES_RET = "result";
        public const string RES_KEY_DATA = "data";
        public const string RES_KEY_MESSAGE_KEY = "key";
        public const string RES_KEY_VERSION = "version";
        public const string RES_KEY_KEY_HASH = "key_hash";

        // received message
        public const string MQTT_HASH_ID = "msg_id";
        public const string MQTT_MESSAGE_TYPE = MessageKeyConstant.TYPE;
        public const string MQTT_HASH_TYPE = MessageKeyConstant.HASH_TYPE;
        public const string MQTT_SESSION_HASH_ID = MessageKeyConstant.HASH_ID;
        public const string MQTT_PUBLIC_KEY = MqttMessage.KEY_PUBLIC_KEY;
        // set on a message that could not be decoded
        public const string MQTT_HANDLED = "decode_fail";
    }
}
