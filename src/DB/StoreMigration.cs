namespace LorraRex.DB
{
    /// <summary>
    /// The group message table and columns the native-store pieces (DBManager.GroupSaveAndDuedate) use, by this version's names.
    /// </summary>
    internal static class StoreMigration
    {
        public const string USAGE_TABLE_GROUP_MESSAGE = DBSchema.GROUP_MESSAGE_TABLE_NAME;
        // the columns a saved row is returned with
        public const string USAGE_COLUMNS_GROUP_MESSAGE = "*";
        public const string USAGE_COLUMNS_GROUP_MESSAGE_GROUP_ID = DBSchema.GROUP_MESSAGE_GROUP_ID;
        public const string USAGE_COLUMNS_GROUP_MESSAGE_MSG_TYPE = DBSchema.GROUP_MESSAGE_TYPE;
        public const string USAGE_COLUMNS_GROUP_MESSAGE_SERVER_TIME = DBSchema.GROUP_MESSAGE_SERVER_TIME;
        public const string USAGE_COLUMNS_GROUP_MESSAGE_UPDATED_TIME = DBSchema.GROUP_MESSAGE_TR_TIME;
        public const string USAGE_COLUMNS_GROUP_MESSAGE_DUEDATE = DBSchema.GROUP_MESSAGE_DUEDATE;
        // the text in a message's JSON (the key SaveGroupMessage reads for mentions)
        public const string USAGE_COLUMNS_GROUP_MESSAGE_MSG = Mqtt.MessageKeyConstant.MESSAGE;
    }
}
