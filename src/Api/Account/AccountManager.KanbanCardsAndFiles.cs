/*
 * Sends a user's kanban requests for cards, replies, sharing, files and read state, plus password
 * reset, presigned upload links and friend recommendations, and hands out request ids. Most
 * methods put the ids into a URL template after ServerConstant.GetApiDomain(), Base64-encode the
 * token, and first try WebSocketClient.SendProxyData while the socket is connected. They fall back
 * to the matching NetUtil HTTP call only when the socket is down or SendProxyData returns false.
 * ResetPassword, GetPresignedLink and GetRecommendFriend use HTTP only. GetRequestId is the one
 * member that keeps state: it shares currentID and requestIDs across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using LorraRex.Api.Account.Data;
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket;

namespace LorraRex.Api.Account {
    public partial class AccountManager {
        /// <summary>
        /// Deletes a card. The user, kanban and card ids are all path values, so no body is sent on
        /// either route.
        /// </summary>
        public void KanbanDeleteCard(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_CARD, userId, kanbanId, cardId);
            // The token is encoded once, and the same value is used in the socket headers and as
            // the HTTP authorization argument.
            var encodedToken = SecureUtil.EncodeBase64(token);
            // The HTTP request below is made only if the socket is down or SendProxyData returns
            // false. A true result ends the method, and the outcome is then reported through the
            // socket path.
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "delete", GetJsonHeaders("", encodedToken), url, null)) {
                    return;
                }
            }

            // Both a parse error and an exception thrown by onSuccess itself are caught here and
            // passed to onFail. A body that parses to an array or a scalar reaches onSuccess as
            // null because of the as cast.
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(""), url, encodedToken, false, onAction);
        }

        /// <summary>
        /// Follows the same flow as KanbanDeleteCard, with the reply id in the third path slot in
        /// place of the card id.
        /// </summary>
        public void KanbanDeleteReply(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long replyId) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_REPLY, userId, kanbanId, replyId);
            var encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "delete", GetJsonHeaders("", encodedToken), url, null)) {
                    return;
                }
            }
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(""), url, encodedToken, false, onAction);
        }

        public void KanbanPutCardEdit(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId, string title = null, int color = -1, string payload = null,
            long expire = -1, bool needCalendarMessage = false, List<long> delegatesAdd = null, List<long> delegatesRemove = null, List<long> tagIds = null, string coverObject = "") {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_CARD_EDIT, userId);
            // Built whether or not it is needed, but added to the body only when tagIds has items.
            JsonArray tagIdsJsonArray = tagIds != null ? new JsonArray(tagIds.Select(item => (JsonNode)item).ToArray()) : new JsonArray();
            var data = new JsonObject {
                ["kanbanId"] = kanbanId,
                ["cardId"] = cardId,
            };
            if (title != null) {
                data.Add("title", title);
            }

            if (color != -1) {
                data.Add("color", color);
            }

            if (payload != null) {
                data.Add("payload", payload);
            }

            // needCalendarMessage is sent only together with expire. When expire is -1 it is
            // dropped, even if it is true.
            if (expire != -1) {
                data.Add("expire", expire);
                data.Add("needCalendarMessage", needCalendarMessage);
            }

            // An empty delegate list is treated like null and not sent. The same rule applies to
            // delegatesRemove below.
            if (delegatesAdd != null && delegatesAdd.Count > 0) {
                var jsonArray = new JsonArray((from item in delegatesAdd select (JsonNode)item).ToArray());
                data.Add("delegatesAdd", jsonArray);
            }

            if (delegatesRemove != null && delegatesRemove.Count > 0) {
                var jsonArray = new JsonArray((from item in delegatesRemove select (JsonNode)item).ToArray());
                data.Add("delegatesRemove", jsonArray);
            }

            // tagIds has three cases. Null leaves the key out, an empty list sends an empty
            // string, and a list with items sends the array, e.g. [3, 7].
            if (tagIds != null) {
                if (tagIds.Count > 0)
                    data.Add("tagIds", tagIdsJsonArray);
                else
                    data.Add("tagIds", "");
            }

            // The "leave out" value is the empty string, not null. A null coverObject fails this
            // test and is added as a JSON null.
            if (coverObject != "") {
                data.Add("coverObject", coverObject);
            }

            var encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "put", GetJsonHeaders("", encodedToken), url, data)) {
                    return;
                }
            }
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodedToken, false, data, onAction);
        }

        /// <summary>
        /// viewers must not be null, because the foreach would throw before any request is made.
        /// editAuth is forwarded unchanged.
        /// </summary>
        public void KanbanPutShareInvite(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, List<long> viewers, int editAuth) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_SHARE_INVITE, userId);
            JsonArray jsonArray = new JsonArray();
            foreach (var item in viewers) jsonArray.Add(item);

            var data = new JsonObject {
                ["kanbanId"] = kanbanId,
                ["viewers"] = jsonArray,
                ["editAuth"] = editAuth
            };

            var encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "put", GetJsonHeaders("", encodedToken), url, data)) {
                    return;
                }
            }
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodedToken, false, data, onAction);
        }

        /// <summary>
        /// Uses the same body shape as KanbanPutShareInvite, without editAuth. A null viewers list
        /// throws here in the same way.
        /// </summary>
        public void KanbanPutShareKick(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, List<long> viewers) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_SHARE_KICK, userId);
            JsonArray jsonArray = new JsonArray();
            foreach (var item in viewers) jsonArray.Add(item);
            var data = new JsonObject {
                ["kanbanId"] = kanbanId,
                ["viewers"] = jsonArray,
            };

            var encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "put", GetJsonHeaders("", encodedToken), url, data)) {
                    return;
                }
            }
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodedToken, false, data, onAction);
        }


        /// <summary>
        /// Posts a form-encoded email with an empty token and has no socket path. The reply is
        /// deserialized as DefaultData rather than passed on as a JsonObject.
        /// </summary>
        public void ResetPassword(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string email) {
            var url = ServerConstant.GetApiDomain() + URL_RESET_PASSWORD;
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "회원가입 정보: " + response);
                        var data = JsonSerializer.Deserialize<DefaultData>(response);
                        onSuccess?.Invoke(data);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            StringBuilder sb = new StringBuilder("");
            sb.Append("email=" + Uri.EscapeDataString(email));
            LogUtil.GetInstance().Debug(typeof(AccountManager), "[EMAIL] 회원가입 정보: " + sb);
            NetUtil.GetInstance().DoPostAsync(GetHeaders(""), url, "", sb.ToString(), onAction);
        }

        /// <summary>
        /// HTTP GET only. count is placed in the path after userId.
        /// </summary>
        public void GetPresignedLink(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, int count) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_UPLOAD_PRESIGNED_LINK, userId, count);
            var encodedToken = SecureUtil.EncodeBase64(token);
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodedToken, false, onAction);
        }

        /// <summary>
        /// fileArray is attached to the body as it is, not copied. A JsonNode can have only one
        /// parent, so an array that already belongs to another JsonObject makes this initializer
        /// throw.
        /// </summary>
        public void KanbanPostFile(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId, JsonArray fileArray) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_POST_FILE, userId);
            var data = new JsonObject {
                ["kanbanId"] = kanbanId,
                ["cardId"] = cardId,
                ["fileNames"] = fileArray,
            };

            var encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "post", GetJsonHeaders("", encodedToken), url, data)) {
                    return;
                }
            }
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(""), url, encodedToken, false, data, onAction);
        }

        /// <summary>
        /// Removes files by sending objectIds in a PUT body, on both the socket route and the HTTP
        /// route, rather than by a DELETE. The same single-parent rule applies to objectIds.
        /// </summary>
        public void KanbanDeleteFile(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId, JsonArray objectIds) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_FILE, userId);
            var data = new JsonObject {
                ["kanbanId"] = kanbanId,
                ["cardId"] = cardId,
                ["objectIds"] = objectIds,
            };
            var encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "put", GetJsonHeaders("", encodedToken), url, data)) {
                    return;
                }
            }
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "투대 리스트STR: " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodedToken, false, data, onAction);
        }

        /// <summary>
        /// readType is forwarded unchanged with the kanban id and sent as POST.
        /// </summary>
        public void KanbanPostRead(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, int readType) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_POST_READ, userId);
            var data = new JsonObject {
                ["kanbanId"] = kanbanId,
                ["readType"] = readType
            };
            var encodedToken = SecureUtil.EncodeBase64(token);

            if (WebSocketClient.GetInstance().IsConnect()) {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "post", GetJsonHeaders("", encodedToken), url, data)) {
                    return;
                }
            }

            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(""), url, encodedToken, false, data, onAction);
        }

        /// <summary>
        /// Read-only lookup sent over HTTP GET only. Both handlers may be null; the result or error
        /// is then dropped.
        /// </summary>
        public void GetRecommendFriend(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, long userId, string token) {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_RECOMMEND_FRIEND, userId);
            var encodedToken = SecureUtil.EncodeBase64(token);
            Action<Exception, string> onAction = (err, response) => {
                if (err == null) {
                    try {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e) {
                        onFail?.Invoke(e);
                    }
                }
                else {
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodedToken, false, onAction);
        }

        /// <summary>
        /// Returns requestID unchanged unless it is -1. For -1 it advances the shared currentID and
        /// records the new id in requestIDs.
        /// </summary>
        private int GetRequestId(int requestID) {
            var id = requestID == -1 ? ++currentID : requestID;
            if (requestID == -1) {
                // Any exception from Add advances currentID and tries again, so the loop ends only
                // on an id that Add accepted. Example: currentID is 5 and 6 is already recorded,
                // so the result is 7. An id supplied by the caller is returned without being
                // recorded.
                while (true) {
                    try {
                        requestIDs.Add(id, 0);
                        break;
                    } catch (Exception) {
                        id = ++currentID;
                    }
                }
            }
            return id;
        }
    }
}
