/*
 * Adds an expire_time to the inherited status and message fields.
 */
namespace LorraRex.Api.Account.Data
{
    class KeepAliveData : DefaultData
    {
        public long expire_time {  get; set; }
    }
}
