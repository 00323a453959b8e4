/*
 * Adds one code string to the shared status and message.
 */
namespace LorraRex.Api.Account.Data
{
    class CodeData : DefaultData
    {
        public string code { get; set; }
    }
}
