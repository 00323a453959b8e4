using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Handler;
using LorraRex.Properties;
using Xunit;

namespace LorraRex.Tests
{
    public class CallTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public void A_new_incoming_call_is_not_taken_for_one_already_seen()
        {
            // MqttMainHandler.IncomingCall drops a call whose key CheckCallKeyExists finds
            Assert.False(AppState.SignIn("callkey").CheckCallKeyExists("42-1|hash"));
        }

        [Fact]
        public async Task A_call_invite_without_the_browser_engine_asks_the_server_nothing()
        {
            using var server = new TestServer(200, "{\"status\":1}");
            Settings.Default.Domain = server.Address;
            AppState.SignIn("call");
            Assert.False(DataManager.CefInialized);

            MqttMainHandler.GetInstance().HandleMessage("user/" + DataManager.GetInstance().GetAccount() + "/CallInvite", "{}");
            MqttMainHandler.GetInstance().CheckHaveCall(2);
            await Task.Delay(1000);

            Assert.Empty(server.Requests);
        }
    }
}
