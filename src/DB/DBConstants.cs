using LorraRex.Util;

namespace LorraRex.DB
{
    /// <summary>
    /// Values the senders compare with the stored messages and groups.
    /// </summary>
    internal static class DBConstants
    {
        // the receiver of a message sent to a whole group (no one member)
        public const string ANONYMOUS_USER_NAME = "";
        // GroupInfo.GroupType of an anonymous group
        public const int GROUB_TYPE_MAPPING = (int)ConstantUtil.GroupType.ANONYMOUS;
        // Message/GroupMessage.FromDevice of a message sent from this computer
        public const int FROM_DEVICE_SELF = Constants.FROM_SELF;
        public const string MSG_GLOBAL_ID = DBSchema.MESSAGE_GLOBAL_ID;
    }
}
