using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Messages;
using LorraRex.Properties;
using Xunit;

namespace LorraRex.Tests
{
    public class FeedbackTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public async Task A_newer_set_of_feedback_emojis_from_the_server_replaces_the_kept_one()
        {
            using var server = new TestServer(200, "{\"version\":4,\"array\":[{\"value\":1,\"file\":\"agree\"},{\"value\":2,\"file\":\"heart\"}]}");
            Settings.Default.Domain = server.Address;
            AppState.SignIn("fb");

            FeedbackEmojiManager.GetInstance().CheckFeedbackEmojiVersion();
            for (int i = 0; i < 100 && DataManager.GetInstance().GetSetting(SettingKeys.FeedbackEmojiJson) == ""; i++) await Task.Delay(100);

            Assert.Equal("GET /api/messages/feedback_emoji ", Assert.Single(server.Requests));
            Assert.Equal(2, FeedbackEmojiManager.GetInstance().GetFeedbackEmojiArray().Count);
            Assert.Equal(4, DataManager.GetInstance().GetFeedbackEmojiJson()["version"].GetValue<int>());
        }
    }
}
