/*
 * Checks the kanban board and card requests the account manager sends, and how the card data
 * classes read the server's answers. Each server test signs in a fresh account and starts a
 * TestServer holding one canned JSON answer. Ask then points the program at that server and waits
 * for the callback. The test checks the single recorded request and the fields parsed from the
 * answer. Dispose closes the database after every test. The last test needs no server: it only
 * watches the property-change names a check-list item raises.
 */
using System.Text.Json.Nodes;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Properties;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    // Boards and cards: the answers the board and card windows read, as they read them
    public class BoardsTests : IDisposable
    {
        /// <summary>
        /// The same room goes into writing a card's payload and into the data classes that read it
        /// back, and the tests expect DisplayContent to return the written text.
        /// </summary>
        private const string ROOM = "1-2";

        public void Dispose() => DBManager.CloseDB();

        /// <summary>
        /// Wraps a callback-style AccountManager call as a task; request receives the success and
        /// failure handlers and must start the call.
        /// </summary>
        private static Task<object> Ask(TestServer server, Action<AccountManager.OnRequestSuccessHandler, AccountManager.OnRequestFailHandler> request)
        {
            Settings.Default.Domain = server.Address;
            var result = new TaskCompletionSource<object>();
            // Both handlers complete the same source, so the caller tells success from failure by
            // the result's type (Assert.IsType<JsonObject>); TrySetResult ignores a second
            // callback.
            request(data => result.TrySetResult(data), error => result.TrySetResult(error));
            // A call that never answers fails the test with a TimeoutException after 30 seconds
            // instead of hanging it.
            return result.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task A_lists_cards_load_from_the_search_answer_with_the_content_the_card_windows_wrote()
        {
            AppState.SignIn("kb");
            // the card windows send a card's content as CreateKanbanContentPayload's encrypted payload
            string payload = CommonUtil.CreateKanbanContentPayload("Buy milk", ROOM);
            var card = new JsonObject
            {
                ["card_id"] = 5, ["board_id"] = 7, ["position"] = 65535.0, ["title"] = "Shopping", ["payload"] = payload,
                ["tags"] = new JsonArray(new JsonObject { ["tag_id"] = 3, ["title"] = "home", ["color"] = 2 }),
                ["delegates"] = new JsonArray(new JsonObject { ["user_id"] = 9, ["user_name"] = "bob" }),
                ["files"] = new JsonArray(new JsonObject { ["object_id"] = "o1", ["file_name"] = "a.txt" }),
            };
            using var server = new TestServer(200, new JsonObject { ["status"] = 1, ["info"] = new JsonArray(card), ["total_amount"] = 1 }.ToJsonString());

            // KanbanBoardWindow.Search: the list's cards
            var answer = Assert.IsType<JsonObject>(await Ask(server, (ok, fail) => AccountManager.GetInstance().SearchKanbanCard(ok, fail,
                "me@b.test", 1, 7, 0, "or", "", new JsonArray(), new JsonArray())));
            // Each entry of the answer's card list becomes one KanbanCardData, read with the same
            // room as the payload was written with.
            var cards = (answer[Constants.KEY_INFO] as JsonArray).Select(c => new KanbanCardData(ROOM, c as JsonObject)).ToList();

            // A recorded request is method, path, then body; the body must start with the 1 and 7
            // passed to SearchKanbanCard as kanban_id and board_id.
            Assert.StartsWith("POST /api/v1/letskanban/kanban/card/search {\"kanban_id\":1,\"board_id\":7", Assert.Single(server.Requests));
            KanbanCardData loaded = Assert.Single(cards);
            Assert.Equal((5L, 7L, "Shopping", "Buy milk"), (loaded.CardId, loaded.BoardId, loaded.Title, loaded.DisplayContent));
            Assert.Equal("home", Assert.Single(loaded.TagList).Title);
            Assert.Equal("bob", Assert.Single(loaded.DelegateList).UserName);
            // One entry in files gives a FileCount of 1.
            Assert.Equal(1, loaded.FileCount);
        }

        [Fact]
        public async Task A_card_opens_from_its_detail_answer_with_check_list_files_and_replies()
        {
            AppState.SignIn("kb");
            var detail = new JsonObject
            {
                ["card_id"] = 5, ["board_id"] = 7, ["title"] = "Shopping", ["archive"] = 1,
                ["payload"] = CommonUtil.CreateKanbanContentPayload("Buy milk", ROOM),
                ["check_list"] = new JsonArray(new JsonObject { ["item_id"] = 1, ["title"] = "eggs", ["is_checked"] = 1 },
                                               new JsonObject { ["item_id"] = 2, ["title"] = "tea", ["is_checked"] = 0 }),
                ["files"] = new JsonArray(new JsonObject { ["object_id"] = "o1", ["file_name"] = "a.png" }),
                // a reply's payload is its plain text (KanbanPostReply)
                ["log_content"] = new JsonArray(new JsonObject { ["log_id"] = 11, ["reply_id"] = 4, ["payload"] = "see you", ["content"] = "see you" }),
            };
            using var server = new TestServer(200, new JsonObject { ["status"] = 1, ["content"] = detail }.ToJsonString());

            // KanbanCardWindow.LoadKanbanCard, then SetKanbanDetailView
            var answer = Assert.IsType<JsonObject>(await Ask(server, (ok, fail) => AccountManager.GetInstance().KanbanGetCardDetail(ok, fail, 42, "tok", 1, 5)));
            JsonObject content = CommonUtil.GetJsonObjectFromJson(answer, "content");
            // The last argument is 0 for the card itself and 1 for an entry of its log_content,
            // read as a reply.
            var card = new KanbanCardDetailData(ROOM, content, 0);
            var reply = new KanbanCardDetailData(ROOM, CommonUtil.GetJArrayFromJson(content, "log_content")[0] as JsonObject, 1);

            // 42, 1 and 5 end up in the path, and the request carries no body after the trailing
            // space.
            Assert.Equal("GET /api/v1/letskanban/42/kanban/1/card/5 ", Assert.Single(server.Requests));
            Assert.Equal(("Shopping", "Buy milk", 1), (card.Title, card.DisplayContent, card.IsArchive));
            // Two check-list entries, one with is_checked 1, give (2, 1).
            Assert.Equal((2, 1), (card.CheckItemCount, card.CheckedItem));
            // a.png is the only file and counts as an image.
            Assert.True(Assert.Single(card.FileList).IsImage);
            Assert.Equal((11L, 4L, "see you"), (reply.LogId, reply.ReplyId, reply.DisplayContent));
        }

        [Fact]
        public async Task A_card_copied_with_its_delegates_asks_the_server_to_copy_them()
        {
            AppState.SignIn("kb");
            using var server = new TestServer(200, "{\"status\":1}");

            // KanbanCardWindow's copy: the six options, the delegates' the fourth
            Assert.IsType<JsonObject>(await Ask(server, (ok, fail) => AccountManager.GetInstance().KanbanCardCopy(ok, fail,
                42, "tok", 1, 2, 5, 7, "p", 0, 0, 0, 1, 0, 0)));

            // Of the six 0/1 options, only the fourth is 1, and it must reach the body as
            // copy_delegate.
            Assert.Contains("\"copy_delegate\":1", Assert.Single(server.Requests));
        }

        [Fact]
        public void A_check_list_items_enabled_state_and_draft_are_announced_under_their_own_names()
        {
            var item = new CheckListItemData("eggs", "1");
            var changed = new List<string>();
            item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // KanbanCardWindow binds IsEnabled and Draft by name
            item.IsEnabled = true;
            item.Draft = "tea";
            // The names must arrive in the order the properties were set, one per assignment.
            Assert.Equal(new[] { "IsEnabled", "Draft" }, changed);
        }
    }
}
