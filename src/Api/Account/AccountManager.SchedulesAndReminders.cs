/*
 * Wraps server calls for scheduled messages, schedule and reminder overviews, room schedules,
 * recommended chatrooms, contact favorites, kanban archived cards and group backgrounds as
 * asynchronous requests that answer through a success or a fail callback. Each method joins
 * ServerConstant.GetApiDomain() with a path constant, which is mostly filled by string.Format. It
 * then defines a response delegate and passes headers from GetHeaders(""), the Base64-encoded
 * token and, where needed, a JSON body to the NetUtil singleton. The delegate parses the response
 * text for onSuccess. A transport error, a parse failure, or an exception thrown inside onSuccess
 * itself goes to onFail instead. The schedule and reminder queries also send the machine's current
 * UTC offset in hours.
 */
using System;
using LorraRex.Api.Net;
using LorraRex.Messages;
using LorraRex.Util;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// Posts a scheduled message whose recurrence fields are optional. endDate and startDate
        /// are sent only when positive, and month, date and dayOfWeek only when they are not the
        /// string "-1". hour, minutes, message and timeOffset are always sent. Example: month "-1",
        /// date "15" and dayOfWeek "-1" give a body with a "date" key of "15" and no "month" or
        /// "weekday" key.
        /// </summary>
        public void PostScheduleMsg(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName,
            string token, JsonObject message, long endDate, long startDate, string month, string hour, string minutes,
            string date, string dayOfWeek, JsonObject fileObject)
        {
            // DateTimeOffset.Now is already local, so ToLocalTime leaves it unchanged. TotalHours
            // gives fractional hours: UTC+5:30 yields 5.5 and UTC-3 yields -3. The offset is taken
            // at call time, so it reflects the daylight-saving state now, not at the scheduled
            // date.
            var tz = DateTimeOffset.Now;
            tz = tz.ToLocalTime();
            double timeOffset = tz.Offset.TotalHours;
            string url = ServerConstant.GetApiDomain() + string.Format(URL_POST_SCHEDULE_MESSAGE, userName);

            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
            {
                if (err == null)
                {
                    try
                    {
                        // A body that parses to valid JSON but not an object makes the `as` cast
                        // yield null, so onSuccess can receive null. A body that is not valid JSON
                        // throws and lands in the catch below.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);

                    }
                    catch (Exception e)
                    {

                        // Only the stack trace is logged here, not the exception message, before
                        // the exception is handed to onFail.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), e.StackTrace);
                        onFail?.Invoke(e);

                    }
                }
                else
                {
                    // Logs just the target URL with an "ERR:" prefix and forwards the transport
                    // error unchanged.
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "ERR:" + url);
                    onFail?.Invoke(err);
                }
            };
            // message, and fileObject further down, become child nodes of this body.
            // System.Text.Json throws if a node passed in already has a parent, so callers must
            // pass detached objects.
            var body = new JsonObject()
            {
                ["message"] = message,
                ["hour"] = hour,
                ["minutes"] = minutes,
                ["timeOffset"] = timeOffset,
            };
            if (endDate > 0)
            {
                body.Add("endDate", endDate);
            }

            if (startDate > 0)
            {
                body.Add("startDate", startDate);
            }

            // The check compares string values, so a null month is not "-1". It is added as a JSON
            // null rather than left out, and the same holds for date and dayOfWeek.
            if (month != "-1")
            {
                body.Add("month", month);
            }

            if (date != "-1")
            {
                body.Add("date", date);
            }

            if (dayOfWeek != "-1")
            {
                // The day-of-week value goes under the key "weekday", not under the parameter's
                // name.
                body.Add("weekday", dayOfWeek);
            }

            if (fileObject != null)
            {
                body.Add("file", fileObject);
            }

            // The token is Base64-encoded here, so callers pass it raw.
            NetUtil.GetInstance().PostJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false,
                body, onRequestResponse);
        }

        /// <summary>
        /// Requests the schedule overview for a time value. Besides the path, it sends the user
        /// name as a "username" header.
        /// </summary>
        public void GetScheduleOverview(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName,
            string token, double time)
        {
            var tz = DateTimeOffset.Now;
            tz = tz.ToLocalTime();
            double timeOffset = tz.Offset.TotalHours;
            // Here the format arguments run user name, offset, time. GetOneDayReminderMsg runs
            // user name, time, offset. Each constant's placeholders must follow the order its own
            // method supplies.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_SCHEDULE_OVERVIEW, userName, timeOffset, time);

            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "AccountManager GetScheduleOverview Err:" + err.Message);
                    onFail?.Invoke(err);
                }
            };

            var reqHeader = GetHeaders("");
            // The header list from GetHeaders("") gets the user name added, so the server sees it
            // both in the path and as a header.
            reqHeader.Add("username", userName);
            NetUtil.GetInstance().GetJsonAsync(reqHeader, url,
                SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }

        /// <summary>
        /// Deletes one scheduled job. globalId defaults to -1, and any value of zero or more
        /// switches to the history path. Example: globalId 0 formats URL_DELETE_SCHEDULE_HISTORY
        /// with userName, jobId and 0, while the default -1 keeps URL_DELETE_SCHEDULE with just
        /// userName and jobId.
        /// </summary>
        public void DeleteSingleSchedule(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName,
            string token, string jobId, long globalId = -1)
        {
            var path = string.Format(URL_DELETE_SCHEDULE, userName, jobId);
            if (globalId >= 0)
            {
                path = string.Format(URL_DELETE_SCHEDULE_HISTORY, userName, jobId, globalId);
            }
            string url = ServerConstant.GetApiDomain() + path;
            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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
                    // Unlike the other error branches in the query methods, this one forwards the
                    // error without logging it.
                    onFail?.Invoke(err);
                }
            };

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }

        /// <summary>
        /// Works like GetScheduleOverview, with the same argument order for the path, but sends no
        /// extra "username" header.
        /// </summary>
        public void GetReminderOverview(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName,
            string token, double time)
        {
            var tz = DateTimeOffset.Now;
            tz = tz.ToLocalTime();
            double timeOffset = tz.Offset.TotalHours;
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_REMINDER_OVERVIEW, userName, timeOffset, time);

            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "AccountManager GetReminderOverview Err:" + err.Message);
                    onFail?.Invoke(err);
                }
            };


            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url,
                SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }

        /// <summary>
        /// Fetches reminder messages for one day. time is a long here, where the overview calls
        /// take a double, and it is formatted before the offset in the path.
        /// </summary>
        public void GetOneDayReminderMsg(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            string userName, string token, long time)
        {
            var tz = DateTimeOffset.Now;
            tz = tz.ToLocalTime();
            double timeOffset = tz.Offset.TotalHours;
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_REMINDER_MESSAGE, userName, time, timeOffset);
            
            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "AccountManager GetOneDayReminderMsg Err:" + err.Message);

                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url,
                SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }

        /// <summary>
        /// Fetches schedule messages for a room topic. string.Format inserts topic as is and after
        /// as a decimal integer, with no escaping, alongside the time and the local offset.
        /// </summary>
        public void GetRoomScheduleMsg(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName,
            string token, long time, string topic, int after)
        {
            var tz = DateTimeOffset.Now;
            tz = tz.ToLocalTime();
            double timeOffset = tz.Offset.TotalHours;
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_ROOM_SCHEDULE_MESSAGE, userName, time, timeOffset, topic, after);

            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "AccountManager GetRoomScheduleMsg Err:" + err.Message);

                    onFail?.Invoke(err);
                }
            };
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(""), url,
                SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }


        /// <summary>
        /// Uses a fixed path with no placeholders, so the only user-specific inputs are the
        /// "username" header and the token.
        /// </summary>
        public void GetRecommandChatroom(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            string userName, string token)
        {
            string url = ServerConstant.GetApiDomain() + URL_GET_RECOMMEND_CHATROOM;
            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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
                    LogUtil.GetInstance().Debug(typeof(AccountManager), "AccountManager GetRecommendChatroom Err:" + err.Message);

                    onFail?.Invoke(err);
                }
            };
            var reqHeader = GetHeaders("");
            reqHeader.Add("username", userName);
            NetUtil.GetInstance().GetJsonAsync(reqHeader, url,
                SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }

        /// <summary>
        /// Sets one favorite flag on many contacts in a single PUT. Each list entry becomes an
        /// object with "type", "id" and "is_favorite", and every entry gets the same favorite
        /// value. A null contacts list still sends the request with an empty "data" array.
        /// </summary>
        public void SetFavorite(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            long userId, string token, List<KeyValuePair<long, string>> contacts, bool favorite)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_PUT_CONTACT_FAVORITE, userId);
            Action<Exception, string> onRequestResponse = delegate(Exception err, string response)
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

            var reqList = new JsonArray();
            if (contacts != null)
            {
                for (int i = 0; i < contacts.Count; i++)
                {
                    JsonObject reqContact = new JsonObject();
                    // "user_contact" is renamed to "user", while "group", "public" and "shared"
                    // pass through. Any other value adds no "type" key, but the entry is still
                    // sent with its id and flag. Example: (42, "user_contact") with favorite true
                    // gives {"type":"user","id":42,"is_favorite":true}.
                    switch (contacts[i].Value)
                    {
                        case "user_contact":
                            reqContact.Add("type", "user");
                            break;
                        case "group":
                            reqContact.Add("type", "group");
                            break;
                        case "public":
                            reqContact.Add("type", "public");
                            break;
                        case "shared":
                            reqContact.Add("type", "shared");
                            break;
                    }

                    reqContact.Add("id", contacts[i].Key);
                    reqContact.Add("is_favorite", favorite);
                    reqList.Add(reqContact);
                }

            }

            // The server receives the entries wrapped under a single "data" key rather than as a
            // bare array.
            var reqBody = new JsonObject()
            {
                ["data"] = reqList
            };


            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""),
                url, SecureUtil.EncodeBase64(token), false, reqBody, onRequestResponse);

        }

        /// <summary>
        /// Removes chosen archived cards through a PUT, not a DELETE, with the kanban id and the
        /// card id array in the body. The cardId array becomes a child of reqBody, so it must not
        /// already have a parent node. A null array is sent as "cardIds": null.
        /// </summary>
        public void DeleteArchivedCards(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            long userId, string token, long kanbanId, JsonArray cardId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_CARDS, userId);
            Action<Exception, string> onRequestResponse = delegate (Exception err, string response)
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
            var reqBody = new JsonObject()
            {
                ["kanbanId"] = kanbanId,
                ["cardIds"] = cardId
            };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, reqBody, onRequestResponse);
        }

        /// <summary>
        /// Removes every archived card of a kanban. Both ids go in the path, and the DELETE carries
        /// no body.
        /// </summary>
        public void DeleteAllArchivedCards(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            long userId, string token, long kanbanId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_ALL_ARCHIVED_CARDS, userId, kanbanId);
            Action<Exception, string> onRequestResponse = delegate (Exception err, string response)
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
            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }

        /// <summary>
        /// Moves all cards from one board to another within a kanban. The ids are sent in the PUT
        /// body under "fromBoardId" and "toBoardId".
        /// </summary>
        public void MoveAllCardsTo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            long userId, string token, long kanbanId, long sourceBoardId, long targetBoardId)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_PUT_MOVE_ALL_CARDS_TO, userId);
            Action<Exception, string> onRequestResponse = delegate (Exception err, string response)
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
            // The body keys are fixed strings that differ from the parameter names, so renaming
            // parameters does not change what the server receives.
            var reqBody = new JsonObject()
            {
                ["kanbanId"] = kanbanId,
                ["fromBoardId"] = sourceBoardId,
                ["toBoardId"] = targetBoardId
            };
            NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, reqBody, onRequestResponse);
        }

        public void DeleteGroupBackground(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail,
            string userName, string token, long roomId)
        {
            // string.Format is given no arguments here, so the constant must contain no
            // placeholders, or the call throws FormatException before any request is made.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_DEL_GROUP_BACKGROUND);
            Action<Exception, string> onRequestResponse = delegate (Exception err, string response)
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
            var reqHeader = GetHeaders("");
            reqHeader.Add("username", userName);
            // The room is identified only by this header, with roomId written as a decimal string.
            // The user name also travels as a header.
            reqHeader.Add("idroom", roomId.ToString());
            NetUtil.GetInstance().DeleteJsonAsync(reqHeader, url, SecureUtil.EncodeBase64(token), false, onRequestResponse);
        }
    }
}
