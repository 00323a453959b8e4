/*
 * Groups an array of SyncKey entries under the id of one group.
 */
namespace LorraRex.Api.Account.Data
{
    class GroupSyncKeyData
    {
        public SyncKey[] group_keys {  get; set; }
        public long group_id {  get; set; }
    }
}
