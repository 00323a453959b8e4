namespace LorraRex.DB
{
    internal static class DB_VIEW_QUERY_DEFINES
    {
        // the sub rooms of the main group DB_TABLE_DEFINES.P_MAIN_GROUP_ID
        public const string SUB_CHAT_GROUP_FILTER_STRING = DBSchema.GROUP_INFO_MAIN_CHATROOM_ID + " = " + DB_TABLE_DEFINES.P_MAIN_GROUP_ID;
    }
}
