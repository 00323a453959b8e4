/*
 * Tests that drive the contact features against the database that AppState.SignIn opens. Where a
 * request goes out, they also use a local TestServer, whose address replaces
 * Settings.Default.Domain. The add-friend test sends the search and invite requests, then writes
 * the found user to the database and refreshes the cache. It checks both the recorded requests and
 * what was stored. The other tests work on the database directly and cover block and friend
 * status, tag membership, tag lists and a contact card message.
 */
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
    // Adding a contact as the add-contact window does, and the contact rules it rests on
    public class ContactTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes the class instance after each test, so the database opened by that test's
        /// SignIn is closed before the next one starts.
        /// </summary>
        public void Dispose() => DBManager.CloseDB();

        /// <summary>
        /// Turns a callback-style request into a task. The success and failure callbacks both
        /// complete the same source with their argument, so the caller receives either the data or
        /// the error and checks its type. If neither callback runs, WaitAsync throws a
        /// TimeoutException after 30 seconds.
        /// </summary>
        private static Task<object> Answer(Action<AccountManager.OnRequestSuccessHandler, AccountManager.OnRequestFailHandler> request)
        {
            var answer = new TaskCompletionSource<object>();
            request(data => answer.TrySetResult(data), error => answer.TrySetResult(error));
            return answer.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        // MainMenuAddGroupViewModel.Search, HandleSearchMember, Add and AddFriendSuccess (the view model itself holds
        // WPF types: Blocked, CompoundContact)
        [Fact]
        public async Task A_searched_id_added_as_friend_is_saved_in_the_database_and_the_cache()
        {
            AppState.SignIn("contact");
            // One canned body serves both requests. It carries code 1, which the search check
            // reads, and result 1, which the invite check reads, plus the response object that the
            // UserData is built from.
            using var server = new TestServer(200, "{\"code\":1,\"result\":1,\"response\":{\"userId\":77,\"uid\":\"bob\",\"display\":\"Bob\"}}");
            Settings.Default.Domain = server.Address;
            string me = DataManager.GetInstance().GetAccount();

            // A failure completes the task with something other than a JsonObject, so IsType fails
            // the test at this point.
            var found = Assert.IsType<JsonObject>(await Answer((ok, fail) => AccountManager.GetInstance().GetSearchContactV4(ok, fail, me, "", "id", "bob")));
            Assert.Equal(1, CommonUtil.GetIntFromJson(found, "code", 0));
            // From this response, UserName, DisplayName and UserId come out as "bob", "Bob" and
            // 77, which the cache check below expects.
            var user = new UserData(found["response"] as JsonObject, "");
            var added = Assert.IsType<JsonObject>(await Answer((ok, fail) => AccountManager.GetInstance().InviteFriendV4(ok, fail, me, "", user.UserName, "id", "")));
            Assert.Equal(1, CommonUtil.GetIntFromJson(added, AccountManager.RequestField.result.ToString(), 0));
            // These three calls are the local side of a successful add; without the refresh, the
            // cache would not hold the saved row.
            DBManager.GetInstance().AddContact(user.UserName, user.DisplayName, user.UserId, "");
            DBManager.GetInstance().UpdateContactStatusAndBlock(user.UserName, 1, false);
            DataManager.GetInstance().RefreshContact(user.UserName);

            // a person is invited (add_friend with type 0 adds a bot); the invitation's keys are hidden strings
            string[] requests = server.Requests.ToArray();
            // Requests are recorded as method, path, a space, then the body, so the bodiless GET
            // ends in a space.
            Assert.Equal("GET /api/contacts/search_contact/id/bob ", requests[0]);
            Assert.StartsWith("POST /api/contacts/invite_contact {", requests[1]);
            Assert.Contains("\"bob\"", requests[1]);
            Contact cached = DataManager.GetInstance().GetContact("bob");
            // Status 1 with block false is expected to read back as a friend who is not blocked.
            Assert.Equal(("Bob", 77L, true, false), (cached.DisplayName, cached.UserId, cached.Friend, cached.Block));
            Assert.Contains(DBManager.GetInstance().GetAllContacts(true), c => c.AccountName == "bob");
        }

        [Fact]
        public void Blocking_and_unfriending_a_contact_are_kept_in_the_database()
        {
            DBManager db = AppState.SignIn("contact");
            db.AddContact("carol", "Carol", 5, "");

            // Friend is expected to follow status, whatever the block flag is: status 1 gives a
            // friend even while blocked, and status 0 clears both flags.
            db.UpdateContactStatusAndBlock("carol", 1, true);
            Contact blocked = db.GetContactByAccountName("carol");
            Assert.Equal((1, true, true), (blocked.Status, blocked.Friend, blocked.Block));

            db.UpdateContactStatusAndBlock("carol", 0, false);
            Contact removed = db.GetContactByAccountName("carol");
            Assert.Equal((0, false, false), (removed.Status, removed.Friend, removed.Block));
        }

        /// <summary>
        /// Builds a GroupInfo with the given id and the name "Team"; the tag tests use it with id
        /// 9.
        /// </summary>
        private static GroupInfo Group(long id) => new GroupInfo(id, "", "Team", "", 0, "", 0, false, 0, false, 1, "",
            0, false, 0, 0, 0, false, 0, 0, "", 0, "", 0, 0, 2, 1, 0, "", "", 0, "", 0, 0, 0, 0, 0, 0, 0, true, true, 0, "", 0, 0, false, false, "");

        // A tag as CreateTagMember writes it (CreateTagMember itself loads a WPF type, TagContactData's colour)
        private static void AddTag(DBManager db, string members = "") =>
            db.UpdateGroupData("INSERT INTO tag (tag_id, name, tag_cnt, status) VALUES (30, 'Work', 0, 1);" + members);

        // The tag window's select and unselect (ContactBroadcastTagWindow: 1 adds, 0 removes)
        [Fact]
        public void A_contact_or_group_added_to_a_tag_and_removed_again_is_kept_in_its_members()
        {
            DBManager db = AppState.SignIn("contact");
            AddTag(db);
            Contact carol = db.AddContact("carol", "Carol", 5, "");
            GroupInfo team = Group(9);

            // The fourth argument is the member type (1 for a contact, 2 for a group) and the
            // fifth is 1 to add. IsCurrentInTag takes the type, the member's id and the tag id.
            Assert.True(db.SyncTagMember(30, "Work", carol, 1, 1));
            Assert.True(db.SyncTagMember(30, "Work", team, 2, 1));
            Assert.True(db.IsCurrentInTag(1, 5, 30) && db.IsCurrentInTag(2, 9, 30));

            // The last argument 0 removes, and both members are expected to be gone afterwards.
            Assert.True(db.SyncTagMember(30, "Work", carol, 1, 0));
            Assert.True(db.SyncTagMember(30, "Work", team, 0, 0));
            Assert.False(db.IsCurrentInTag(1, 5, 30) || db.IsCurrentInTag(2, 9, 30));
        }

        // The card's and the room settings' tag list (GetTagList) of a tag's members
        [Fact]
        public void A_tag_shows_in_the_tag_list_of_its_members()
        {
            DBManager db = AppState.SignIn("contact");
            // Rows go straight into tag_contact. The group row uses name 'Team' and id 9, the same
            // as Group(9).
            AddTag(db, "INSERT INTO tag_contact (tag_id, user_name, user_id, type, status) VALUES (30, 'carol', 5, 1, 1), (30, 'Team', 9, 2, 1);");
            Contact carol = db.AddContact("carol", "Carol", 5, "");

            // Single also checks that each member belongs to exactly one tag.
            Assert.Equal("Work", Assert.Single(db.GetTagList(carol)).TagName);
            Assert.Equal("Work", Assert.Single(db.GetTagList(Group(9))).TagName);
        }

        // A contact card as the send-contact dialog writes it (MqttMessage.CreateJsonContact), saved in a 1:1 chat:
        // the chat's card template shows the shared contact's name (ContactDisplayText)
        [Fact]
        public void A_contact_card_in_a_chat_shows_the_shared_contacts_name()
        {
            DBManager db = AppState.SignIn("contact");
            DataManager.GetInstance().GetOrCreateContact("dave", "Dave", 8);
            Contact friend = DataManager.GetInstance().GetOrCreateContact("erin", "Erin", 9);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("erin").ID;
            // The card's JSON names only the account "dave". The test expects its display text to
            // be the name "Dave" saved for that account above.
            db.SaveMessage(room, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_CONTACT_INFO, 1, -1, "erin", Mqtt.MqttMessage.CreateJsonContact("dave"), 1, 0, "", 0, true, 1, 1, 1, "", 0, 9009);

            // Reads up to 20 messages of the chat with erin, starting at 0; the card is expected
            // to be its only message.
            Message card = Assert.Single(db.GetMessages(friend, 0, 20, out _)) as Message;
            Assert.True(card.IsContactInfo);
            Assert.Equal("Dave", card.ContactDisplayText);
        }
    }
}
