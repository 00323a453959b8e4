/*
 * Account-level message requests: checking for new messages, fetching messages and bot details,
 * reading and setting read state, plus building the shared request headers. Most request methods
 * follow the same path. They build a URL from ServerConstant.GetApiDomain() and a URL constant,
 * then Base64-encode the token. If the WebSocket client is connected, they try to proxy the
 * request through it and stop there if it is accepted. Otherwise they fall back to an HTTP call
 * through NetUtil, whose callback parses the response into a JsonObject for onSuccess or routes
 * any error to onFail. Each HTTP request gets a fresh header collection from GetHeaders.
 */
using CommunityToolkit.Mvvm.Messaging.__Internals;
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Media;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// Asks the server whether messages exist after sequence_id. The forceAPI parameter is not
        /// read here, so the WebSocket path is still tried first when connected.
        /// </summary>
        public void HaveNewMessage(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long sequence_id, string user_name, string token, bool forceAPI = false)
        {
            // The URL is the API domain, the endpoint constant, a decrypted query fragment,
            // user_name, a second fragment, then the sequence number in decimal, so sequence_id 42
            // ends the URL with "42".
            string url = ServerConstant.GetApiDomain()
                + AccountManager.URL_HAVE_NEW_MESSAGE + StringDecryptor.Decrypt("䊁裨攎ꬲㇴ仍އ㣹阷녭擐瘄ꡱ⒮㇙璥浼爫䬷⤾סּ⩎", "", 1, 1) + user_name + StringDecryptor.Decrypt("⾊㏌秞䭶熦洓뤞䞼砽꛿럧폩ᯌ覢鯲ska韵䈱➶폹錵궭풞oꙣꙫ", "", 2, 13) +  sequence_id.ToString();
            
            // The same Base64 form of the token is used by both the WebSocket proxy headers and
            // the HTTP fallback.
            var encodedToken = SecureUtil.EncodeBase64(token);

            // Proxying is attempted only while the socket reports a connection. A disconnected
            // socket goes straight to the HTTP path below.
            if (WebSocketClient.GetInstance().IsConnect()) {
                var jsonHeaders = GetJsonHeaders(user_name, encodedToken);

                // SendProxyData takes ownership of the callbacks when it returns true, so
                // returning here keeps the request from also going out over HTTP. A false result
                // falls through to the HTTP fallback.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail,
                    StringDecryptor.Decrypt("䊁裨攎ꬲㇴ仍އ㣹", "", 1, 3), jsonHeaders, url)) {
                    return;
                }
            }

            // Handles the HTTP result. A null error means the body arrived and is parsed here; a
            // non-null error is passed to onFail unchanged.
            Action<Exception, string> callback = (Exception err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忹雇⒐聤樷搕妹뱟시᭡貭㫠ߩ㾕朽䴑쯬석㏤覸𬿾읩뤕", "", 3, 19) + url);
                        // If the body parses to a JSON array or value rather than an object, the
                        // as-cast hands onSuccess a null. Exceptions thrown inside onSuccess
                        // itself are also caught below and reported through onFail.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception exception)
                    {
                        // Only the stack trace is logged. The exception object itself goes to the
                        // caller.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), exception.StackTrace);
                        onFail?.Invoke(exception);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忹雇⒗而逳囻滤ḼᲮĖ䐄倆냤ꉩ◽䶹⯉詥蟗獒䎚俬ꍞ➌", "", 3, 21) + url);
                    onFail?.Invoke(err);
                }
            };
            
            // GetHeaders is called with an empty name, so only the base header set is sent, with
            // the encoded token passed separately.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodedToken, false, callback);
        }

        /// <summary>
        /// Fetches a page of messages for a topic starting from sequence_id, up to limit entries,
        /// relative to serverTime.
        /// </summary>
        public void GetMessage(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string topic, long sequence_id, int limit, long serverTime, string user_name, string token)
        {
            // The arguments fill the format placeholders 0 to 3 in the order user_name,
            // sequence_id, limit, serverTime, so the constant's placeholders must follow that
            // order.
            string url = ServerConstant.GetApiDomain() + string.Format(AccountManager.URL_GET_MESSAGE, user_name, sequence_id, limit, serverTime);
            var encodedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect()) {
                var jsonHeaders = GetJsonHeaders(user_name, encodedToken);
                // The topic is added after GetJsonHeaders returns, so it travels with the proxied
                // request alongside the user and token headers.
                jsonHeaders.Add(StringDecryptor.Decrypt("䊁裨", "", 1, 5), topic);

                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail,
                    StringDecryptor.Decrypt("䊁裨攎ꬲㇴ仍އ㣹", "", 1, 3), jsonHeaders, url)) {
                    return;
                }
            }


            Action<Exception, string> callback = (Exception err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忹雇⒑\\而螞氝Џᷕꖜ㿇䦱₇゙ع", "", 2, 15) + url);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), exception.StackTrace);
                        onFail?.Invoke(exception);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忹雇⒗游螔氙Ѿ", "", 3, 17) + url);
                    onFail?.Invoke(err);
                }
            };
            // The HTTP path needs the topic header too; the proxy headers above are not reused
            // because that branch returns or builds its own collection.
            var headers = GetHeaders("");
            headers.Add(StringDecryptor.Decrypt("䊁裨", "", 1, 5), topic);

            NetUtil.GetInstance().GetJsonAsync(headers, url, encodedToken, false,callback);
        }

        /// <summary>
        /// Looks up a bot by numeric account id over HTTP only, with no WebSocket attempt.
        /// </summary>
        public void GetBotInfoById(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, long botAccountId)
        {
            // The format placeholders take user_name first and botAccountId second.
            string url = ServerConstant.GetApiDomain() + string.Format(AccountManager.URL_GET_BOT_INFO_BY_ID, user_name, botAccountId);

            Action<Exception, string> callback = (Exception err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忷靁ⓤಙ效㊂\uF5C5\uF19D⼒좔嬦폏硜搰즎\uF6C6窳銔粦متて㊈⩕멖ꏪꎣ᯻", "", 3, 19) + url);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), exception.StackTrace);
                        onFail?.Invoke(exception);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忷靁ⓞಛ效㊂\uF5C5\uF19D⼒욮쀙뿫ꍤ\u231Aၳ웿ꌡ訿咕༉죊힝狣蛲", "", 3, 21) + url);
                    onFail?.Invoke(err);
                }
            };

            // The token is encoded inline here because, with no proxy branch, it is needed in only
            // this one place.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, callback);
        }

        /// <summary>
        /// Looks up a bot by account name over HTTP only.
        /// </summary>
        public void GetBotInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, string botAccountName)
        {
            // The first character of botAccountName is dropped before it goes into the URL, so
            // "xbot" becomes "bot". An empty string throws ArgumentOutOfRangeException before any
            // request is made.
            string botName = botAccountName.Substring(1);
            string url = ServerConstant.GetApiDomain() + string.Format(AccountManager.URL_GET_BOT_INFO, user_name, botName);
            

            
            Action<Exception, string> callback = (Exception err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忷靁ⓚ಍效㊂\uF5C5\uF19D⼒콞轿", "", 2, 15) + url);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), exception.StackTrace);
                        onFail?.Invoke(exception);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忷靁ⓜಔ效㊂\uF5C5\uF19D⼒챡", "", 3, 17) + url);
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, callback);
        }

        /// <summary>
        /// Requests the chat key for a bot at a given key version, sending the caller's public key
        /// in a header. Like the other bot calls, it uses HTTP only.
        /// </summary>
        public void GetBotChatKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,  string user_name, string token, long botAccountId, long keyVer, string pubKeyStr)
        {
            // The placeholders are filled in the order user_name, botAccountId, keyVer.
            string url = ServerConstant.GetApiDomain() + string.Format(AccountManager.URL_GET_BOT_CHAT_KEY, user_name, botAccountId, keyVer);

            Action<Exception, string> callback = (Exception err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忹雇⒗接螕氭цᶉ↴㲷쫖땪儖䕄翻炃㐷", "", 3, 18) + url);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), exception.StackTrace);
                        onFail?.Invoke(exception);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), StringDecryptor.Decrypt("忹雇⒗而螔永цᶉ↴㲷쫌땗倐䠞瞄牗洏物㍱ꍉ", "", 3, 17) + url);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headers = GetHeaders("");
            // The public key string is Base64-encoded before it is placed in a header value, the
            // same treatment the token gets.
            headers.Add(StringDecryptor.Decrypt("", "", 2, 10), SecureUtil.EncodeBase64(pubKeyStr));
            NetUtil.GetInstance().GetJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, callback);
        }

        /// <summary>
        /// Fetches read-sync data for the user since server_time. It is built like HaveNewMessage,
        /// with server_time taking the place of the sequence number in the URL tail.
        /// </summary>
        public void GetSyncRead(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, long server_time, string token)
        {
            string url = ServerConstant.GetApiDomain() 
                + AccountManager.URL_GET_SYNC_READ + StringDecryptor.Decrypt("䊁㯰꫌蔾⩪⪥຤孮雸汫鋆꿅曟", "", 1, 1) + user_name + StringDecryptor.Decrypt("⾊㏌秞䭶熦洓뤞䞼砽ꛣ럥폩ᯌ覢鯲ska韵䈱➶폹錵궭풞oꙣꙫ", "", 2, 13) +  server_time.ToString();
            
            var encodedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect()) {
                var jsonHeaders = GetJsonHeaders(user_name, encodedToken);

                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail,
                    StringDecryptor.Decrypt("䊁裨攎ꬲㇴ仍އ㣹", "", 1, 3), jsonHeaders, url)) {
                    return;
                }
            }

            // Unlike the message and bot callbacks, this one logs nothing. Parse failures and
            // transport errors still both reach onFail.
            Action<Exception, String> callback = (Exception err, String response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    } catch (Exception exception) {
                        onFail?.Invoke(exception);
                    }
                } else {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodedToken, false, callback);
        }

        /// <summary>
        /// Fetches read state for a chatroom topic. The topic goes in a header, not in the URL,
        /// which ends with user_name.
        /// </summary>
        public void GetChatroomRead(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string topic, string user_name, string token)
        {
            string url = ServerConstant.GetApiDomain()
                + AccountManager.URL_GET_CHATROOM_READ + StringDecryptor.Decrypt("ꊁㆰვ觼廩꺈銽➝⪠ꎁ簨胁엒勞꽄⣴笄耽㫅䏸靷钹", "", 1, 1) + user_name;
            
            var encodedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect()) {
                var jsonHeaders = GetJsonHeaders(user_name, encodedToken);
                // The topic header is added on both paths, here for the proxy and again below for
                // HTTP, so the server sees it whichever path carries the request.
                jsonHeaders.Add(StringDecryptor.Decrypt("ꓡᮬ싢쪻톷␙쯕ꛌ", "", 1, 5), topic);

                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail,
                    StringDecryptor.Decrypt("䊁裨攎ꬲㇴ仍އ㣹", "", 1, 3), jsonHeaders, url)) {
                    return;
                }
            }

            Action<Exception, String> callback = (Exception err, String response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    } catch (Exception exception) {
                        onFail?.Invoke(exception);
                    }
                } else {
                    onFail?.Invoke(err);
                }
            };

            var headers = GetHeaders("");
            headers.Add(StringDecryptor.Decrypt("ꓡᮬ싢쪻톷␙쯕ꛌ", "", 1, 5), topic);

            NetUtil.GetInstance().GetJsonAsync(headers, url, encodedToken, false, callback);
        }

        /// <summary>
        /// Fetches read state between user_name and another user, reader. Both are appended to the
        /// URL after their decrypted fragments.
        /// </summary>
        public void GetPersonalRead(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string reader, string token)
        {
            // The URL ends with reader, preceded by the second fragment, and no topic header is
            // involved.
            string url = ServerConstant.GetApiDomain()
                + AccountManager.URL_GET_PERSONAL_READ + StringDecryptor.Decrypt("ꊁㆰვ觼廩꺈銽➝⪠", "", 1, 1) + user_name + StringDecryptor.Decrypt("ꊁㆰვ觼廩꺈銽➝⪠᷵ꪙ鼟", "", 1, 8) + reader;
            
            var encodedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect()) {
                var jsonHeaders = GetJsonHeaders(user_name, encodedToken);

                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail,
                    StringDecryptor.Decrypt("䊁裨攎ꬲㇴ仍އ㣹", "", 1, 3), jsonHeaders, url)) {
                    return;
                }
            }

            Action<Exception, String> callback = (Exception err, String response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    } catch (Exception exception) {
                        onFail?.Invoke(exception);
                    }
                } else {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodedToken, false, callback);
        }

        /// <summary>
        /// Marks the entries in jsonArray as read with a PUT, or through the WebSocket proxy with
        /// the body attached.
        /// </summary>
        public void SetRead(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, JsonArray jsonArray, string user_name, string token, bool disable)
        {
            string url = ServerConstant.GetApiDomain()+ AccountManager.URL_SET_READ + StringDecryptor.Decrypt("ꊁㆰ௎軳廿韼䧏ꍞᶜꪮ", "", 1, 1) + user_name;
            
            var encodedToken = SecureUtil.EncodeBase64(token);

            // The body is an object holding the caller's array under a single key. The same
            // JsonObject is sent on either path.
            JsonObject jsonValue = new JsonObject {
                [StringDecryptor.Decrypt("ꊁㆰвߖ", "", 1, 6)] = jsonArray
            };

            // When disable is true, an extra field with the integer 2 is added to the body. When
            // it is false, the body holds only the array.
            if (disable) {
                jsonValue.Add(StringDecryptor.Decrypt("", "", 1, 7), 2);
            }

            if (WebSocketClient.GetInstance().IsConnect()) {
                var jsonHeaders = GetJsonHeaders(user_name, encodedToken);

                // This proxy call passes its task name as a literal and includes jsonValue as the
                // payload, unlike the read-only calls above, which send no body.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "messageSendTask",
                    jsonHeaders, url, jsonValue))
                {
                    return;
                }
            }

            Action<Exception, String> callback = (Exception err, String response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    } catch (Exception exception) {
                        onFail?.Invoke(exception);
                    }
                } else {
                    onFail?.Invoke(err);
                }
            };

            // The HTTP fallback uses PutJsonAsync with the same body object built above.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodedToken, false, jsonValue, callback);
        }
        /// <summary>
        /// Builds the OS version from Environment.OSVersion using only the major and minor parts;
        /// build and revision are left out.
        /// </summary>
        public static String getOS_ver() {
            Version winVer = Environment.OSVersion.Version;
            // Major and minor are joined by a decrypted string. A version of 10.0.19045
            // contributes "10" and "0".
            var os_ver = winVer.Major.ToString() + StringDecryptor.Decrypt("", "", 1, 1) + winVer.Minor.ToString();

            return os_ver;
        }
        /// <summary>
        /// Reads the executing assembly's file version, not its assembly version, and keeps three
        /// parts.
        /// </summary>
        public static String getClient_ver() {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // GetVersionInfo reads the file at the assembly's location on disk, so the result
            // follows the file version resource of that file.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            var client_ver = fileVersionInfo.FileMajorPart.ToString() + StringDecryptor.Decrypt("", "", 1, 1)
                + fileVersionInfo.FileMinorPart.ToString() + StringDecryptor.Decrypt("", "", 1, 1)
                + fileVersionInfo.FileBuildPart.ToString();

            return client_ver;
        }

        /// <summary>
        /// Creates the base HTTP headers for a request. When a user name is given, it also adds a
        /// signed set of user, request-id, timestamp and hash headers.
        /// </summary>
        public static NameValueCollection GetHeaders(string userName = "") {

            String os_ver = getOS_ver();
            String client_ver = getClient_ver();

            // A new collection is made on each call, so callers that add topic or key headers do
            // not affect other requests.
            var headers = new NameValueCollection();

            headers.Add(StringDecryptor.Decrypt("", "⚊۲⫆\uEBD7稶薤v麝", 1, 6), StringDecryptor.Decrypt("", "", 1, 7));
            headers.Add(StringDecryptor.Decrypt("", "", 2, 12), StringDecryptor.Decrypt("", "", 1, 7));
            headers.Add(StringDecryptor.Decrypt("", "", 2, 9), LorraRex.Properties.Settings.Default.DeviceID);
            headers.Add(StringDecryptor.Decrypt("閧跪屴螱\uDD3E휈哣鏰", "", 1, 6), os_ver);
            headers.Add(StringDecryptor.Decrypt("駈⎻鞅焿俍狟쯱糹", "", 1, 8), client_ver);
            headers.Add(StringDecryptor.Decrypt("", "", 2, 10), client_ver);

            headers.Add(StringDecryptor.Decrypt("", "", 1, 8), LanguageUtil.GetServerLanguage());
            // The GUID and current milliseconds are regenerated per call, so this value differs
            // for every request even when made in the same millisecond.
            headers.Add(StringDecryptor.Decrypt("", "", 2, 12),
                Guid.NewGuid().ToString() + StringDecryptor.Decrypt("", "", 1, 1) + TimeUtil.GetCurrentMilliseconds().ToString());

            // Signing happens only for a non-null, non-empty name. Null and empty are treated
            // alike.
            if (!string.IsNullOrEmpty(userName)) {
                string timestamp = TimeUtil.GetCurrentMilliseconds().ToString();
                Guid x_Request_Id = Guid.NewGuid();
                string x_Request_Id_str = x_Request_Id.ToString();
                // The HMAC-SHA256 input is the user name, timestamp and request id joined in that
                // order with a decrypted string and keyed with SecureUtil.SECRET_KEY. The
                // timestamp and id sent below are the same values that were hashed, so they must
                // not be regenerated between hashing and adding.
                string hash = SecureUtil.HMACSHA256(userName + StringDecryptor.Decrypt("", "", 1, 1) + timestamp + StringDecryptor.Decrypt("", "", 1, 1) + x_Request_Id_str, SecureUtil.SECRET_KEY);

                headers.Add(StringDecryptor.Decrypt("", "", 2, 10), userName);
                headers.Add(StringDecryptor.Decrypt("", "", 1, 7), x_Request_Id_str);
                headers.Add(StringDecryptor.Decrypt("", "", 2, 11), timestamp);
                headers.Add(StringDecryptor.Decrypt("", "", 2, 11), hash);
            }
            return headers;
        }
    }
}
