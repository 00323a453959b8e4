/*
 * Wraps call-signalling and note endpoints as callback-style HTTP requests. Each method builds a
 * URL from a ServerConstant domain and a format template. It sends the request through NetUtil
 * with GetHeaders() and the Base64-encoded token, and gives the response to a local handler. A
 * parse exception always reaches onFail; otherwise the response, parsed as a JsonObject, goes to
 * onSuccess. A transport error also reaches onFail, but only after retries in UpdateNoteContent,
 * PostLike, DeleteLike, DeleteReply and DeleteNote: these keep a count in the shared requestIDs
 * under the key GetRequestId returns, and reissue themselves from the handler until that count
 * reaches 3.
 */
using Google.Apis.Util;
using LorraRex.Api.Net;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// POSTs a call invitation for callee to the call domain, with user_name formatted into
        /// URL_CALL_INVITE. The response reaches onSuccess as a JsonObject; a transport or parse
        /// exception reaches onFail. There is one attempt and no retry.
        /// </summary>
        public void InviteCall(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, JsonArray turnRank, string user_name, string token, string callee, string callType)
        {
            string URL = ServerConstant.GetCallDomain() + string.Format(URL_CALL_INVITE, user_name);
            // JsonNode.Parse(...) as JsonObject gives null instead of throwing when the body is
            // valid JSON but not an object, such as an array, a number or the literal null, so
            // onSuccess must accept null. An exception thrown by onSuccess itself is caught by the
            // same catch and also reported through onFail.
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);

                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected error : " + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected error : " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            // turnRank becomes a child of this body. A JsonNode can have only one parent, so an
            // array already attached to another JsonObject or JsonArray makes this initializer
            // throw InvalidOperationException before any request is sent. isWeb is always true,
            // and uuid comes from the stored UUID setting.
            JsonObject body = new JsonObject
            {
                ["callee"] = callee,
                ["callType"] = callType,
                ["rank"] = turnRank,
                ["uuid"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                ["isWeb"] = true,
            };

            // The call is not awaited, so InviteCall returns at once and results arrive only
            // through the handler.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, body, handler);
        }

        /// <summary>
        /// PUTs to URL_INCOMING_CALL_QUERY for user_name with the same rank and uuid fields as
        /// InviteCall, but without callee, callType or isWeb. Results reach the callbacks exactly
        /// as in InviteCall.
        /// </summary>
        public void IncomingCallQuery(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, JsonArray turnRank, string user_name,
            string token)
        {
            string URL = ServerConstant.GetCallDomain() + string.Format(URL_INCOMING_CALL_QUERY, user_name);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);

                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected error : " + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected error : " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            // The single-parent rule for turnRank applies here too. One JsonArray passed first to
            // InviteCall and then to this method stays attached to the first body, so the second
            // call throws unless the array is detached or copied.
            JsonObject body = new JsonObject
            {
                ["rank"] = turnRank,
                ["uuid"] = DataManager.GetInstance().GetSetting(SettingKeys.UUID)
            };

           
            
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, body, handler);
        }
        /// <summary>
        /// PUTs character, roomId and calleeUuid to the same path template as IncomingCallQuery,
        /// formatted with userName. Only the body differs, and no uuid or rank is sent.
        /// </summary>
        public void SignalingConnect(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName,
                                            string token, string character, string roomId, string calleeUuid)
        {
            string URL = ServerConstant.GetCallDomain() + string.Format(URL_INCOMING_CALL_QUERY, userName);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);

                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected error : " + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "onSignalConnected error : " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            // Null arguments are stored as JSON null values, not left out. UpdateNoteContent
            // differs: it skips null fields.
            JsonObject body = new JsonObject
            {
                ["character"] = character,
                ["roomId"] = roomId,
                ["calleeUuid"] = calleeUuid
            };

            NetUtil.GetInstance().PutJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, body, handler);
        }
        /// <summary>
        /// GETs notes for targetId from the API domain. The three longs fill URL_GET_PERSONAL_NOTES
        /// in the order userId, targetId, lastNoteId. Unlike the call methods nothing is logged,
        /// and a transport error goes straight to onFail with no retry.
        /// </summary>
        public void GetPersonalNotes(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, 
                                    long userId, string token,
                                    long targetId, long lastNoteId)
        {
            string URL = ServerConstant.GetApiDomain() 
                        + string.Format(URL_GET_PERSONAL_NOTES, userId, targetId, lastNoteId);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
        /// <summary>
        /// Same one-attempt GET pattern with URL_GET_PUBLIC_NOTES, whose template takes only userId
        /// and lastNoteId.
        /// </summary>
        public void GetPublicNotes(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    long userId, string token,
                                    long lastNoteId)
        {
            string URL = ServerConstant.GetApiDomain()
                        + string.Format(URL_GET_PUBLIC_NOTES, userId, lastNoteId);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
        public void GetRoomNoteList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, 
            long userId, string token,
            string roomId, bool isPublic, long lastNoteId, string type)
        {
            // isPublic is sent as an integer, 1 for true and 0 for false. With roomId "r1",
            // isPublic true, lastNoteId 0 and type "t", the template receives (userId, "r1", 1, 0,
            // "t"). roomId and type go into the URL as given, with no escaping by string.Format.
            string URL = ServerConstant.GetApiDomain() 
                +
                string.Format(URL_GET_ROOM_NOTE_LIST, userId, roomId, isPublic?1:0, lastNoteId, type);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
        /// <summary>
        /// Fetches one note by noteId. There is a single attempt, no logging, and the same
        /// parse-to-JsonObject result as the other GETs.
        /// </summary>
        public void GetNote(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                    long noteId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_GET_NOTE, userId, noteId);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
        /// <summary>
        /// Entry point for callers without a retry key: passes -1 as requestID for GetRequestId to
        /// resolve. coverObj defaults to the empty string, which keeps that field out of the body.
        /// </summary>
        public void UpdateNoteContent(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    long userId, string token,
                                     long noteId, string payload, string roomId, JsonArray receivers,
                                        string coverObj = "")
        {
            UpdateNoteContent(-1, onSuccess, onFail, userId, token, noteId, payload, roomId, receivers, coverObj);
        }
        /// <summary>
        /// Serves both the public overload and its own retries. The handler calls back into this
        /// overload with actualRequestId instead of the original requestID, so a retry resolves its
        /// key from the one whose count was just raised.
        /// </summary>
        public void UpdateNoteContent(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    long userId, string token,
                                     long noteId, string payload, string roomId, JsonArray receivers,
                                        string coverObj)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_UPDATE_NOTE_CONTENT, userId, noteId);
            // Resolved once per attempt, before the handler is built. The handler closes over this
            // value, so the count it reads and raises is the one for this key.
            var actualRequestId = this.GetRequestId(requestID);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    // Only transport errors are retried; a parse failure above goes to onFail at
                    // once. Each retry starts at once with no delay. If the count starts at 0,
                    // retries follow at counts 0, 1 and 2, giving three retries and four requests
                    // before onFail gets the last error.
                    if (requestIDs[actualRequestId] < 3)
                    {
                        requestIDs[actualRequestId]++;
                        this.UpdateNoteContent(actualRequestId, onSuccess, onFail,
                            userId, token, noteId, payload, roomId, receivers, coverObj);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // The body is rebuilt on every attempt from the same arguments. Fields whose argument
            // is null are left out, so a caller can send only the payload, only the room or only
            // the receivers.
            var body = new JsonObject();

            if (payload != null) body.Add("payload", payload);

            if (roomId != null) body.Add("roomId", roomId);

            // receivers itself is not added: a JsonNode can have only one parent, and each retry
            // builds a new body from the same array. The body gets its ToRelaxedJson form instead.
            if (receivers != null) body.Add("receivers", receivers.ToRelaxedJson());

            // Only the empty string is skipped here. A null coverObj passes this test and is added
            // as a JSON null value.
            if (coverObj != "") body.Add("coverObj", coverObj);

            NetUtil.GetInstance().PutJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, body, handler);
        }
        /// <summary>
        /// PUTs the entries of deleteList together with noteId to URL_DELETE_NOTE_FILES, whose URL
        /// carries only userId. There is one attempt, and a parse failure is logged before onFail.
        /// </summary>
        public void DeleteNoteFiles(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
            List<string> deleteList,
            long noteId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_NOTE_FILES, userId);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteNoteFiles Error : " + ex.Message);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };
            var body = new JsonObject()
            {
                {"deleteList", new JsonArray() },
                {"noteId", noteId },
            };

            // Each entry is appended as a JSON string, duplicates included. An empty list sends an
            // empty array. A null list throws NullReferenceException here, before any request is
            // made.
            foreach (var item in deleteList)
            {
                body["deleteList"].AsArray().Add(item);
            }
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, body, handler);
        }

        /// <summary>
        /// Public form of PostLike: passes -1 as requestID so the retrying overload resolves its
        /// own key.
        /// </summary>
        public void PostLike(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                   long noteId)
        {
            this.PostLike(-1, onSuccess, onFail, userId, token, noteId);
        }
        /// <summary>
        /// POSTs a like for noteId with a null body; the third template argument is always 0. A
        /// transport error retries under actualRequestId as in UpdateNoteContent, up to the same
        /// count of 3.
        /// </summary>
        public void PostLike(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                    long noteId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_POST_LIKE,
                                        userId, noteId, 0);
            var actualRequestId = this.GetRequestId(requestID);

            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    if (requestIDs[actualRequestId] < 3)
                    {
                        requestIDs[actualRequestId]++;
                        // Re-entering the overload rebuilds the URL and handler for the new
                        // attempt while reusing the key, so the count carries across attempts.
                        this.PostLike(actualRequestId, onSuccess, onFail, userId, token, noteId);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };
            

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, null, handler);
        }
        /// <summary>
        /// Public form of DeleteLike, passing -1 as requestID.
        /// </summary>
        public void DeleteLike(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
           long noteId)
        {
            this.DeleteLike(-1, onSuccess, onFail, userId, token, noteId);
        }
        /// <summary>
        /// Sends a DELETE for the like on noteId. The raw response is logged before parsing, so the
        /// text is in the debug log even when parsing then fails.
        /// </summary>
        public void DeleteLike(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                    long noteId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_LIKE,
                                        userId, noteId);
            var actualRequestId = this.GetRequestId(requestID);

            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteLike : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    // A transport error re-enters this overload until the count under
                    // actualRequestId reaches 3. After that, the last error goes to onFail.
                    if (requestIDs[actualRequestId] < 3)
                    {
                        requestIDs[actualRequestId]++;
                        this.DeleteLike(actualRequestId, onSuccess, onFail, userId, token, noteId);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false,  handler);
        }

        /// <summary>
        /// Public form of DeleteReply, passing -1 as requestID.
        /// </summary>
        public void DeleteReply(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    long userId, string token,
                                     long replyId)
        {
            this.DeleteReply(-1, onSuccess, onFail, userId, token, replyId);
        }
        /// <summary>
        /// Sends a DELETE for one reply by replyId, with the same response logging and retry scheme
        /// as DeleteLike.
        /// </summary>
        public void DeleteReply(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                    long replyId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_REPLY,
                                        userId, replyId);
            var actualRequestId = this.GetRequestId(requestID);

            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteReply : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    if (requestIDs[actualRequestId] < 3)
                    {
                        requestIDs[actualRequestId]++;
                        this.DeleteReply(actualRequestId, onSuccess, onFail, userId, token, replyId);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
        /// <summary>
        /// Public form of DeleteNote, passing -1 as requestID.
        /// </summary>
        public void DeleteNote(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                  long noteId)
        {
            this.DeleteNote(-1, onSuccess, onFail, userId, token, noteId);
        }
        /// <summary>
        /// Sends a DELETE for one note by noteId. It logs the raw response and retries transport
        /// errors under actualRequestId until the count reaches 3.
        /// </summary>
        public void DeleteNote(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                   long noteId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_NOTE,
                                        userId, noteId);
            var actualRequestId = this.GetRequestId(requestID);

            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteNote : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    if (requestIDs[actualRequestId] < 3)
                    {
                        requestIDs[actualRequestId]++;
                        this.DeleteNote(actualRequestId, onSuccess, onFail, userId, token, noteId);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
        /// <summary>
        /// Delete scoped by roomId as well as noteId, both formatted into URL_DELETE_NOTE_BY_ADMIN
        /// after userId. It has no requestID overload, so a transport error reaches onFail after a
        /// single attempt.
        /// </summary>
        public void DeleteNoteByAdmin(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
                                    long userId, string token,
                                    string roomId, long noteId)
        {
            string URL = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_NOTE_BY_ADMIN,
                                        userId, roomId, noteId);
            Action<Exception, string> handler = (err, response) =>
            {
                if (err == null)
                {

                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteNoteByAdmin : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(), URL,
                                    SecureUtil.EncodeBase64(token), false, handler);
        }
    }
}
