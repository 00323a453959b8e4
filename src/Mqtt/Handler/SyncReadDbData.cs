namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of DataManager.SyncReadMap (the last read time of each room).
    /// </summary>
    internal class SyncReadDbData
    {
        public const string CHAT_ROOM_FORMAT = "group:{0}";
    }
}
