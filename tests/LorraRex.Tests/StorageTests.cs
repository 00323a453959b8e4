using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.Views;
using Xunit;

namespace LorraRex.Tests
{
    public class StorageTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public void A_safe_box_note_is_saved_kept_in_step_with_its_upload_and_deleted()
        {
            DBManager db = AppState.SignIn("box");
            long time = 1700000000000;

            // as KeepManager.SaveToSafeBox saves a new note (no keep id yet), then UploadSafeBoxMessage marks it uploaded
            SafeBoxMessage note = db.SaveSafeBoxMessage(-1, time, 0, "{\"Body\":\"pin 1234\"}", time, 1, "", time);
            Assert.NotNull(note);
            Assert.Equal((-1L, 0, "{\"Body\":\"pin 1234\"}", 1), (note.KeepId, note.MessageType, note.Msg, note.DownLoadStatus));
            db.UpdateSafeBoxMessage(note.ID, 55, "obj-1", time + 1);
            db.UpdateSafeBoxStatusById(note.ID, 100);

            SafeBoxMessage stored = db.GetSafeBoxMessageById(note.ID);
            Assert.Equal((55L, "obj-1", 100), (stored.KeepId, stored.ObjectId, stored.DownLoadStatus));
            Assert.NotEqual(note.ID, db.SaveSafeBoxMessage(-1, time, 0, "{\"Body\":\"second\"}", time, 1, "", time).ID);

            db.DeleteSafeBoxMessageById(note.ID);
            Assert.Null(db.GetSafeBoxMessageById(note.ID));
        }

        [Fact]
        public void A_kept_note_is_found_by_its_keep_and_object_id_and_while_it_waits_to_upload()
        {
            DBManager db = AppState.SignIn("boxq");
            long time = 1700000000000;

            // KeepManager.SaveToSafeBox: a new note has no object id yet, CheckUploadSafeboxMessages uploads it
            SafeBoxMessage note = db.SaveSafeBoxMessage(-1, time, 0, "{\"Body\":\"pin\"}", time, 1, null, time);
            Assert.Equal(note.ID, Assert.Single(db.GetUnSyncSafeBoxMessagesByObjectId()).ID);

            // HandleKeepData finds an uploaded note by its object id (then gives it its keep id), later by its keep id
            db.UpdateSafeBoxMessage(note.ID, 55, "obj-1", time + 1);
            Assert.Equal(("{\"Body\":\"pin\"}", 55L), (db.GetSafeBoxMessagesByObjectId("obj-1").Msg, db.GetSafeBoxMessagesByObjectId("obj-1").KeepId));
            Assert.Equal("obj-1", db.GetSafeBoxMessagesByKeepId(55).ObjectId);
            Assert.Equal(note.ID, Assert.Single(db.GetSafeBoxMessagesUnfinished()).ID);
        }

        private static Task<int> Uploads(TestServer server, int count) =>
            AppState.Eventually(() => server.Requests.Count(r => r.Contains("/api/keep/")), n => n >= count);

        // Signs in against the server with a safe box key and a chat with a friend, where a chat's "save to safe box" starts
        private static (DBManager db, long room) SafeBoxChat(TestServer server, string prefix)
        {
            Settings.Default.Domain = server.Address;
            DBManager db = AppState.SignIn(prefix);
            db.SaveSafeBoxKey(55, SecureUtil.CreateAesKey());
            return (db, db.CreateNewChatRoom(db.AddContact("friend_" + prefix, "Friend", 48, "").ID, 0));
        }

        [Fact]
        public async Task A_photo_or_voice_saved_from_a_chat_is_checked_under_its_key_and_sent_from_its_file()
        {
            using var server = new TestServer(200, "{\"ResultCode\":0}");
            var (db, room) = SafeBoxChat(server, "boxf");
            string photo = Path.GetTempFileName(), voice = Path.GetTempFileName();
            File.WriteAllText(photo, "photo");
            File.WriteAllText(voice, "voice");
            var notes = new List<SafeBoxMessage>();
            WeakReferenceMessenger.Default.Register<SafeBoxAction>(notes, (r, m) => notes.Add((SafeBoxMessage)m.Param));

            // the chat's "save to safe box" (AddMenuToSaveBox) on a photo and a voice message, kept as MqttMessage writes them
            long time = 1700000000000;
            foreach (var (type, json) in new[] { (MsgType.Image, "{\"url\":\"img-key\",\"path\":" + System.Text.Json.JsonSerializer.Serialize(photo) + "}"),
                (MsgType.Voice, "{\"url\":\"voice-key\",\"path\":" + System.Text.Json.JsonSerializer.Serialize(voice) + ",\"duration\":3}") })
            {
                long id = db.SaveMessage(room, type, 11, -1, "me", json, time, 0, "", 0, true, time, time, time, "", 0, 9400 + type);
                KeepManager.GetInstance().SaveToSafeBox(db.GetMessageByID(id), null);
            }

            // the file server no longer has the files (ResultCode 0): each note is sent from its own file, not deleted
            int uploads = await Uploads(server, 2);
            WeakReferenceMessenger.Default.UnregisterAll(notes);
            Assert.Contains(server.Requests, r => r.Contains("/file_time_check/img-key"));
            Assert.Equal(2, uploads);
            Assert.Equal(2, notes.Count);
            Assert.All(notes, n => Assert.NotNull(db.GetSafeBoxMessageById(n.ID)));
            File.Delete(photo);
            File.Delete(voice);
        }

        [Fact]
        public async Task A_note_whose_first_upload_failed_is_sent_again()
        {
            using var server = new TestServer(500, "");
            var (db, room) = SafeBoxChat(server, "boxr");
            long time = 1700000000000;
            long id = db.SaveMessage(room, MsgType.Text, 11, -1, "me", "{\"message\":\"pin 1234\"}", time, 0, "", 0, true, time, time, time, "", 0, 9501);

            // the Me window's summary saves a sticker too: kept, not uploaded, and passed over when the others are sent again
            long sticker = db.SaveMessage(room, 33, 11, -1, "me", "{\"productId\":\"1\",\"stickerId\":\"2\"}", time, 0, "", 0, true, time, time, time, "", 0, 9502);
            KeepManager.GetInstance().SaveToSafeBox(db.GetMessageByID(sticker), null);

            // the chat's "save to safe box" on a text message; the server fails the upload
            KeepManager.GetInstance().SaveToSafeBox(db.GetMessageByID(id), null);
            Assert.Equal(1, await Uploads(server, 1));

            // GetKeepList's CheckUploadSafeboxMessages finds the note without an object id and sends it again
            KeepManager.GetInstance().CheckUploadSafeboxMessages();
            Assert.Equal(2, await Uploads(server, 2));
        }

        // The safe box sync (GetKeepList) asks a server on which no safe box is set up yet (no KeepId): the box is turned off. Set
        // up later (GetKeepBackupKey finds the key kept here and turns the box on), the sync asks for the keep list again
        [Fact]
        public async Task The_keep_list_is_asked_for_again_once_the_safe_box_is_set_up_after_a_server_without_one()
        {
            using var empty = new TestServer(200, "{\"ResultCode\":1}");
            using var setUp = new TestServer(200, "{\"ResultCode\":1,\"KeepId\":55,\"Commands\":[]}");
            SafeBoxChat(empty, "boxs");
            LorraRex.Data.DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            KeepManager keep = KeepManager.GetInstance();
            keep.Reset();
            (keep.HasInit, keep.BackupOn) = (true, 1);
            keep.StartKeepHandler();
            Assert.Equal(2, await AppState.Eventually(() => keep.BackupOn, b => b == 2));

            Settings.Default.Domain = setUp.Address;
            keep.GetKeepBackupKey();
            int asked = await AppState.Eventually(() => setUp.Requests.Count(r => r.Contains("/get_keep_list_after_keepid/")), n => n > 0);
            keep.Reset();
            Assert.Equal(1, asked);
        }

        [Fact]
        public void Notes_deleted_on_another_device_are_deleted_here_one_or_several()
        {
            DBManager db = AppState.SignIn("boxd");
            long time = 1700000000000;
            SafeBoxMessage[] notes = { db.SaveSafeBoxMessage(1, time, 0, "a", time, 100, "obj-1", time),
                db.SaveSafeBoxMessage(2, time, 0, "b", time, 100, "obj-2", time), db.SaveSafeBoxMessage(3, time, 0, "c", time, 100, "obj-3", time) };

            // KeepManager.HandleKeepData, keep command 70, hands on the object ids
            db.DeleteSafeBoxMessageByObjectId(new System.Text.Json.Nodes.JsonArray("obj-1"));
            Assert.Null(db.GetSafeBoxMessageById(notes[0].ID));
            db.DeleteSafeBoxMessageByObjectId(new System.Text.Json.Nodes.JsonArray("obj-2", "obj-3"));
            Assert.Null(db.GetSafeBoxMessageById(notes[1].ID));
            Assert.Null(db.GetSafeBoxMessageById(notes[2].ID));
        }

        [Fact]
        public void Notes_are_listed_by_type_and_the_newer_ones_deleted()
        {
            DBManager db = AppState.SignIn("boxt");
            long time = 1700000000000;
            SafeBoxMessage text = db.SaveSafeBoxMessage(1, time, 0, "a", time, 100, "obj-1", time);
            SafeBoxMessage image = db.SaveSafeBoxMessage(2, time + 1, 1, "b", time + 1, 1, "obj-2", time + 1);

            Assert.Equal(image.ID, Assert.Single(db.GetSafeBoxMessagesByType(10, 1)).ID);
            Assert.Equal(new[] { image.ID, text.ID }, db.GetSafeBoxMessagesByTwoTypes(10, 0, 1).Select(n => n.ID));
            db.DeleteSafeBoxMessageBeforeLastCreateTime(time);
            Assert.Null(db.GetSafeBoxMessageById(image.ID));
            Assert.NotNull(db.GetSafeBoxMessageById(text.ID));
        }

        [Fact]
        public void The_message_a_reminder_is_set_on_is_found_by_its_global_id()
        {
            DBManager db = AppState.SignIn("rmd");
            Contact friend = db.AddContact("friend_a", "Friend A", 42, "");
            long room = db.CreateNewChatRoom(friend.ID, 0);
            long time = 1700000000000;
            db.SaveMessage(room, 0, 1, 0, "friend_a", "{\"text\":\"call mom\"}", time, 0, "", 0, true, time, time, time, "uuid", 0, 9001);

            // RemindWindow keeps it when the server takes the reminder; MessageHandler reads it when the reminder comes back
            db.SaveReminderMsg(9001);

            Assert.Equal(new[] { "{\"text\":\"call mom\"}", "friend_a", room.ToString(), "0" }, db.GetReminderMsg(9001));
            Assert.Null(db.GetReminderMsg(9002));
        }

        [Fact]
        public void A_new_contact_flag_is_kept_and_reset_for_the_contact_list()
        {
            DBManager db = AppState.SignIn("new");
            db.AddContact("friend_a", "Friend A", 42, "");
            db.AddContact("friend_b", "Friend B", 43, "");

            // as the profile handler marks a new friend; the contact list reads it back after a restart
            db.UpdateNewContact("friend_a", true);
            DBManager.CloseDB();
            db = DBManager.GetInstance();
            Assert.True(db.GetContactByAccountName("friend_a").NewFriend);
            Assert.False(db.GetContactByAccountName("friend_b").NewFriend);

            // the main menu's contact tab clears them all
            db.ResetNewFriend();
            Assert.False(db.GetContactByAccountName("friend_a").NewFriend);
        }

        [Fact]
        public void A_deleted_chat_stays_out_of_the_chat_list_until_a_new_message_comes()
        {
            DBManager db = AppState.SignIn("del");
            Contact friend = db.AddContact("friend_d", "Friend D", 45, "");
            long room = db.CreateNewChatRoom(friend.ID, 0);
            long time = 1700000000000;
            db.SaveMessage(room, 0, 1, 0, "friend_d", "{\"message\":\"hi\"}", time, 0, "", 0, true, time, time, time, "", 0, 9201);
            Assert.Single(db.GetCompoundChatRoom(0));

            // the main menu's "delete chat" (MainMenuViewModel.DeleteChats), then the chat list read again after a restart
            db.UpdateChatroomShow(friend.ID, false);
            DBManager.CloseDB();
            db = DBManager.GetInstance();
            Assert.Empty(db.GetCompoundChatRoom(0));

            // a message that comes later brings the room back
            long later = LorraRex.Util.TimeUtil.GetCurrentMilliseconds() + 1000;
            db.SaveMessage(room, 0, 1, 0, "friend_d", "{\"message\":\"back\"}", later, 0, "", 0, true, later, later, later, "", 0, 9202);
            Assert.Equal(room, Assert.Single(db.GetCompoundChatRoom(0)).ChatRoom.ID);
        }

        [Fact]
        public void A_contacts_mute_favourite_name_photo_and_message_lifetime_are_kept()
        {
            DBManager db = AppState.SignIn("cset");
            Contact friend = db.AddContact("friend_e", "Friend E", 46, "");

            // the main menu (notifications, favourite), EditContactName, a new profile photo, ChatRoomSetting's message lifetime
            db.UpdateContactMute("friend_e", true);
            db.UpdateContactFavorite("friend_e", true);
            db.UpdateEditDisplayName(friend, "Eddie");
            db.UpdatePhotoKey(friend, "photo-1");
            Assert.True(db.SetContactMsgDeleteTime(friend.ID, 60000));
            // the profile handler: user id, deleted account, a new public key, the key messages are encoded with, post-quantum versions
            db.UpdateUserId("friend_e", 99);
            db.UpdateContactIsDelete(friend, 1);
            Assert.Equal(1, db.UpdatePKeyCreateDate(friend.ID, 1700000000123));
            db.UpdateContactEncodeHashID(friend.ID, 17);
            db.UpdateContactPQVersion(friend.ID, 2);
            db.UpdateContactPQKeyVersion(friend.ID, 3);
            DBManager.CloseDB();

            Contact kept = DBManager.GetInstance().GetContactByAccountName("friend_e");
            Assert.Equal((true, true, "Eddie", "photo-1", 60000L), (kept.Mute, kept.Favorite, kept.EditDisplayName, kept.PhotoKey, kept.MsgDeleteSec));
            Assert.Equal((99L, true, 1700000000123L, 17L, 2L, 3L), (kept.UserId, kept.IsDelete, kept.DefaultKeyCreateDate, kept.EncodeHashID, kept.PQVersion, kept.PQKeyVersion));
        }

        [Fact]
        public void The_safe_box_group_and_post_quantum_keys_are_read_back_as_they_were_saved()
        {
            DBManager db = AppState.SignIn("keys");

            // KeepManager keeps the safe box's key, then reads it to open the notes
            db.SaveSafeBoxKey(55, "box-key");
            Assert.Equal(("box-key", 55L), (db.GetSafeBoxKey().Key, db.GetSafeBoxKey().HashID));

            // DataManager keeps a group's key and finds it by group, type and id
            Assert.Equal("group-key", db.SaveGroupKey(5001, 1, 7, "group-key").Key);
            Assert.Equal("group-key", db.GetGroupKey(5001, 1, 7).Key);
            Assert.Null(db.GetGroupKey(5001, 1, 8));

            // SendMessageManager keeps the post-quantum key of a key version
            db.SavePQKey("friend_g", 3, "kem", "ecdh", 1, 2);
            Assert.Equal(("kem", "ecdh", 1L, 2L), (db.GetContactPQKey("friend_g", 3).KemSecret, db.GetContactPQKey("friend_g", 3).EcdhSecret,
                db.GetContactPQKey("friend_g", 3).SelfVersion, db.GetContactPQKey("friend_g", 3).ContactVersion));
        }

        [Fact]
        public void An_edited_message_and_a_call_brought_up_to_date_are_kept_on_the_message()
        {
            DBManager db = AppState.SignIn("edit");
            long room = db.CreateNewChatRoom(db.AddContact("friend_f", "Friend F", 47, "").ID, 0);
            long time = 1700000000000;
            long id = db.SaveMessage(room, 0, 1, 0, "friend_f", "{\"message\":\"hi\"}", time, 0, "", 0, true, time, time, time, "", 0, 9301);

            // an edit from the sender (MessageHandler), and the duplicate check by the global id
            db.EditMessage(id, 1, 11, "{\"message\":\"hi, edited\"}", time + 5);
            Message edited = db.GetMessageByID(id);
            Assert.Equal(("{\"message\":\"hi, edited\"}", 11, time + 5), (edited.OriMsg, edited.Status, edited.ServerTime));
            Assert.Equal(room, db.CheckMessageDuplicateByGlobalId(9301));

            // a call record kept under its call key, then its duration, state and global id (MessageHandler.SaveCallMessage)
            long call = db.SaveMessage(room, LorraRex.Util.ConstantUtil.MQTT_MSG_TYPE_CALL, 1, -1, "friend_f", "0", time, 0, "call-key", 0, true, time, time, time, "uuid");
            Assert.Equal(call, db.GetCallMessage("call-key").ID);
            db.UpdateCallMessage(call, 42, 2, time + 9, 9302, "uuid-2");
            Message updated = db.GetMessageByID(call);
            Assert.Equal(("42", 2, 9302L), (updated.OriMsg, updated.Status, updated.GlobalID));
        }
    }
}
