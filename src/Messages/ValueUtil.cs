namespace LorraRex.Messages
{
    /// <summary>
    /// Values of a scheduled message: the receiver topic prefixes (as SendMessageData makes the topics) and the
    /// month field of a schedule that repeats every month.
    /// </summary>
    internal class ValueUtil
    {
        public static class MessageChatType
        {
            public const string USER = "uo/";
            public const string GROUP = "gr/";
            // accounts of a secret base start with this; the account follows the 12th character
            public const string CHANNEL = "u0";
        }

        public static class ScheduleConst
        {
            public static class Month
            {
                public const string EACH = "*";
            }
        }
    }
}
