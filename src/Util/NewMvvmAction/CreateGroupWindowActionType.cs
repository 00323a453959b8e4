/*
 * Lists the requests and results exchanged with the group-creation window, from loading members to
 * the error dialogs and closing.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public enum CreateGroupWindowActionType
    {
        /// <summary>
        /// Members are numbered from zero in declaration order, so inserting one in the middle
        /// shifts every later value.
        /// </summary>
        LoadData,
        LoadDataWithGroupMember,
        InitMemberCount,
        ToggleAddMember,
        RemoveMember,
        SelectAll,
        ClearSelect,
        CancelAll,
        EnableCreateGroup,
        CropImage,
        ShowFileWindow,
        CreateGroup,
        CreateGroupSuccess,
        CreateAnonymousGroupSuccess,
        OverLimit,
        ShowEmptyDisplayNameDialog,
        ShowMemberErrorDialog,
        ShowNoPermissionDialog,
        ShowServiceErrorDialog,
        CloseWindow,
    }
}
