namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of the key answers and of the received messages in MessageHandler's key requests.
    /// </summary>
    internal class Tags
    {
        public const string RESULT = "result";
        public const string KEY = "key";
        public const string ID = ApiContext.MQTT_HASH_ID;
        public const string MESSAGE_TYPE = ApiContext.MQTT_MESSAGE_TYPE;
        public const string STATUS = ApiContext.MQTT_HANDLED;
    }
}
