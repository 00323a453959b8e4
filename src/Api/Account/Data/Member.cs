/*
 * Wraps one member string; ReadedData lists these in member_list.
 */
namespace LorraRex.Api.Account.Data
{
    class Member
    {
        public string member { get; set; }
    }
}
