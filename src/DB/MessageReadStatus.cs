namespace LorraRex.DB
{
    /// <summary>
    /// A message's read_count: not read yet, or read.
    /// </summary>
    public enum MessageReadStatus
    {
        UNREAD = 0,
        READ = 1,
        Read = READ
    }
}
