/*
 * Action kinds for contact forwarding; only one value, zero, is defined.
 */
namespace LorraRex.ViewModel
{
    public enum ForwardContactActionType
    {
        LatestChatroomsResult = 0, //最近聊天室结果
    }
}
