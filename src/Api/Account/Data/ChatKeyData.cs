/*
 * Key data with its own integer type, which hides KeyData's type.
 */
namespace LorraRex.Api.Account.Data
{
    class ChatKeyData : KeyData
    {
        public int type { get; set; }
    }
}
