/*
 * Wraps a set of server calls for call reports, room speaking rules, detection info, notes and
 * custom stickers as methods of AccountManager. Each one builds a URL from
 * ServerConstant.GetApiDomain() plus an endpoint constant, optionally a JSON body, and a header
 * collection from GetHeaders(), then hands them to the NetUtil singleton together with a
 * completion callback. Every callback follows one pattern: on a null error it parses the response
 * text and passes it to onSuccess as a JsonObject, and any exception from parsing or from
 * onSuccess itself is sent to onFail; on a non-null error it logs and forwards that error to
 * onFail. The methods return as soon as the request is handed off, keep no fields of their own in
 * this file, and report results only through the two handlers.
 */
using LorraRex.Api.Net;
using LorraRex.Util;
using System;
using System.Collections.Specialized;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// Posts a caller-built JSON object to the call-report endpoint, with the user name under
        /// the action header name; requestObj is passed straight through with no fields added here.
        /// </summary>
        public void UploadCallReport(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
            JsonObject requestObj)
        {
            var url = ServerConstant.GetApiDomain() + URL_CALL_REPORT;
            // The completion callback NetUtil invokes: a null err means the transport succeeded
            // and the response text is parsed. JsonNode.Parse throws on malformed text or a null
            // string, and "as JsonObject" yields null when the body is valid JSON of another kind,
            // such as an array or the literal null, so onSuccess can receive null.
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						// Because onSuccess runs inside the try, an exception thrown by the
						// caller's own handler is also caught and reported through onFail, so a
						// single request can reach both handlers.
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        // Only the stack trace is logged; the exception object itself goes to
                        // onFail so the caller still sees the message and type.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);

                    }
                } else
                {
                    // The log line records the URL only; the error object is forwarded to onFail
                    // unchanged.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "uploadCallReport -> GET request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            NameValueCollection headers = GetHeaders();
            // NameValueCollection.Add appends rather than replaces, so if GetHeaders already held
            // this name the header would carry two comma-joined values.
            headers.Add(LetsCalendarProtocol.actionParamName, userName);

            // The token goes through SecureUtil.EncodeBase64 before NetUtil receives it; how
            // NetUtil applies it and the false flag is decided inside NetUtil.
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                requestObj, requestHandler);
        }

        /// <summary>
        /// Posts roomId and frequency as JSON numbers. For anonymous use the room id is also sent
        /// as the ac-rm-id header, so the room then appears in both the body and the headers.
        /// </summary>
        public void SetSpeakingFrequency(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
            long roomId, long frequency, bool isAnonymous)
        {
            var url = ServerConstant.GetApiDomain() + URL_SET_SPEAKING_FREQUENCY;
            // The initializer keys become the body's field names; for example, roomId 42 and
            // frequency 5 produce {"roomId":42,"frequency":5}.
            var jsonObj = new JsonObject
            {
                ["roomId"] = roomId,
                ["frequency"] = frequency
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);

                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "setSpeakingFrequency -> GET request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            NameValueCollection headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.actionParamName, userName);
            if (isAnonymous)
            {
                // The header is added only when isAnonymous is true, and roomId.ToString() renders
                // the long in decimal, so 42 becomes "42"; otherwise the request carries just the
                // user-name header.
                headers.Add("ac-rm-id", roomId.ToString());
            }
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                jsonObj, requestHandler);
        }

        /// <summary>
        /// Has the same body and header shape as ApproveGroupMemberToSpeak, and only the endpoint
        /// constant differs. members is embedded as given, with no check here for empty or
        /// duplicate entries.
        /// </summary>
        public void BanGroupMemberToSpeak(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
            long roomId, JsonArray members, bool isAnonymous)
        {
            var url = ServerConstant.GetApiDomain() + URL_BAN_MEMBER_TO_SPEAK;
            // A JsonNode can have only one parent, so placing the caller's members array here
            // attaches it to this object. Passing the same JsonArray instance to a second request,
            // for example Approve after Ban, throws InvalidOperationException unless the array is
            // cloned or rebuilt first.
            var jsonObj = new JsonObject
            {
                ["roomId"] = roomId,
                ["members"] = members
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);

                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "banGroupMemberToSpeak -> PUT request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            NameValueCollection headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.actionParamName, userName);
            if (isAnonymous)
            {
                headers.Add("ac-rm-id", roomId.ToString());
            }
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                jsonObj, requestHandler);
        }

        /// <summary>
        /// Mirrors BanGroupMemberToSpeak field for field, including the anonymous ac-rm-id header
        /// and the single-parent rule for members; a change to one payload or header rule needs the
        /// same change in the other.
        /// </summary>
        public void ApproveGroupMemberToSpeak(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
            long roomId, JsonArray members, bool isAnonymous)
        {
            var url = ServerConstant.GetApiDomain() + URL_APPROVE_MEMBER_TO_SPEAK;
            var jsonObj = new JsonObject
            {
                ["roomId"] = roomId,
                ["members"] = members
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);

                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "approveGroupMemberToSpeak -> PUT request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            NameValueCollection headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.actionParamName, userName);
            if (isAnonymous)
            {
                headers.Add("ac-rm-id", roomId.ToString());
            }
			NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                jsonObj, requestHandler);
        }

        /// <summary>
        /// Wraps the info string as the single body field "info"; a null info is serialized as a
        /// JSON null value rather than being omitted.
        /// </summary>
        public void PostDetectInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
            string info)
        {
            var url = ServerConstant.GetApiDomain() + URL_POST_DETECT_INFO;
            var jsonObj = new JsonObject
            {
                ["info"] = info
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "postDetectInfo -> PUT request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            NameValueCollection headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.actionParamName, userName);

            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                jsonObj, requestHandler);
        }

        /// <summary>
        /// Takes no user name or token. The key goes only into the URL, and the headers from
        /// GetHeaders are sent without additions.
        /// </summary>
        public void GetDetectInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string key)
        {
            // string.Format places key wherever the template has {0}, and a null key is formatted
            // as nothing at that position.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_DETECT_INFO, key);
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);

                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "getDetectInfo -> GET request to url: " + url);
                    onFail?.Invoke(err);
                }
            });

            // Unlike the other calls, no encoded token is supplied here; the request relies solely
            // on the URL and the default headers.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, "", false, requestHandler, null);
        }

        /// <summary>
        /// userId, type and roomId travel in the URL, while payload, expireTime and noteFiles form
        /// the body. No user-name header is added, unlike the speaking and sticker calls.
        /// </summary>
        public void CreateNote(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
            string type, string roomId, string payload, long expireTime, System.Text.Json.Nodes.JsonArray noteFiles)
        {
            // The placeholders {0}, {1} and {2} take userId, type and roomId in that order. For
            // example, 7, "text" and "r1" fill them with 7, text and r1, so swapping arguments
            // changes the path rather than failing.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_CREATE_NOTE, userId, type, roomId);
            var jsonObj = new JsonObject
            {
                ["payload"] = payload,
                ["expireTime"] = expireTime,
                ["noteFiles"] = noteFiles
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "createNote -> POST request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            // noteFiles is now parented to jsonObj, so the same JsonArray instance cannot be
            // passed on to AddNoteFiles or another request without being cloned.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false, jsonObj, requestHandler);
        }

        public void AddNoteFiles(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
            long noteId, System.Text.Json.Nodes.JsonArray noteFiles)
        {
            // {0} receives userId and {1} receives noteId; the body carries only the noteFiles
            // array, with the same single-parent rule as in CreateNote.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_ADD_NOTE_FILES, userId, noteId);
            var jsonObj = new JsonObject
            {
                ["noteFiles"] = noteFiles
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "AddNoteFiles -> PUT request to url: " + url);
                    onFail?.Invoke(err);
                }
            });
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false, jsonObj, requestHandler);
        }

        /// <summary>
        /// Fetches the caller's custom stickers with a GET that sends the user name under
        /// userNameParamName, rather than the action header name used by the speaking calls.
        /// </summary>
        public void GetCustomSticker(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            // Formatting with an empty argument array still runs string.Format over the template.
            // A template containing a placeholder such as {0} would therefore throw
            // FormatException here, and doubled braces would collapse to single ones.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_GET_MINE_CUSTOM_STICKER, Array.Empty<object>());
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    // This branch logs err.Message rather than the URL, so the endpoint is not
                    // recorded on failure.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "getCustomSticker() -> GET exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            });
            var headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.userNameParamName, userName);
            NetUtil.GetInstance().GetJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                requestHandler, null);
        }

        /// <summary>
        /// Posts the sticker id as the JSON string field "id", with the user name under
        /// userNameParamName.
        /// </summary>
        public void PostCopyCustomSticker(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string stickerId)
        {
            var url = ServerConstant.GetApiDomain() + URL_POST_COPY_CUSTOM_STICKER;
            var jsonObj = new JsonObject
            {
                ["id"] = stickerId
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "postCopyCustomSticker() -> POST exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            });
            var headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.userNameParamName, userName);
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                jsonObj, requestHandler);
        }

        public void DeleteCustomSticker(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string stickerId)
        {
            // The sticker id is placed in the URL at {0}, and the DELETE request is sent with no
            // body.
            var url = ServerConstant.GetApiDomain() + string.Format(URL_DEL_CUSTOM_STICKER, stickerId);
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        // A parse or handler failure here goes to onFail without a log entry,
                        // unlike the other methods in this file.
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "deleteCustomSticker() -> Del exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            });
            var headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.userNameParamName, userName);
            // DeleteJsonAsync takes no body argument, so all request data travels in the URL and
            // the headers.
            NetUtil.GetInstance().DeleteJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                requestHandler);
        }

        /// <summary>
        /// Sends roomId and the switchChat boolean through NetUtil's PUT helper, the only method in
        /// this file that uses it; the flag is serialized as JSON true or false.
        /// </summary>
        public void PutBanAllMembers(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long roomId, bool switchChat)
        {
            var url = ServerConstant.GetApiDomain() + URL_PUT_BAN_ALL_MEMBERS;
            var jsonObj = new JsonObject
            {
                ["roomId"] = roomId,
                ["switchChat"] = switchChat
            };
            var requestHandler = new Action<Exception, string>((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
						onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), ex.StackTrace);
                        onFail?.Invoke(ex);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "putBanAllMembers() exception: " + err.Message);
                    onFail?.Invoke(err);
                }
            });
            var headers = GetHeaders();
            headers.Add(LetsCalendarProtocol.userNameParamName, userName);
            // The headers follow the sticker calls, with the user name under userNameParamName;
            // there is no anonymous room header here even though roomId is present.
            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false,
                jsonObj, requestHandler);
        }
    }
}
