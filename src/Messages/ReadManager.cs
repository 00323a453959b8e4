using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
    /// <summary>
    /// Read state: tells the server how far this account has read a room (SetRead), and asks how far a contact
    /// (GetPersonalRead) or the members of a group (GetChatroomRead) have read, raising the read events.
    /// A request code names one request; the same request is not sent again while it is under way.
    /// </summary>
    class ReadManager
    {
        public const string SET_PERSONAL_READ = "personal_read/";
        public const string GET_CHATROOM_READ = "chatroom_read";
        public const string GET_BOT_GROUP_READ = "bot_group_read";
        // the key a read's time is filed under (SetRead) and read back under (GetPersonalRead, GetChatroomRead)
        private const string READ_TIME = "time";

        private static ReadManager instance;
        private static readonly HashSet<string> requesting = new HashSet<string>();

        private ReadManager()
        {
        }

        public static ReadManager GetInstance()
        {
            if (instance == null)
            {
                instance = new ReadManager();
            }
            return instance;
        }

        // isBig: a room of 100 members or more, whose read state the server keeps without telling every member.
        public void SetRead(string topic, long time, string json, bool isBig = false)
        {
            JsonArray reads = new JsonArray
            {
                new JsonObject
                {
                    ["topic"] = topic,
                    [READ_TIME] = time,
                    ["payload"] = json
                }
            };
            AccountManager.GetInstance().SetRead(data =>
            {
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(ReadManager), "SetRead error: " + error.Message);
            }, reads, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), isBig);
        }

        public static void GetPersonalRead(string requestCode, string account)
        {
            if (!StartRequest(requestCode))
            {
                return;
            }
            AccountManager.GetInstance().GetPersonalRead(data =>
            {
                EndRequest(requestCode);
                long readTime = CommonUtil.GetLongFromJson(GetData(data), READ_TIME, 0);
                if (readTime > 0)
                {
                    MqttEvent.GetInstance().DispatchMessageRead(account, readTime);
                }
            }, error =>
            {
                EndRequest(requestCode);
            }, DataManager.GetInstance().GetAccount(), account, DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        // requestCode: GET_CHATROOM_READ or GET_BOT_GROUP_READ, "/", the group id.
        public static void GetChatroomRead(string requestCode)
        {
            long groupId;
            if (!long.TryParse(requestCode.Substring(requestCode.LastIndexOf('/') + 1), out groupId) || !StartRequest(requestCode))
            {
                return;
            }
            AccountManager.GetInstance().GetChatroomRead(data =>
            {
                EndRequest(requestCode);
                JsonArray reads = CommonUtil.GetJArrayFromJson(GetData(data), "reads");
                foreach (JsonNode node in reads)
                {
                    JsonObject read = node as JsonObject;
                    string account = CommonUtil.GetStringFromJson(read, "account", "");
                    long readTime = CommonUtil.GetLongFromJson(read, READ_TIME, 0);
                    if (account.Length > 0 && readTime > 0)
                    {
                        MqttEvent.GetInstance().DispatchGroupMessageRead(account, groupId, readTime);
                    }
                }
            }, error =>
            {
                EndRequest(requestCode);
            }, string.Format(requestCode.StartsWith(GET_BOT_GROUP_READ) ? Constants.Topic.GROUP_CHANNEL : Constants.Topic.GROUP, groupId),
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        private static JsonObject GetData(object data)
        {
            JsonObject response = data as JsonObject;
            if (CommonUtil.GetIntFromJson(response, "status", 0) != 1)
            {
                return new JsonObject();
            }
            return CommonUtil.GetJsonObjectFromJson(response, "data") ?? new JsonObject();
        }

        private static bool StartRequest(string requestCode)
        {
            lock (requesting)
            {
                return requesting.Add(requestCode);
            }
        }

        private static void EndRequest(string requestCode)
        {
            lock (requesting)
            {
                requesting.Remove(requestCode);
            }
        }
    }
}
