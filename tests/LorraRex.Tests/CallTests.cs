/*
 * Checks the call paths: the call-key register that lets a ringing call be taken only once, a call
 * invite while the browser engine is off, a call record fetched with the other messages, and the
 * media permission handler that gives the microphone only to the chat domain's page. Most tests
 * sign in through AppState and close the database in Dispose. The ones that talk to the server
 * point Settings.Default.Domain at a TestServer and then read back the requests it recorded.
 */
using System.Text.Json.Nodes;
using CefSharp;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Handler;
using LorraRex.Properties;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    public class CallTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the database is
        /// closed after every test, whether it passed or failed.
        /// </summary>
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public void A_new_incoming_call_is_not_taken_for_one_already_seen()
        {
            // MqttMainHandler.IncomingCall drops a call whose key CheckCallKeyExists finds
            Assert.False(AppState.SignIn("callkey").CheckCallKeyExists("42-1|hash"));
        }

        [Fact]
        public void An_incoming_call_found_again_is_taken_for_the_one_already_seen()
        {
            // IncomingCall and IncomingCallQuery both see a ringing call: the second is dropped, another call is not
            DBManager db = AppState.SignIn("callkey");
            // The first look at a key is expected to answer false and to record the key, so that
            // the next look at it finds it.
            Assert.False(db.CheckCallKeyExists("42-1|hash"));
            // The same key seen a second time answers true, which is how the second of the two
            // call notices gets dropped.
            Assert.True(db.CheckCallKeyExists("42-1|hash"));
            // A key that differs only in its leading part is still new.
            Assert.False(db.CheckCallKeyExists("43-1|hash"));
        }

        [Fact]
        public async Task A_call_invite_without_the_browser_engine_asks_the_server_nothing()
        {
            // The server answers status 1 to any request, so an empty request list can only mean
            // that nothing was asked.
            using var server = new TestServer(200, "{\"status\":1}");
            Settings.Default.Domain = server.Address;
            AppState.SignIn("call");
            // Precondition of the test: the browser engine was never set up in this process.
            Assert.False(DataManager.CefInialized);

            // A CallInvite on the account's own topic with an empty JSON body.
            MqttMainHandler.GetInstance().HandleMessage("user/" + DataManager.GetInstance().GetAccount() + "/CallInvite", "{}");
            MqttMainHandler.GetInstance().CheckHaveCall(2);
            // Gives any request sent in the background a second to reach the server before the
            // assert that none did.
            await Task.Delay(1000);

            Assert.Empty(server.Requests);
        }

        // A call record fetched from the box with the rest (MessageHandler.handleCALL_RECORD) keeps the call's length as its text
        [Fact]
        public async Task A_fetched_call_record_is_kept_with_its_duration()
        {
            DBManager db = AppState.SignIn("callrec");
            DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            // The sender has to be a friend contact whose user id 47 matches the record body's
            // user_id.
            DataManager.GetInstance().GetOrCreateContact("friend_c", "Friend C", 47).Friend = true;
            var record = new JsonObject
            {
                [MessageKeyConstant.ACCOUNT] = "friend_c",
                [MessageKeyConstant.TYPE] = (int)MqttMessage.MessageType.CALL_RECORD,
                [MessageKeyConstant.HASH_TYPE] = (int)MqttMessage.HashType.NONE,
                [ConstantUtil.MQTT_KEY_MESSAGE_CREATED] = 1700000000000,
                [ConstantUtil.MQTT_KEY_MESSAGE_GLOBAL_ID] = 9401,
                [ConstantUtil.MQTT_KEY_MESSAGE_BODY] = new JsonObject { ["user_id"] = 47, ["owner"] = "friend_c", ["is_group"] = false, ["duration"] = 65 },
            };
            // The record goes into the temp queue with an empty room, the same way a fetch would
            // leave it.
            db.SaveTempMessageDatas(new List<GetMessageData> { new GetMessageData("user/" + DataManager.GetInstance().GetAccount() + "/MessageBox", record.ToJsonString(), "", 1700000000500) });
            MessageHandler.GetInstance().StartMessageHandler();

            // The call message is looked up by the key "friend_c_47", made from the owner and the
            // user id in the body.
            Message call = await AppState.Eventually(() => db.GetCallMessage("friend_c_47"), m => m != null);
            // Waits until the queue is drained, so the handler has finished with the record before
            // its text is checked.
            await AppState.Eventually(() => db.GetTempMessagesCount(), n => n == 0);
            // The body's duration of 65 is kept as the text "65".
            Assert.Equal("65", call.OriMsg);
        }

        [Fact]
        public void Only_the_call_page_gets_the_microphone()
        {
            Settings.Default.Domain = "https://chat.example";
            var permissions = new MediaPermissions();
            // The origin differs from the domain only by its trailing slash and is still given
            // audio capture.
            Assert.Equal(MediaAccessPermissionType.AudioCapture, permissions.Ask("https://chat.example/"));
            // Any other origin gets None.
            Assert.Equal(MediaAccessPermissionType.None, permissions.Ask("https://other.example/"));
        }

        // answers the browser's media request itself, recording what is allowed
        class MediaPermissions : RtcMediaPermissionHandler, IMediaAccessCallback
        {
            /// <summary>
            /// The last permission the handler passed to Continue.
            /// </summary>
            private MediaAccessPermissionType allowed;

            public MediaAccessPermissionType Ask(string origin)
            {
                // Reset to None before each ask, so a handler that cancels or never calls back
                // reads as None.
                allowed = MediaAccessPermissionType.None;
                // The browser, frame and request arguments are null, so the handler has only the
                // origin and the asked permission to decide on.
                OnRequestMediaAccessPermission(null, null, null, origin, MediaAccessPermissionType.AudioCapture, this);
                return allowed;
            }

            public void Continue(MediaAccessPermissionType allowedPermissions) => allowed = allowedPermissions;

            /// <summary>
            /// A cancel leaves the value as None.
            /// </summary>
            public void Cancel() { }
        }
    }
}
