/*
 * Holds a notification record that pairs a ReceiveNewMsg or DeleteMsg kind with an untyped Param
 * payload.
 */
namespace LorraRex.Util
{
    public class MessengerUtil
    {

        public class NotificationAction
        {
            public NotificationActionType Type { get; set; }

            public object Param { get; set; }

        }

        public enum NotificationActionType
        {
            ReceiveNewMsg,
            DeleteMsg,
        }
    }
}
