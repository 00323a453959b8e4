/*
 * Sends account, chat, kanban and safebox requests to the API server and hands the parsed replies
 * back through callbacks. Each method builds its URL from ServerConstant.GetApiDomain() and an
 * endpoint constant, takes headers from GetHeaders("") plus the caller's email, and passes a
 * request with a response callback to NetUtil. Each HTTP callback works the same way: with no
 * transport error it parses the response text and passes it to onSuccess, and a parse exception or
 * a transport error goes to onFail. GetMessageStateV4 and GetMessageV4 first try to send their GET
 * as a proxied request over the connected WebSocketClient, and use HTTP only when that path is not
 * taken. The bearer value is either the caller's token, Base64-encoded by SecureUtil, or the
 * stored ApiJwtTokenV4 setting, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Specialized;
using LorraRex.Api.Net;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.WebSocket;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {

        #region V4

        /// <summary>
        /// #98413 친구숨채팅방 채팅 나가기(삭제), 봇채팅방 채팅 나가기(삭제) 메서드 추가 DeleteUnFriend
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="targetName"></param>
        public void DeleteUnFriend(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string targetName)
        {
            string url = "";
            // A target name whose first character is "b" is treated as a bot contact and goes to
            // the bot endpoint with that prefix removed. For example, "b123" puts "123" into
            // URL_DEL_CONTACT_BOT, while "u123" goes whole into URL_DELETE_CONTACTV4. A null
            // targetName throws here, synchronously, before any request or callback.
            if (targetName.StartsWith("b"))
            {
                // The domain and the endpoint constant are joined before formatting, so the single
                // argument fills the placeholder in the joined string.
                url = string.Format(ServerConstant.GetApiDomain() + URL_DEL_CONTACT_BOT, targetName.Remove(0, 1));
            }
            else
            {
                url = string.Format(ServerConstant.GetApiDomain() + URL_DELETE_CONTACTV4, targetName);
            }
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // JsonNode.Parse followed by "as JsonObject" passes null to onSuccess when
                        // the body is valid JSON but not an object, such as an array. Malformed or
                        // empty text throws and is routed to onFail instead.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    // Only transport errors are logged here; a parse failure reaches onFail
                    // without a log line.
                    LogUtil.GetInstance().Debug(typeof(AccountManager),"DeleteUnFriend err:" + err.Message);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // The caller's token is Base64-encoded just before sending. The callback runs later,
            // when NetUtil delivers the DELETE response.
            NetUtil.GetInstance().DeleteJsonAsyncWithErrRes(headerDic, url, SecureUtil.EncodeBase64(token), false, responseHandler);
        }

        public void GetMessageStateV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,long serverTime)
        {
            // serverTime is substituted into the endpoint constant before the domain is prepended.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_MESSAGE_STATE_V4, serverTime);

            // The token is encoded once, before the branch, so the WebSocket proxy headers and the
            // HTTP fallback both carry the same encoded value.
            string jwtToken = SecureUtil.EncodeBase64(token);
            // When the socket is connected and SendProxyData returns true, the request belongs to
            // the WebSocket client, which receives onSuccess and onFail directly, and the method
            // returns without making an HTTP call. A disconnected socket or a false return falls
            // through to the HTTP request below.
            if (WebSocketClient.GetInstance().IsConnect()) //websocket 을 이용할수있을때
            {
                if(WebSocketClient.GetInstance().SendProxyData(onSuccess,onFail,"get",GetJsonHeaders(userName,jwtToken), url))
                {
                    return;
                }
            }
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        // On a parse failure the stack trace is logged rather than the message,
                        // and the exception still goes to onFail.
                        LogUtil.GetInstance().Debug(typeof(AccountManager),e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager),"GetMessageStateV4 err:" + err.Message);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // This HTTP GET is reached only when the WebSocket proxy path was skipped or refused.
            NetUtil.GetInstance().DoGetJsonAsync(headerDic, url, jwtToken, responseHandler);
        }

        /// <summary>
        /// 채널 메시지 조회v4
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="sequenceId"></param>
        /// <param name="topic"></param>
        public void GetMessageV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,long sequenceId,string topic)
        {
            // sequenceId and topic fill the first and second placeholders of the endpoint
            // constant, in that order.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_MESSAGE_V4, sequenceId, topic);

            string jwtToken = SecureUtil.EncodeBase64(token);
            // Uses the same proxy-first rule as GetMessageStateV4, so only one transport carries
            // each request and only that transport calls the callbacks.
            if (WebSocketClient.GetInstance().IsConnect()) //websocket 을 이용할수있을때
            {
                if (WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, "get", GetJsonHeaders(userName, jwtToken), url))
                {
                    return;
                }
            }
            Action<Exception, string> responseHandler = (err, response) =>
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "GetMessageV4 err:" + err.Message);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            NetUtil.GetInstance().DoGetJsonAsync(headerDic, url, jwtToken, responseHandler);
        }

        /// <summary>
        /// 임시 채팅방 개설V4
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="jsonObject"></param>
        public void CreateTemporaryChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonObject jsonObject)
        {
            // Creating and extending a temporary chatroom use the same URL; the server tells them
            // apart by POST versus PUT.
            string url = ServerConstant.GetApiDomain() + URL_TEMP_CHATROOM;
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The raw response is logged before parsing, so it is recorded even when
                        // parsing then fails.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "CreateTemporaryChatroom response:" + response);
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

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // The credential is read from the ApiJwtTokenV4 setting at call time and is sent as
            // stored, without the Base64 step used for caller tokens. The caller's JsonObject is
            // sent as the request body unchanged.
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headerDic, url, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), true, jsonObject, responseHandler);
        }

        /// <summary>
        /// 임시 채팅방 연장V4
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="chatroomId"></param>
        /// <param name="disbandTime"></param>
        public void PutTemporaryChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long chatroomId, long disbandTime)
        {
            // Same endpoint as CreateTemporaryChatroom, sent with PUT to change an existing room.
            string url = ServerConstant.GetApiDomain() + URL_TEMP_CHATROOM;
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "PutTemporaryChatroom response:" + response);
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

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // The body carries only the room id and the new disband time, both as JSON numbers.
            JsonObject jsonObject = new JsonObject
            {
                ["chatroom_id"] = chatroomId,
                ["disband_time"] = disbandTime
            };
            NetUtil.GetInstance().PutJsonAsyncWithErrRes(headerDic, url, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), true, jsonObject, responseHandler);
        }

        /// <summary>
        /// 친숨채팅방에 '대화재개하기'를 클릭했을 때,
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="chatroomId"></param>
        /// <param name="switchChat"></param>
        public void PutAnonymousSwitchChat(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long chatroomId, bool switchChat)
        {
            // The token for this call is the caller's token, Base64-encoded below, not the stored
            // V4 setting.
            string url = ServerConstant.GetApiDomain() + URL_ANONYMOUS_SWITCHCHAT;
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "PutAnonymousSwitchChat response:" + response);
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

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // switch_chat is sent as a JSON boolean taken directly from the caller's argument.
            JsonObject jsonObject = new JsonObject
            {
                ["chatroom_id"] = chatroomId,
                ["switch_chat"] = switchChat // 대화재개상태
            };
            // Encoded here, just before the PUT, in the same way as in DeleteUnFriend and
            // GetServerPublicKey.
            string jwtToken = SecureUtil.EncodeBase64(token);
            NetUtil.GetInstance().PutJsonAsyncWithErrRes(headerDic, url, jwtToken, true, jsonObject, responseHandler);
        }

        /// <summary>
        /// 칸반카드 파일명 변경
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="kanbanId"></param>
        /// <param name="cardId"></param>
        /// <param name="objectId"></param>
        /// <param name="filename"></param>
        public void PutRenameFile(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,long kanbanId,long cardId, string objectId, string filename)
        {
            // The card and file are named only in the JSON body; the URL carries no identifiers.
            string url = ServerConstant.GetApiDomain() + URL_PUT_RENAME_FILE;
            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        // Only parse failures are logged here, by message; transport errors go to
                        // onFail without a log line.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "PutRenameFile err:" + e.Message);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };
            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // The two ids are sent as numbers and the object id and new file name as strings.
            JsonObject jsonObject = new JsonObject
            {
                ["kanban_id"] = kanbanId,    //	Kanban 의 ID
                ["card_id"] = cardId,        //	Card 의 ID
                ["object_id"] = objectId,    //	sns에 존재하는 object_id 그대로 사용
                ["filename"] = filename    //	파일 이름
            };
            NetUtil.GetInstance().PutJsonAsyncWithErrRes(headerDic, url, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), true, jsonObject, responseHandler);
        }

        /// <summary>
        /// 칸반카드/체크리스트생성V4
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="token"></param>
        /// <param name="jsonObject"></param>
        public void CreateCardCheckListItems(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonObject jsonObject)
        {
            // The caller builds the entire body; the method adds only headers and the stored V4
            // credential.
            string url = ServerConstant.GetApiDomain() + URL_POST_CHECKLIST_ITEMS;
            Action<Exception, string> responseHandler = (err, response) =>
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
            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // Sent as a POST using the stored ApiJwtTokenV4 setting, in the same way as
            // CreateTemporaryChatroom.
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headerDic, url, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), true, jsonObject, responseHandler);
        }

        /// <summary>
        /// KEEP 안전보관함 일괄 삭제 API
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="jArray"></param>
        public void BatchDeleteSafeboxFile(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, JsonArray jArray)
        {
            // This method takes no token argument; its credential always comes from the stored V4
            // setting.
            string url = ServerConstant.GetApiDomain() + URL_BATCH_DELETE_KEEP;

            Action<Exception, string> responseHandler = (err, response) =>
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
            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);

            // Adding jArray makes it a child of this new object. System.Text.Json lets a node have
            // only one parent, so an array already attached elsewhere throws
            // InvalidOperationException here, and after this call the same array cannot be
            // attached to another object.
            JsonObject jsonObject = new JsonObject
            {
                ["file_ids"] = jArray, //	File object id Array
            };

            // Unlike the other POSTs in this group, this one goes through PostJsonAsync rather
            // than the WithErrRes variant.
            NetUtil.GetInstance().PostJsonAsync(headerDic, url, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), true, jsonObject, responseHandler);
        }



        /// <summary>
        /// #98412 일의 확장 환경에서 보드 맨 끝에 카드추가 
        /// #98623 일의 확장 환경에서 보드 맨 처음에 카드추가
        /// #98624 일의 확장 환경에서 현재 칸반카드로부터 상대적으로 다음,이전 카드 추가
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userName"></param>
        /// <param name="kanbanId"></param>
        /// <param name="boardId"></param>
        /// <param name="afterPosition"></param>
        /// <param name="filterMode"></param>
        /// <param name="filterTitle"></param>
        /// <param name="delegateArray"></param>
        /// <param name="tagIdArray"></param>
        public void SearchKanbanCard(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, long kanbanId, long boardId,double afterPosition,
            string filterMode, string filterTitle, JsonArray delegateArray, JsonArray tagIdArray)
        {
            // A search POST that returns the cards of one board, with optional title, assignee and
            // tag filters added to the body.
            string url = ServerConstant.GetApiDomain() + URL_POST_SEARCH_KANBAN_CARD;
            Action<Exception, string> responseHandler = (err, response) =>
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
            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            // for_iteration_position is sent as a JSON string produced by double.ToString(), not
            // as a number.
            JsonObject jsonObject = new JsonObject
            {
                ["kanban_id"] = kanbanId, //	Kanban 의 ID
                ["board_id"] = boardId,    //	카드 검색할 보드 id
                ["for_iteration_position"] = afterPosition.ToString()//	이터레이션 계산을 위한 중간 값
            };

            // The title filter is added only when the title is neither null nor empty.
            if(filterTitle != null && filterTitle != "")
            {
                jsonObject.Add("filter_title", filterTitle);//	검색어
            }

            // Both arrays must be non-null because Count is read directly. Like jArray above, each
            // array that is added becomes a child of jsonObject.
            if(delegateArray.Count > 0)
            {
                jsonObject.Add("filter_delegate", delegateArray);//	List Of 담당자 id, 담당자가 등록된 상태로 카드 조회를 할 경우에는 필수값
            }

            if (tagIdArray.Count > 0)
            {
                jsonObject.Add("filter_tag_ids", tagIdArray);//	List Of 태그 id
            }

            // filter_mode is sent only when at least one filter is present. For example, an empty
            // title, no assignees and one tag id send filter_tag_ids and filter_mode, while no
            // filters at all send neither, and filterMode is then ignored.
            if((delegateArray.Count > 0 || tagIdArray.Count > 0) || (filterTitle != null && filterTitle != ""))
            {
                jsonObject.Add("filter_mode", filterMode);//	and / or 필터 모드
            }            

            // The finished body goes out as a POST with the stored V4 credential.
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headerDic, url, DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4), true, jsonObject, responseHandler);
        }

        public void GetServerPublicKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            // A plain GET with no query values; only the endpoint constant and the domain make up
            // the URL.
            string url = ServerConstant.GetApiDomain() + URL_GET_SERVER_PUBLIC_KEY;

            Action<Exception, string> responseHandler = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        // Both failure branches log with the same prefix; the parse branch records
                        // the stack trace and the transport branch records the message.
                        LogUtil.GetInstance().Debug(typeof(AccountManager),"EnqueueMultipartFileForRequest GetServerPublicKey err:" + e.StackTrace);
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager),"EnqueueMultipartFileForRequest GetServerPublicKey err:" + err.Message);
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection headerDic = GetHeaders("");
            headerDic.Add("email", userName);
            string jwtToken = SecureUtil.EncodeBase64(token);
            // Unlike the message lookups above, this GET has no WebSocket proxy attempt and always
            // goes over HTTP.
            NetUtil.GetInstance().GetJsonAsync(headerDic, url, jwtToken, false, responseHandler);
        }

        #endregion // V4
    }

}
