/*
 * Plain data holder that pairs an ID with a topic and message text.
 */
using System;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    class SendingMessage
    {
        public Int64 ID { get; set; }
        public string Topic { get; set; }
        public string Message { get; set; }
    }
}
