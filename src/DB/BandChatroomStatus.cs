namespace LorraRex.DB
{
    /// <summary>
    /// DeletedChatroom.is_deleted of a room deleted on another device (Common.DELETED_MESSAGE_IS_RECEIVED), as a query value.
    /// </summary>
    internal static class BandChatroomStatus
    {
        public const string UnLinked = "1";
    }
}
