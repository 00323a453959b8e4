namespace LorraRex.Util
{
    // Keys of the room schedule answer and of the cached room schedule (DataManager.GetRoomSchedule)
    internal static class ResKey
    {
        public const string RESULT = "result";
        public const string LIST = "list";
        // prefix of a room's schedule topic (the group id or the account follows)
        public const string CHATROOM_PREFIX = "chatroom_";
    }
}
