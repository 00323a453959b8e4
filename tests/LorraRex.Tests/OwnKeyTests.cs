/*
 * Covers the account's RSA pair: whether it is fetched from the server or made new and handed to
 * it, a bot message that arrives while there is no public key, and keeping the private key the
 * server returns out of the log. SetUp points the client at a TestServer, signs in if asked, then
 * waits for DataManager.SetUpOwnKey to report done. The first test reads the server's recorded
 * requests to check their order and bodies. The log test hangs a log4net MemoryAppender on the
 * root logger for its run and removes it in finally.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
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
    // The account's own RSA pair, set up as MainWindow does before the session starts
    public class OwnKeyTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        /// <summary>
        /// Without signIn, the second call runs SetUpOwnKey again on the account that is already
        /// signed in and keyed. WaitAsync throws TimeoutException if the callback has not come
        /// within 30 seconds, which fails the test instead of hanging it.
        /// </summary>
        private static async Task SetUp(TestServer server, bool signIn = true)
        {
            Settings.Default.Domain = server.Address;
            if (signIn)
            {
                AppState.SignIn("key");
                DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            }
            var done = new TaskCompletionSource();
            DataManager.GetInstance().SetUpOwnKey(() => done.TrySetResult());
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task A_new_account_hands_a_new_pair_to_the_server_and_a_known_one_gets_its_key_back()
        {
            // This reply has no key field, so the account is taken as new and a pair is made here.
            using (var server = new TestServer(200, "{\"status\":1,\"message\":\"ok\",\"code\":1}"))
            {
                await SetUp(server);

                string[] sent = server.Requests.ToArray();
                // Expected order: ask for a stored private key, hand over the new private key,
                // then set the public key.
                Assert.Equal(3, sent.Length);
                Assert.StartsWith("POST /api/accounts/get_private_key ", sent[0]);
                // The form value starts right after the five characters of "&key=" and is
                // URL-decoded before use.
                string shuffled = Uri.UnescapeDataString(sent[1].Substring(sent[1].IndexOf("&key=") + 5));
                // The private key that is handed over is 2048 characters long after decoding.
                Assert.Equal(2048, shuffled.Length);
                // Un-shuffling the sent value gives a string that ends with the private key stored
                // here.
                Assert.EndsWith(DataManager.GetInstance().GetPrivateKey(), SecureUtil.ShuffleRSAPrivateKey(shuffled));
                Assert.Contains("/set_public_key ", sent[2]);
                // The set_public_key body is the JSON object from its first brace on, and its key
                // field must equal the stored public key.
                Assert.Equal(DataManager.GetInstance().GetSetting(SettingKeys.PublicKey), JsonNode.Parse(sent[2].Substring(sent[2].IndexOf('{')))["key"].ToString());
                // a chat key encrypted for this account opens with its private key
                using RSA privateKey = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey());
                using RSACryptoServiceProvider publicKey = SecureUtil.DecodeRSAPublicKey(DataManager.GetInstance().GetSetting(SettingKeys.PublicKey));
                // Round trip: an AES key string encrypted with the public half must come back
                // unchanged through the private half.
                Assert.Equal("chat-key", SecureUtil.DecodeAESKey(SecureUtil.EncodeAESKey("chat-key", publicKey), privateKey));
            }

            using RSA rsa = RSA.Create(2048);
            // A known account: the server holds this key, sent in shuffled form at 233.
            string key = Convert.ToBase64String(rsa.ExportRSAPrivateKey());
            using (var server = new TestServer(200, "{\"status\":1,\"key\":\"" + SecureUtil.ShuffleRSAPrivateKey(key) + "\",\"key_id\":0,\"type\":4,\"key_ver\":1}"))
            {
                await SetUp(server);
                await SetUp(server, false);

                // Both runs together sent a single request, so the second run asked nothing and
                // reused the key it already had.
                Assert.StartsWith("POST /api/accounts/get_private_key ", Assert.Single(server.Requests));
                Assert.Equal(key, DataManager.GetInstance().GetPrivateKey());
                // The public key is expected in SubjectPublicKeyInfo form, base64-encoded.
                Assert.Equal(Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), DataManager.GetInstance().GetSetting(SettingKeys.PublicKey));
            }
        }

        // A bot's message whose chat key is not here, fetched while the account has no public key to ask for it with
        // (MessageHandler.DoGetBotChatKey), is kept as one that did not decode, and the fetch goes on
        [Fact]
        public async Task A_bot_message_fetched_without_an_own_public_key_is_still_kept()
        {
            DBManager db = AppState.SignIn("bot");
            DataManager.GetInstance().SetSetting(SettingKeys.Token, "tok");
            // The contact and its room exist before the fetch, so the message has a room to land
            // in.
            long room = DataManager.GetInstance().GetOrCreateChatRoom(DataManager.GetInstance().GetOrCreateContact("bot_b", "Bot B", 48).AccountName).ID;
            // BOT_AES with hash id 3, and no chat key or public key has been set in this signed-in
            // state.
            var message = new JsonObject
            {
                [MessageKeyConstant.ACCOUNT] = "bot_b",
                [MessageKeyConstant.TYPE] = (int)MqttMessage.MessageType.MSG,
                [MessageKeyConstant.HASH_TYPE] = (int)MqttMessage.HashType.BOT_AES,
                [MessageKeyConstant.HASH_ID] = 3,
                [MessageKeyConstant.HASH_CONTENT] = "sealed",
            };
            db.SaveTempMessageDatas(new List<GetMessageData> { new GetMessageData("user/" + DataManager.GetInstance().GetAccount() + "/MessageBox", message.ToJsonString(), "", 1700000000500) });
            try
            {
                MessageHandler.GetInstance().StartMessageHandler();

                // The message still becomes the room's last message even though it was not
                // decoded.
                Assert.NotNull(await AppState.Eventually(() => db.GetLastMessage(room), m => m != null));
                // The queue empties, which shows the fetch went on past this message.
                Assert.Equal(0, await AppState.Eventually(() => db.GetTempMessagesCount(), n => n == 0));
            }
            finally
            {
                // In finally, so the handler thread is stopped even when an assert fails.
                MessageHandler.StopThread();
            }
        }

        [Fact]
        public async Task The_private_key_the_server_gives_back_is_not_written_to_the_log()
        {
            var log = new log4net.Appender.MemoryAppender();
            // Appenders on the root logger get events from loggers that pass them up to the root,
            // and AccountManager's logger is one of them.
            var root = ((log4net.Repository.Hierarchy.Hierarchy)LogUtil.GetInstance().GetLogger(typeof(OwnKeyTests)).Logger.Repository).Root;
            root.AddAppender(log);
            try
            {
                using var server = new TestServer(200, "{\"status\":1,\"key\":\"MIIsaved-key\",\"key_id\":0,\"type\":4,\"key_ver\":1}");
                Settings.Default.Domain = server.Address;
                var result = new TaskCompletionSource<object>();
                // Success and error both complete the same source, and IsType<KeyData> below fails
                // if the error path was taken.
                AccountManager.GetInstance().GetPrivateKey(data => result.TrySetResult(data), error => result.TrySetResult(error), "a@b.test", "tok");

                Assert.Equal("MIIsaved-key", Assert.IsType<KeyData>(await result.Task.WaitAsync(TimeSpan.FromSeconds(30))).key);
                // Each AccountManager log line is run through ConstantUtil.DesCryp first, and none
                // of them may contain the key.
                Assert.DoesNotContain(log.GetEvents(), e => e.LoggerName == typeof(AccountManager).FullName && ConstantUtil.DesCryp(e.RenderedMessage).Contains("MIIsaved-key"));
            }
            finally
            {
                // Taken off again so the appender does not keep collecting events after this test.
                root.RemoveAppender(log);
            }
        }
    }
}
