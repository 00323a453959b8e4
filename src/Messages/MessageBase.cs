namespace LorraRex.Messages
{
    /// <summary>
    /// States of a sent message (the status column) and the edit kind of an edited message.
    /// </summary>
    internal class MessageBase
    {
        public enum Status
        {
            UNKNOWN = 0,
            SUCCESS = 11,
            FAIL = 404
        }

        public enum EditMessageType
        {
            NFEW_MESSAGE_EDIT = 1
        }
    }
}
