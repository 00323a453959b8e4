using LorraRex.DB;

namespace LorraRex.Data
{
    // Items of a cached group that DataManager.SetGroupDetail rewrites (group_info column names)
    internal static class GroupDetail
    {
        public const string UpdateShowInChatlist = DBSchema.GROUP_INFO_SHOW;
        public const string LastTimestamp = DBSchema.GROUP_INFO_LAST_UPDATE_TIME;
    }
}
