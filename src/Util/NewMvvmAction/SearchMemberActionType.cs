/*
 * Member-search requests: loading, filtering, and moving or confirming the selection.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public enum SearchMemberActionType
    {
        LoadData,
        LoadWithFilter,
        SelectionUp,
        SelectionDown,
        SelectionEnter,
    }
}
