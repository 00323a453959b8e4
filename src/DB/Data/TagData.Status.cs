namespace LorraRex.DB.Data
{
    public partial class TagData
    {
        // the status column of the tag and tag contact tables (DBSchema.TAG_STATUS): a sync sets every row
        // to DEFAULT, then marks the rows the server still has VALID and deletes the rest
        public enum TAG_STATUS
        {
            DEFAULT = 0,
            VALID = 1,
            INVALID = 9,
        }

        // the status a tag member is saved with
        public enum TagDataStatus
        {
            APPROVED = TAG_STATUS.VALID,
        }
    }
}
