namespace LorraRex.DB.Data
{
    /// <summary>
    /// Types of an announcement's message (Announce), as the announce table keeps them (DBSchema.MessageType).
    /// </summary>
    public static class ChatInfo
    {
        public enum MsgTypeEnum
        {
            Announce = DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_ANNOUNCE,
            Text = DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_MSG,
            Image = DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_IMAGE,
            Video = DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_UNKNOWN,
            File = DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_FILE,
        }
    }
}
