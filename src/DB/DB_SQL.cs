namespace LorraRex.DB
{
    /// <summary>
    /// The statements DBManager.GroupDeleteContactFlags runs on the native store (values in the order its callers bind them).
    /// </summary>
    internal static class DB_SQL
    {
        // server time, id
        public static string updateGroupMessageServerTimeV2()
        {
            return "UPDATE " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " SET " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = ? WHERE " + DBSchema.COMMON_ID + " = ?;";
        }

        // main group id
        public static string getSubChatroomIdByMainGroupIdV2()
        {
            return "SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.GROUP_INFO_TABLE_NAME + " WHERE " + DBSchema.GROUP_INFO_MAIN_CHATROOM_ID + " = ?;";
        }

        // friend, status, block, account
        public static string updateContactStatusAndBlock()
        {
            return "UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_FRIEND + " = ?, " + DBSchema.CONTACT_STATUS + " = ?, "
                + DBSchema.CONTACT_BLOCK + " = ? WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = ?;";
        }

        // illegal alert, account
        public static string updateContactIllegalAlert()
        {
            return "UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_ILLEGAL_ALERT + " = ? WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = ?;";
        }
    }
}
