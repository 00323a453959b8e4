/*
 * Returns an array of MessageData under contents, along with the status fields.
 */
namespace LorraRex.Api.Account.Data
{
    class MessageDatas : DefaultData
    {
        public MessageData[] contents { get; set; }
    }
}
