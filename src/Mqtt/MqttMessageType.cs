namespace LorraRex.Mqtt
{
    /// <summary>
    /// Message types as the message table keeps them (DBSchema.MessageType), as GetMessageManager compares them.
    /// </summary>
    internal enum MqttMessageType
    {
        Text = 0,
        Picture = 2,
        ReceiveRead = 3,
        File = 8,
        Forward = 19,
        TextV2 = 101
    }
}
