namespace LorraRex.Messages
{
    /// <summary>
    /// The state a group is created with when its messages come (GetMessageManager.CheckCreateGroup).
    /// </summary>
    internal enum GroupEncryptMode
    {
        MsgKey = 1
    }
}
