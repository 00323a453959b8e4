/*
 * Adds a chat room id and a key id to the shared status.
 */
namespace LorraRex.Api.Account.Data
{
    class CreateChatroomData : DefaultData
    {
        public long chatroom_id { get; set; }
        public long key_id { get; set; }
    }
}
