/*
 * Sends the key, sub-chatroom, contact, message, sticker, moment, reminder and call requests
 * through NetUtil and turns each reply into a callback. Each request method joins a ServerConstant
 * domain with a path from AccountManager.Base, builds headers and, for posts and puts, a
 * JsonObject body, then passes JsonCallback as the completion. JsonCallback parses the reply and
 * calls onSuccess or onFail. Most calls send GetHeaders with SecureUtil.EncodeBase64(token) and
 * false, while the sub-chatroom and incoming-call calls send the jwtToken as given with true. No
 * state is kept between calls, and SaveFileAs downloads a file outside this JSON path.
 */
using System;
using System.Collections.Specialized;
using System.Text.Json.Nodes;

using LorraRex.Api.Net;
using LorraRex.Util;

namespace LorraRex.Api.Account
{
    // Requests the screens and managers call that no other piece of AccountManager holds
    public partial class AccountManager
    {
        // answers with the response as a JsonObject
        private static Action<Exception, string> JsonCallback(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string name)
        {
            // The returned lambda is the completion that NetUtil calls with an error or the
            // response text. name appears only in the log lines, so a failure can be traced to the
            // request that made it.
            return (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // JsonNode.Parse throws on null or non-JSON text, and the catch turns that
                        // into onFail. Valid JSON that is an array or a bare value gives null from
                        // the as cast, so onSuccess gets null rather than a failure. An exception
                        // thrown inside onSuccess is caught here too, so onFail can run after
                        // onSuccess has begun.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "[" + name + "] " + e.Message);
                        // The ?. calls let either callback be null. With a null onFail, the error
                        // is only logged.
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "[" + name + "] err: " + err.Message);
                    // NetUtil's error reaches onFail unchanged after logging, and the response
                    // text is not parsed in this case.
                    onFail?.Invoke(err);
                }
            };
        }

        // headers of the V4 requests, which carry the JWT token
        private static NameValueCollection GetV4Headers(string userName)
        {
            // It starts from GetHeaders with an empty user name and names the user only through
            // the email entry. NameValueCollection.Add appends rather than replaces, so an email
            // entry already present would end up holding two values.
            NameValueCollection headers = GetHeaders("");
            headers.Add(HEADER_EMAIL, userName);
            return headers;
        }

        #region keys
        public void GetPublicKeyV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
                                   string target, int withEcdh, int withKem, int withPqVersion)
        {
            // The three ints are formatted as decimal path segments after the target; 1, 0 and 3
            // become /1/0/3.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_PUBLIC_KEY_V4, target, withEcdh, withKem, withPqVersion);
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetPublicKeyV4"));
        }

        public void GetEncapedKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string target)
        {
            // Only the target goes into the path. The reply is read by JsonCallback like every
            // JSON call here.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_ENCAPED_KEY, target);
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetEncapedKey"));
        }

        public void SetEncapedKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, string target,
                                  string cipher, long receiverPQVersion, string creatorCipher, long creatorPQVersion, string encryptedSecret)
        {
            string url = ServerConstant.GetApiDomain() + URL_SET_ENCAPED_KEY;
            // receiverPQVersion is sent as pq_version beside cipher, and creatorPQVersion as
            // creator_pq_version beside creator_cipher. Both longs become JSON numbers, and
            // encryptedSecret goes under encrypted_key.
            JsonObject body = new JsonObject
            {
                ["target"] = target,
                ["cipher"] = cipher,
                ["pq_version"] = receiverPQVersion,
                ["creator_cipher"] = creatorCipher,
                ["creator_pq_version"] = creatorPQVersion,
                ["encrypted_key"] = encryptedSecret
            };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onSuccess, onFail, "SetEncapedKey"));
        }

        public void LockUpdateGroupKey(OnRequestSuccessHandler onRequestSuccess, OnRequestFailHandler onRequestFail, string userName, string token,
                                       long roomId, bool isAnonymous)
        {
            string url = ServerConstant.GetApiDomain() + URL_LOCK_UPDATE_KEY;
            NameValueCollection headers = GetHeaders(userName);
            // Only anonymous rooms also carry the room id in a header, under
            // ServerConstant.NAME_ROOMID; other rooms are named by chatroom_id in the body alone.
            // UploadGroupKey and ClearGroupKey use the same branch.
            if (isAnonymous)
            {
                headers.Add(ServerConstant.NAME_ROOMID, roomId.ToString());
            }
            JsonObject body = new JsonObject { ["chatroom_id"] = roomId };
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onRequestSuccess, onRequestFail, "LockUpdateGroupKey"));
        }

        public void UploadGroupKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
                                   long roomId, string encryptKey, long keyVer, string requestId, bool isAnonymous)
        {
            string url = ServerConstant.GetApiDomain() + URL_UPLOAD_GROUP_KEY;
            NameValueCollection headers = GetHeaders(userName);
            if (isAnonymous)
            {
                headers.Add(ServerConstant.NAME_ROOMID, roomId.ToString());
            }
            // requestId passes through untouched, and keyVer is sent under key_ver as a JSON
            // number.
            JsonObject body = new JsonObject
            {
                ["chatroom_id"] = roomId,
                ["key"] = encryptKey,
                ["key_ver"] = keyVer,
                ["request_id"] = requestId
            };
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onSuccess, onFail, "UploadGroupKey"));
        }

        public void ClearGroupKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
                                  long roomId, bool isAnonymous)
        {
            string url = ServerConstant.GetApiDomain() + URL_CLEAR_GROUP_KEY;
            NameValueCollection headers = GetHeaders(userName);
            if (isAnonymous)
            {
                headers.Add(ServerConstant.NAME_ROOMID, roomId.ToString());
            }
            JsonObject body = new JsonObject { ["chatroom_id"] = roomId };
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onSuccess, onFail, "ClearGroupKey"));
        }

        public void RefreshSubToken(OnRequestSuccessHandler onRequestSuccess, OnRequestFailHandler onRequestFail, string userName, string token, string deviceId)
        {
            string url = ServerConstant.GetApiDomain() + URL_REFRESH_SUB_TOKEN;
            JsonObject body = new JsonObject { ["device_id"] = deviceId };
            // Only device_id goes in the body; the user is named through GetHeaders(userName).
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onRequestSuccess, onRequestFail, "RefreshSubToken"));
        }
        #endregion

        #region sub chatrooms (V4)
        public void GetSubChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string jwtToken, long mainRoomId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_SUB_CHATROOM, mainRoomId);
            // Unlike the key calls, the token goes in as given with true, and GetV4Headers
            // replaces GetHeaders(userName).
            NetUtil.GetInstance().GetJsonAsync(GetV4Headers(userName), url, jwtToken, true,
                JsonCallback(onSuccess, onFail, "GetSubChatroom"));
        }

        public void JoinSubChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string jwtToken, long roomId)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_SUB_CHATROOM_JOIN;
            JsonObject body = new JsonObject { ["chatroom_id"] = roomId };
            // The posting sub-chatroom calls use PostJsonAsyncWithErrRes, while GetSubChatroom
            // uses GetJsonAsync. Either way, the reply is read through JsonCallback.
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(GetV4Headers(userName), url, jwtToken, true, body,
                JsonCallback(onSuccess, onFail, "JoinSubChatroom"));
        }

        public void InviteToSubChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string jwtToken, long roomId,
                                        JsonArray invitees, string encryptedChatKey, long keyHashId, string requestId)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_SUB_CHATROOM_INVITE;
            // A System.Text.Json node can have only one parent, so invitees must not already sit
            // in another JSON tree. If it does, building this body throws
            // InvalidOperationException in the caller before any request is sent, not through
            // onFail. After the call, the array belongs to body.
            JsonObject body = new JsonObject
            {
                ["chatroom_id"] = roomId,
                ["invitee"] = invitees,
                ["encrypted_chat_key"] = encryptedChatKey,
                ["key_hash_id"] = keyHashId,
                ["request_id"] = requestId
            };
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(GetV4Headers(userName), url, jwtToken, true, body,
                JsonCallback(onSuccess, onFail, "InviteToSubChatroom"));
        }

        public void KickOutOfSubChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string jwtToken, long roomId, JsonArray members)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_SUB_CHATROOM_KICK;
            // members follows the same single-parent rule as invitees in InviteToSubChatroom.
            JsonObject body = new JsonObject
            {
                ["chatroom_id"] = roomId,
                ["members"] = members
            };
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(GetV4Headers(userName), url, jwtToken, true, body,
                JsonCallback(onSuccess, onFail, "KickOutOfSubChatroom"));
        }

        public void LeaveSubChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string jwtToken, long roomId, long userId)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_SUB_CHATROOM_LEAVE;
            JsonObject body = new JsonObject
            {
                ["chatroom_id"] = roomId,
                ["user_id"] = userId
            };
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(GetV4Headers(userName), url, jwtToken, true, body,
                JsonCallback(onSuccess, onFail, "LeaveSubChatroom"));
        }

        public void DisbandSubChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string jwtToken, long mainRoomId, JsonArray subRoomIds)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_SUB_CHATROOM_DISBAND;
            // The main room's id goes in chatroom_id and the sub-rooms in sub_chatroom_ids.
            // subRoomIds, like every JsonArray nested here, must have no other parent.
            JsonObject body = new JsonObject
            {
                ["chatroom_id"] = mainRoomId,
                ["sub_chatroom_ids"] = subRoomIds
            };
            NetUtil.GetInstance().PostJsonAsyncWithErrRes(GetV4Headers(userName), url, jwtToken, true, body,
                JsonCallback(onSuccess, onFail, "DisbandSubChatroom"));
        }
        #endregion

        #region contacts
        public void GetOfficalAccount(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_OFFICAL_ACCOUNT;
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetOfficalAccount"));
        }

        public void GetRededStatus(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_READED_SETTING;
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetRededStatus"));
        }

        public void EditContactPersonalSetting(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
                                               string target, string editDisplayName)
        {
            // This form changes only the display name. A null remark and -1 for mute, favorite and
            // hide keep those fields out of the body.
            EditContactPersonalSetting(onSuccess, onFail, userName, token, target, editDisplayName, null, -1, -1, -1);
        }

        // null / -1: the setting stays as it is
        public void EditContactPersonalSetting(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
                                               string target, string editDisplayName, string remark, int mute, int favorite, int hide)
        {
            string url = ServerConstant.GetApiDomain() + URL_PUT_EDIT_CONTACT_PERSON_SETTING;
            // contact is always sent; every other field is added only when it differs from its
            // sentinel. mute 1 with the rest left null or -1 gives {"contact": target, "mute": 1}.
            // A value of -1 can never be sent, while an empty string, unlike null, is sent.
            JsonObject body = new JsonObject { ["contact"] = target };
            if (editDisplayName != null)
            {
                body.Add("edit_display_name", editDisplayName);
            }
            if (remark != null)
            {
                body.Add("remark", remark);
            }
            if (mute != -1)
            {
                body.Add("mute", mute);
            }
            if (favorite != -1)
            {
                body.Add("favorite", favorite);
            }
            if (hide != -1)
            {
                body.Add("hide", hide);
            }
            // Sent as a PUT, whereas the other two contact calls here are GETs.
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onSuccess, onFail, "EditContactPersonalSetting"));
        }
        #endregion

        #region messages
        public void SaveDraft(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonObject draft)
        {
            string url = ServerConstant.GetApiDomain() + URL_MESSAGE_DRAFT;
            // The caller's JsonObject is the whole body, with nothing added. GetDraftList reads
            // from the same path with GET.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, draft,
                JsonCallback(onSuccess, onFail, "SaveDraft"));
        }

        public void GetDraftList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_MESSAGE_DRAFT;
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetDraftList"));
        }

        public void SetMessageTtl(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonObject requestBody)
        {
            string url = ServerConstant.GetApiDomain() + URL_SET_MESSAGE_TTL;
            // requestBody is sent exactly as the caller built it.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, requestBody,
                JsonCallback(onSuccess, onFail, "SetMessageTtl"));
        }

        public void GetFeedbackEmojiJson(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_FEEDBACK_EMOJI;
            // It uses GetHeaders with an empty name and an empty token, so this method adds
            // nothing that identifies a user.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url, "", false,
                JsonCallback(onSuccess, onFail, "GetFeedbackEmojiJson"));
        }

        public void SyncStickerMine(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, JsonArray productIds)
        {
            string url = ServerConstant.GetApiDomain() + URL_STICKER_MINE;
            // productIds is nested under product_ids, so it must have no other JSON parent.
            JsonObject body = new JsonObject { ["product_ids"] = productIds };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onSuccess, onFail, "SyncStickerMine"));
        }

        public void GetStickerInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_STICKER_SHOP;
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetStickerInfo"));
        }

        public void GetStickerKeyword(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_STICKER_KEYWORD;
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetStickerKeyword"));
        }

        public void GetPersonalSticker(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_PERSONAL_STICKER;
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetPersonalSticker"));
        }
        #endregion

        #region moments
        public void GetLikeList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long noteId, long serverTime)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_LIKE_LIST, userId, noteId, serverTime);
            // The moment calls use the no-argument GetHeaders and put the numeric userId in the
            // path, but still encode the token like most calls here.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetLikeList"));
        }

        public void GetReplyList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long noteId, long serverTime)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_REPLY_LIST, userId, noteId, serverTime);
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetReplyList"));
        }

        public void GetMidReplyList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                                    long noteId, int limit, long replyId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_MID_REPLY, userId, noteId, limit, replyId);
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetMidReplyList"));
        }

        public void GetReferReplyList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token,
                                      long noteId, long replyId, int limit, long referReplyId)
        {
            // The arguments follow the template order userId, noteId, replyId, limit,
            // referReplyId, which matches the parameter order.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_REFER_REPLY, userId, noteId, replyId, limit, referReplyId);
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetReferReplyList"));
        }
        #endregion

        #region reminders and schedules
        // count reminders, time milliseconds apart (the first after time); remindType: true reminds me, false the others
        public void PostReminder(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token,
                                 string topic, long globalId, int count, long time, bool remindType)
        {
            string url = ServerConstant.GetApiDomain() + URL_POST_REMINDER;
            // remindType true is sent as type 1 and false as type 0.
            JsonObject body = new JsonObject
            {
                ["topic"] = topic,
                ["global_id"] = globalId,
                ["count"] = count,
                ["time"] = time,
                ["type"] = remindType ? 1 : 0
            };
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false, body,
                JsonCallback(onSuccess, onFail, "PostReminder"));
        }

        public void DeleteReminder(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long reminderId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_REMINDER, reminderId);
            // Sends a DELETE with the reminder id as the last path segment.
            // DeleteAllDueDateReminder sends a DELETE to a path with no id.
            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "DeleteReminder"));
        }

        public void DeleteAllDueDateReminder(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_DELETE_ALL_REMINDER;
            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "DeleteAllDueDateReminder"));
        }

        public void GetOneDayScheduleMsg(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long time)
        {
            // userName appears twice, as the {0} path segment and in the headers; time is
            // formatted as decimal digits.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_SCHEDULE_MESSAGE, userName, time);
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(userName), url, SecureUtil.EncodeBase64(token), false,
                JsonCallback(onSuccess, onFail, "GetOneDayScheduleMsg"));
        }
        #endregion

        #region others
        public void IncomingCallV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string jwtToken, string uuid)
        {
            // This is the only request here that uses GetCallDomain. It sends the raw jwtToken
            // with true, and puts the call's uuid in a PUT body.
            string url = ServerConstant.GetCallDomain() + URL_INCOMING_CALL;
            JsonObject body = new JsonObject { ["uuid"] = uuid };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(), url, jwtToken, true, body,
                JsonCallback(onSuccess, onFail, "IncomingCallV4"));
        }

        // the client's version goes in the headers
        public void CheckVersionV4(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail)
        {
            string url = ServerConstant.GetApiDomain() + URL_CHECK_VERSION_V4;
            // No user name is given and the token is empty, so only GetHeaders decides what the
            // request carries.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(), url, "", false,
                JsonCallback(onSuccess, onFail, "CheckVersionV4"));
        }

        // downloads url into filePath; onComplete gets filePath
        public void SaveFileAs(string url, string filePath, OnRequestSuccessHandler onComplete, OnRequestFailHandler onFail)
        {
            NetUtil.TimeoutWebClient client = new NetUtil.TimeoutWebClient();
            // The handler is attached before the download starts, so the completion is never
            // missed, even for a download that ends at once. It disposes the client before calling
            // back, so the callbacks must not use it.
            client.DownloadFileCompleted += (sender, e) =>
            {
                client.Dispose();
                if (e.Error == null)
                {
                    // onComplete receives the file path as its object argument, not the file
                    // content.
                    onComplete?.Invoke(filePath);
                }
                else
                {
                    onFail?.Invoke(e.Error);
                }
            };
            // new Uri throws on a null or malformed url here, in the caller, before any callback
            // runs and without onFail. Only the download itself runs asynchronously.
            client.DownloadFileAsync(new Uri(url), filePath);
        }
        #endregion
    }
}
