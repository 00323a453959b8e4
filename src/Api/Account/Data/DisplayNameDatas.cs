/*
 * Lists user-name and display-name pairs alongside the inherited status fields.
 */
namespace LorraRex.Api.Account.Data
{
    class DisplayNameDatas : DefaultData
    {
        public DisplayNameData[] contacts { get; set; }
    }
}
