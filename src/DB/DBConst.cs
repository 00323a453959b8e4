namespace LorraRex.DB
{
    /// <summary>
    /// The group and message columns CheckGroupUpdateLast and GetMessageIDV2 (DBManager.MessageIdGroupUpdateLast) read, by this version's names.
    /// </summary>
    internal static class DBConst
    {
        public const string groupTb = DBSchema.GROUP_INFO_TABLE_NAME;
        public const string groupID = DBSchema.COMMON_ID;
        // the group's last message (its id in group_message)
        public const string GroupUpdateTime = DBSchema.GROUP_INFO_LAST_MESSAGE_ID;
        public const string updateGroupTb = DBSchema.GROUP_MESSAGE_TABLE_NAME;
        public const string UpdateId = DBSchema.COMMON_ID;
        public const string GroupUpdateServerTime = DBSchema.GROUP_MESSAGE_SERVER_TIME;
        public const string GroupUpdateTransferTime = DBSchema.GROUP_MESSAGE_TR_TIME;
        public const string messageTb = DBSchema.MESSAGE_TABLE_NAME;
        public const string MessageId = DBSchema.COMMON_ID;
        public const string ReceiveFrom = DBSchema.MESSAGE_OWNER;
        public const string MessageTime = DBSchema.MESSAGE_TIME;
        public const string MessageRealId = DBSchema.MESSAGE_GLOBAL_ID;
        public const string SendTo = DBSchema.MESSAGE_RECEIVER;
        public const string ReadTime = DBSchema.MESSAGE_TIME;
    }
}
