namespace LorraRex.DB
{
    /// <summary>
    /// The words and names DBManager.RoomSettingsBlockedOtherVersion builds its statements from: the room settings live in this version's group table.
    /// </summary>
    internal static class SQLGenerator
    {
        public const string DBGET = "SELECT ";
        public const string DBUPDATE = "UPDATE ";
        public const string SET = " SET ";
        public const string FROM = " FROM ";
        public const string WHERE = " WHERE ";
        public const string COMMA = ", ";
        public const string ALL = "*";
        public const string CHATINFO = DBSchema.GROUP_INFO_TABLE_NAME;
        public const string CHATROOM_ID = DBSchema.COMMON_ID;
        public const string NAME = DBSchema.GROUP_INFO_GROUP_NAME;
        public const string INTRODUCTION = DBSchema.GROUP_INFO_INTRODUCTION;
        public const string CLASSIFICATION = DBSchema.GROUP_INFO_CLASSIFICATION;
        public const string AVATARKEY = DBSchema.GROUP_INFO_PHOTO_KEY;
        public const string THUMB_PATH = DBSchema.GROUP_INFO_PHOTO_KEY;
        public const string USERID = DBSchema.COMMON_ID;
        // a column the group table does not have
        public const string HIDDEN = "hidden";
    }
}
