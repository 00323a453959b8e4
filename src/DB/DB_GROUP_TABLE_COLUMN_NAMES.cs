namespace LorraRex.DB
{
    internal static class DB_GROUP_TABLE_COLUMN_NAMES
    {
        // the id of a sub room of a main group: GetSubChatroomIdByMainGroupId selects it from DB_TABLE_NAMES.CHAT_DB_GROUPS_TABLE_NAME
        // (GroupRead, by group_id, as DeleteGroup deletes there), which gives no row; the sub rooms come from group_info (DB_VIEW_QUERY_DEFINES)
        public const string LINKED_GROUP_ID = DBSchema.GROUP_READ_ID;
    }
}
