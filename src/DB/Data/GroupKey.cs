/*
 * Holds one row of the group_key table as plain settable properties, filled once by the
 * constructor, with CreateDate left at 0 when the caller omits it.
 */
namespace LorraRex.DB.Data
{
    /// <summary>
    /// A key of a group (table group_key).
    /// </summary>
    public class GroupKey
    {
        /// <summary>
        /// Column name for the owning group, taken from DBSchema so that queries on this table use
        /// the schema's spelling.
        /// </summary>
        public const string KEY_GROUP_ID = DBSchema.GROUP_KEY_GROUP_ID;

        public long ID { get; set; }
        public int HashType { get; set; }
        public string Key { get; set; }
        public long HashID { get; set; }
        public long GroupID { get; set; }
        public int SendCount { get; set; }
        public long CreateDate { get; set; }

        public GroupKey(long id, int hashType, string key, long hashId, long groupId, int sendCount, long createDate = 0)
        {
            ID = id;
            HashType = hashType;
            Key = key;
            HashID = hashId;
            GroupID = groupId;
            SendCount = sendCount;
            CreateDate = createDate;
        }
    }
}
