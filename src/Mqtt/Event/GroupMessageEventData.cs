/*
 * Carries a group id and an arbitrary payload for a group message event, plus a sender string and
 * a flag for events that only ask for a menu refresh.
 */
using System;

namespace LorraRex.Mqtt.Event.Data
{
    class GroupMessageEventData
    {
        private long groupId;
        private Object data;

        public GroupMessageEventData(long groupId, object data)
        {
            this.groupId = groupId;
            this.data = data;
            // Both optional fields start cleared: no menu refresh, and an empty sender string
            // rather than null.
            this.needRefreshMenu = false;
            this.messageFrom = "";
        }

        public long getGroupId()
        {
            return groupId;
        }

        public Object getData()
        {
            return data;
        }

        public String messageFrom { get; set; }

        //메시지 종류가 아니라 메뉴 리프레시가 필요할 때 true
        public Boolean needRefreshMenu { get; set; }

        public long getGroupId(int value)
        {
            return groupId;
        }
    }
}
