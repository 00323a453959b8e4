using System.Text.Json.Nodes;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Handler;
using LorraRex.Properties;
using Xunit;

namespace LorraRex.Tests
{
    // Messages the server hands over after a new-message notice, as GetMessageManager keeps them for MessageHandler
    public class BrokerEventTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        // A text message box as the sending client writes it, with the server's global id and room sync id
        private static string Box(string sender, long globalId)
        {
            var box = JsonNode.Parse(MqttMessage.CreateMessageBox(sender, sender, globalId, 1700000000000, (int)MqttMessage.MessageType.MSG,
                (int)MqttMessage.HashType.NONE, "", "", 0, 0, "", 1700000000000, 0, 1)).AsObject();
            box["msg_id"] = globalId;
            box["cs_sync_id"] = 0;
            return box.ToJsonString();
        }

        // Keeps the fetched messages of the friend's room and lets the handler save them
        private static async Task Fetched(DBManager db, string friend, params string[] boxes)
        {
            string room = "user/" + friend + "/MessageBox";
            db.SaveTempMessageDatas(boxes.Select(b => new GetMessageData("user/" + DataManager.GetInstance().GetAccount() + "/MessageBox", b, room, 1700000000000)).ToList());
            MessageHandler.GetInstance().StartMessageHandler();
            Assert.Equal(0, await AppState.Eventually(() => db.GetTempMessagesCount(), n => n == 0));
        }

        [Fact]
        public async Task Fetched_messages_are_saved_in_the_friends_room_under_their_sender_once()
        {
            DBManager db = AppState.SignIn("ev");
            DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            string me = DataManager.GetInstance().GetAccount();
            DataManager.GetInstance().SetContact("friend_b", db.AddContact("friend_b", "Friend B", 43, ""));

            await Fetched(db, "friend_b", Box("friend_b", 8001), Box(me, 8002));
            await Fetched(db, "friend_b", Box("friend_b", 8001));

            ChatRoom room = DataManager.GetInstance().GetOrCreateChatRoom("friend_b");
            Assert.Equal("friend_b", db.GetMessageByGlobalID(8001).Owner);
            Assert.Equal(me, db.GetMessageByGlobalID(8002).Owner);
            Assert.Equal(room.ID, db.GetMessageByGlobalID(8002).ChatRoomID);
            Assert.Equal(2, db.GetMessages(room.Contact, 0, 100, out _).Count);
            Assert.Equal(1, db.GetUnreadMessageCount(room));
        }

        // GetMessageManager fetches the remote controls; with no id kept yet, the fetch keeps the server's id to start later syncs from
        [Fact]
        public async Task The_first_remote_control_fetch_keeps_the_servers_id_as_the_start_of_later_syncs()
        {
            using var server = new TestServer(200, "{\"status\":1,\"id\":5000,\"remote_control_list\":[]}");
            Settings.Default.Domain = server.Address;
            AppState.SignIn("rc");
            DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");

            AnnounceHandler.GetInstance().GetRemoteControlAndAnnounce();

            Assert.Equal("5000", await AppState.Eventually(() => DataManager.GetInstance().GetSetting(SettingKeys.RemoteControlID), id => id != ""));
            Assert.StartsWith("GET /api/accounts/remote_control/-1 ", Assert.Single(server.Requests));
        }
    }
}
