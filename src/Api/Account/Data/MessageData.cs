/*
 * One message, made up of its content, its topic and its send time.
 */
namespace LorraRex.Api.Account.Data
{
    class MessageData
    {
        public string content { get; set; }
        public string topic { get; set; }
        public long send_time { get; set; }
    }
}
