/*
 * Declares status and message itself, then adds an enable flag and a list of members.
 */
namespace LorraRex.Api.Account.Data
{
    class ReadedData
    {
        public int status { get; set; }
        public string message { get; set; }
        public int enable { get; set; }
        public Member[] member_list { get; set; }
    }
}
