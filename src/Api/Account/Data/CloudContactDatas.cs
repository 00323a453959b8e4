/*
 * Adds an array of contacts to the shared status and message.
 */
namespace LorraRex.Api.Account.Data
{
    class CloudContactDatas : DefaultData
    {
        public CloudContactData[] contacts { get; set; }
    }
}
