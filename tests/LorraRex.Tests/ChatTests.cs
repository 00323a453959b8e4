using System.Text.Json.Nodes;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Messages.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Handler;
using LorraRex.Properties;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    // Messages sent the way the chat sends them, and handed to the receiving user the way the fetch hands them on
    public class ChatTests : IDisposable
    {
        private const string SENT = "{\"status\":1,\"data\":[{\"status\":1,\"msg_id\":5001,\"topic\":\"1700000000123\"}]}";

        public void Dispose() => DBManager.CloseDB();

        private static DBManager SignIn(string prefix, TestServer server)
        {
            Settings.Default.Domain = server.Address;
            DBManager db = AppState.SignIn(prefix);
            DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            return db;
        }

        // An image the sender's upload finished (thumb and image keys in place), sent as UploadUtil sends it; returns the message
        // the server was given
        private static async Task<(Message sent, JsonObject payload)> SendImage(TestServer server, string to)
        {
            DBManager db = SignIn("snd", server);
            Contact friend = DataManager.GetInstance().GetOrCreateContact(to, to, 0);
            ChatRoom room = DataManager.GetInstance().GetOrCreateChatRoom(to);
            long now = Util.TimeUtil.GetCurrentMilliseconds();
            long id = db.SaveMessage(room.ID, Message.MSG_IS_IMAGE, Message.MSG_IS_SEND, -1, DataManager.GetInstance().GetAccount(),
                MqttMessage.CreateLocalImageMessage("thumb-key", "t.png", "image-key", "i.png", "", "", "", 0, "", "", "", 0, 0),
                now, 0, "", Message.MSG_STATUS_SENDING, true, now, 0, now, DataManager.GetInstance().GetSetting(SettingKeys.UUID), 0);

            SendMessageManager.SendMessage("", friend, MqttMessage.MessageType.IMAGE, id);

            JsonObject payload = await SentPayload(server);
            // UpdateSentMessage writes the status, then the global id and server time: waits on the last (a rejected send is deleted)
            Message saved = await AppState.Eventually(() => db.GetMessageByID(id), m => m == null || m.GlobalID != 0);
            return (saved, payload);
        }

        // The receiving user gets the message from its box, as GetMessageManager keeps it and MessageHandler handles it
        private static async Task<Message> Receive(DBManager db, string from, JsonObject payload)
        {
            DataManager.GetInstance().GetOrCreateContact(from, from, 0);
            string box = "user/" + DataManager.GetInstance().GetAccount() + "/MessageBox";
            db.SaveTempMessageDatas(new List<GetMessageData> { new GetMessageData(box, payload.ToJsonString(), "", 1700000000500) });
            MessageHandler.GetInstance().StartMessageHandler();
            Message got = await AppState.Eventually(() => db.GetLastMessage(DataManager.GetInstance().GetOrCreateChatRoom(from).ID), m => m != null);
            await Handled(db);
            return got;
        }

        // The handler thread saves the messages, then deletes the fetched ones it kept: waits on that last write, so that
        // the rest of its work does not run into the next test's database
        private static Task<long> Handled(DBManager db) => AppState.Eventually(() => db.GetTempMessagesCount(), n => n == 0);

        [Fact]
        public async Task A_sent_image_is_marked_sent_and_the_receiver_decodes_it_into_the_chat_list()
        {
            using var server = new TestServer(200, SENT);
            var (sent, payload) = await SendImage(server, "friend_b");
            string sender = DataManager.GetInstance().GetAccount();

            Assert.Equal(11, sent.Status);
            Assert.Equal(5001, sent.GlobalID);
            Assert.Equal(1700000000123, sent.ServerTime);

            DBManager db = SignIn("rcv", server);
            await Receive(db, sender, payload);

            Message got = Assert.Single(db.GetMessages(DataManager.GetInstance().GetContact(sender), 0, 20, out bool noneUnread)) as Message;
            Assert.False(noneUnread);
            Assert.Equal(sender, got.Owner);
            Assert.Equal(Message.MSG_IS_IMAGE, got.MsgType);
            Assert.Equal(1700000000500, got.ServerTime);
            JsonObject content = JsonNode.Parse(got.Msg) as JsonObject;
            Assert.Equal("image-key", content[MessageKeyConstant.IMAGE_KEY].ToString());
            Assert.Equal("thumb-key", content[MessageKeyConstant.IMAGE_THUMB_KEY].ToString());
        }

        // The payload of the first message the server was given
        private static async Task<JsonObject> SentPayload(TestServer server)
        {
            string request = await AppState.Eventually(() => server.Requests.FirstOrDefault(r => r.Contains("/api/messages/send_message")), r => r != null);
            Assert.NotNull(request);
            return JsonNode.Parse((JsonNode.Parse(request.Substring(request.IndexOf('{')))["messages"][0] as JsonObject)["payload"].ToString()) as JsonObject;
        }

        [Fact]
        public async Task A_message_that_does_not_decode_is_kept_as_a_decode_failure_and_a_rejected_send_is_dropped()
        {
            using var rejecting = new TestServer(200, "{\"status\":1,\"data\":[{\"status\":702}]}");
            var (dropped, payload) = await SendImage(rejecting, "friend_c");
            Assert.Null(dropped);
            string sender = DataManager.GetInstance().GetAccount();

            DBManager db = SignIn("rcv", rejecting);
            // cut short of a whole AES block, it never decrypts (a wrong key alone passes the padding check about once in 256)
            payload[MessageKeyConstant.HASH_CONTENT] = payload[MessageKeyConstant.HASH_CONTENT].ToString()[..20];
            Message got = await Receive(db, sender, payload);

            Assert.Equal((int)DBSchema.MessageType.DB_MESSAGE_TYPE_DECODE_FAIL, got.MsgType);
        }

        [Fact]
        public async Task A_recalled_message_is_deleted_on_the_receivers_side()
        {
            using var server = new TestServer(200, SENT);
            DBManager db = SignIn("snd", server);
            string sender = DataManager.GetInstance().GetAccount();
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_d", "Friend D", 0);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_d").ID;
            long id = db.SaveMessage(room, 0, 11, -1, sender, "{\"message\":\"oops\"}", 1, 0, "", 0, true, 1, 0, 1, "", 0, 7007, 1);

            SendMessageManager.SendMessage("", friend, MqttMessage.MessageType.DELETE, id);
            JsonObject payload = await SentPayload(server);

            db = SignIn("rcv", server);
            long theirRoom = DataManager.GetInstance().GetOrCreateChatRoom(sender).ID;
            long theirs = db.SaveMessage(theirRoom, 0, 1, -1, sender, "{\"message\":\"oops\"}", 1, 0, "", 0, true, 1, 0, 1, "", 0, 7007);
            db.SaveTempMessageDatas(new List<GetMessageData> { new GetMessageData("user/" + DataManager.GetInstance().GetAccount() + "/MessageBox", payload.ToJsonString(), "", 2) });
            MessageHandler.GetInstance().StartMessageHandler();

            Message deleted = await AppState.Eventually(() => db.GetMessageByID(theirs), m => m.MsgType != 0);
            await Handled(db);
            Assert.Equal((int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, deleted.MsgType);
            Assert.Equal("", deleted.Msg);
        }

        // A message of the signed-in sender as CreateJsonMsg writes it (text, as its edit: CreateMsg writes an edit with the same
        // keys, its send tells the open chat, which needs WPF); returns its saved id and the payload
        private static (long id, JsonObject payload) Written(Contact friend, long globalId, string text, MqttMessage.MessageType type)
        {
            long id = DBManager.GetInstance().SaveMessage(DataManager.GetInstance().GetOrCreateChatRoom(friend.AccountName).ID, 0, 11, -1,
                DataManager.GetInstance().GetAccount(), MqttMessage.CreateJsonMessage(text), 1, 0, "", 0, true, 1, 0, 1, "", 0, globalId, 1);
            return (id, JsonNode.Parse(SendMessageManager.CreateJsonMsg(DBManager.GetInstance().GetMessageByID(id), friend, null, (int)type)) as JsonObject);
        }

        private static void Fetched(params JsonObject[] payloads)
        {
            DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            string box = "user/" + DataManager.GetInstance().GetAccount() + "/MessageBox";
            DBManager.GetInstance().SaveTempMessageDatas(payloads.Select((p, i) => new GetMessageData(box, p.ToJsonString(), "", 2 + i)).ToList());
            MessageHandler.GetInstance().StartMessageHandler();
        }

        // The sender's edit of a message the receiver already has replaces its text (the fetch's edit branch, MessageHandler.SaveMessagesAskKeys)
        [Fact]
        public async Task A_received_edit_replaces_the_text_of_the_message_it_edits()
        {
            AppState.SignIn("snd");
            string sender = DataManager.GetInstance().GetAccount();
            JsonObject edit = Written(DataManager.GetInstance().GetOrCreateContact("friend_e", "Friend E", 0), 7017, "fixed", MqttMessage.MessageType.EDIT).payload;
            edit[MessageKeyConstant.GLOBAL_ID] = 7017;

            DBManager db = AppState.SignIn("rcv");
            long theirs = db.SaveMessage(DataManager.GetInstance().GetOrCreateChatRoom(sender).ID, 0, 1, -1, sender, "{\"message\":\"oops\"}", 1, 0, "", 0, true, 1, 0, 1, "", 0, 7017);
            Fetched(edit);

            Message edited = await AppState.Eventually(() => db.GetMessageByID(theirs), m => m.Msg != "oops");
            await Handled(db);
            Assert.Equal("fixed", edited.Msg);
        }

        // A recall fetched with the message it recalls: the message is kept hidden as deleted (MessageHandler.SaveMessagesAskKeys's deleted list)
        [Fact]
        public async Task A_message_recalled_in_the_same_fetch_is_kept_deleted()
        {
            using var server = new TestServer(200, SENT);
            SignIn("snd", server);
            string sender = DataManager.GetInstance().GetAccount();
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_r", "Friend R", 0);
            var (id, message) = Written(friend, 7027, "oops", MqttMessage.MessageType.MSG);
            message[ApiContext.MQTT_HASH_ID] = 7027; // the global id the fetch hands on with it
            SendMessageManager.SendMessage("", friend, MqttMessage.MessageType.DELETE, id);
            JsonObject recall = await SentPayload(server);

            DBManager db = SignIn("rcv", server);
            DataManager.GetInstance().GetOrCreateContact(sender, sender, 0);
            Fetched(message, recall);

            Message got = await AppState.Eventually(() => db.GetMessageByGlobalID(7027), m => m != null);
            await Handled(db);
            Assert.Equal(((int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE, 0), (got.MsgType, got.Show));
        }

        [Fact]
        public void A_received_text_shows_its_text_keeps_its_json_for_sending_and_is_the_first_unread()
        {
            DBManager db = AppState.SignIn("txt");
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_t", "Friend T", 0);
            DataManager.GetInstance().GetOrCreateContact("friend_u", "Friend U", 0);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_t").ID;
            string json = MqttMessage.CreateJsonForwardMessage(MqttMessage.CreateJsonMessage("hi there"), "friend_u");
            db.SaveMessage(room, 0, 1, -1, "friend_t", json, 1, 0, "", 0, true, 1, 1, 1, "", 0, 8008);

            Message got = Assert.Single(db.GetMessages(friend, 0, 20, out bool noneUnread)) as Message;
            Assert.Equal("hi there", got.Msg);
            Assert.Equal(json, got.OriMsg);
            Assert.True(got.Unread);
            Assert.True(got.IsForward);
            Assert.Equal("Friend U", got.ForwardTitle);
        }

        // A post shared into a 1:1 chat, under the keys MomentWindow.CreateSharePostMessage writes and the group's SetSharePostView
        // reads: its bubble shows the post's text, its click opens its note
        [Fact]
        public void A_shared_post_shows_its_text_and_names_its_note()
        {
            DBManager db = AppState.SignIn("post");
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_p", "Friend P", 0);
            db.SaveMessage(DataManager.GetInstance().GetOrCreateChatRoom("friend_p").ID, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_SHARE_POST, 1, -1, "friend_p",
                "{\"noteId\":77,\"sender\":\"friend_p\",\"senderName\":\"Friend P\",\"content\":\"trip photos\",\"fileCount\":0}", 1, 0, "", 0, true, 1, 1, 1, "", 0, 9077);

            Message got = Assert.Single(db.GetMessages(friend, 0, 20, out _)) as Message;
            Assert.Equal((77L, "trip photos"), (got.NoteId, got.SharePostContent));
        }

        // Received media as the chat's templates show them: a voice's and a video's length, a GIF's address
        [Fact]
        public void A_voice_and_a_video_show_their_length_and_a_gif_its_address()
        {
            DBManager db = AppState.SignIn("media");
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_m", "Friend M", 0);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_m").ID;
            db.SaveMessage(room, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE, 1, -1, "friend_m", MqttMessage.CreateLocalVoiceMessage("vk", "", 7000, null, 0), 1, 0, "", 0, true, 1, 1, 1, "", 0, 9101);
            db.SaveMessage(room, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO, 1, -1, "friend_m", MqttMessage.CreateLocalVideoMessage("tk", "", "vk", "", 10, 65000, null, 0, "", ""), 2, 0, "", 0, true, 2, 1, 2, "", 0, 9102);
            db.SaveMessage(room, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_GIF, 1, -1, "friend_m", MqttMessage.CreateJsonGiphy("g1", "https://gif/1.gif", 100, 80), 3, 0, "", 0, true, 3, 1, 3, "", 0, 9103);

            var got = db.GetMessages(friend, 0, 20, out _).OrderBy(m => m.GlobalID).ToList();
            Assert.Equal(("0:07", "1:05", "https://gif/1.gif"), (got[0].VoiceDuration, got[1].VideoDuration, got[2].GifUrl));
        }

        [Fact]
        public void A_reply_finds_the_message_it_quotes()
        {
            DBManager db = AppState.SignIn("quote");
            DataManager.GetInstance().GetOrCreateContact("friend_q", "Friend Q", 0);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_q").ID;
            db.SaveMessage(room, 0, 1, -1, DataManager.GetInstance().GetAccount(),
                MqttMessage.CreateJsonMessage("yes", "friend_q", "lunch at noon?", 9001), 2, 0, "", 0, true, 2, 1, 2, "", 0, 9002);

            Message reply = db.GetMessageByGlobalID(9002);
            Assert.Equal("yes", reply.Msg);
            Assert.Equal(9001, reply.QuoteGlobalId); // its quoted text and title are read from there by SetQuote, which needs WPF
        }

        // a zip holding a.txt ("hello 19"), stored, every byte below 0x80 so that the text-only TestServer serves it unchanged
        private const string ZIP = "504B030414000000000000002128477C065E080000000800000005000000612E74787468656C6C6F203139"
            + "504B0102140014000000000000002128477C065E0800000008000000050000000000000000000000000000000000612E747874"
            + "504B05060000000001000100330000002B0000000000";

        [Fact]
        public async Task A_sent_file_reaches_the_receiver_with_its_server_key_and_zip_password()
        {
            using var server = new TestServer(200, SENT);
            DBManager db = SignIn("snd", server);
            string sender = DataManager.GetInstance().GetAccount();
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_g", "Friend G", 0);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_g").ID;
            // as the chat saves a chosen file (its zip password added) and the upload records its server key
            long id = db.SaveMessage(room, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE, 0, -1, sender,
                MqttMessage.CreateLocalFileMessage("a.txt", "tmpname", "/home/me/a.txt", "file-key", 8, "pw", 0, "", ""), 1, 0, "", 0, true, 1, 0, 1, "");

            SendMessageManager.SendMessage("", friend, MqttMessage.MessageType.FILE, id);
            JsonObject payload = await SentPayload(server);
            // the answer's thread writes the global id last, into the account open then: the receiver signs in after it
            await AppState.Eventually(() => db.GetMessageByID(id).GlobalID, g => g != 0);

            db = SignIn("rcv", server);
            Message got = await Receive(db, sender, payload);
            JsonObject content = CommonUtil.GetJsonObjectFromString(got.OriMsg);
            Assert.Equal((int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE, got.MsgType);
            Assert.Equal("a.txt", got.FileName);
            Assert.Equal("file-key", CommonUtil.GetStringFromJson(content, MessageKeyConstant.FILE_KEY, ""));
            Assert.Equal("pw", CommonUtil.GetStringFromJson(content, MessageKeyConstant.VIDEO_ZIP_PASSWORD, ""));
        }

        [Fact]
        public async Task A_received_file_downloads_with_the_password_its_sender_wrote_and_records_where_it_is()
        {
            using var server = new TestServer(200, System.Text.Encoding.ASCII.GetString(Convert.FromHexString(ZIP)));
            DBManager db = SignIn("dl", server);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_f").ID;
            string json = MqttMessage.CreateLocalFileMessage("a.txt", "", "a.txt", "file-key", 8, "pw", 0, "", "");
            long id = db.SaveMessage(room, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE, 1, -1, "friend_f", json, 1, 0, "", 0, true, 1, 1, 1, "");
            string saveAs = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

            DownloadUtil.GetInstance().Add(db.GetMessageByID(id), FileType.File, "file-key", saveAs);

            string local = await AppState.Eventually(() => CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(db.GetMessageByID(id).OriMsg), Constant.LOCALPATH, ""), p => p != "");
            Assert.Contains(server.Requests, r => r.StartsWith("GET /file/temp/file-key"));
            Assert.Equal(saveAs, local);
            Assert.Equal("hello 19", File.ReadAllText(saveAs));
        }

        // The search calendar marks the days of the shown month on which the room has messages, reading each day from the 7th
        // character of what GetChatDatesByChatroomId hands it (MainChat.SearchKeysAndHotkeys)
        [Fact]
        public void The_search_calendar_reads_the_days_a_room_has_messages()
        {
            DBManager db = AppState.SignIn("days");
            DataManager.GetInstance().GetOrCreateContact("friend_d", "Friend D", 0);
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_d").ID;
            long day = new DateTimeOffset(new DateTime(2026, 3, 14, 12, 0, 0)).ToUnixTimeMilliseconds();
            db.SaveMessage(room, 0, 1, -1, "friend_d", "{\"message\":\"hi\"}", day, 0, "", 0, true, day, 1, day, "", 0, 9301);

            string found = Assert.Single(db.GetChatDatesByChatroomId(false, room, new DateTime(2026, 3, 1)));
            Assert.Equal(14, int.Parse(found.Substring(6)));
        }

        // A pin read back shows its text (the pinned rows and PinTitle show Msg) and keeps its JSON, whose global id its click reads
        [Fact]
        public void A_pin_shows_its_text_and_keeps_the_pinned_global_id()
        {
            DBManager db = AppState.SignIn("pin");
            Contact friend = DataManager.GetInstance().GetOrCreateContact("friend_n", "Friend N", 0);
            db.SaveMessage(DataManager.GetInstance().GetOrCreateChatRoom("friend_n").ID, (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN, 1, -1, "friend_n",
                MqttMessage.CreatePinJsonMessage("lunch at noon?", 42), 1, 0, "", 0, true, 1, 1, 1, "", 0, 9201);

            BaseMessage pin = Assert.Single(db.GetPinMessages(friend));
            Assert.Equal("lunch at noon?", pin.Msg);
            Assert.Equal(42L, CommonUtil.GetLongFromJson(CommonUtil.GetJsonObjectFromString(pin.OriMsg), Constants.MESSAGE_KEY_GLOBAL_ID, -1));
        }

        // A pinned message whose content is JSON with a text (an image with a caption) keeps the pinned message's global id,
        // which the pin's click (GetPinGlobalId) reads to scroll to it
        [Fact]
        public void PinOfJsonContentCarriesGlobalId()
        {
            string pin = MqttMessage.CreatePinJsonMessage("{\"url\":\"k\",\"message\":\"look\"}", 42);
            JsonObject content = JsonNode.Parse(pin) as JsonObject;
            Assert.Equal(42L, CommonUtil.GetLongFromJson(content, Constants.MESSAGE_KEY_GLOBAL_ID, -1));
            Assert.Equal("look", CommonUtil.GetStringFromJson(content, MessageKeyConstant.MESSAGE));
        }

        // A reaction kept as its delivery and the broker keep it (SaveFeedbackMessage): the message read back, as the chat shows it
        // after the change, has it in its reaction bar (FeedbackList, which SetFeedbackView fills from the kept record);
        // changed, only the new one, beside another member's; withdrawn (SetFeedbackDialog sends the same one again as 4), only the other member's
        [Fact]
        public void A_reaction_shows_in_the_reaction_bar_of_the_message_read_back()
        {
            DBManager db = AppState.SignIn("react");
            long room = DataManager.GetInstance().GetOrCreateChatRoom("friend_x").ID;
            db.SaveMessage(room, 0, 1, -1, "friend_x", "{\"message\":\"hi\"}", 1, 0, "", 0, true, 1, 1, 1, "", 0, 7107);
            IEnumerable<(int, int)> React(int value, long time, string owner = null)
            {
                long sent = db.SaveMessage(room, 0, 1, -1, owner ?? DataManager.GetInstance().GetAccount(), MqttMessage.CreateLocalFeedbackMessage(7107, 1, value, ""),
                    time, 0, "", 0, false, time, time, time, "", 0, 7106 + time);
                db.SaveFeedbackMessage(new FeedbackMessage(db.GetMessageByID(sent)), db.GetMessageByGlobalID(7107));
                return db.GetMessageByGlobalID(7107).FeedbackList.Select(shown => (shown.Value, shown.FeedbackCount));
            }

            Assert.Equal((2, 1), Assert.Single(React(2, 2)));
            React(3, 5, "friend_x");
            Assert.Equal((3, 2), Assert.Single(React(3, 3)));
            Assert.Equal((3, 1), Assert.Single(React(4, 4)));
        }
    }
}
