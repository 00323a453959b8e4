/*
 * Sends user-setting, remote-setting, phone-check and kanban requests to the server and reports
 * each result through an onSuccess/onFail callback pair. Each method builds a URL from
 * ServerConstant.GetApiDomain() (or a caller-supplied domain) plus a URL constant, builds an
 * optional JSON body, and passes a handler that parses the response text and routes it to one of
 * the two callbacks. The kanban methods first offer the request to WebSocketClient when it reports
 * a connection, and use the HTTP call through NetUtil only if the proxy send returns false. All
 * requests are asynchronous, so results arrive through the callbacks after the method has
 * returned.
 */
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket;
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {

        /// <summary>
        /// Updates the user's settings with a PUT. Each int argument uses -1 to mean "leave
        /// unchanged", so only values other than -1 go into the body. For example, (filterMessage
        /// 1, preventSearch -1, preventInviteChatroom 0) sends
        /// {"filterMessage":1,"preventInviteChatroom":0}, and three -1 values send an empty object.
        /// </summary>
        public void SetUserSetting(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            string userName,
            string token,
            int filterMessage,
            int preventSearch,
            int preventInviteChatroom
        )
        {
            string url = ServerConstant.GetApiDomain() + URL_USER_SETTING;

            // A null err means the transport succeeded, and the text is then parsed. If the JSON
            // is valid but not an object, the `as` cast yields null and onSuccess receives null
            // instead of onFail being called. Malformed JSON goes to onFail. Because onSuccess
            // runs inside the try, an exception thrown by the caller's own success callback is
            // also caught and sent to onFail, so both callbacks can fire for one request.
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "[response] " + response);
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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
            JsonObject body = new JsonObject();         // Request Body
            // The -1 sentinel is checked separately for each field, so any mix of changed and
            // unchanged settings can be sent.
            if (!filterMessage.Equals(-1))
                body.Add("filterMessage", filterMessage);
            if (!preventSearch.Equals(-1))
                body.Add("preventSearch", preventSearch);
            if (!preventInviteChatroom.Equals(-1))
                body.Add("preventInviteChatroom", preventInviteChatroom);

            // The user name goes into the header collection. The token is not added here; it is
            // passed separately to PutJsonAsync after SecureUtil.EncodeBase64.
            NameValueCollection headers = GetHeaders();
            headers.Add("x-zaldarex-userName", userName);

            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, body, responseHandler);
        }


        /// <summary>
        /// Reads the settings that SetUserSetting writes. It uses the same URL constant and the
        /// same header and token handling, but sends a GET with no body.
        /// </summary>
        public void GetUserSetting(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            string userName,
            string token
        )
        {
            string url = ServerConstant.GetApiDomain() + URL_USER_SETTING;

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "[response] " + response);
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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
            NameValueCollection headers = GetHeaders();
            headers.Add("x-zaldarex-userName", userName);

            NetUtil.GetInstance().GetJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, responseHandler);
        }


        /// <summary>
        /// Fetches remote settings without a token: an empty string is passed in the token
        /// position, and the request goes to the configured API domain through DoGetJsonAsync. The
        /// debug lines record the URL rather than the response body, tagged "[response]" on success
        /// and "[takeOver]" on transport failure. The stack trace is logged when parsing fails.
        /// </summary>
        public void GetRemoteSetting(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail
        )
        {
            string url = ServerConstant.GetApiDomain() + URL_REMOTE_SETTING;

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // Logs the URL rather than the response text.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "[response] " + url);
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "[takeOver] " + url);
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().DoGetJsonAsync(GetHeaders(), url, "" , responseHandler);
        }

        /// <summary>
        /// Same request as the overload above, but the caller's domain is prefixed verbatim to
        /// URL_REMOTE_SETTING. It must therefore have the same form that GetApiDomain returns for
        /// the other methods. It also goes through DoGetJsonAsyncWithoutSwitch instead of
        /// DoGetJsonAsync.
        /// </summary>
        public void GetRemoteSetting(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            string domain
        )
        {
            // No separator is inserted, so the URL is exactly domain followed by the constant.
            string url = domain + URL_REMOTE_SETTING;

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "[response] " + url);
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "[takeOver] " + url);
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().DoGetJsonAsyncWithoutSwitch(GetHeaders(), url, "", responseHandler);
        }

        /// <summary>
        /// Posts {"phone": phone} with no token, passing null in the token position. A null phone
        /// becomes a JSON null value in the body rather than omitting the key.
        /// </summary>
        public void CheckPhoneValid(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            string phone
        )
        {
            string url = ServerConstant.GetApiDomain() + URL_PHONE_VALID;

            // Same response routing as the settings methods, including the response-text debug
            // log.
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "[response] " + response);
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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
            JsonObject body = new JsonObject
            {
                ["phone"] = phone
            };

            NetUtil.GetInstance().DoPostJsonAsync(GetHeaders(), url, body, null, responseHandler);

        }


        /// <summary>
        /// Creates a kanban board. userId is formatted into the URL, and kanbanId, position (a
        /// double here) and title go in the body. The body and the token are prepared before the
        /// transport is chosen, so both the proxy path and the HTTP path send the same data.
        /// </summary>
        public void KanbanPostBoard(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            double position,
            string title
        )
        {
            string url = ServerConstant.GetApiDomain() + String.Format(URL_KANBAN_POST_BOARD, userId);

            JsonObject body = new JsonObject
            {
                ["kanbanId"] = kanbanId,
                ["position"] = position,
                ["title"] = title
            };

            // Prepared once and shared by the proxy headers and the HTTP call below.
            string encryptedToken = SecureUtil.EncodeBase64(token);

            // On the proxy path, GetJsonHeaders builds a string dictionary carrying the token, and
            // SendProxyData receives onSuccess and onFail directly. The responseHandler below is
            // therefore not used on this path. A true return ends the method; false falls through
            // to HTTP.
            if (WebSocketClient.GetInstance().IsConnect())
            {
                Dictionary<string, string> headers = GetJsonHeaders("", encryptedToken);
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "post", headers, url, body))
                    return;
            }

            // Built only when the proxy did not take the request. Unlike the settings handlers, it
            // logs nothing.
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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

            // The HTTP path uses GetHeaders() rather than the dictionary built for the proxy, and
            // passes the same prepared token.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, encryptedToken, false, body, responseHandler);

        }




        /// <summary>
        /// Creates a kanban card. Nine fields are always sent, with a null tagIds list sent as
        /// "tagIds": []. The other collections are optional, each with its own rule. Unlike
        /// KanbanPostBoard, position is a long here. coverObject defaults to "", which leaves the
        /// cover out.
        /// </summary>
        public void KanbanPostCard
        (
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long boardId,
            string title,
            int color,
            string payload,
            long position,
            long expire,
            bool needCalendarMessage,
            List<long> delegates,
            List<long> tagIds,
            JsonArray checkListArray,
            JsonArray fileArray,
            string coverObject = ""
        )
        {
            string url = ServerConstant.GetApiDomain() + String.Format(URL_KANBAN_POST_CARD, userId);

            // Copying the ids into a fresh JsonArray keeps the key present even when tagIds is
            // null.
            JsonArray tagArray = new JsonArray();
            if (tagIds != null)
            {
                foreach (long id in tagIds)
                    tagArray.Add(id);
            }

            JsonObject body = new JsonObject
            {
                ["kanbanId"] = kanbanId,
                ["boardId"] = boardId,
                ["title"] = title,
                ["color"] = color,
                ["payload"] = payload,
                ["position"] = position,
                ["expire"] = expire,
                ["needCalendarMessage"] = needCalendarMessage,
                ["tagIds"] = tagArray
            };

            // delegates is omitted only when null. An empty list still sends "delegates": []
            // because SerializeToNode turns a List<long> into a JSON array of numbers.
            if (delegates != null)
            {
                body.Add("delegates", JsonSerializer.SerializeToNode(delegates ?? new List<long>()));
            }

            // checkList and files are omitted when null or empty. Adding them attaches the
            // caller's JsonArray to this body, and a JsonNode that already has a parent throws
            // InvalidOperationException when added. A caller therefore cannot pass an array
            // already placed in another JSON object, or reuse these arrays afterwards.
            if (checkListArray != null && checkListArray.Count > 0)
            {
                body.Add("checkList", checkListArray);
            }

            if (fileArray != null && fileArray.Count > 0)
            {
                body.Add("files", fileArray);
            }

            // Only the empty string skips the cover. A null coverObject is not equal to "", so it
            // is added as "cover": null.
            if (coverObject != "")
            {
                body.Add("cover", coverObject);
            }

            string encryptedToken = SecureUtil.EncodeBase64(token);

            // Same proxy-first choice as KanbanPostBoard: a true return from SendProxyData ends
            // the method, false falls back to HTTP.
            if (WebSocketClient.GetInstance().IsConnect())
            {
                Dictionary<string, string> headers = GetJsonHeaders("", encryptedToken);
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "post", headers, url, body))
                    return;
            }

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, encryptedToken, false, body, responseHandler);

        }


        /// <summary>
        /// Posts a reply to a card. userId goes into the URL; kanbanId, cardId and payload go in
        /// the body. Transport selection and response handling follow the same proxy-then-HTTP
        /// pattern as the other kanban posts.
        /// </summary>
        public void KanbanPostReply(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long cardId,
            string payload
        )
        {
            string url = ServerConstant.GetApiDomain() + String.Format(URL_KANBAN_POST_REPLY, userId);

            JsonObject body = new JsonObject
            {
                ["kanbanId"] = kanbanId,
                ["cardId"] = cardId,
                ["payload"] = payload,
            };

            string encryptedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect())
            {
                Dictionary<string, string> headers = GetJsonHeaders("", encryptedToken);
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "post", headers, url, body))
                    return;
            }

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, encryptedToken, false, body, responseHandler);

        }

        /// <summary>
        /// Requests default titles for a set of rooms. roomIds must not be null: the foreach would
        /// throw NullReferenceException synchronously, before any request is made and without
        /// calling either callback. An empty list sends {"roomIds": []}.
        /// </summary>
        public void KanbanPostDefaultTitle(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            List<string> roomIds
        )
        {
            string url = ServerConstant.GetApiDomain() + String.Format(URL_KANBAN_POST_DEFAULT_TITLE, userId);

            // Room ids stay strings in the array, unlike the numeric ids used by the card and
            // board calls.
            JsonArray roomArray = new JsonArray();
            foreach (string id in roomIds)
                roomArray.Add(id);

            JsonObject body = new JsonObject
            {
                ["roomIds"] = roomArray
            };

            string encryptedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect())
            {
                Dictionary<string, string> headers = GetJsonHeaders("", encryptedToken);
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "post", headers, url, body))
                    return;
            }

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, encryptedToken, false, body, responseHandler);

        }

        /// <summary>
        /// Fetches all kanbans for userId. The proxy receives "get" and a null body, and the HTTP
        /// fallback uses GetJsonAsync.
        /// </summary>
        public void KanbanGetAll(

        OnRequestSuccessHandler onSuccess,
        OnRequestFailHandler onFail,
        long userId,
        string token
        )
        {
            // userId is the only URL format argument here.
            string url = ServerConstant.GetApiDomain() + String.Format(URL_KANBAN_GET_ALL, userId);

            string encryptedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect())
            {
                Dictionary<string, string> headers = GetJsonHeaders("", encryptedToken);
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "get", headers, url, null))
                    return;
            }

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, encryptedToken, false, responseHandler);
        }

        /// <summary>
        /// Fetches one room's kanban. roomId is the second format argument of URL_KANBAN_GET_INFO
        /// and is inserted into the URL as given, with no escaping in this method.
        /// </summary>
        public void KanbanGetInfo(
            OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            string roomId
        )
        {
            string url = ServerConstant.GetApiDomain() + String.Format(URL_KANBAN_GET_INFO, userId, roomId);

            string encryptedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect())
            {
                Dictionary<string, string> headers = GetJsonHeaders("", encryptedToken);
                // The proxy gets the same URL, with the room id already inserted, that the HTTP
                // fallback would use.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "get", headers, url, null))
                    return;
            }

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        JsonObject? result = JsonNode.Parse(response) as JsonObject;
                        onSuccess?.Invoke(result);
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

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, encryptedToken, false, responseHandler);
        }

        /// <summary>
        /// Maps a ServerConstant.FilterType value to a filter parameter string. NORMAL gives
        /// "sendOff". ALL and PROTECT give "all". Any other number also yields "all" because the
        /// result starts as "all" and no case changes it. For example, passing
        /// (int)ServerConstant.FilterType.NORMAL returns "sendOff", and an unlisted value returns
        /// "all".
        /// </summary>
        private string GetFilterParamString(int fType)
        {
            // Default for values that match no case.
            string result = "all";
            switch (fType)
            {
                case (int)ServerConstant.FilterType.ALL:
                    result = "all";
                    break;

                case (int)ServerConstant.FilterType.NORMAL:
                    result = "sendOff";
                    break;

                case (int)ServerConstant.FilterType.PROTECT:
                    result = "all";
                    break;
            }
            return result;
        }
    }
}
