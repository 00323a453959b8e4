namespace LorraRex.DB.Data.Types
{
    /// <summary>
    /// CompoundChatRoom.Type (and IsGroup): a chat with a contact, a group, or an official account's room.
    /// The other names are the ones the view models compare with.
    /// </summary>
    public static class ChatRoomType
    {
        public const int CONTACT = CompoundChatRoom.CHATROOM_SINGLE;
        public const int GROUP = CompoundChatRoom.CHATROOM_GROUP;
        public const int OFFICIAL = 3;

        public const int Private = CONTACT;
        public const int Group = GROUP;
        public const int USER = CONTACT;
        public const int BOT = OFFICIAL;
    }
}
