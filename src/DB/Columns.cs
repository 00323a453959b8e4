/*
 * Column names for queries: every column, and the column that holds the message's owner.
 */
namespace LorraRex.DB
{
    internal static class Columns
    {
        public const string ALL = "*";
        public const string OWNER = DBSchema.MESSAGE_OWNER;
    }
}
