using LorraRex.Util;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// Types of a post (PostData.Type): a moment post, or a post shared in a chat.
    /// </summary>
    public static class ChatApi
    {
        public const string POST_TYPE_POST = ConstantUtil.NOTE_TYPE_POST;
        public const string POST_TYPE_CHAT = "chat";
    }
}
