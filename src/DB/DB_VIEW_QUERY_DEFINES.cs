namespace LorraRex.DB
{
    internal static class DB_VIEW_QUERY_DEFINES
    {
        // the sub rooms of the main group DB_TABLE_DEFINES.P_MAIN_GROUP_ID: group_info's rooms whose main_chatroom_id it is, joined on to
        // the empty select from GroupRead (the table DB_TABLE_NAMES.CHAT_DB_GROUPS_TABLE_NAME names for DeleteGroup)
        public const string SUB_CHAT_GROUP_FILTER_STRING = "0 UNION SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.GROUP_INFO_TABLE_NAME + " WHERE "
            + DBSchema.GROUP_INFO_MAIN_CHATROOM_ID + " = " + DB_TABLE_DEFINES.P_MAIN_GROUP_ID;
    }
}
