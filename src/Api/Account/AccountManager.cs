/*
 * Builds and sends account and chatroom requests to the API server and hands each reply back
 * through a success or failure callback. Each public method joins the API domain to an endpoint
 * path, builds a form-encoded body (or a JSON body for bot invites) and posts it asynchronously
 * through the NetUtil singleton. The reply arrives in a lambda that either parses it and calls
 * onSuccess, or resends the same request while a per-request counter in requestIDs stays below 3.
 * Most operations come as a pair: a public overload that passes -1 as the request id, and an
 * overload that takes the id so retries can reuse the same counter. The class is a lazily created
 * singleton, reached only through GetInstance.
 */
using System;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Linq;

using LorraRex.Api.Account.Data;
using LorraRex.Util;
using LorraRex.Api.Net;

namespace LorraRex.Api.Account
{
    // Controller of Account API
    public partial class AccountManager
    {
        /// <summary>
        /// Query-string fragments for filters; each begins with '&amp;', so it can only follow a
        /// query parameter that is already in the URL.
        /// </summary>
        private const string PARAM_FILTER_LABEL = "&filterTagIds=";
        private const string PARAM_FILTER_DELEGATE = "&filterDelegates=";
        private const string PARAM_FILTER_TITLE = "&filterTitles=";

        /// <summary>
        /// Private so that instances come only from GetInstance.
        /// </summary>
        private AccountManager()
        {
            LogUtil.GetInstance().Debug(typeof(AccountManager), "[Constructor] init");
        }
        
        // Singletone Pattern
        public static AccountManager GetInstance()
        {
            // The null check and the creation both sit inside the lock, so two threads calling at
            // once cannot each create an instance; the cost is that every call takes the lock.
            lock (lockObj)
            {
                if (instance == null)
                {
                    instance = new AccountManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Entry point for a fresh login: passes -1 so the id overload obtains a new retry counter
        /// slot from GetRequestId.
        /// </summary>
        public void OPLogin(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                            string email, string password, string name, string uuid,
                            int remote_delete, string mac, string deviceId)
        {
            this.OPLogin(-1, onSuccess, onFail, email, password, name, uuid, remote_delete, mac, deviceId);
        }

        /// <summary>
        /// Posts the login form and delivers a LoginData to onSuccess; on a transport error it
        /// calls itself again with the same id until the counter reaches 3, then reports the last
        /// error.
        /// </summary>
        public void OPLogin(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                            string email, string password, string name, string uuid,
                            int remote_delete, string mac, string deviceId)
        {
            string URL = ServerConstant.GetApiDomain() + URL_OP_LOGIN;

            // The id returned here indexes requestIDs; retries pass it back in, so all attempts of
            // one login share one counter.
            int id = GetRequestId(requestID);
            Action<Exception?, string?> ApiCallback = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    // onSuccess runs inside the try, so an exception thrown by the caller's
                    // handler is also routed to onFail, as is a reply that is not valid LoginData
                    // JSON or a null response.
                    try
                    {
                        LoginData? data = JsonSerializer.Deserialize<LoginData>(response);
                        onSuccess?.Invoke(data);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {   // retry
                    // A counter starting at 0 allows three resends, four attempts in all; it is
                    // read and raised inside the callback, so each attempt's failure raises it
                    // once.
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        this.OPLogin(id, onSuccess, onFail, email, password, name, uuid,
                                        remote_delete, mac, deviceId);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // Each value goes through Uri.EscapeDataString so an '&' or '=' inside it cannot split
            // or forge a field; a null argument throws here, before anything is sent, and the
            // exception reaches the caller rather than onFail.
            StringBuilder fields = new("");
            fields.Append("email=" + Uri.EscapeDataString(email));
            fields.Append("&");

            fields.Append("password=" + Uri.EscapeDataString(password));
            fields.Append("&");

            fields.Append("name=" + Uri.EscapeDataString(name));
            fields.Append("&");

            fields.Append("uuid=" + Uri.EscapeDataString(uuid));
            fields.Append("&");

            // An int's digits need no escaping.
            fields.Append("remote_delete=" + remote_delete.ToString());
            fields.Append("&");

            fields.Append("mac=" + Uri.EscapeDataString(mac));
            fields.Append("&");
            fields.Append("device_id=" + Uri.EscapeDataString(deviceId));
            
            // The mask is built from the same escaped password that was appended, so the replace
            // matches the body text exactly and the log never shows the password.
            LogUtil.GetInstance().Debug(this.GetType(), "[OPLogin] fields: " + fields.ToString().Replace("&password=" + Uri.EscapeDataString(password), "&password=***"));

            // Returns as soon as the post is started; the result only ever reaches the caller
            // through ApiCallback.
            NetUtil.GetInstance().DoPostAsync(GetHeaders(), URL, "", fields.ToString(), ApiCallback);
        }
        
        
        /// <summary>
        /// Starts a password change with a fresh retry counter by passing -1.
        /// </summary>
        public void OPChangePassword(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                            string email, string old_password, string password, string mac)
        {
            this.OPChangePassword(-1, onSuccess, onFail, email, old_password, password, mac);
        }

        /// <summary>
        /// Posts the current and new passwords and returns a DefaultData through onSuccess,
        /// retrying transport errors on the shared counter like OPLogin.
        /// </summary>
        public void OPChangePassword(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                            string email, string old_password, string password, string mac)
        {
            string URL = ServerConstant.GetApiDomain() + URL_OP_CHANGE_PASSWORD;

            int id = GetRequestId(requestID);
            Action<Exception?, string?> ApiCallback = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // Only the response is logged raw; the request fields are masked below.
                        LogUtil.GetInstance().Debug(this.GetType(), "[OPChangePassword] response: " + response);
                        DefaultData? data = JsonSerializer.Deserialize<DefaultData>(response);

                        onSuccess?.Invoke(data);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {   // retry
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        this.OPChangePassword(id, onSuccess, onFail, email, old_password, password, mac);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            StringBuilder fields = new("");
            fields.Append("email=" + Uri.EscapeDataString(email));
            fields.Append("&");

            // The server field named password carries the old password, and new_password carries
            // the replacement.
            fields.Append("password=" + Uri.EscapeDataString(old_password));
            fields.Append("&");

            fields.Append("new_password=" + Uri.EscapeDataString(password));
            fields.Append("&");

            fields.Append("mac=" + Uri.EscapeDataString(mac));

            // Both secrets are masked, each by matching its own escaped value after its '&'; the
            // two field names differ, so one replace cannot hit the other field.
            LogUtil.GetInstance().Debug(this.GetType(), "[OPChangePassword] fields: " + fields.ToString()
                .Replace("&password=" + Uri.EscapeDataString(old_password), "&password=***")
                .Replace("&new_password=" + Uri.EscapeDataString(password), "&new_password=***"));
            NetUtil.GetInstance().DoPostAsync(GetHeaders(), URL, "", fields.ToString(), ApiCallback);
        }
        
        /// <summary>
        /// Renames a chatroom, starting with a fresh retry counter.
        /// </summary>
        public void ChangeChatroomTitle(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                        string user_name, string token, long chatroom_id, string title)
        {
            this.ChangeChatroomTitle(-1, onSuccess, onFail, user_name, token, chatroom_id, title);
        }

        /// <summary>
        /// Sends the new title with the user's name and token and gives onSuccess the reply as a
        /// JsonObject.
        /// </summary>
        public void ChangeChatroomTitle(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                        string user_name, string token, long chatroom_id, string title)
        {
            string URL = ServerConstant.GetApiDomain() + URL_CHANGE_CHATROOM_TITLE;

            int id = GetRequestId(requestID);
            Action<Exception?, string?> ApiCallback = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "[ChangeChatroomTitle] response: " + response);
                        // The 'as' cast yields null when the reply is valid JSON but not an object
                        // (an array or a bare value), so onSuccess can receive null without any
                        // exception.
                        JsonObject? resp = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(resp);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {   // retry
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        this.ChangeChatroomTitle(id, onSuccess, onFail, 
                                user_name, token, chatroom_id, title);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            StringBuilder fields = new("");
            fields.Append("user_name=" + Uri.EscapeDataString(user_name));
            fields.Append("&");

            fields.Append("token=" + Uri.EscapeDataString(token));
            fields.Append("&");

            fields.Append("chatroom_id=" + chatroom_id.ToString());
            fields.Append("&");

            fields.Append("title=" + Uri.EscapeDataString(title));

            // The token is masked in the log the same way passwords are in the login calls.
            LogUtil.GetInstance().Debug(this.GetType(), "[ChangeChatroomTitle] fields: " + fields.ToString().Replace("&token=" + Uri.EscapeDataString(token), "&token=***"));
            // Unlike the login calls, this uses PostAsync with an extra false argument; the rest
            // of the chatroom methods use the same call.
            NetUtil.GetInstance().PostAsync(GetHeaders(), URL, "", false, fields.ToString(), ApiCallback);
        }

        /// <summary>
        /// Invites a user with one attempt only: there is no id overload and no counter, so a
        /// transport error goes straight to onFail.
        /// </summary>
        public void InviteToChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                        string user_name, string token, long chatroom_id, string invitee,
                                        string encryptedChatKey, long keyVer, string requestId)
        {
            string URL = ServerConstant.GetApiDomain() + URL_INVITE_TO_CHATROOM;

            Action<Exception?, string?> ApiCallback = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "[InviteToChatroom] response: " + response);
                        JsonObject? resp = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(resp);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {   // no retry
                    onFail?.Invoke(err);
                }
            };

            StringBuilder fields = new("");
            fields.Append("user_name=" + Uri.EscapeDataString(user_name));
            fields.Append("&");

            fields.Append("token=" + Uri.EscapeDataString(token));
            fields.Append("&");

            fields.Append("chatroom_id=" + chatroom_id.ToString());
            fields.Append("&");

            fields.Append("invitee=" + Uri.EscapeDataString(invitee));

            // The key fields are sent only when an encrypted chat key is given; an empty key sends
            // just the four base fields. For example, key "k", keyVer 2 and requestId "r" add
            // "&encrypted_chat_key=k&pubkey_ver=2&requestId=r" after the invitee.
            if (encryptedChatKey.Length > 0)
            {
                // This '&' separates the optional block from the invitee field, which has no
                // trailing separator of its own.
                fields.Append("&");
                fields.Append("encrypted_chat_key=" + Uri.EscapeDataString(encryptedChatKey));
                fields.Append("&");

                fields.Append("pubkey_ver=" + keyVer.ToString());
                fields.Append("&");

                // This requestId is a caller-supplied string sent to the server; it has nothing to
                // do with the integer id used for retries elsewhere in the class.
                fields.Append("requestId=" + Uri.EscapeDataString(requestId));
            }
            LogUtil.GetInstance().Debug(this.GetType(), "[InviteToChatroom] fields: " + fields.ToString().Replace("&token=" + Uri.EscapeDataString(token), "&token=***"));
            NetUtil.GetInstance().PostAsync(GetHeaders(), URL, "", false, fields.ToString(), ApiCallback);
        }

        /// <summary>
        /// Removes a user from a chatroom, starting with a fresh retry counter.
        /// </summary>
        public void KickFromChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                        string user_name, string token, long chatroom_id, string invitee)
        {
            this.KickFromChatroom(-1, onSuccess, onFail, user_name, token, chatroom_id, invitee);
        }

        /// <summary>
        /// Same form as InviteToChatroom without the key fields, but it retries transport errors
        /// and parses the reply into InviteeData instead of a JsonObject.
        /// </summary>
        public void KickFromChatroom(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    string user_name, string token, long chatroom_id, string invitee)
        {
            string URL = ServerConstant.GetApiDomain() + URL_KICK_FROM_CHATROOM;

            int id = GetRequestId(requestID);
            Action<Exception?, string?> ApiCallback = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "[KickFromChatroom] response: " + response);
                        // A reply that does not fit InviteeData, or a null response, throws here
                        // and is passed to onFail, not retried.
                        InviteeData? data = JsonSerializer.Deserialize<InviteeData>(response);
                        onSuccess?.Invoke(data);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {   // retry
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        this.KickFromChatroom(id, onSuccess, onFail,
                                        user_name, token, chatroom_id, invitee);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            StringBuilder fields = new("");
            fields.Append("user_name=" + Uri.EscapeDataString(user_name));
            fields.Append("&");

            fields.Append("token=" + Uri.EscapeDataString(token));
            fields.Append("&");

            fields.Append("chatroom_id=" + chatroom_id.ToString());
            fields.Append("&");

            fields.Append("invitee=" + Uri.EscapeDataString(invitee));

            LogUtil.GetInstance().Debug(this.GetType(), "[KickFromChatroom] fields: " + fields.ToString().Replace("&token=" + Uri.EscapeDataString(token), "&token=***"));
            NetUtil.GetInstance().PostAsync(GetHeaders(), URL, "", false, fields.ToString(), ApiCallback);
        }

        /// <summary>
        /// Adds a bot to a chatroom, starting with a fresh retry counter.
        /// </summary>
        public void InviteBotToChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                        string user_name, string token, long chatroom_id, string bot_name)
        {
            this.InviteBotToChatroom(-1, onSuccess, onFail, user_name, token, chatroom_id, bot_name);
        }

        /// <summary>
        /// Sends a JSON body rather than a form and retries transport errors on the shared counter.
        /// </summary>
        public void InviteBotToChatroom(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    string user_name, string token, long chatroom_id, string bot_name)
        {
            string URL = ServerConstant.GetApiDomain() + URL_INVITE_BOT_TO_CHATROOM;

            int id = GetRequestId(requestID);
            Action<Exception?, string?> ApiCallback = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "[InviteBotToChatroom] response: " + response);
                        JsonObject? resp = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(resp);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {   // retry
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        this.InviteBotToChatroom(id, onSuccess, onFail,
                                        user_name, token, chatroom_id, bot_name);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };
            
            // JsonObject handles the string escaping, so no Uri.EscapeDataString is used here;
            // chatroom_id stays a JSON number.
            JsonObject body = new()
            {
                ["user_name"] = user_name,
                ["chatroom_id"] = chatroom_id,
                ["bot_name"] = bot_name
            };

            // The token is not in the body: it goes Base64-encoded in the argument slot where the
            // form posts pass an empty string.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), URL, SecureUtil.EncodeBase64(token), false, body, ApiCallback);
        }

        /// <summary>
        /// Removes a bot from a chatroom by forwarding -1 to the id overload so it starts with a
        /// fresh retry counter.
        /// </summary>
        public void KickBotFromChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                        string user_name, string token, long chatroom_id, string bot_name)
        {
            this.KickBotFromChatroom(-1, onSuccess, onFail, user_name, token, chatroom_id, bot_name);
        }

    }

}
