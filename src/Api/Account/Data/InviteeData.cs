/*
 * Holds the invitees as a single string, not as an array.
 */
namespace LorraRex.Api.Account.Data
{
    class InviteeData : DefaultData
    {
        public string invitees { get; set; }
    }
}
