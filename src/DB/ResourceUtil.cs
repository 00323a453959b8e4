namespace LorraRex.DB
{
    /// <summary>
    /// The kind of a message's file as GetCallMessage (DBManager.46) compares it.
    /// </summary>
    internal static class ResourceUtil
    {
        public const string FILE_TYPE_TEXT = "text";
    }
}
