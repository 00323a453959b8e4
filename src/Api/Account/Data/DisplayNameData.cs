/*
 * Pairs a user name with the display name shown for it.
 */
namespace LorraRex.Api.Account.Data
{
    class DisplayNameData
    {
        public string user_name { get; set; }
        public string display_name { get; set; }
    }
}
