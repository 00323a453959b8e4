namespace LorraRex.DB
{
    internal static class DB_TABLE_COLUMN_NAMES
    {
        // the column the sub room ids come back in (named by the first select, DB_GROUP_TABLE_COLUMN_NAMES.LINKED_GROUP_ID)
        public const string LINKED_GROUP_ID = DB_GROUP_TABLE_COLUMN_NAMES.LINKED_GROUP_ID;
    }
}
