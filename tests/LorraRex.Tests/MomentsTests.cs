using System.Text.Json.Nodes;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Properties;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    // Moments: a post goes to the server as CreateMomentWindow and UploadNoteUtil send it, and reads back as the post screens read it
    public class MomentsTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public async Task A_new_post_is_created_on_the_server_and_its_text_reads_back_from_the_note()
        {
            AppState.SignIn("mo");
            // CreateMomentWindow.CreateMoment: the post's media info, encrypted for its room
            string payload = CommonUtil.CreateEncodePostMsg(new JsonObject { [DbConsts.KEY_MEDIAINFO_MSG] = "Hello moments" }.ToJsonString(), "123");
            using var server = new TestServer(200, "{\"status\":1,\"note_id\":77}");
            Settings.Default.Domain = server.Address;
            var result = new TaskCompletionSource<object>();

            // UploadNoteUtil.DoCreateNote
            AccountManager.GetInstance().CreateNote(data => result.TrySetResult(data), error => result.TrySetResult(error),
                42, "tok", "normal", "123", payload, 0, new JsonArray());
            var answer = Assert.IsType<JsonObject>(await result.Task.WaitAsync(TimeSpan.FromSeconds(30)));

            // the answer's result as UploadNoteUtil reads it: 1 is created
            Assert.Equal("1", answer[DataConstant.ERROR_CODE]?.ToString());
            string request = Assert.Single(server.Requests);
            Assert.StartsWith("POST /api/notes/42/create_note/normal/123 ", request);
            JsonObject sent = JsonNode.Parse(request.Substring(request.IndexOf('{'))) as JsonObject;
            // the note the server gives back carries the payload and its room; MomentData.HandleMediaInfo decodes it with that room
            var note = new JsonObject { [DbConsts.KEY_NOTE_ID] = 77, [DbConsts.KEY_NOTE_ROOMID] = "123", [DbConsts.KEY_NOTE_PAYLOAD] = sent["payload"]?.ToString() };
            string info = CommonUtil.DecodePost(CommonUtil.GetJsonObjectFromJson(note, DbConsts.KEY_NOTE_PAYLOAD), CommonUtil.GetStringFromJson(note, DbConsts.KEY_NOTE_ROOMID));
            Assert.Equal("Hello moments", CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(info), DbConsts.KEY_MEDIAINFO_MSG));
        }
    }
}
