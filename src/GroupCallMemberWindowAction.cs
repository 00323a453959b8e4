/*
 * Carries one member's Uid and pinned flag for group-call member windows.
 */
namespace LorraRex
{
    public class GroupCallMemberWindowAction
    {
        public string Uid { get; set; } = "";

        public bool IsPinned { get; set; }
    }
}
