/*
 * Wraps an account string and an arbitrary payload as message event data. The group and background
 * flags start false, and callers set them through their public setters.
 */
using System;

namespace LorraRex.Mqtt.Event.Data
{
    class MessageEventData
    {
        private string account;
        private Object data;
        public bool isGroup { get; set; }
        public bool isBackgroundKey { get; set; } //백그라운드용 이벤트

        public MessageEventData(string account, object data)
        {
            this.account = account;
            this.data = data;
            // These defaults describe a direct, foreground message until a caller sets either
            // flag.
            this.isGroup = false;
            this.isBackgroundKey = false;
        }

        public String getAccount()
        {
            return account;
        }

        public Object getData()
        {
            return data;
        }

        public Object getData(int value)
        {
            return data;
        }
    }
}
