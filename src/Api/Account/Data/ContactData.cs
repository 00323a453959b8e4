/*
 * Holds the contacts as one string rather than as an array.
 */
namespace LorraRex.Api.Account.Data
{
    class ContactData : DefaultData
    {
        public string contacts { get; set; }
    }
}
