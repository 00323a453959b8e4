/*
 * Wraps the account server's profile, key, enterprise-list, remote-control and message calls as
 * callback requests that return at once. Each method builds its URL from
 * ServerConstant.GetApiDomain and a path constant and sends it through NetUtil. A lambda then
 * parses the answer into a JsonObject or a data class and passes it to onSuccess, or passes a
 * request or parse error to onFail. Methods taking a requestID get a slot from GetRequestId and
 * keep a retry counter in the shared requestIDs, calling themselves again on a request error until
 * the counter reaches 3. GetRemoteControl and SendMessage first try WebSocketClient's proxy and
 * fall back to HTTP.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Bcpg;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraRex.Api.Account.Data;
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// Sends only the fields the caller wants changed, as a PUT. It has no overload that fills
        /// in requestID, so callers pass their own value, which GetRequestId turns into the slot
        /// used for retries.
        /// </summary>
        public void UpdateProfile(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long user_id, string token, string? nickname, string? statusMessage, int bubbleColor)
        {
            // String.Format puts user_id into the URL_UPDATE_PROFILE template, so the user is
            // named in the path rather than in the body.
            String urlStr = ServerConstant.GetApiDomain() + String.Format(URL_UPDATE_PROFILE, user_id);

            int id = GetRequestId(requestID);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    // onSuccess is called inside this try, so an exception thrown by the success
                    // handler itself also ends up in onFail.
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## ResponseString >> " + response);
                        // Malformed JSON makes Parse throw and goes to onFail. Valid JSON that is
                        // not an object, such as an array, makes the `as` cast yield null, and
                        // onSuccess then receives null.
                        JsonObject json = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(json);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    // A transport error is retried while this slot's counter is below 3, and the
                    // counter rises by one per retry. Starting from 0, that allows three retries,
                    // four sends in all, before onFail gets the last error.
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        // The retry passes id rather than the caller's requestID, so GetRequestId
                        // is asked again with the slot this call used.
                        UpdateProfile(id, onSuccess, onFail, user_id, token, nickname, statusMessage, bubbleColor);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // A null nickname or status message and a negative colour are left out of the body.
            // For example, nickname "A", statusMessage null and bubbleColor -1 give
            // {"nickname":"A"}.
            JsonObject body = new JsonObject();
            if(nickname != null)
            {
                body.Add("nickname", nickname);
            }

            if(statusMessage != null)
            {
                body.Add("status_message", statusMessage);
            }

            // Zero counts as a real colour and is sent; only values below zero mean the colour is
            // not changed.
            if (bubbleColor >= 0)
            {
                body.Add("bubble_color", bubbleColor);
            }

            // The token goes to NetUtil Base64-encoded, as it does in every JSON call here.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), urlStr, SecureUtil.EncodeBase64(token), false, body, resultFunc);
        }

        /// <summary>
        /// Has no retry: any request error goes straight to onFail. Unlike most calls here, the
        /// headers are built with the user's name.
        /// </summary>
        public void SetPublicKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, long userId, string token, string key)
        {
            String urlStr = ServerConstant.GetApiDomain() + String.Format(URL_SET_PUBLIC_KEY, userId);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## ResponseString >> " + response);
                        JsonObject json = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(json);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            // The key string is sent exactly as the caller gives it; nothing here encodes or
            // checks it.
            JsonObject body = new JsonObject
            {
                ["key"] = key,
            };

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), urlStr, SecureUtil.EncodeBase64(token), false, body, resultFunc);
        }

        /// <summary>
        /// Public entry point; -1 asks GetRequestId for a fresh slot for the retry counter.
        /// </summary>
        public void SetChatKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string addressee, string key, long key_id, int key_ver, string keyHash, string keyOwner)
        {
            SetChatKey(-1, onSuccess, onFail, userId, token, addressee, key, key_id, key_ver, keyHash, keyOwner);
        }

        private void SetChatKey(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string addressee, string key, long key_id, int key_ver, string keyHash, string keyOwner)
        {
            String urlStr = ServerConstant.GetApiDomain() + String.Format(URL_SET_CHAT_KEY, userId);

            int id = GetRequestId(requestID);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## ResponseString >> " + response);
                        JsonObject json = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(json);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        SetChatKey(id, onSuccess, onFail, userId, token, addressee, key, key_id, key_ver, keyHash, keyOwner);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // Maps the arguments to the server's field names: key_id becomes chatroom_id and
            // addressee becomes member_id.
            JsonObject body = new JsonObject
            {
                ["key"] = key,
                ["key_ver"] = key_ver,
                ["chatroom_id"] = key_id,
                ["member_id"] = addressee,
                ["key_hash"] = keyHash,
                ["key_owner"] = keyOwner
            };

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(""), urlStr, SecureUtil.EncodeBase64(token), false, body, resultFunc);
        }

        /// <summary>
        /// Public entry point starting a fresh retry slot with -1.
        /// </summary>
        public void SavePrivateKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, string key)
        {
            SavePrivateKey(-1, onSuccess, onFail, user_name, token, key);
        }

        /// <summary>
        /// Unlike the JSON calls, this sends a form-encoded POST with the user name and token in
        /// the body, and parses the answer as DefaultData.
        /// </summary>
        public void SavePrivateKey(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, string key)
        {
            String url = ServerConstant.GetApiDomain() + URL_SAVE_PRIVATE_KEY;

            int id = GetRequestId(requestID);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if(err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## ResponseString >> " + response);
                        // An answer of JSON null deserializes to null and is passed to onSuccess.
                        // An answer that does not fit DefaultData throws and goes to onFail.
                        DefaultData defaultData = JsonSerializer.Deserialize<DefaultData>(response);

                        onSuccess?.Invoke(defaultData);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    if(requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        SavePrivateKey(id, onSuccess, onFail, user_name, token, key);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // Each value is percent-escaped so that '&', '=' or '+' inside a key cannot break the
            // fields; for example "a+b=" becomes "a%2Bb%3D". A null argument makes
            // EscapeDataString throw here, in the caller's thread, before any request is sent.
            StringBuilder body = new StringBuilder("");
            body.Append("user_name=" + Uri.EscapeDataString(user_name));
            body.Append("&");
            body.Append("token=" + Uri.EscapeDataString(token));
            body.Append("&");
            body.Append("key=" + Uri.EscapeDataString(key));
            LogUtil.GetInstance().Debug(typeof(AccountManager), "########## savePrivateKey >> user_name=" + user_name);

            // The token slot is empty because the token already travels in the form body.
            NetUtil.GetInstance().PostAsync(GetHeaders(""), url, "", false, body.ToString(), resultFunc);
        }

        /// <summary>
        /// Fetches the addressee's public key: userId and addressee fill the URL template's first
        /// two places. There is no retry.
        /// </summary>
        public void GetPublicKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, long userId, string token, string addressee)
        {
            String urlStr = ServerConstant.GetApiDomain() + String.Format(URL_GET_PUBLIC_KEY, userId, addressee);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## ResponseString >> " + response);
                        JsonObject json = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(json);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), urlStr, SecureUtil.EncodeBase64(token), false, resultFunc, null);
        }

        public void GetChatKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string addressee, long key_id)
        {
            GetChatKey(-1, onSuccess, onFail, userId, token, addressee, key_id);
        }

        /// <summary>
        /// The chat key is chosen by user, addressee and key_id, all placed in the URL. Request
        /// errors are retried through the shared counter, as in SetChatKey.
        /// </summary>
        public void GetChatKey(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string addressee, long key_id)
        {   
            String urlStr = ServerConstant.GetApiDomain() + String.Format(URL_GET_CHAT_KEY, userId, addressee, key_id);

            int id = GetRequestId(requestID);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## ResponseString >> " + response);
                        JsonObject json = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(json);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        GetChatKey(id, onSuccess, onFail, userId, token, addressee, key_id);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), urlStr, SecureUtil.EncodeBase64(token), false, resultFunc, null);
        }

        /// <summary>
        /// Uses the WebSocket proxy when it is connected and accepts the request. Otherwise, and
        /// when SendProxyData returns false, it falls back to a plain HTTP GET.
        /// </summary>
        public void GetRemoteControl(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, long id)
        {
            String urlStr = ServerConstant.GetApiDomain() + String.Format(URL_GET_REMOTE_CONTROL, id, user_name);
            // Encoded once so that both the proxy headers and the HTTP call use the same value.
            string base64Token = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect())
            {
                // On this path the caller's handlers go directly to the proxy, and the lambda
                // below is never built.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "GET", GetJsonHeaders(user_name, base64Token), urlStr, null))
                {
                    return;
                }
            }

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## GetRemoteControl Response = " + response);
                        JsonObject json = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(json);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), urlStr, base64Token, false, resultFunc, null);
        }

        public void GetPrivateKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token)
        {
            GetPrivateKey(-1, onSuccess, onFail, user_name, token);
        }

        /// <summary>
        /// Also a form POST; the answer is deserialized into KeyData, and request errors are
        /// retried up to the counter limit.
        /// </summary>
        public void GetPrivateKey(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token)
        {
            String url = ServerConstant.GetApiDomain() + URL_GET_PRIVATE_KEY;

            int id = GetRequestId(requestID);

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## getPrivateKey >> response received");
                        KeyData keyData = JsonSerializer.Deserialize<KeyData>(response);

                        onSuccess?.Invoke(keyData);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        GetPrivateKey(id, onSuccess, onFail, user_name, token);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            StringBuilder body = new StringBuilder("");
            body.Append("user_name=" + Uri.EscapeDataString(user_name));
            body.Append("&");
            body.Append("token=" + Uri.EscapeDataString(token));
            LogUtil.GetInstance().Debug(typeof(AccountManager), "########## getPrivateKey >> user_name=" + user_name);

            NetUtil.GetInstance().PostAsync(GetHeaders(""), url, "", false, body.ToString(), resultFunc);
        }

        /// <summary>
        /// A one-shot form POST with no retry. The answer becomes an EnterpriseList, or a JSON null
        /// answer becomes null.
        /// </summary>
        public void GetEnterpriseList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token)
        {
            String url = ServerConstant.GetApiDomain() + URL_GET_ENTERPRISE_LIST;

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        EnterpriseList enterpriseList = JsonSerializer.Deserialize<EnterpriseList>(response);

                        onSuccess?.Invoke(enterpriseList);
                    }
                    catch (Exception exc)
                    {
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            StringBuilder body = new StringBuilder("");
            body.Append("user_name=" + Uri.EscapeDataString(user_name));
            body.Append("&");
            body.Append("token=" + Uri.EscapeDataString(token));
            LogUtil.GetInstance().Debug(typeof(AccountManager), "########## getEnterpriseList >> user_name=" + user_name);

            NetUtil.GetInstance().PostAsync(GetHeaders(""), url, "", false, body.ToString(), resultFunc);
        }

        /// <summary>
        /// Wraps the given array as {"messages": [...]}. The same object is sent over the proxy or,
        /// if the proxy is unavailable or declines, as an HTTP POST.
        /// </summary>
        public void SendMessage(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, JsonArray jsonArray, string user_name, string token)
        {
            // The user name is also added to the URL as a query parameter.
            String url = ServerConstant.GetApiDomain() + URL_SEND_MESSAGE + "?user_name=" + user_name;
            JsonObject json = new JsonObject
            {
                ["messages"] = jsonArray,
            };
            string base64Token = SecureUtil.EncodeBase64(token);

            if(WebSocketClient.GetInstance().IsConnect())
            {
                if(WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "POST", GetJsonHeaders(user_name, base64Token), url, json))
                {
                    return;
                }
            }

            Action<Exception, string> resultFunc = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "########## SendMessage >> " + url);
                        JsonObject returnData = JsonNode.Parse(response) as JsonObject;

                        onSuccess?.Invoke(returnData);
                    }
                    catch (Exception exc)
                    {
                        // Only the stack trace is logged before the error is passed on.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), exc.StackTrace);
                        onFail?.Invoke(exc);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "########## SendMessage >> " + url);
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(""), url, base64Token, false, json, resultFunc);
        }
    }
}
