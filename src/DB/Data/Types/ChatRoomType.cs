namespace LorraRex.DB.Data.Types
{
    /// <summary>
    /// CompoundChatRoom.Type: a chat with a contact, a group, or an official account's room.
    /// </summary>
    public enum ChatRoomType
    {
        CONTACT = CompoundChatRoom.CHATROOM_SINGLE,
        GROUP = CompoundChatRoom.CHATROOM_GROUP,
        OFFICIAL = 2
    }
}
