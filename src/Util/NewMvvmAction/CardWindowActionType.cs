/*
 * The two requests a card window can receive: show a service error, or close.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public enum CardWindowActionType
    {
        ShowServiceError,
        Close,
    }
}
