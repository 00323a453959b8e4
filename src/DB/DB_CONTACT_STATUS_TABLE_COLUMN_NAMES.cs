namespace LorraRex.DB
{
    internal static class DB_CONTACT_STATUS_TABLE_COLUMN_NAMES
    {
        public const string ACCOUNT_NAME = DBSchema.CONTACT_ACCOUNT_NAME;
        public const string STATUS_COL = DBSchema.CONTACT_STATUS;
        public const string IS_FRIEND_COL = DBSchema.CONTACT_FRIEND;
        /// <summary>
        /// This is the same column as IS_FRIEND_COL, so the two names read and write one value.
        /// </summary>
        public const string MUTUAL_FRIEND_COL = DBSchema.CONTACT_FRIEND;
        public const string BLOCKED_COL = DBSchema.CONTACT_BLOCK;
        public const string CLIENT_MESSAGE_ALERT_LEVEL = DBSchema.CONTACT_ILLEGAL_ALERT;
    }
}
