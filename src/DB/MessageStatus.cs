namespace LorraRex.DB
{
    /// <summary>
    /// The status column of a message: being sent (UN_SEEN), sent (SEEN), received and decoded (MessageRead).
    /// </summary>
    public enum MessageStatus
    {
        UN_SEEN = 0,
        SEEN = 1,
        MessageRead = 11
    }
}
