namespace LorraRex.DB
{
    /// <summary>
    /// The message columns the due-date and burn updates (DBManager.DuedateAndBurnTime) write.
    /// </summary>
    internal static class MSGEntity
    {
        public const string C_DEADLINE = DBSchema.MESSAGE_DUEDATE;
        public const string C_BURN_TIME = DBSchema.MESSAGE_BURN_TIME;
        // the room the message is in
        public const string C_RECEIVER = DBSchema.MESSAGE_CHAT_ROOM_ID;
        // the time the read is counted from
        public const string C_READ_TIME = DBSchema.MESSAGE_SERVER_TIME;
    }
}
