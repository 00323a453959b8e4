namespace LorraRex.DB
{
    internal static class DB_GROUP_TABLE_COLUMN_NAMES
    {
        // the id of a sub room of a main group
        public const string LINKED_GROUP_ID = DBSchema.COMMON_ID;
    }
}
