/*
 * Makes the shared id column available to queries as DBField.ID.
 */
namespace LorraRex.DB
{
    internal static class DBField
    {
        public const string ID = DBSchema.COMMON_ID;
    }
}
