namespace LorraRex.Messages
{
    /// <summary>
    /// The names a chat's content hash key is made from (as SendMessageManager.CreateJsonMsg and CreateGroupMsg make them).
    /// </summary>
    internal class ContactManager
    {
        public const string BASE_CHAT_NAME = "CalviVex/{0}";
        public const string BASE_GROUP_CHAT_NAME = "GROUP/*/{0}";
        public const string BASE_EDUCATION_CHAT_NAME = "GROUP/{0}/*";
        // the receiver of a group message
        public const string GROUP_CHAT_NAME = "";
    }
}
