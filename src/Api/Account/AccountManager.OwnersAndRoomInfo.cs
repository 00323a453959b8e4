/*
 * Sends account and chatroom requests to the API server and hands each reply to caller callbacks
 * instead of returning anything. Every method follows the same order: build the URL from
 * ServerConstant.GetApiDomain() plus an endpoint constant (or take the caller's URL as is), build
 * a JSON body or query string, define a completion lambda, then start an async NetUtil call with
 * that lambda as its completion. The lambda treats a null error as success: it parses the response
 * text and calls onSuccess. Any transport error or parse exception goes to onFail. Most methods
 * take headers from GetHeaders() and add userName, while GetJson and GetString send an empty
 * header collection and an empty token.
 */
using System;
using System.Collections.Specialized;
using System.Text.Json.Nodes;

using LorraRex.Api.Net;
using LorraRex.Util;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// Asks the server, via an HTTP PUT, to assign an owner for a chatroom. The body holds
        /// roomId and userId as JSON numbers under two keys looked up through
        /// Language.GetXmlString. userName travels as a header rather than in the body.
        /// </summary>
        public void PutAssignChatroomOwner(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long roomId, long userId)
        {
            string url = ServerConstant.GetApiDomain() + URL_PUT_ASSIGN_CHATROOM_OWNER;
            JsonObject requestObj = new JsonObject()
            {
                [Language.GetXmlString("COMMON_0049")] = roomId,
                [Language.GetXmlString("COMMON_0047")] = userId
            };
            // A null err means the transport call succeeded, so the response text is parsed. Any
            // other value skips parsing and goes straight to onFail.
            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The try also wraps onSuccess itself, so an exception thrown inside the
                        // caller's handler is caught here and reported through onFail too. Invalid
                        // JSON from JsonNode.Parse lands in the same catch. If the reply parses to
                        // something other than an object, such as an array or the literal null,
                        // the as cast yields null and onSuccess receives null.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    // On a transport error the logged text is the request body, not err, so err
                    // itself is seen only by onFail.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), requestObj.ToRelaxedJson());
                    onFail?.Invoke(err);
                }
            };

            // userName is added after GetHeaders so it joins whatever entries that method
            // supplies. NameValueCollection.Add appends a value to an existing key rather than
            // replacing it.
            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);

            // The token passes through SecureUtil.EncodeBase64 before reaching NetUtil, and
            // requestObj is the body sent with the PUT.
            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, requestObj, completion);
        }

        /// <summary>
        /// Same body, headers and completion handling as PutAssignChatroomOwner, but sent as a POST
        /// to URL_CHATROOM_OWNER_LEAVE. On a transport error the body is logged through ToString
        /// rather than ToRelaxedJson.
        /// </summary>
        public void PostChatroomOwnerLeave(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long roomId, long userId)
        {
            string url = ServerConstant.GetApiDomain() + URL_CHATROOM_OWNER_LEAVE;
            JsonObject requestObj = new JsonObject()
            {
                [Language.GetXmlString("COMMON_0049")] = roomId,
                [Language.GetXmlString("COMMON_0047")] = userId
            };
            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), requestObj.ToString());
                    onFail?.Invoke(err);
                }
            };

            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);

            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, requestObj, completion);
        }

        /// <summary>
        /// Fetches a caller-supplied URL exactly as given, without the API domain prefix, and hands
        /// the parsed object to onSuccess. No GetHeaders entries and no userName header are added,
        /// and the token argument is an empty string.
        /// </summary>
        public void GetJson(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string url)
        {
            LogUtil.GetInstance().Debug(typeof(AccountManager), "URL: " + url);

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        // Only the exception message is logged on this path, where the endpoint
                        // methods log the stack trace instead.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + e.Message);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headers = new NameValueCollection(); ;
            NetUtil.GetInstance().DoGetJsonAsync(headers, url, string.Empty, completion);
        }

        /// <summary>
        /// Makes the same request as GetJson, also through DoGetJsonAsync, but passes the raw
        /// response string to onSuccess unparsed. The only exceptions that can reach this catch
        /// therefore come from the caller's handler.
        /// </summary>
        public void GetString(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string url)
        {
            LogUtil.GetInstance().Debug(typeof(AccountManager), "URL: " + url);

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(response);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + e.Message);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headers = new NameValueCollection(); ;
            NetUtil.GetInstance().DoGetJsonAsync(headers, url, string.Empty, completion);
        }

        /// <summary>
        /// Requests URL_GET_CAPTCHA with no body. uuid, timestamp and code are sent as extra
        /// headers after userName, each under a key from Language.GetXmlString.
        /// </summary>
        public void GetCaptcha(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string uuid, string timestamp, string code)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_CAPTCHA;

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };

            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);
            headers.Add(Language.GetXmlString("COMMON_0050"), uuid);
            headers.Add(Language.GetXmlString("COMMON_0045"), timestamp);
            headers.Add(Language.GetXmlString("COMMON_0045"), code);
            NetUtil.GetInstance().GetJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, completion);
        }

        /// <summary>
        /// Posts an invitation for targetName. from and hCaptchaResponse become body members only
        /// when non-empty. from must not be null: its Length is read before any request starts,
        /// which would throw NullReferenceException synchronously in the caller.
        /// </summary>
        public void InviteFriendV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string targetName, string from, string hCaptchaResponse = "")
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_INVITE_CONTACTV4;

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The raw response is logged before parsing, so it appears in the log even
                        // when parsing then fails. Neither failure branch of this method logs
                        // anything.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "response = " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            JsonObject jsonObject = new JsonObject()
            {
                [Language.GetXmlString("COMMON_0049")] = targetName
            };

            // With from = "" and hCaptchaResponse left at its default, the body holds only the
            // targetName member. With from = "qr" and a captcha response, it holds three members.
            if (from.Length > 0)
                jsonObject.Add(Language.GetXmlString("COMMON_0043"), from);

            if (hCaptchaResponse != "")
                jsonObject.Add(Language.GetXmlString("COMMON_0046"), hCaptchaResponse);

            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, completion);
        }

        /// <summary>
        /// Looks up a contact by type and key, which string.Format substitutes into any {0} and {1}
        /// placeholders of the combined domain and endpoint string.
        /// </summary>
        public void GetSearchContactV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string type, string key, string captchaId = "", string captchaCode = "")
        {
            string url = string.Format(ServerConstant.GetApiDomain() + URL_GET_SEARCH_CONTACT, type, key);
            // The captcha query is appended only when captchaId is non-empty, and captchaCode is
            // then sent even if it is empty. For captchaId "a1" and captchaCode "42", the URL
            // gains ?K1=a1&K2=42, where K1 and K2 are the strings returned for COMMON_0051 and
            // COMMON_0052.
            if (captchaId != "")
                url = url + string.Format("?" + Language.GetXmlString("COMMON_0051") + "={0}&" + Language.GetXmlString("COMMON_0052") + "={1}", captchaId, captchaCode);

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            var header = GetHeaders();
            header.Add(Language.GetXmlString("COMMON_0049"), userName);

            NetUtil.GetInstance().GetJsonAsyncWithErrRes(header, url, SecureUtil.EncodeBase64(token), false, completion);
        }

        /// <summary>
        /// Posts roomList wrapped in a one-member object under the COMMON_0048 key, and both
        /// failure kinds reach onFail without logging. Adding a JsonArray to a JsonObject makes
        /// that object its parent. An array that already has a parent throws
        /// InvalidOperationException here, before any request is made.
        /// </summary>
        public void PostRoomInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonArray roomList)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_ROOM_INFO;

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);
            JsonObject jsonObject = new JsonObject()
            {
                [Language.GetXmlString("COMMON_0048")] = roomList
            };

            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, completion);
        }

        /// <summary>
        /// Identical to PostRoomInfo except for the endpoint URL_POST_ANONYMOUS_ROOM_INFO. The
        /// parent rule means one JsonArray instance cannot be passed to both methods, or twice to
        /// either, because the first wrapper object still owns it.
        /// </summary>
        public void PostAnonymouseRoomInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonArray roomList)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_ROOM_INFO;

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };


            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);

            JsonObject jsonObject = new JsonObject()
            {
                [Language.GetXmlString("COMMON_0048")] = roomList
            };

            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, completion);
        }

        /// <summary>
        /// The caller builds the whole body, and jsonObject is passed to NetUtil unchanged. The
        /// response is logged before parsing, as in InviteFriendV4, and failures are not logged.
        /// </summary>
        public void CreateChatroomV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonObject jsonObject)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_CREATE_CHATROOM_V4;

            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "response=" + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            var headers = GetHeaders();
            headers.Add(Language.GetXmlString("COMMON_0049"), userName);

            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, completion);
        }

        /// <summary>
        /// Reads the note state for roomId, which string.Format inserts into the endpoint's {0}
        /// placeholder. roomId is a string here, unlike the long ids taken by the owner methods.
        /// </summary>
        public void GetNoteState(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string roomId)
        {
            string url = string.Format(ServerConstant.GetApiDomain() + URL_GET_NOTE_STATE, roomId);
            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            var header = GetHeaders();
            header.Add(Language.GetXmlString("COMMON_0049"), userName);


            NetUtil.GetInstance().GetJsonAsyncWithErrRes(header, url, SecureUtil.EncodeBase64(token), false, completion);

        }

        /// <summary>
        /// Follows the GetNoteState pattern, with target as the only format argument to
        /// URL_GET_JOINT_GROUP.
        /// </summary>
        public void GetJointGroup(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string target)
        {
            string url = string.Format(ServerConstant.GetApiDomain() + URL_GET_JOINT_GROUP, target);
            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            var header = GetHeaders();
            header.Add(Language.GetXmlString("COMMON_0049"), userName);


            NetUtil.GetInstance().GetJsonAsyncWithErrRes(header, url, SecureUtil.EncodeBase64(token), false, completion);
        }

        /// <summary>
        /// Fetches URL_GET_PROFILE with no format arguments or body, and only the userName header
        /// added after GetHeaders.
        /// </summary>
        public void GetProfileV5(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_PROFILE;
            Action<Exception, string> completion = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The reply is parsed twice. This first copy has the COMMON_0053 member
                        // removed only so the logged text omits it, while onSuccess gets a fresh
                        // parse that still contains it. A missing member is not an error, since
                        // Remove just returns false. If the reply is not a JSON object, the cast
                        // yields null and Remove throws NullReferenceException. The call then ends
                        // in onFail, where other methods would pass null to onSuccess.
                        var jsonObjectOri = (JsonNode.Parse(response) as JsonObject);
                        jsonObjectOri.Remove(Language.GetXmlString("COMMON_0053"));
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "response = " + jsonObjectOri.ToRelaxedJson());
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    // Transport errors log only their message, and the response text is never
                    // parsed on this branch.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "Exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            };

            var header = GetHeaders();
            header.Add(Language.GetXmlString("COMMON_0049"), userName);


            NetUtil.GetInstance().GetJsonAsyncWithErrRes(header, url, SecureUtil.EncodeBase64(token), false, completion);
        }
    }
}
