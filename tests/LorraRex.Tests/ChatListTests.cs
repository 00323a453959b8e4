/*
 * These tests run against a freshly signed-in database. One saves three messages in a room, two
 * from the contact and one from the signed-in account, and checks the single chat-list entry's
 * title, room id and unread count. The other listens for MainMenuAction on WeakReferenceMessenger
 * and checks that saving a notification turns the unread status on and sends one SetNotiStutas
 * action carrying true. Dispose closes the database after each test.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util.NewMvvmAction;
using Xunit;

namespace LorraRex.Tests
{
    // The chat list of the main window, as MainMenuViewModel.RefreshChatList builds it from the database
    public class ChatListTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public void The_chat_list_shows_a_room_with_the_count_of_its_unread_messages_from_the_other_side()
        {
            DBManager db = AppState.SignIn("list");
            string me = DataManager.GetInstance().GetAccount();
            long time = 1700000000000;
            // The room belongs to a new contact, so the list entry's title is expected to be that
            // contact's display name.
            long room = db.CreateNewChatRoom(db.AddContact("friend_c", "Friend C", 44, "").ID, 0);
            db.SaveMessage(room, 0, 1, 0, "friend_c", "{\"message\":\"hi\"}", time, 0, "", 0, true, time, time, time, "", 0, 9101);
            db.SaveMessage(room, 0, 1, 0, "friend_c", "{\"message\":\"again\"}", time + 1, 0, "", 0, true, time + 1, time + 1, time + 1, "", 0, 9102);
            // This message is owned by the signed-in account, so it does not count as unread:
            // three messages are saved but the unread count is 2.
            db.SaveMessage(room, 0, 1, 0, me, "{\"message\":\"mine\"}", time + 2, 0, "", 0, true, time + 2, time + 2, time + 2, "", 0, 9103);

            CompoundChatRoom item = Assert.Single(db.GetCompoundChatRoom(0));

            Assert.Equal("Friend C", item.RoomTitle);
            Assert.Equal(room, item.ChatRoom.ID);
            Assert.Equal(2, item.UnreadCount);
        }

        [Fact]
        public void A_saved_notification_lights_the_main_menu_notification_badge()
        {
            DBManager db = AppState.SignIn("badge");
            var recipient = new object();
            var badge = new List<object>();
            // Every SetNotiStutas parameter is collected, so Assert.Single also shows that the
            // save sent exactly one such action.
            WeakReferenceMessenger.Default.Register<object, MainMenuAction>(recipient, (_, a) => { if (a.Type == MainMenuActionType.SetNotiStutas) badge.Add(a.Param); });
            try
            {
                Assert.False(db.NotificationUnreadStatus());
                db.SaveNotificationMsg("friend_c", 5, true, 9201, 905, 1700000000000);

                Assert.True(db.NotificationUnreadStatus());
                Assert.Equal(true, Assert.Single(badge));
            }
            finally
            {
                // Unregistering in finally means a failed assert cannot leave this recipient
                // collecting actions from later tests.
                WeakReferenceMessenger.Default.UnregisterAll(recipient);
            }
        }
    }
}
