namespace LorraRex.DB
{
    /// <summary>
    /// The enterprise members' columns and photo folder (DBManager.EnterpriseMembersOtherVersion), and the group message columns its search names.
    /// </summary>
    internal static class DB_Constants
    {
        /// <summary>
        /// Each name here is an alias of a DBSchema constant, so renaming a column in DBSchema
        /// carries over to every query that uses these names.
        /// </summary>
        public const string COL_user_name = DBSchema.ENTERPRISE_ACCOUNT_NAME;
        public const string COL_display_name = DBSchema.ENTERPRISE_DISPLAY_NAME;
        public const string COL_photo_key = DBSchema.ENTERPRISE_PHOTO_KEY;
        public const string COL_have_key = DBSchema.ENTERPRISE_HAVE_KEY;
        // under the user's folder: the members' photos, one folder a member
        public const string FOLDER_EMP_PHOTO = "/EmpPhoto/";
        public const string THUMBNAIL_EXT = ".jpg";

        /// <summary>
        /// Several names differ from the column they alias. COL_file_name shares the message column
        /// with COL_content, COL_error_code reads the hash type column, and COL_unread_count reads
        /// the read count column.
        /// </summary>
        public const string TABLE_group_message = DBSchema.GROUP_MESSAGE_TABLE_NAME;
        public const string COL_id = DBSchema.COMMON_ID;
        public const string COL_group_member_db_id = DBSchema.GROUP_MESSAGE_GROUP_ID;
        public const string COL_type = DBSchema.GROUP_MESSAGE_TYPE;
        public const string COL_keyword = DBSchema.GROUP_MESSAGE_IS_CHECKED_KEYWORD;
        public const string COL_content = DBSchema.GROUP_MESSAGE_MSG;
        public const string COL_response_content = DBSchema.GROUP_MESSAGE_FEEDBACK_RECORD;
        public const string COL_file_key = DBSchema.GROUP_MESSAGE_HASH_CONTENT_KEY;
        public const string COL_file_name = DBSchema.GROUP_MESSAGE_MSG;
        public const string COL_unread_count = DBSchema.GROUP_MESSAGE_READ_COUNT;
        public const string COL_status = DBSchema.GROUP_MESSAGE_STATUS;
        public const string COL_error_code = DBSchema.GROUP_MESSAGE_HASH_TYPE;
        public const string COL_notif_id = DBSchema.GROUP_MESSAGE_GLOBAL_ID;
        public const string COL_created_time = DBSchema.GROUP_MESSAGE_TIME;
        public const string COL_obsolete_server_time = DBSchema.GROUP_MESSAGE_SERVER_TIME;
    }
}
