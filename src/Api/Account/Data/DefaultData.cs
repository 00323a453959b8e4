/*
 * Base type whose status and message every subclass here inherits.
 */
namespace LorraRex.Api.Account.Data
{
    class DefaultData
    {
        public int status { get; set; }
        public string message { get; set; }
    }
}
