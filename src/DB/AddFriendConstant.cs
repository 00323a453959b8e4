namespace LorraRex.DB
{
    internal static class AddFriendConstant
    {
        // the kind of a tag member (TagContactData.ContactType)
        public enum ContactType
        {
            USER = TAG_TYPE.TAG_TYPE_USER,
            GROUP = TAG_TYPE.TAG_TYPE_GROUP
        }
    }
}
