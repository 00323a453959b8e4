using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Properties;
using Xunit;

namespace LorraRex.Tests
{
    public class StickerTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public async Task The_sticker_shop_from_the_server_is_kept_with_its_order_and_newest_version()
        {
            using var server = new TestServer(200, "{\"status\":1,\"data\":["
                + "{\"productId\":\"12\",\"version\":3,\"sticker\":[{\"type\":\"original\",\"stickerId\":\"1201\"}]},"
                + "{\"productId\":\"11\",\"version\":5,\"sticker\":[{\"type\":\"original\",\"stickerId\":\"1101\"}]}]}");
            Settings.Default.Domain = server.Address;
            AppState.SignIn("stk");

            StickerManager.GetInstance().CheckStickerInfoAndKeywords();
            // StickerManager keeps the info, the order, then the newest version: waits on the last
            await AppState.Eventually(() => DataManager.GetInstance().GetStickerLastVersion(), v => v == 5);

            // what the sticker window lays out: the shop's products in the server's order, "new" up to the newest version
            Assert.Equal(new[] { "12", "11" }, DataManager.GetInstance().GetStickerOrder().Select(id => id.ToString()));
            Assert.Equal(5, DataManager.GetInstance().GetStickerLastVersion());
            Assert.Contains("\"1101\"", DataManager.GetInstance().GetStickerInfo());
            Assert.Contains(server.Requests, r => r.StartsWith("GET /api/accounts/declaration/sticker_shop"));
        }

        [Fact]
        public async Task A_sticker_message_whose_image_is_not_here_fetches_it_as_the_chat_reads_it()
        {
            using var server = new TestServer(200, "png");
            Settings.Default.Domain = server.Address;
            DBManager db = AppState.SignIn("stk");
            long now = Util.TimeUtil.GetCurrentMilliseconds();
            long id = db.SaveMessage(DataManager.GetInstance().GetOrCreateChatRoom("friend_s").ID, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER,
                Message.MSG_IS_SEND, -1, DataManager.GetInstance().GetAccount(), Mqtt.MqttMessage.CreateJsonSticker("12", "1201", "original"),
                now, 0, "", 0, true, now, 0, now, "");

            Assert.True(db.GetMessageByID(id).IsStickerImage);
            await AppState.Eventually(() => server.Requests.Any(r => r.StartsWith("GET /sticker/12/1201.png")), fetched => fetched);

            // the message's sticker is fetched into the file the chat loads it from once DownloadStickerUtil is done
            Assert.Contains(server.Requests, r => r.StartsWith("GET /sticker/12/1201.png"));
        }
    }
}
