using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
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
            // the answer's thread keeps the setting, then fills the array from it: waits on the array
            int count = await AppState.Eventually(() => FeedbackEmojiManager.GetInstance().GetFeedbackEmojiArray().Count, n => n == 2);

            Assert.Equal("GET /api/messages/feedback_emoji ", Assert.Single(server.Requests));
            Assert.Equal(2, count);
            Assert.Equal(4, DataManager.GetInstance().GetFeedbackEmojiJson()["version"].GetValue<int>());
        }

        [Fact]
        public void A_first_reaction_is_sent_and_kept_as_a_reaction_so_the_dialog_marks_it_next_time()
        {
            DBManager db = AppState.SignIn("fbtype");
            string me = DataManager.GetInstance().GetAccount();
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_r").ID;
            db.SaveMessage(room, 0, 1, -1, "friend_r", "{\"message\":\"hi\"}", 1, 0, "", 0, true, 1, 1, 1, "", 0, 7007);
            // MainChat starts from an empty FeedbackMessage where the user has none yet; SetFeedbackDialog sets the value
            var picked = new FeedbackMessage { FeedbackValue = 2 };
            string json = MqttMessage.CreateLocalFeedbackMessage(7007, picked.FeedbackType, picked.FeedbackValue, picked.FeedbackComment);
            long sent = db.SaveMessage(room, 0, 1, -1, me, json, 2, 0, "", 0, false, 2, 2, 2, "", 0, 7008);
            // kept as SendMessageManager keeps it once delivered
            db.SaveFeedbackMessage(new FeedbackMessage(db.GetMessageByID(sent)), db.GetMessageByGlobalID(7007));

            // what SetFeedbackDialog.SetLastFeedback takes as the user's reaction
            var last = db.GetLastFeedbackMessageByOwner(me, 7007, false);
            Assert.Equal((1, 2), (last.FeedbackType, last.FeedbackValue));
        }

        // BaseMessage.CheckLoadEmoji refreshes a reaction's image with SetFeedbackImg once the emoji is loaded
        [Fact]
        public void A_reaction_set_to_a_gif_announces_its_gif()
        {
            var feedback = new FeedbackData("agree.png", "", 1, 1) { PlayFeedback = true };
            var changed = new List<string>();
            feedback.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            feedback.SetFeedbackImg("heart.gif");

            Assert.Equal(new[] { "FeedbackImg", "FeedbackGif" }, changed);
            Assert.Equal("heart.gif", feedback.FeedbackGif);
        }
    }
}