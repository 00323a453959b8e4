/*
 * Sends kanban card, log, board and archive requests to the API server. Each method builds a URL
 * from the API domain and a format constant, Base64-encodes the token, and then picks one of two
 * transports. If the shared WebSocketClient instance is connected and SendProxyData accepts the
 * request, the method returns at once and the socket path owns the callbacks. Otherwise the same
 * URL and body go to NetUtil's GET, PUT or DELETE helper, whose callback parses the response for
 * onSuccess or sends failures to onFail. GET and DELETE requests carry their ids in the URL and
 * send no body, while PUT requests carry ids in a JSON body and only the user id in the URL.
 */
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket;
using Org.BouncyCastle.Asn1.Crmf;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    /// <summary>
    /// 계정 처리
    /// </summary>
    public partial class AccountManager
    {
        /// <summary>
        /// 카드 상세
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="cardId">카드ID</param>
        public void KanbanGetCardDetail(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long cardId)
        {
            // The ids fill the format constant's placeholders in the order given. For example,
            // userId 7, kanbanId 12 and cardId 34 become placeholders {0}, {1} and {2}, so
            // swapping arguments here silently targets a different resource.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_GET_CARD_DETAIL, userId, kanbanId, cardId);
            // The encoded token is computed once and used by both transports. The socket path puts
            // it into the JSON headers, and the HTTP path passes it to NetUtil as a separate
            // argument.
            string encodeToken = SecureUtil.EncodeBase64(token);
            // The socket is tried only while IsConnect reports true. When it is not connected,
            // control goes straight to the HTTP request below.
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // SendProxyData receives the caller's handlers directly, so on this path the
                // parsing lambda below is never built. A GET sends a null body.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "GET",
                    GetJsonHeaders("", encodeToken),
                    url,
                    null))
                {
                    // Returning here is what keeps the request from also going out over HTTP. If
                    // SendProxyData returns false, execution falls through and the request is sent
                    // by NetUtil instead.
                    return;
                }
            }

            // The callback has two arms. A non-null err means the transport failed and goes
            // straight to onFail, while a null err means response holds text that still has to be
            // parsed.
            Action <Exception,string> callbackJsonResponse = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The "as JsonObject" cast gives null when the text parses to an array or
                        // a plain value, so onSuccess can receive null. An exception thrown inside
                        // onSuccess is caught by the same catch block and reported to onFail.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure from malformed JSON is reported through onFail instead
                        // of escaping the callback. Both handlers are invoked with ?., so a null
                        // handler is simply skipped.
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    // The transport error is passed through unchanged, without wrapping it in
                    // another exception.
                    onFail?.Invoke(err);
                }
            };
            // The HTTP fallback gets plain headers from GetHeaders(""), not the JSON headers used
            // on the socket path. The call returns before the response arrives, and the result
            // reaches the caller only through callbackJsonResponse.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodeToken, false, callbackJsonResponse);

        }

        /// <summary>
        /// 칸반 로그
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="queryLogId">로그 ID</param>
        public void KanbanGetLog(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long queryLogId)
        {
           
            // queryLogId is the third placeholder after userId and kanbanId. It selects which log
            // entries this request asks for.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_GET_LOG, userId, kanbanId, queryLogId);
            string encodeToken = SecureUtil.EncodeBase64(token);
            // The transport choice matches KanbanGetCardDetail: try the socket first, and fall
            // back to HTTP only when the socket is disconnected or refuses the request.
            if (WebSocketClient.GetInstance().IsConnect())
            {
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "GET",
                    GetJsonHeaders("", encodeToken),
                    url,
                    null))
                {
                    return;
                }
            }
            // This uses the same parse-or-fail callback as the other methods, so the same null
            // result from the JsonObject cast can reach onSuccess.
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // This is a GET with no body. The log position is carried entirely by queryLogId in
            // the URL.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodeToken, false, callbackJsonResponse);

        }

        /// <summary>
        /// 카드 로그
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="cardId">카드ID</param>
        /// <param name="queryLogId">로그 ID</param>
        public void KanbanGetCardLog(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long cardId,
            long queryLogId)
        {
            // Four values fill the format here. cardId comes before queryLogId, so the constant
            // must have its card placeholder ahead of its log placeholder.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_GET_CARD_LOG, 
                userId, 
                kanbanId,
                cardId,
                queryLogId);
            string encodeToken = SecureUtil.EncodeBase64(token);
            // If the socket accepts the request, the HTTP call below is skipped for this card log
            // request.
            if (WebSocketClient.GetInstance().IsConnect())
            {
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "GET",
                    GetJsonHeaders("", encodeToken),
                    url,
                    null))
                {
                    return;
                }
            }
            // Errors and parse failures are handled the same way as in KanbanGetLog. Only the URL
            // differs between the two.
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // The result is delivered asynchronously through callbackJsonResponse, and this method
            // returns void right after queuing the request.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodeToken, false, callbackJsonResponse);

        }

        /// <summary>
        /// 아카이브된 카드 리스트
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="archiveTime">아카이브 시간</param>
        /// <param name="searchText">검색어</param>
        public void KanbanLoadmoreArchive(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long archiveTime,
            string searchText = "")
        {
            // archiveTime fills the third placeholder. The caller passes a time value, and the
            // request asks for archived cards relative to that time.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_LOADMORE_ARCHIVE, userId, kanbanId, archiveTime);
            // Only an exactly empty string skips the search term. A null searchText passes this
            // check, and the ?? below turns it into an empty value, so the URL then ends with
            // "&search=" and nothing after it.
            if(searchText != "")
            {
                // EscapeDataString percent-encodes reserved characters, so a term such as "a b&c"
                // becomes "a%20b%26c". Without it, the raw '&' would start a new query parameter.
                // The term is joined with '&', not '?'.
                url += "&search=" + Uri.EscapeDataString(searchText ?? "");
            }
            // The token is encoded only after the search term has been added to the URL, so both
            // transports receive the final URL.
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The search term travels inside the URL on both paths. The socket request still
                // has a null body.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "GET",
                    GetJsonHeaders("", encodeToken),
                    url,
                    null))
                {
                    return;
                }
            }
            // A missing or unparsable response reaches onFail. A parsed object, or null for any
            // non-object JSON, reaches onSuccess.
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // Same GET fallback as the other read methods, using the URL that includes the
            // optional search term.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, encodeToken, false, callbackJsonResponse);
        }

        /// <summary>
        /// 칸반 업데이트
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="title">칸반 타이틀</param>
        /// <param name="background">백그라운드 ID</param>
        /// <param name="coverObject">커버 이미지</param>
        public void KanbanPutInfo(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            string title,
            int background,
            string coverObject = "")
        {
            // Only userId goes into the URL. The kanban to update is identified by kanbanId in the
            // body.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_INFO, userId);
            // The body always carries kanbanId and title. Exactly one of coverObject or
            // backgroundId is added below.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                {"title", title }
            };
            // A non-empty coverObject wins, and background is then ignored. For example,
            // coverObject "x" with background 3 sends only coverObject, while the default "" with
            // background 3 sends backgroundId 3.
            if(coverObject != "")
            {
                postParams.Add("coverObject", coverObject);
            }
            else
            {
                // The int background goes into the JSON body as a number under the key
                // backgroundId.
                postParams.Add("backgroundId", background);
            }
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The PUT body is sent through the socket as the same JsonObject that the HTTP
                // path would use. Only one of the two paths runs, because of the return below.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            // Same response handling as the read methods. The update's result, if any, is parsed
            // into a JsonObject for onSuccess.
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // PutJsonAsync takes the body as a separate argument, after the flag and before the
            // callback.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }

        /// <summary>
        /// 보드 타이틀 수정
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="boardId">보드ID</param>
        /// <param name="title">보드 타이틀</param>
        public void KanbanPutBoardTitle(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long boardId,
            string title)
        {
            // The URL names only the user. The board is picked by kanbanId and kanbanBoardId in
            // the body.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_BOARD_TITLE, userId);
            // The body uses the key "kanbanBoardId" for boardId. The key names here, not the
            // parameter names, are what the server receives.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "kanbanBoardId", boardId },
                {"title", title }
            };
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // If the socket accepts the title change, no HTTP request is made.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // This is the HTTP fallback for the title update, and it has the same body and
            // callback as the socket path.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }

        /// <summary>
        /// 보드 포지션 수정
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="boardId">보드ID</param>
        /// <param name="position">포지션</param>
        public void KanbanPutBoardPosition(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long boardId,
            long position)
        {
            // Like the title update, this position update puts only userId into the URL.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_BOARD_POSITION, userId);
            // position is a long here, while KanbanPutCardPosition takes a double. The value is
            // sent as given, without rounding or range checks.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "kanbanBoardId", boardId },
                {"position", position }
            };
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // If the socket did not take the request, the position change goes out as a PUT with
            // the body built above.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }       

        /// <summary>
        /// 카드 포지션 수정
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="boardId">보드ID</param>
        /// <param name="cardId">동적 카드ID</param>
        /// <param name="position">포지션</param>
        public void KanbanPutCardPosition(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long boardId,
            long cardId,
            double position)
        {
            // The URL carries only userId, and the card and its target board are named in the
            // body.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_CARD_POSITION, userId);
            // The card id is sent under "dynamicRowId", not "cardId". Both kanbanBoardId and
            // position are included, so one request can set the board and the place within it.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "dynamicRowId", cardId },
                { "kanbanBoardId", boardId },
                {"position", position }
            };
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The socket request carries the full position body. A true result ends the method
                // before the HTTP fallback.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // A double position such as 1.5 is serialized as a JSON number and keeps its fraction.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }



        /// <summary>
        /// 카드 아카이브
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="cardId">카드ID</param>
        public void KanbanPutCardArchive(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long cardId)
        {
            // This archive call builds its URL the same way as the other PUT methods, but it never
            // consults WebSocketClient.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_CARD_ARCHIVE, userId);
            // The callback is defined before the body here. The order does not matter, because
            // nothing runs until PutJsonAsync calls it.
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // Only the kanban id and the card id, under "dynamicRowId", are sent. No board id is
            // part of this request.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "dynamicRowId",  cardId },
            };
            // The token is encoded inline, since no socket path needs it. The request always goes
            // through NetUtil.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, postParams, callbackJsonResponse);
        }

        /// <summary>
        /// 보드내 카드 전체 아카이브
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="boardId">보드ID</param>
        public void KanbanPutAllCardArchive(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long boardId)
        {
            // The URL carries only userId. The whole board to archive is named in the body.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_ALL_CARD_ARCHIVE, userId);
            // The board is identified by kanbanBoardId, and no card ids are sent, so the request
            // targets every card on that board.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "kanbanBoardId",  boardId }
            };
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The socket is tried first, as in the other PUT methods, and the HTTP call runs
                // only when it declines.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // This is the HTTP fallback for archiving all cards on the board.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }

        /// <summary>
        /// 카드 아카이브 해제
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="cardId">카드ID</param>
        /// <param name="boardId">보드ID</param>
        public void KanbanPutCardUnarchive(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long cardId,
            long boardId = -1)
        {
            // This overload sends one card id. The overload below sends several ids as a
            // JsonArray, using the same URL constant.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_CARD_UNARCHIVE, userId);
            // The card goes under "dynamicRowId", matching the key used when archiving.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "dynamicRowId",  cardId },
            };
            // The default -1 means no board id is sent. Any value of 0 or more, including 0, adds
            // kanbanBoardId to the body.
            if (boardId >= 0)
            {
                postParams.Add("kanbanBoardId", boardId);
            }
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The socket sees the body with or without kanbanBoardId, depending on the check
                // above.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // This is the HTTP fallback for restoring a single card.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }

        /// <summary>
        /// 카드 아카이브 해제
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="cardId">카드ID</param>
        /// <param name="boardId">보드ID</param>
        public void KanbanPutCardUnarchive(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            JsonArray cardId,
            long boardId = -1)
        {
            // This URL is the same as in the single-id overload. Only the shape of dynamicRowId
            // differs.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_CARD_UNARCHIVE, userId);
            // Here dynamicRowId holds the whole JsonArray. Adding it makes this object its parent,
            // and System.Text.Json throws InvalidOperationException if the array already belongs
            // to another node.
            JsonObject postParams = new JsonObject
            {
                { "kanbanId", kanbanId },
                { "dynamicRowId",  cardId },
            };
            // The same -1 default rule applies. A board id of 0 or more is sent along with all the
            // listed cards.
            if (boardId >= 0)
            {
                postParams.Add("kanbanBoardId", boardId);
            }
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "PUT",
                    GetJsonHeaders("", encodeToken),
                    url,
                    postParams))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // The array body goes out in a single PUT, so all the listed cards are restored in one
            // request.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, encodeToken, false, postParams, callbackJsonResponse);
        }

        /// <summary>
        /// 보드 삭제
        /// </summary>
        /// <param name="onSuccess">성공 이벤트 함수</param>
        /// <param name="onFail">실패 이벤트 함수</param>
        /// <param name="userId">유저ID</param>
        /// <param name="token">토큰</param>
        /// <param name="kanbanId">칸반ID</param>
        /// <param name="boardId">보드ID</param>
        public void KanbanDeleteBoard(OnRequestSuccessHandler onSuccess,
            OnRequestFailHandler onFail,
            long userId,
            string token,
            long kanbanId,
            long boardId)
        {
            // The delete request carries kanbanId and boardId in the URL, not in a body.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_BOARD, userId, kanbanId, boardId);
            string encodeToken = SecureUtil.EncodeBase64(token);
            if (WebSocketClient.GetInstance().IsConnect())
            {
                // The method is "DELETE" with a null body, so the ids in the URL are all the
                // server receives about the target.
                if (WebSocketClient.GetInstance().SendProxyData(
                    onSuccess,
                    onFail,
                    "DELETE",
                    GetJsonHeaders("", encodeToken),
                    url,
                    null))
                {
                    return;
                }
            }
            Action<Exception, string> callbackJsonResponse = (err, response) =>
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
            // DeleteJsonAsync takes no body argument. Its callback is the same parse-or-fail
            // lambda used by every other method here.
            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(""), url, encodeToken, false, callbackJsonResponse);
        }
    }
}
