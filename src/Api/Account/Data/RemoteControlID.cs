/*
 * Adds a single long id to the inherited status and message fields.
 */
namespace LorraRex.Api.Account.Data
{
    class RemoteControlID : DefaultData
    {
        public long id { get; set; }
    }
}
