/*
 * Six action kinds, numbered 0 to 5, covering safe-box message add, change, sync, removal, reload
 * and display.
 */
namespace LorraRex.Views
{
    /// <summary>
    /// SafeBoxActionType
    /// </summary>
    public enum SafeBoxActionType
    {
        NewSafeBoxMessage = 0,
        SafeBoxMessageChange,
        SafeBoxSyncChange,
        RemoveSafeBoxMessage,
        ReloadSafeBoxMessage,
        ShowSafeBox,
    }
}
