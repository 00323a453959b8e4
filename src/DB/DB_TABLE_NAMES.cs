namespace LorraRex.DB
{
    /// <summary>
    /// The tables DBManager.GroupDeleteContactFlags deletes a group from and updates a contact in, by this version's names.
    /// </summary>
    internal static class DB_TABLE_NAMES
    {
        public const string CHAT_DB_CHAT_TABLE_NAME = DBSchema.GROUP_INFO_TABLE_NAME;
        public const string CHAT_DB_GROUPS_TABLE_NAME = DBSchema.GROUP_READ_TABLE_NAME;
        public const string CHAT_DB_MESSAGE_TABLE_NAME = DBSchema.GROUP_MESSAGE_TABLE_NAME;
        public const string CHAT_DB_CONTACT_STATUS_TABLE_NAME = DBSchema.CONTACT_TABLE_NAME;
    }
}
