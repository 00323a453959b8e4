using System.Text.Json.Nodes;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Properties;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    public class ReminderTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public async Task The_reminders_of_a_day_from_the_server_become_the_Me_windows_items()
        {
            long now = TimeUtil.GetCurrentMilliseconds();
            using var server = new TestServer(200, "{\"status\":1,\"content\":["
                + "{\"id\":5,\"topic\":\"uo/friend_a\",\"chatroomId\":9,\"globalId\":77,\"message\":\"{\\\"text\\\":\\\"call mom\\\"}\",\"triggerTime\":" + (now - 60000) + "},"
                + "{\"id\":6,\"topic\":\"uo/friend_a\",\"chatroomId\":9,\"globalId\":78,\"message\":\"plain\",\"triggerTime\":" + (now + 3600000) + "}]}");
            Settings.Default.Domain = server.Address;
            DBManager db = AppState.SignIn("rem");
            db.AddContact("friend_a", "Friend A", 42, "");
            var answer = new TaskCompletionSource<object>();

            // as MeWindow.RefreshSelectedDateReminder asks and MeWindowViewModel.MakeReminderByApi reads each item
            AccountManager.GetInstance().GetOneDayReminderMsg(data => answer.TrySetResult(data), error => answer.TrySetResult(error),
                DataManager.GetInstance().GetAccount(), "token", now);
            var response = Assert.IsType<JsonObject>(await answer.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            var items = ((JsonArray)response[MessageKey.CONTENT]).Select(node =>
            {
                var reminder = new Reminder();
                Assert.True(reminder.MakeReminder(node as JsonObject));
                return reminder;
            }).ToList();

            Assert.StartsWith("GET /api/reminder/" + DataManager.GetInstance().GetAccount() + "/get_reminder_message/" + now + "/", Assert.Single(server.Requests));
            Assert.Equal(new long[] { 5, 6 }, items.Select(r => r.ReminderId));
            Assert.Equal(new[] { "call mom", "plain" }, items.Select(r => r.MsgText));
            Assert.Equal(new[] { true, false }, items.Select(r => r.IsExpired));
            Assert.All(items, r => Assert.Equal("Friend A", r.ChatroomTitle));
        }
    }
}
