namespace LorraRex.DB
{
    internal static class DB_TABLE_DEFINES
    {
        /// <summary>
        /// This is a SQL parameter name, and the @ must match the command's placeholder.
        /// </summary>
        public const string P_MAIN_GROUP_ID = "@main_group_id";
    }
}
