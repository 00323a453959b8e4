/*
 * Describes one contact entry, as listed in CloudContactDatas.contacts. Every property is a plain
 * settable value, so a new instance starts with null strings, zero numbers and false flags until
 * they are assigned.
 */
namespace LorraRex.Api.Account.Data
{
    class CloudContactData
    {
        public string name { get; set; }
        public int status { get; set; }
        public bool block { get; set; }
        public long id { get; set; }
        public bool favorite { get; set; }
        public string nickname { get; set; }
        public string displayName { get; set; }
        public string photo { get; set; }
        public string website { get; set; }
        public int textBubbleColor { get; set; }
        public int isDelete { get; set; }
        public string remark { get; set; }
    }
}
