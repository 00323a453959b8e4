/*
 * Sends account REST calls for kept files, syncing deleted messages and chatrooms, friends,
 * profile lookup and reports, and each call reports back through the caller's onSuccess/onFail
 * pair. Every method builds its URL from ServerConstant.GetApiDomain() plus a format constant,
 * Base64-encodes the token and passes a callback to NetUtil's GET, POST or DELETE helper. Five of
 * them first offer the request to a connected WebSocketClient as proxy data and stop there if
 * SendProxyData returns true. Each callback logs the raw response, parses it and sends exceptions
 * to onFail. The keep list, backup key and keep file deletion methods repeat themselves on
 * transport errors and count attempts in requestIDs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.Model;
using LorraRex.WebSocket;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// Looks up profiles for a batch of user names in one POST, sent over the WebSocket proxy
        /// when it accepts the request and over HTTP otherwise; there is no retry on failure.
        /// </summary>
        public void GetProfileByUserName(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token, List<string> userNameList)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_PROFILE_GET_BY_NAME;

            // Names are copied in list order, so duplicates are kept, and an empty list sends an
            // empty array rather than skipping the request.
            var userArray = new JsonArray();
            foreach (var userName in userNameList) userArray.Add(userName);
            JsonObject requestBody = new JsonObject
            {
                [AccountConstants.RES_USER_ID] = userId,
                [AccountConstants.RES_USER_LIST] = userArray
            };
            // The token is encoded once and reused: it goes into the proxy headers and is passed
            // separately to the HTTP call, so both paths carry the same value.
            string encodeToken = SecureUtil.EncodeBase64(token);
            // The proxy is tried only while the socket reports a connection, and a false return
            // from SendProxyData falls through to plain HTTP, so the request is never dropped just
            // because the proxy declined it.
            if (WebSocketClient.GetInstance().IsConnect() == true)
            {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(string.Empty, encodeToken), url, requestBody) == true) return;
            }

            // The HTTP callback runs only on the fallback path. A transport error goes straight to
            // onFail, and a response that JsonNode.Parse rejects becomes an exception that also
            // reaches onFail.
            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP + response);
                        // The onSuccess call sits inside the try, so an exception thrown by the
                        // caller's own handler is also caught and passed to onFail. A valid
                        // response that is not a JSON object, such as an array, makes the as cast
                        // yield null, which is then passed to onSuccess.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else onFail?.Invoke(err);
            };

            // GetHeaders is given an empty string here, while the token travels as its own
            // argument to PostJsonAsync.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(string.Empty), url, encodeToken, false, requestBody, cb);
        }

        public void GetKeepList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                           long keepId)
        {
            // Passing -1 marks a first attempt, and GetRequestId turns that into the slot used for
            // retry counting.
            GetKeepList(-1, onSuccess, onFail, userId, token, keepId);
        }

        /// <summary>
        /// Fetches the keep list for keepId and retries on transport errors; parse errors and
        /// handler exceptions are never retried.
        /// </summary>
        public void GetKeepList(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                          long keepId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_KEEP_LIST_AFTER_KEEPID, userId, keepId);

            // The id is read once here and captured by the callback, so every attempt of this
            // request reads and updates the same requestIDs entry.
            int id = GetRequestId(requestID);
            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP2 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    // Only a transport error takes this branch. While the counter for id is below
                    // 3 the request is sent again; for example, if the entry starts at 0, failures
                    // seen at 0, 1 and 2 each trigger a new attempt, and the failure seen at 3 is
                    // reported.
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        // The retry passes id instead of the caller's original requestID and
                        // reuses the same captured arguments, so keepId and the token stay
                        // unchanged between attempts.
                        GetKeepList(id, onSuccess, onFail, userId, token, keepId);
                        return;
                    }
                    else
                    {
                        // Only the last transport error reaches onFail; errors from earlier
                        // attempts are not reported.
                        onFail?.Invoke(err);
                    }
                }
            };

            // The token is encoded again on each attempt, because every retry goes back through
            // this method.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, cb);
        }

        public void GetKeepBackupKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token)
        {
            // This overload is the first-attempt entry point and follows the same -1 convention as
            // the keep list overload.
            GetKeepBackupKey(-1, onSuccess, onFail, userId, token);
        }

        /// <summary>
        /// Fetches the keep backup key for userId using the same retry scheme as GetKeepList: up to
        /// the counter limit on transport errors and none on parse or handler errors.
        /// </summary>
        public void GetKeepBackupKey(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_KEEP_BACKUP_KEY, userId);

            int id = GetRequestId(requestID);
            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP2 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    // The same counter check applies as in GetKeepList, with the count kept in
                    // this request's own requestIDs entry.
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        GetKeepBackupKey(id, onSuccess, onFail, userId, token);
                        return;
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, cb);
        }

        public void DeleteKeepFiles(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                          string objectId)
        {
            // This overload starts a deletion with -1 so a fresh retry slot is assigned.
            DeleteKeepFiles(-1, onSuccess, onFail, userId, token, objectId);
        }

        /// <summary>
        /// Deletes the kept object named by objectId through an HTTP DELETE. A transport error
        /// triggers a repeat DELETE of the same URL until the counter reaches 3.
        /// </summary>
        public void DeleteKeepFiles(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                          string objectId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_KEEP_FILE, userId, objectId);

            int id = GetRequestId(requestID);
            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP3 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    // Each retry sends the whole deletion again, so the server may see the same
                    // DELETE more than once if an earlier attempt was processed but its response
                    // was lost.
                    if (requestIDs[id] < 3)
                    {
                        requestIDs[id] = requestIDs[id] + 1;
                        DeleteKeepFiles(id, onSuccess, onFail, userId, token, objectId);
                        return;
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, cb);
        }


        /// <summary>
        /// Asks whether the file identified by fileKey has expired. This call is HTTP only, with no
        /// proxy and no retry, so the first transport error goes straight to onFail.
        /// </summary>
        public void CheckFileExpire(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                          string fileKey)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_CHECK_FILE_EXPIRE, userId, fileKey);

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP3 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, cb);
        }

        /// <summary>
        /// Fetches deleted-message sync records, with lastServerId and limit formatted into the URL
        /// query. The WebSocket proxy is preferred when it is connected.
        /// </summary>
        public void GetDeletedMessages(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                               long lastServerId, int limit)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_SYNC_DELETE_MESSAGE, userId, lastServerId, limit);
            string encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect() == true)
            {
                // A GET carries no body, so null is passed as the proxy payload.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_GET, GetJsonHeaders(string.Empty, encodedToken), url, null) == true) return;
            }

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // Every deletion-sync method logs under the same RSP4 tag, so these log
                        // lines show the response but not which of the methods produced it.
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP4 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(string.Empty), url, encodedToken, false, cb);
        }

        /// <summary>
        /// Fetches deleted-chatroom sync records through the same proxy-then-HTTP path as
        /// GetDeletedMessages, with lastServerId and limit in the URL.
        /// </summary>
        public void GetDeletedChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                               long lastServerId, int limit)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_SYNC_DELETE_CHATROOM, userId, lastServerId, limit);
            string encodedToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect() == true)
            {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_GET, GetJsonHeaders(string.Empty, encodedToken), url, null) == true) return;
            }

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP4 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(string.Empty), url, encodedToken, false, cb);
        }

        /// <summary>
        /// Posts deletion-sync data for one chatroom, whose name is part of the URL. The caller's
        /// requestBody is sent unchanged on whichever path is taken.
        /// </summary>
        public void SetDeletedMessages(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                               string chatroomName, JsonObject requestBody)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_SYNC_DELETE_MESSAGE, userId, chatroomName);
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect() == true)
            {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(string.Empty, encodeToken), url, requestBody) == true) return;
            }

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP4 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(string.Empty), url, encodeToken, false, requestBody, cb);
        }

        /// <summary>
        /// Posts chatroom deletion-sync data, with period formatted into the URL. Like the other
        /// sync calls it tries the proxy first and does not retry.
        /// </summary>
        public void SetDeletedChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                               long period, JsonObject requestBody)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_SYNC_DELETE_CHATROOM, userId, period);
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect() == true)
            {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(string.Empty, encodeToken), url, requestBody) == true) return;
            }

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP4 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(string.Empty), url, encodeToken, false, requestBody, cb);
        }

        /// <summary>
        /// Posts deletion-sync data covering several chatrooms in one body. Unlike the
        /// single-chatroom variants it never tries the WebSocket proxy and always uses HTTP.
        /// </summary>
        public void SetDeletedMultiChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string? token,
                                               JsonObject requestBody)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_SYNC_DELETE_MULTI_CHATROOM, userId);

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP5 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, requestBody, cb);
        }

        /// <summary>
        /// Sends a friend request for a single target user. The body holds the user type and a
        /// one-element target list, and the request goes out only after the callback is built.
        /// </summary>
        public void AddFriend(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string targetUserName, int userType)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_ADD_FRIEND, userId);

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP5 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else onFail?.Invoke(err);
            };

            string userName = targetUserName;
            // A leading PATH_DEL_SYMBOL is removed with Substring(1), which drops exactly one
            // character; a null targetUserName throws here before any request is made.
            if (userName.StartsWith(RestConstants.PATH_DEL_SYMBOL)) userName = userName.Substring(1);
            JsonObject user = new JsonObject { [AccountConstants.PRM_USER_NAME] = userName };
            // The target list is an array even though it holds one user, so the body has the same
            // shape as a request for several users.
            JsonObject requestBody = new JsonObject { [AccountConstants.PRM_USER_TYPE] = userType, [AccountConstants.PRM_TARGET_USERS] = new JsonArray { user } };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, requestBody, cb);
        }

        /// <summary>
        /// Removes a friend through an HTTP DELETE. The cleaned name and userType are part of the
        /// URL path, and no body is sent.
        /// </summary>
        public void DeleteFriend(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string targetUserName, int userType)
        {
            string userName = targetUserName;
            // The name is cleaned the same way as in AddFriend, so the same prefixed name refers
            // to the same user in both calls.
            if (userName.StartsWith(RestConstants.PATH_DEL_SYMBOL)) userName = userName.Substring(1);
            string url = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_FRIEND, userId, userName, userType);

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP6 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else onFail?.Invoke(err);
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, cb);
        }

        /// <summary>
        /// Files a report. reportType, reportId and illegalType are formatted into the URL, and
        /// descripition and attach go in the JSON body.
        /// </summary>
        public void ReportIllegal(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, int reportType, long reportId, int illegalType, string descripition, string attach)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_ILLEGAL_REPORT, userId, reportType, reportId, illegalType);

            Action<Exception, string> cb = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(GetType(), HttpTag.RSP1 + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                        return;
                    }
                }
                else onFail?.Invoke(err);
            };

            // The two strings are stored as given, so a null value becomes a JSON null in the body
            // rather than being left out.
            JsonObject requestBody = new JsonObject { [AccountConstants.PRM_ILLEGAL_DESC] = descripition, [AccountConstants.PRM_ILLEGAL_ATTACH] = attach };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(string.Empty), url, SecureUtil.EncodeBase64(token), false, requestBody, cb);
        }
    }
}
