/*
 * Two at-sign actions, 0 and 1: handle the mention or close it.
 */
namespace LorraRex.Views
{
    /// <summary>
    /// MyAtSignActionType
    /// </summary>
    public enum MyAtSignActionType
    {
        AtSignHandle = 0,
        AtSignClose,
    }
}
