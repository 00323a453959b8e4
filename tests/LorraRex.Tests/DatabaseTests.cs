/*
 * Checks that a contact and a message saved to a fresh database are still there after CloseDB,
 * when GetInstance opens it again. The message is found by its row id and by its global id.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using Xunit;

namespace LorraRex.Tests
{
    public class DatabaseTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public void A_fresh_database_keeps_a_contact_and_a_message_after_reopening()
        {
            DBManager db = AppState.SignIn("db");
            Contact friend = db.AddContact("friend_a", "Friend A", 42, "");
            long room = db.CreateNewChatRoom(friend.ID, 0);
            long time = 1700000000000;
            long id = db.SaveMessage(room, 0, 1, 0, "friend_a", "{\"message\":\"hi\"}", time, 0, "", 0, true, time, time, time, "uuid", 0, 9001);
            // Closing and then calling GetInstance forces a reopen from disk.
            DBManager.CloseDB();
            db = DBManager.GetInstance();

            Assert.Equal("Friend A", db.GetContactByAccountName("friend_a").DisplayName);
            Message message = db.GetMessageByID(id);
            Assert.Equal(room, message.ChatRoomID);
            Assert.Equal("{\"message\":\"hi\"}", message.OriMsg);
            // The global id is the last SaveMessage argument.
            Assert.Equal(id, db.GetMessageByGlobalID(9001).ID);
        }
    }
}
