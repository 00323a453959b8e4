namespace LorraRex.DB.Data.Chat
{
    /// <summary>
    /// Columns a quoted message is read from (see DBManager.GetQuoteMessageFromReader).
    /// </summary>
    public static class ChatMedia
    {
        public const string KEY_ID = DBSchema.COMMON_ID;
        public const string KEY_HASH = DBSchema.MESSAGE_MSG;
        public const string KEY_NAME = DBSchema.MESSAGE_OWNER;
        public const string KEY_WIDTH = DBSchema.MESSAGE_TYPE;
        public const string KEY_HEIGHT = DBSchema.MESSAGE_HASH_TYPE;
    }
}
