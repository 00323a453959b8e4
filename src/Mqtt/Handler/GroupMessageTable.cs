namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of the data object of a received group file message that name the stored file.
    /// </summary>
    internal class GroupMessageTable
    {
        public const string KeyName = "name";
    }
}
