/*
 * Builds and sends the account manager's kanban, chatroom, block-list and anonymous-chatroom
 * requests, each reporting back through an onSuccess/onFail callback pair. Each method composes a
 * URL from ServerConstant.GetApiDomain() plus a route constant and encodes the token with
 * SecureUtil.EncodeBase64. The two kanban methods and GetChatrooms first try to proxy the call
 * over the WebSocketClient singleton while it is connected, and stop there if SendProxyData
 * accepts it. Otherwise, and for every other method, the request goes through the NetUtil
 * singleton with a callback lambda that parses the response body as a JsonObject for onSuccess and
 * routes transport or parse errors to onFail.
 */
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        #region Kanban API

        /*
         * 칸반 체크리스트 삭제
         */
        public void KanbanCardDeleteCheckList(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, long userId, string token, long kanbanId, long cardId, long itemId)
        {
            // The route constant is formatted with userId as argument 0, then kanbanId, cardId and
            // itemId are appended as path segments, so ids 5, 7 and 9 give a URL ending in /5/7/9.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CARD_CHECK_LIST, userId);
            url += "/" + kanbanId + "/" + cardId + "/" + itemId;

            // The token is sent in its SecureUtil.EncodeBase64 form on both the WebSocket and HTTP
            // paths, so it is encoded once here, before either path is chosen.
            string base64TokenString = SecureUtil.EncodeBase64(token);
            // Proxying over the socket is attempted only while WebSocketClient reports a
            // connection.
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // A true result from SendProxyData means it has taken the request along with the
                // onSuccess and onFail callbacks. A false result falls through to the HTTP request
                // below, so the call is still sent.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, ServerConstant.HTTP_METHOD_DELETE, AccountManager.GetJsonHeaders("", base64TokenString), url, null))
                {
                    // Returning here keeps the HTTP request from also being sent, which would
                    // issue the delete twice.
                    return;
                }
            }

            // Shared callback shape: a null err means the transport succeeded and the body is
            // parsed, while a non-null err is forwarded to onFail unchanged.
            Action<Exception?, string> method = (Exception? err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "KanbanCardDeleteCheckList response : " + response);
                        // JsonNode.Parse throws on malformed text, which the catch turns into
                        // onFail. A body that parses to an array or a plain value becomes null
                        // through the as cast, so onSuccess can receive null. An exception thrown
                        // by onSuccess itself is also caught and reported to onFail.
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
            // The HTTP path uses the plain GetHeaders set and passes the encoded token to
            // DeleteJsonAsync separately, while the proxy path put the token into GetJsonHeaders.
            NetUtil.GetInstance().DeleteJsonAsync(AccountManager.GetHeaders(""), url, base64TokenString, false, method);
        }

        /*
         * 칸반 즐겨찾기
         * URL_KANBAN_FAVORITE
         */
        public void KanbanFavorite(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, long userId, string token, long kanbanId, bool favor)
        {
            string url = "";
            // With favor true, kanbanId goes into the URL as format argument 1 and the request is
            // a DELETE. With favor false, the URL carries only userId and kanbanId goes in a POST
            // body instead. For kanbanId 42 the true branch yields a URL ending in /42.
            if (favor)
            {
                url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_FAVORITE + "/{1}", userId, kanbanId);
            }
            else
            {
                url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_FAVORITE, userId);
            }
            // The body is built in both branches but sent only on the POST paths. The DELETE paths
            // pass null or no body.
            JsonObject jsonObject = new JsonObject { { "kanbanId", kanbanId } };

            string base64TokenString = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The verb chosen for the socket matches the one chosen for the HTTP fallback at
                // the end, so both transports hit the same route with the same method.
                if (favor)
                {
                    if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, ServerConstant.HTTP_METHOD_DELETE, AccountManager.GetJsonHeaders("", base64TokenString), url, null))
                    {
                        return;
                    }
                }
                else
                {
                    if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, ServerConstant.HTTP_METHOD_POST, AccountManager.GetJsonHeaders("", base64TokenString), url, jsonObject))
                    {
                        return;
                    }
                }
            }

            Action<Exception?, string> method = (Exception? err, string response) =>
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
            // This is the same favor split as in the proxy branch: a DELETE without a body, or a
            // POST carrying the kanbanId body.
            if (favor)
            {
                NetUtil.GetInstance().DeleteJsonAsync(AccountManager.GetHeaders(""), url, base64TokenString, false, method);
            }
            else
            {
                NetUtil.GetInstance().PostJsonAsync(AccountManager.GetHeaders(""), url, base64TokenString, false, jsonObject, method);
            }
        }
        #endregion

        /**
         * 클라이언트 화면 다른 곳 수정사항 있을 시 클라이언트에 알림
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : /v1/users/hangup
         * */
        public void DoHangup(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string userName, string token, string queryStr)
        {
            // queryStr is appended verbatim after the route, so the caller must supply any leading
            // separator and any encoding of the values.
            string url = ServerConstant.GetApiDomain() + URL_HANGUP + queryStr;
            Action<Exception?, string> method = (Exception? err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DoHangup response : " + response);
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
            // Unlike most methods here, this request skips the WebSocket proxy and the GetHeaders
            // set, sending only the userName header built here.
            NameValueCollection headers = new NameValueCollection();
            headers.Add("userName", userName);
            string base64TokenString = SecureUtil.EncodeBase64(token);
            // DoDeleteJsonAsync is called without the boolean argument that the other NetUtil
            // calls pass as false.
            NetUtil.GetInstance().DoDeleteJsonAsync(headers, url, base64TokenString, method);
        }

        /**
         * 채널 목록 리스트 조회
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : /v2/rooms/kkm/pagination
         */
        public void GetChatrooms(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string user_name, string token, string roomid)
        {
            // The route is formatted with user_name as argument 0 and roomid as argument 1.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_CHATROOMS, user_name, roomid);

            string base64TokenString = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The proxy path carries user_name in its JSON headers, while the HTTP fallback
                // below uses GetHeaders with an empty name.
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, ServerConstant.HTTP_METHOD_GET, AccountManager.GetJsonHeaders(user_name, base64TokenString), url, null))
                {
                    return;
                }
            }

            Action<Exception?, string> method = (Exception? err, string response) =>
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
                    // Only transport errors are logged here. Parse failures in the try block go to
                    // onFail without a log line.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "GetChatrooms err : " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().GetJsonAsync(AccountManager.GetHeaders(""), url, base64TokenString, false, method);
        }

        /**
         * 채팅방 참여자 목록 조회
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : chatrooms/member
        // 2) Body(Json) : userName, roomid
        */
        public void GetChatroomsMember(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string userName, string token, JsonArray roomId)
        {
            // This lookup always goes over HTTP, with no WebSocket proxy attempt.
            string url = ServerConstant.GetApiDomain() + URL_GET_CHATROOMS_MEMBER;
            Action<Exception?, string> method = (Exception? err, string response) =>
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "GetChatroomsMember err : " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            // roomId is placed under "roomid" as given, so one request can carry several room ids.
            // The array becomes a child of this object, and System.Text.Json throws if the node
            // already has a parent, so callers need to pass an array that is not attached
            // elsewhere.
            JsonObject jsonObject = new JsonObject { { "userName", userName }, { "roomid", roomId} };
            NetUtil.GetInstance().PostJsonAsync(AccountManager.GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, jsonObject, method);
        }
        public void GetAnonymousChatroomsMember(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string userName, string token, long roomId)
        {
            // Posts to the same member route as GetChatroomsMember, but for a single anonymous
            // room.
            string url = ServerConstant.GetApiDomain() + URL_GET_CHATROOMS_MEMBER;
            Action<Exception?, string> method = (Exception? err, string response) =>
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "GetAnonymousChatroomsMember err : " + err.Message);
                    onFail?.Invoke(err);
                }
            };
            // The room id is also sent as a header under ServerConstant.NAME_ROOMID in its
            // ToString form, so 1024 is sent as the text 1024.
            NameValueCollection headers = AccountManager.GetHeaders("");
            headers.Add(ServerConstant.NAME_ROOMID, roomId.ToString());
            // The single roomId is wrapped in a one-element array so the body has the same roomid
            // array shape that GetChatroomsMember sends.
            JsonObject jsonObject = new JsonObject { { ServerConstant.PARAM_USERNAME, userName }, { "roomid", new JsonArray() { roomId } } };
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, method);
        }

        /**
         * 차단 사용자 목록 조회
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : /v1/users/{userName}/blockUsers
         */
        public void GetBlockChatrooms(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string userName, string token)
        {
            // userName fills argument 0 of the route. No proxy attempt is made, and parse or
            // transport errors reach onFail without logging.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_BLOCK_CHATROOMS, userName);
            Action<Exception?, string> method = (Exception? err, string response) =>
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
            NetUtil.GetInstance().GetJsonAsync(AccountManager.GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, method);
        }

        #region 익명 채팅방 API
        /*
         * 익명 채팅방 생성
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : /v2/anonymousChatroom
        */
        public void AnonymousRoomCreate(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string userName, string token, 
            string nickname, string userPhoto, string roomPhoto, string title, string introduction, string backgroundImg,
            long messageSurvivalLimit, long adminLevel, long classification, long frequency, bool switchat, string encryptedChatKey, long keyVer,
            string requestId)
        {
            // Creation goes straight to HTTP with the empty-name GetHeaders set, so the user's
            // identity travels only in the body's userName field.
            string url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_ROOM_CREATE;
            Action<Exception?, string> method = (Exception? err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        // Only parse or callback failures are logged. Transport errors in the else
                        // branch reach onFail without a log line.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "AnonymousRoomCreate err : " + e);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };
            // Several wire keys differ from their parameter names: messageSurvivalLimit is sent as
            // limitchatSurvival, backgroundImg as bgimg, userPhoto as userphoto, switchat as
            // switchChat, encryptedChatKey as encryptedKeyMap and requestId as request_id.
            // Renaming a key changes what the server receives.
            JsonObject jsonObject = new JsonObject 
            { 
                { "userName", userName }, { "nickname", nickname }, { "userphoto", userPhoto }, { "roomphoto", roomPhoto }, { "title", title },
                { "introduction", introduction }, { "bgimg", backgroundImg }, { "limitchatSurvival", messageSurvivalLimit }, 
                { "adminLevel", adminLevel }, { "classification", classification }, { "frequency", frequency }, { "switchChat", switchat },
                { "keyVer", keyVer },
                { "encryptedKeyMap", encryptedChatKey },
                { "request_id", requestId }
            };
            NetUtil.GetInstance().PostJsonAsync(AccountManager.GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, jsonObject, method);
        }
        /*
         * 익명 채팅방 강퇴
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : /v2/anonymousChatroom/kick
        */
        public void AnonymousRoomKickMember(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string userName, string token,
            long chatroomId, List<string> anonymousNames)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_ROOM_KICK_MEMBER;
            Action<Exception?, string> method = (Exception? err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "AnonymousRoomKickMember err : " + e);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };
            NameValueCollection headers = AccountManager.GetHeaders("");
            // The target room is identified only by the NAME_ROOMID header, while the body holds
            // the acting userName and the names to remove.
            headers.Add(ServerConstant.NAME_ROOMID, chatroomId.ToString());
            // The names are copied one by one into a new JsonArray in list order. An empty list
            // sends an empty array, and a null list throws here before any request is made.
            JsonArray anonymousNamesParam = new JsonArray();
            foreach (string anonymousName in anonymousNames)
                anonymousNamesParam.Add(anonymousName);
            JsonObject jsonObject = new JsonObject
            {
                { "userName", userName }, { "anonymousName", anonymousNamesParam }
            };
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, method);
        }
        /*
         * 익명 채팅방 퇴장
        /////////////////////////////////////////////////////////////////////////////////////////////////////////
        // 1) Url : /v2/anonymousChatroom/leave
        */
        public void AnonymousRoomLeave(OnRequestSuccessHandler? onSuccess, OnRequestFailHandler? onFail, string token, string userName,
            long chatroomId)
        {
            // Callers must pass token before userName here, the reverse of the other methods in
            // this file. Swapping them compiles without error because both are strings.
            string url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_ROOM_LEAVE;
            Action<Exception?, string> method = (Exception? err, string response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "AnonymousRoomLeave err : " + e);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };
            NameValueCollection headers = AccountManager.GetHeaders("");
            // As in the kick request, the room is identified by the header and the body carries
            // only userName.
            headers.Add(ServerConstant.NAME_ROOMID, chatroomId.ToString());
            JsonObject jsonObject = new JsonObject
            {
                { "userName", userName }
            };
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonObject, method);
        }
        #endregion
    }
}
