/*
 * Topic prefix strings for chat rooms and for users, each ending in a slash.
 */
namespace LorraRex.Util
{
    // ブローカーのトピックの接頭辞(MqttTopicsの形)
    public class Prefix
    {
        public const string GROUP_TOPIC = "chatroom/";
        public const string USER_TOPIC = "user/";
    }
}
