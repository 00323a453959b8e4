/*
 * Checks how the server's reminders and schedules become Reminder items, how a saved notification
 * is passed to the notification window through WeakReferenceMessenger, and that Schedule raises
 * PropertyChanged under the right names. The server test waits for the AccountManager callback to
 * fill a TaskCompletionSource, then turns each returned item into a Reminder and compares the
 * fields. The messenger test unregisters its recipient in finally, so the static default messenger
 * keeps no handler from this test.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Messaging;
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
            // Two items: id 5 has a message that is a JSON object and triggers one minute before
            // now, id 6 has plain text and triggers an hour after.
            using var server = new TestServer(200, "{\"status\":1,\"content\":["
                + "{\"id\":5,\"topic\":\"uo/friend_a\",\"chatroomId\":9,\"globalId\":77,\"message\":\"{\\\"text\\\":\\\"call mom\\\"}\",\"triggerTime\":" + (now - 60000) + "},"
                + "{\"id\":6,\"topic\":\"uo/friend_a\",\"chatroomId\":9,\"globalId\":78,\"message\":\"plain\",\"triggerTime\":" + (now + 3600000) + "}]}");
            Settings.Default.Domain = server.Address;
            DBManager db = AppState.SignIn("rem");
            // Both items name the friend_a account in their topic, so this contact supplies the
            // chatroom title "Friend A".
            db.AddContact("friend_a", "Friend A", 42, "");
            var answer = new TaskCompletionSource<object>();

            // as MeWindow.RefreshSelectedDateReminder asks and MeWindowViewModel.MakeReminderByApi reads each item
            AccountManager.GetInstance().GetOneDayReminderMsg(data => answer.TrySetResult(data), error => answer.TrySetResult(error),
                DataManager.GetInstance().GetAccount(), "token", now);
            var response = Assert.IsType<JsonObject>(await answer.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            var items = ((JsonArray)response[MessageKey.CONTENT]).Select(node =>
            {
                var reminder = new Reminder();
                // MakeReminder returns false for an item it cannot use, so each of the two must be
                // accepted.
                Assert.True(reminder.MakeReminder(node as JsonObject));
                return reminder;
            }).ToList();

            // The path carries the account and the same millisecond time passed to
            // GetOneDayReminderMsg.
            Assert.StartsWith("GET /api/reminder/" + DataManager.GetInstance().GetAccount() + "/get_reminder_message/" + now + "/", Assert.Single(server.Requests));
            Assert.Equal(new long[] { 5, 6 }, items.Select(r => r.ReminderId));
            // The text field is taken from a JSON message, and a plain message is used as it
            // stands.
            Assert.Equal(new[] { "call mom", "plain" }, items.Select(r => r.MsgText));
            // Trigger before now is expired (now minus 60000), after now is not (now plus
            // 3600000).
            Assert.Equal(new[] { true, false }, items.Select(r => r.IsExpired));
            Assert.All(items, r => Assert.Equal("Friend A", r.ChatroomTitle));
        }

        [Fact]
        public void A_rooms_schedules_are_all_kept_while_the_Me_window_keeps_those_of_its_day()
        {
            AppState.SignIn("rem");
            DateTime tomorrow = DateTime.Today.AddDays(1).AddHours(9);
            // Tomorrow at 9:00, given in Unix milliseconds.
            var item = new JsonObject { ["id"] = 8, ["topic"] = "gr/3", ["isGroup"] = 1, ["triggerTime"] = new DateTimeOffset(tomorrow).ToUnixTimeMilliseconds() };

            // EditScheduleViewModel.MakeScheduleList passes no day; MeWindow.MakeScheduleByApi passes the day it shows
            Assert.True(new Reminder().MakeSchedule(item, new DateTime(), false, false));
            // With the third argument true, a schedule on the given day is kept.
            Assert.True(new Reminder().MakeSchedule(item, tomorrow.Date, true, false));
            // A schedule on a day other than the given one is rejected.
            Assert.False(new Reminder().MakeSchedule(item, DateTime.Today, true, false));
        }

        [Fact]
        public void A_saved_reminder_notification_reaches_the_notification_window_in_the_form_it_reads()
        {
            DBManager db = AppState.SignIn("rem");
            var recipient = new object();
            List<object> received = null;
            // Only ReceiveNewMsg actions are captured, and their Param is read as a list of
            // objects.
            WeakReferenceMessenger.Default.Register<object, MessengerUtil.NotificationAction>(recipient, (_, action) =>
            {
                if (action.Type == MessengerUtil.NotificationActionType.ReceiveNewMsg) received = action.Param as List<object>;
            });
            try
            {
                // The notification is expected to arrive during this call, since the recipient is
                // unregistered right after it.
                db.SaveNotificationMsg("friend_a", 9, false, 77, 400, 1700000000000, 1, "{\"text\":\"call mom\"}", 1);
            }
            finally
            {
                WeakReferenceMessenger.Default.UnregisterAll(recipient);
            }

            // the casts of NotificationWindow.SyncNewData
            var list = Assert.IsType<List<object>>(received);
            // Each cast must match the boxed type exactly: if a position held an int where a long
            // is unboxed, an InvalidCastException would fail the test.
            var message = new NotificationMsgData((long)list[0], list[1].ToString(), (long)list[2], Convert.ToBoolean(list[3]), (long)list[4], (int)list[5],
                (long)list[6], Convert.ToBoolean(list[7]), list[8].ToString(), (int)list[9]);
            var saved = Assert.Single(db.GetNotificationMessageList());
            // ID, sender, global id and type of the saved row must match the rebuilt message.
            Assert.Equal((saved.ID, saved.Sender, saved.GlobalID, saved.MsgType), (message.ID, message.Sender, message.GlobalID, message.MsgType));
        }

        [Fact]
        public void A_schedules_send_time_and_file_icon_are_announced_under_their_own_names()
        {
            var schedule = new Schedule();
            var changed = new List<string>();
            schedule.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            schedule.SendTime = 1700000000000;
            schedule.FileIcon = "file.png";
            // Both names are expected, in the order the properties were set.
            Assert.Equal(new[] { "SendTime", "FileIcon" }, changed);
        }
    }
}
