namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of the data object of a received group file message.
    /// </summary>
    internal class AbstractMqttMessage
    {
        public const string KeyMessageMsg = "msg";
        public const string KeyFileSize = MessageKeyConstant.FILE_SIZE;
    }
}
