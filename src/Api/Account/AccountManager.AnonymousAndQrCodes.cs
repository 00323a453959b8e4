/*
 * Builds and sends HTTP requests for anonymous chat rooms, presigned upload links and QR codes,
 * and reports each reply to a caller's success or failure callback. Each method forms a URL from
 * ServerConstant.GetApiDomain() plus a URL constant, sometimes filled with string.Format. It wraps
 * the two callbacks in a lambda that parses the reply text into a JsonObject, then hands headers,
 * the Base64-encoded token and any JSON body to the NetUtil singleton. Calls for anonymous rooms
 * also add the room id as a header, alongside its place in the body or URL.
 */
using System;
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraRex.Api.Net;
using LorraRex.Util;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        // post_익명_방정보수정;PostAnonymousRoomEditMySetting
        /**
        익명 채팅방 내 정보를 수정한다.<br/>
        닉네임 변경시 사용<br/><br/>
        */
        public void AnonymousRoomEditMySetting(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, String userName, String token, long chatroomId, String userPhoto, String nickname)
        {
            // The constant has no placeholders, so the room is identified only by the header added
            // below, not by the URL.
            var url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_ROOM_EDIT_MY_SETTING;

            // This callback receives the network result. A non-null err goes to onFail unchanged.
            // Because onSuccess runs inside the try, an exception thrown by the caller's own
            // success handler is also caught and reported through onFail, just like a parse
            // failure.
            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        // The `as` cast yields null when the body parses to an array or a
                        // primitive, and JsonNode.Parse returns null for the literal "null". The
                        // `!` only silences the compiler, so onSuccess can receive null.
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.anonymousRoomEditMySettingLog + err?.ToString());
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            // The chatroom id travels as a header in its decimal text form, for example 1024
            // becomes "1024".
            NameValueCollection? headers = GetHeaders();
            headers.Add(OneString.chatroomId, chatroomId.ToString());
            // userName and nickname are always sent, even when empty.
            JsonObject jsonRequest = new()
            {
                { OneString.userName, userName }, { OneString.nickname, nickname },
            };
            // Only the exact empty string leaves userPhoto out. A null passes this check and is
            // added as a JSON null.
            if (userPhoto != "")
            {
                jsonRequest.Add(OneString.userPhoto, userPhoto);
            }

            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }


        // post_익명_채팅방정보수정;PostAnonymousRoomEditRoomSetting
        /**
        익명 채팅방 정보를 수정한다.<br/>
        방 사진, 제목, 소개, 분류, 배경 이미지 변경시 사용<br/><br/>
        */
        public void AnonymousRoomEditRoomSetting(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, String userName, String token, long chatroomId, String roomPhoto, String title, String introduction, long classification, String backgroundImg)
        {
            // As in the previous method, the room id is carried only in the chatroomId header.
            var url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_ROOM_EDIT_ROOM_SETTING;

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.anonymousRoomEditRoomSettingLog + err?.ToString());
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            NameValueCollection? headers = GetHeaders();
            headers.Add(OneString.chatroomId, chatroomId.ToString());
            // The body starts with userName alone. Each optional field is added only when it
            // differs from its own skip value.
            JsonObject jsonRequest = new()
            {
                { OneString.userName, userName },
            };
            // The skip values differ by field: roomPhoto is dropped on "", while title,
            // introduction and backgroundImg are dropped only on null. An empty title is therefore
            // still sent as "".
            if (roomPhoto != "")
            {
                jsonRequest.Add(OneString.roomPhoto, roomPhoto);
            }
            if (title != null)
            {
                jsonRequest.Add(OneString.title, title);
            }
            if (introduction != null)
            {
                jsonRequest.Add(OneString.introduction, introduction);
            }
            // -1 means leave classification out, while any other value, including 0, is sent. For
            // example, classification = 3 adds "3" under the classification key.
            if (classification != -1)
            {
                jsonRequest.Add(OneString.classification, classification);
            }
            if (backgroundImg != null)
            {
                jsonRequest.Add(OneString.backgroundImg, backgroundImg);
            }

            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }



        // get_익명_업로드_Presigned_Link;GetAnonymousPresignedLink
        /**
        익명 채팅방 업로드 Presigned URL 요청
        */
        public void GetAnonymousPresignedLink(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, int count, string ext)
        {
            // userId, count and ext are format arguments 0, 1 and 2, and the constant decides
            // where each lands in the path. There is no request body.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_ANONYMOUS_UPLOAD_PRESIGNED_LINK, userId, count, ext);

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The raw reply is logged before parsing, so it is recorded even when
                        // parsing then fails and onFail runs.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.getAnonymousPresignedLinkLog + response);
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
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

            // A plain GET with the default headers and no chatroom header.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false, reqSuccess);
        }


        // get_일정_업로드_Presigned_Link;GetSchedulePresignedLink
        /**
        일정 업로드 Presigned URL 요청
        */
        public void GetSchedulePresignedLink(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, int count, string ext)
        {
            // Works the same way as the anonymous presigned request but targets the schedule URL
            // constant. userId, count and ext fill format slots 0 to 2.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_SCHEDULE_UPLOAD_PRESIGNED_LINK, userId, count, ext);

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // Logs the raw reply first, so malformed bodies still appear in the debug
                        // log.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.getSchedulePresignedLinkLog + response);
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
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

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false, reqSuccess);
        }

        // get_노트_업로드_Presigned_Link;GetNotePresignedLink
        /**
        노트 업로드 Presigned URL 요청
        */
        public void GetNotePresignedLink(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, int count, string ext)
        {
            // Same shape as the other presigned link requests, using the note URL constant.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_NOTE_UPLOAD_PRESIGNED_LINK, userId, count, ext);

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // Logs the raw reply before parsing, as the other presigned link calls do.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.getNotePresignedLinkLog + response);
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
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

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false, reqSuccess);
        }

        // get_QR코드_정보;GetQRCodeInfo
        /**
        QR코드 정보 확인
        */
        public void GetQRCodeInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string selfToken, string qrToken)
        {
            // Two tokens are involved: qrToken is placed into the URL as format argument 1, as
            // given, while selfToken is the one Base64-encoded for the request.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_QRCODE_INFO, userId, qrToken);

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        // This log line runs only when parsing or the success handler throws, and
                        // it records the raw reply for that case.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.getQRCodeInfoLog + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            // selfToken, not qrToken, is the token encoded and passed with the request.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(selfToken), false, reqSuccess);
        }

        // post_QR코드_조치;PostQRCodeAction
        /**
        QR코드 조치
        */
        public void PostQRCodeAction(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string qrToken, string photo, string displayName)
        {
            // The URL carries no ids, so userId and qrToken travel in the JSON body instead.
            var url = ServerConstant.GetApiDomain() + URL_POST_QRCODE_ACTION;

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.postQRCodeActionLog + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            // userId is sent as a JSON number and qrToken as a string. Both are always present.
            JsonObject jsonRequest = new()
            {
                { OneString.userId, userId },
                { OneString.qrToken, qrToken },
            };
            // The photo argument is sent under the userPhoto key. Only "" omits it, so a null is
            // added as a JSON null.
            if (photo != "")
            {
                jsonRequest.Add(OneString.userPhoto, photo);
            }
            // displayName follows the same rule: only "" leaves it out.
            if (displayName != "")
            {
                jsonRequest.Add(OneString.displayName, displayName);
            }

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }

        // post_반갑 채팅방 QR;PostQrcodeChatroom
        /**
        QR 확인
        */
        public void PostQrcodeChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long chatroomId, bool isSubGroup)
        {
            // isSubGroup only chooses the endpoint. Both branches receive the same body and
            // headers.
            string url = "";
            if (isSubGroup)
            {
                url = ServerConstant.GetApiDomain() + URL_POST_REFRESH_SUB_CHATROOM_QRCODE;
            }
            else
            {
                url = ServerConstant.GetApiDomain() + URL_POST_QRCODE_CHATROOM;
            }

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.postQrcodeChatroomLog + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            // userId and chatroomId are both sent as JSON numbers. Unlike PostAnonymousQRCode, no
            // chatroomId header is added here.
            JsonObject jsonRequest = new()
            {
                { OneString.userId, userId },
                { OneString.chatroomId, chatroomId },
            };

            var headers = GetHeaders();

            // This method goes through PostJsonAsyncWithErrRes rather than PostJsonAsync, while
            // its callback keeps the same success and failure handling as the others.
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(headers, url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }

        // post_익명_QR;PostAnonymousQRCode
        /**
        익명 채팅방 QR
        */
        public void PostAnonymousQRCode(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long chatroomId)
        {
            var url = ServerConstant.GetApiDomain() + URL_POST_ANONYMOUS_QRCODE;

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.postAnonymousQRCodeLog + response);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            // The chatroom id is sent twice, as a number in this body and as text in the header
            // below.
            JsonObject jsonRequest = new()
            {
                { OneString.userId, userId },
                { OneString.chatroomId, chatroomId },
            };

            var headers = GetHeaders();
            // The header form is the decimal string of the same id, for example 77 becomes "77".
            headers.Add(OneString.chatroomId, chatroomId.ToString());

            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }

        // put_익명_메시지생존기한;PostAnonymousMessageSurvivalLimit
        /**
        메시지 생존기한 설정<br/>
        limit : 초, 0이면 무제한
        */
        public void SetSurvivalLimit(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long roomId, long limit, bool isAnonymous)
        {
            // limit is placed in the URL as format argument 2 and is also repeated in the JSON
            // body below, together with userId and roomId.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_PUT_ANONYMOUS_MESSAGESURVIVALLIMIT, userId, roomId, limit);

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    // err is non-null in this branch, so err.Message is available. This failure is
                    // logged at Error level, while the other methods log at Debug.
                    LogUtil.GetInstance().Error(typeof(AccountManager), OneString.setSurvivalLimitLog + err.Message);
                    onFail?.Invoke(err);
                }
            };

            JsonObject jsonRequest = new()
            {
                { OneString.userId, userId }, { OneString.roomId, roomId }, { OneString.limit, limit },
            };

            var headers = GetHeaders();
            // Only anonymous rooms get the chatroomId header. Other rooms use the same URL, with
            // the room id carried only in the path and body.
            if (isAnonymous)
            {
                headers.Add(OneString.chatroomId, roomId.ToString());
            }

            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }

        // put_관리자등급;SetAdminLevel
        /**
        관리자 등급
        */
        public void SetAdminLevel(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long roomId, long adminLevel, bool isAnonymous)
        {
            // userId and roomId fill format slots 0 and 1. The body then carries only the new
            // level.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_SET_ADMIN_LEVEL, userId, roomId);

            Action<Exception?, string?>? reqSuccess = (Exception? err, string? response) =>
            {
                if (err == null)
                {
                    try
                    {
                        var jsonObj = JsonNode.Parse(response!);
                        onSuccess?.Invoke((jsonObj as JsonObject)!);
                    }
                    catch (Exception ex)
                    {
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    // This logs the network error's message at Debug level before passing err on
                    // to onFail.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), OneString.setAdminLevelLog + err.Message);
                    onFail?.Invoke(err);
                }
            };

            JsonObject jsonRequest = new()
            {
                { OneString.adminLevel, adminLevel },
            };

            var headers = GetHeaders();
            // As in SetSurvivalLimit, the room header is added only for anonymous rooms.
            if (isAnonymous)
            {
                headers.Add(OneString.chatroomId, roomId.ToString());
            }

            // Sent as PUT, like SetSurvivalLimit, rather than POST.
            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, jsonRequest, reqSuccess);
        }
    }
}
