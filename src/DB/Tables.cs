namespace LorraRex.DB
{
    /// <summary>
    /// The message tables DBManager.DuedateAndBurnTime updates: group messages (MESSAGE) and one-to-one messages (MESSAGE_P2P).
    /// </summary>
    internal static class Tables
    {
        public const string MESSAGE = DBSchema.GROUP_MESSAGE_TABLE_NAME;
        public const string MESSAGE_P2P = DBSchema.MESSAGE_TABLE_NAME;
    }
}
