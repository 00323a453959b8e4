namespace LorraRex.DB
{
    /// <summary>
    /// MessageState.priority: a topic whose messages are still to be fetched first (Having).
    /// </summary>
    public enum MessageStatePriority
    {
        None = 0,
        Having = 1
    }
}
