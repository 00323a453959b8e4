namespace LorraRex.DB
{
    /// <summary>
    /// The kind of a message's file as GetCallMessage (DBManager.GlobalIdLookupsOtherVersion) compares it.
    /// </summary>
    internal static class ResourceUtil
    {
        public const string FILE_TYPE_TEXT = "text";
    }
}
