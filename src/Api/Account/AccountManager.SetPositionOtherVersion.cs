/*
 * Sends a PUT request that updates a member's position in a group, with the group and member ids
 * in the URL and the room id and waiting-room flag in the JSON body. The position string goes
 * through SecureUtil.EncodeBase64 before it is handed to NetUtil along with the headers. The
 * response callback routes each result to the caller's success or failure handler.
 */
using System;
using System.Text;
using LorraRex.Api.Account.Data;
using LorraRex.Api.Net;
using LorraRex.Util;
using System.Text.Json.Nodes;
using System.Text.Json;
using LethalCrossPlatform.Api.GroupAPI;
using LorraRex.Api.Chattingroom;

namespace LorraRex.Api.Account
{
    /// <summary>
    /// 계정 과련 Api 매니저 클래스
    /// 계정에 대한 서버 요청을 수행
    /// </summary>
    public partial class AccountManager
    {
        public enum RemoteControlType
        {
            // 원격제어
            REMOTE_CONTROL = 1,
            // 텍스트 전광판 개인 공지
            PERSONAL_ANNOUNCE = 2,
            // 음성 전광판 공지(StretchLayout About(항목))
            ANNOUNCE = 3,
            // 프로그램 자동 종료
            SYS_REMOTE_CONTROL = 4
        }

        // onSuccess(object obj)
        public delegate void OnRequestSuccessHandler(object obj);

        // onFail(Exception err)
        public delegate void OnRequestFailHandler(Exception error);

        public void SetPosition(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long groupId, string position,
            long memberId, long roomId, int isWaitingRoom, bool status, int isSetPositionWR = -1)
        {
            var url = ServerConstant.GetApiDomain() + string.Format(URL_SET_GROUP_POSITION, groupId, memberId);

            // Parse errors and any exception thrown by onSuccess itself both end up in onFail. A
            // response that parses to something other than a JSON object reaches onSuccess as
            // null.
            Action<Exception, string> responseAction = (err, response) =>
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

            var httpBody = new StringBuilder("");
            JsonObject jsonObject = new JsonObject
            {
                [GroupLocationUpdateRequest.ROOM_ID] = roomId,
                [GroupLocationUpdateRequest.IS_WAITING_ROOM] = isWaitingRoom
            };
            var headers = GetHeaders("");
            // This header is added only when status is false, and its value is memberId.
            if (!status)
                headers.Add(GroupLocationUpdateRequest.LAST_READ_CHAT_ID, memberId.ToString());
            NetUtil.GetInstance().PutJsonAsync(headers, url,
                SecureUtil.EncodeBase64(position), true, jsonObject, responseAction);
        }
    }
}
