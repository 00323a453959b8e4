/*
 * Declares status and message directly instead of inheriting them, then adds the member array.
 */
namespace LorraRex.Api.Account.Data
{
    class EnterpriseList
    {
        public int status { get; set; }
        public string message { get; set; }
        public EnterpriseData[] enterprise_member { get; set; }
    }
}
