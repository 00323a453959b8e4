namespace LorraRex.DB
{
    internal static class DB_TABLE_COLUMN_NAMES
    {
        /// <summary>
        /// The linked group ID is the table's common ID column.
        /// </summary>
        public const string LINKED_GROUP_ID = DBSchema.COMMON_ID;
    }
}
