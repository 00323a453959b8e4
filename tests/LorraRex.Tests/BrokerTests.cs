/*
 * These tests feed a profile message on the signed-in user's UserProfile topic to MqttMainHandler
 * and watch for the EditNickName MainMenuAction it sends through WeakReferenceMessenger. The
 * constructor registers a recipient that completes the renamed task. Dispose unregisters that
 * recipient and closes the database, so the next test signs in with its own. The second test swaps
 * in a fresh task after the first rename, so that a second rename from the repeated message would
 * be seen.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Handler;
using LorraRex.Util.NewMvvmAction;
using Xunit;

namespace LorraRex.Tests
{
    // Messages handed to the program as the broker hands them
    public class BrokerTests : IDisposable
    {
        private readonly object recipient = new object();
        /// <summary>
        /// Not readonly: the repeat test replaces it after the first rename. TrySetResult ignores
        /// any rename that comes after the task is already complete.
        /// </summary>
        private TaskCompletionSource<MainMenuAction> renamed = new TaskCompletionSource<MainMenuAction>();

        public BrokerTests()
        {
            // WeakReferenceMessenger holds recipients only weakly, so keeping the recipient in a
            // field keeps the registration alive for the whole test.
            WeakReferenceMessenger.Default.Register<object, MainMenuAction>(recipient, (_, action) =>
            {
                if (action.Type == MainMenuActionType.EditNickName) renamed.TrySetResult(action);
            });
        }

        public void Dispose()
        {
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
            // Closing the database makes the next test's SignIn open a fresh one rather than reuse
            // this account's.
            DBManager.CloseDB();
        }

        private static string ProfileTopic() => "user/" + DataManager.GetInstance().GetAccount() + "/UserProfile";

        [Fact]
        public async Task The_signed_in_users_profile_message_renames_them()
        {
            AppState.SignIn("mq");

            MqttMainHandler.GetInstance().HandleMessage(ProfileTopic(), "{\"userId\":7,\"displayName\":\"New Nick\"}");

            // Waits up to ten seconds for the rename, so a missing one fails with a
            // TimeoutException instead of hanging the run.
            Assert.Equal("New Nick", (await renamed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Param);
            Assert.Equal("New Nick", DataManager.GetInstance().GetSetting(SettingKeys.Nickname));
            Assert.Equal(7, DataManager.GetInstance().GetAccountId());
        }

        [Fact]
        public async Task A_message_the_broker_hands_again_is_handled_once()
        {
            AppState.SignIn("mq");
            string message = "{\"userId\":7,\"displayName\":\"First\"}";
            MqttMainHandler.GetInstance().HandleMessage(ProfileTopic(), message);
            await renamed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The nickname is changed locally, so the last assert shows that the repeated message
            // did not write its own value back.
            DataManager.GetInstance().SetSetting(SettingKeys.Nickname, "Changed here");
            renamed = new TaskCompletionSource<MainMenuAction>();

            MqttMainHandler.GetInstance().HandleMessage(ProfileTopic(), message);

            // Passes only if no second rename arrives within two seconds.
            await Assert.ThrowsAsync<TimeoutException>(() => renamed.Task.WaitAsync(TimeSpan.FromSeconds(2)));
            Assert.Equal("Changed here", DataManager.GetInstance().GetSetting(SettingKeys.Nickname));
        }
    }
}
