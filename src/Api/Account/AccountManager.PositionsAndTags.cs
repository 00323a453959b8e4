/*
 * Sends the account's group-position and contact-tag requests to the API domain and hands each
 * parsed reply to the caller's callbacks. Every method builds a URL from
 * ServerConstant.GetApiDomain() plus a URL constant, builds a JSON body where one is sent, gets
 * headers from GetHeaders and passes the Base64-encoded token to a NetUtil async call. All of them
 * share one reply path: a transport error goes to onFail, otherwise the text is parsed as a
 * JsonObject for onSuccess, and a parse error goes to onFail. The tag and broadcast methods also
 * retry failed transport calls, counting attempts in the shared requestIDs slot that GetRequestId
 * returns.
 */
using System;
using System.Text;
using System.Text.Json.Nodes;
using LorraRex.Util;
using System.Collections.Specialized;
using LorraRex.Api.Net;
using System.Collections.Generic;


namespace LorraRex.Api.Account
{
    /// <summary>
    /// AccountManager Class
    /// </summary>
    public partial class AccountManager
    {
        /// <summary>
        /// Sends a PUT that sets one contact's position in a group; it never retries, so a single
        /// transport error reaches onFail at once.
        /// </summary>
        public void SetPosition(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long groupId, long contactUserId, int position, bool isAnonymous)
        {
            // The URL constant takes userId as placeholder {0} and groupId as {1}; the contact and
            // the position travel in the body instead.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_SET_GROUP_POSITION, userId, groupId);

            // Runs when the PUT completes, with either an error or the response text, so each
            // outcome reaches exactly one of the two callbacks.
            Action<Exception?, string?> response = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // A reply that parses to an array or a bare value makes the as-cast yield
                        // null, so onSuccess can receive null rather than an object.
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        // This catch also wraps the onSuccess call, so an exception thrown inside
                        // the caller's own success handler is reported through onFail as well.
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    onFail?.Invoke(err);
                }
            };

            StringBuilder sb = new StringBuilder("");
            JsonObject json = new JsonObject
                {
                    { "contactUserId", contactUserId },
                    { "position", position }
                };
            NameValueCollection headers = GetHeaders(sb.ToString());

            // The anonymous case adds a "character" header carrying the groupId as decimal text,
            // on top of the headers GetHeaders produced.
            if (isAnonymous)
            {
                headers.Add("character", groupId.ToString());
            }

            // Completion is reported only through the callback; the method itself returns before
            // the reply arrives.
            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Like SetPosition, but gives one position to every id in userIds in a single PUT to the
        /// same group-position URL, with no retry.
        /// </summary>
        public void SetMultiPositions(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long groupId, JsonArray userIds, int position, bool isAnonymous)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_SET_GROUP_POSITION, userId, groupId);

            Action<Exception?, string?> response = (err, response) =>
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

            // A JsonNode can have only one parent, so if userIds already sits inside another JSON
            // object or array, adding it here throws InvalidOperationException before any request
            // is sent.
            JsonObject json = new JsonObject
                {
                    { "contactUserIds", userIds },
                    { "position", position }
                };
            NameValueCollection headers = GetHeaders("");

            if (isAnonymous)
            {
                headers.Add("character", groupId.ToString());
            }

            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Sets a bot's position in a group with a single PUT and no retry; the bot is named by
        /// userName and botName rather than by numeric ids.
        /// </summary>
        public void SetBotPosition(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string userName, string token, long groupId, string botName, int position)
        {
            // The URL constant is used without formatting, so every identifying value must be in
            // the body below.
            string url = ServerConstant.GetApiDomain() + URL_SET_GROUP_BOT_POSITION;

            Action<Exception?, string?> response = (err, response) =>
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

            StringBuilder sb = new StringBuilder("");
            // The body carries four fields: userName, groupId, botName and position. The server
            // tells requests apart by these fields, not by the path.
            JsonObject json = new JsonObject
                {
                    { "userName", userName },
                    { "groupId", groupId },
                    { "botName", botName },
                    { "position", position }
                };
            NameValueCollection headers = GetHeaders(sb.ToString());


            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Passing -1 asks GetRequestId for a retry slot, so callers start with no id of their own.
        /// </summary>
        public void GetTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token)
        {
            GetTag(-1, onSuccess, onFail, userId, token);
        }

        public void GetTag(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token)
        {
            string url = ServerConstant.GetApiDomain() + string.Format(URL_GET_TAG, userId);

            // The returned slot indexes requestIDs, whose value is compared with 3 to decide
            // whether a failed call may be repeated.
            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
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
                    // Only transport errors are retried; a reply that fails to parse goes straight
                    // to onFail. The counter must be below 3, and each retry adds one, so a slot
                    // starting at 0 allows three retries, four attempts in all.
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        // The retry passes _requestID rather than -1, so the counter it just
                        // raised is the one the next failure checks.
                        GetTag(_requestID, onSuccess, onFail, userId, token);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NameValueCollection headers = GetHeaders("");

            // Sends a GET with no body; the tags are selected only by the userId placed in the
            // URL.
            NetUtil.GetInstance().GetJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, response, null);
        }

        /// <summary>
        /// Creates a tag named tagName for userId, optionally with members, through a POST that
        /// retries on transport errors.
        /// </summary>
        public void SetTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string tagName, List<long>? userIdList, List<int>? userTypeList)
        {
            SetTag(-1, onSuccess, onFail, userId, token, tagName, userIdList, userTypeList);
        }
        public void SetTag(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, string tagName, List<long>? userIdList, List<int>? userTypeList)
        {
            string url = ServerConstant.GetApiDomain() + URL_SET_TAG;

            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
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
                    // Each retry calls SetTag again with the original lists, so the body is
                    // rebuilt from scratch instead of resending JSON nodes that already have a
                    // parent.
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        SetTag(_requestID, onSuccess, onFail, userId, token, tagName, userIdList, userTypeList);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            JsonArray tags = new JsonArray();
            // If either list is null, no members are added and the body carries an empty users
            // array.
            if(userIdList != null && userTypeList != null)
            {
                // The loop length comes from userIdList alone. For example, ids [5, 9] with types
                // [1, 2] give users [{contactUserId 5, type 1}, {contactUserId 9, type 2}]. A
                // shorter type list throws ArgumentOutOfRangeException before sending, and extra
                // types are ignored.
                for (int i = 0; i < userIdList.Count; i++)
                {
                    JsonObject tag = new JsonObject
                    {
                        { "contactUserId", userIdList[i] },
                        { "type", userTypeList[i] }
                    };
                    tags.Add(tag);
                }
            }
            JsonObject json = new JsonObject
                {
                    { "userId", userId },
                    { "name", tagName },
                    { "users", tags},
                };
            NameValueCollection headers = GetHeaders("");

            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Updates an existing tag, given by tagId, with a PUT to the same URL constant that SetTag
        /// posts to. The HTTP method is what separates creating from updating.
        /// </summary>
        public void PutTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId, string? tagName, List<long>? userIdList, List<int>? userTypeList)
        {
            PutTag(-1, onSuccess, onFail, userId, token, tagId, tagName, userIdList, userTypeList);
        }
        public void PutTag(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId, string? tagName, List<long>? userIdList, List<int>? userTypeList)
        {
            // The URL has no placeholders, so userId and tagId go in the body.
            string url = ServerConstant.GetApiDomain() + URL_SET_TAG;

            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "PutTag : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        PutTag(_requestID, onSuccess, onFail, userId, token, tagId, tagName, userIdList, userTypeList);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // A null tagName still writes the name key, with a JSON null value, so the key is
            // present on every update.
            JsonObject json = new JsonObject
                {
                    { "userId", userId },
                    { "tagId", tagId },
                    { "name", tagName },
                };
            JsonArray users = new JsonArray();
            if (userIdList != null && userTypeList != null)
            {
                for (int i = 0; i < userIdList.Count; i++)
                {
                    JsonObject user = new JsonObject
                    {
                        { "contactUserId", userIdList[i] },
                        { "type", userTypeList[i] }
                    };
                    users.Add(user);
                }
            }
            // users is added after the three scalar fields, so it comes last in the serialized
            // body, and it is an empty array when either list is null.
            json.Add("users", users);

            NameValueCollection headers = GetHeaders("");

            // The reply text is logged at debug level before parsing, so a reply that fails to
            // parse is still visible in the log.
            NetUtil.GetInstance().PutJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Deletes a tag with no body; the defaulted -1 lets GetRequestId pick the retry slot.
        /// </summary>
        public void DeleteTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId)
        {
            DeleteTag(-1, onSuccess, onFail, userId, token, tagId);
        }

        public void DeleteTag(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId)
        {
            // The URL constant takes userId as {0} and tagId as {1}, and together they are the
            // whole request, since DeleteJsonAsync sends no body.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_DELETE_TAG, userId, tagId);

            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteTag : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        DeleteTag(_requestID, onSuccess, onFail, userId, token, tagId);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NameValueCollection headers = GetHeaders("");

            // Retries go through the same delete URL; the identical request is sent again up to
            // the counter limit.
            NetUtil.GetInstance().DeleteJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, response);
        }

        /// <summary>
        /// Adds contacts to an existing tag through a POST that retries on transport errors, with
        /// the same member-list rules as SetTag.
        /// </summary>
        public void AddTagContact(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId, List<long>? userIdList, List<int>? userTypeList)
        {
            AddTagContact(-1, onSuccess, onFail, userId, token, tagId, userIdList, userTypeList);
        }

        public void AddTagContact(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId, List<long>? userIdList, List<int>? userTypeList)
        {
            string url = ServerConstant.GetApiDomain() + URL_ADD_TAG_CONTACT;

            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "AddTagContact : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        AddTagContact(_requestID, onSuccess, onFail, userId, token, tagId, userIdList, userTypeList);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // Built the same way as in SetTag: pairs are taken by index from the two lists, and
            // the array is empty if either list is null.
            JsonArray users = new JsonArray();
            if (userIdList != null && userTypeList != null)
            {
                for (int i = 0; i < userIdList.Count; i++)
                {
                    JsonObject user = new JsonObject
                    {
                        { "contactUserId", userIdList[i] },
                        { "type", userTypeList[i] }
                    };
                    users.Add(user);
                }
            }
            // The body names the tag by tagId and the owner by userId; the tag name is not sent.
            JsonObject json = new JsonObject
                {
                    { "userId", userId },
                    { "tagId", tagId },
                    { "users", users},
                };

            NameValueCollection headers = GetHeaders("");

            // Posts to URL_ADD_TAG_CONTACT; each retry rebuilds this body from the lists.
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Removes contacts from a tag, using the same body shape as AddTagContact but a different
        /// URL constant.
        /// </summary>
        public void DeleteTagContact(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId, List<long>? userIdList, List<int>? userTypeList)
        {
            DeleteTagContact(-1, onSuccess, onFail, userId, token, tagId, userIdList, userTypeList);
        }

        public void DeleteTagContact(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long tagId, List<long>? userIdList, List<int>? userTypeList)
        {
            // Removal is sent as a POST to its own URL constant rather than through
            // DeleteJsonAsync, because it needs a body listing the contacts.
            string url = ServerConstant.GetApiDomain() + URL_DELETE_TAG_CONTACT;

            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "DeleteTagContact : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        DeleteTagContact(_requestID, onSuccess, onFail, userId, token, tagId, userIdList, userTypeList);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            // If a list is null, the users array stays empty and the request names no contacts at
            // all.
            JsonArray users = new JsonArray();
            if (userIdList != null && userTypeList != null)
            {
                for (int i = 0; i < userIdList.Count; i++)
                {
                    JsonObject user = new JsonObject
                    {
                        { "contactUserId", userIdList[i] },
                        { "type", userTypeList[i] }
                    };
                    users.Add(user);
                }
            }
            JsonObject json = new JsonObject
                {
                    { "userId", userId },
                    { "tagId", tagId },
                    { "users", users},
                };

            NameValueCollection headers = GetHeaders("");

            // Each retry reaches this line again with a freshly built body, so the same contacts
            // are named on every attempt.
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, json, response);
        }

        /// <summary>
        /// Posts a request body built by the caller to the broadcast URL for userId, with the same
        /// retry rule as the tag methods.
        /// </summary>
        public void Broadcast(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, JsonObject requestBody)
        {
            Broadcast(-1, onSuccess, onFail, userId, token, requestBody);
        }

        public void Broadcast(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, JsonObject requestBody)
        {
            // The URL constant takes only userId as {0}; everything else comes from requestBody.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_BROADCAST, userId);

            int _requestID = GetRequestId(requestID);
            Action<Exception?, string?> response = (err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "Broadcast : " + response);
                        onSuccess?.Invoke(JsonNode.Parse(response) as JsonObject);
                    }
                    catch (Exception e)
                    {
                        onFail?.Invoke(e);
                    }
                }
                else
                {
                    if (requestIDs[_requestID] < 3)
                    {
                        requestIDs[_requestID] = requestIDs[_requestID] + 1;
                        // The same requestBody object is resent on each retry; nothing here copies
                        // it, so a change the caller makes to it in the meantime is seen by the
                        // next attempt.
                        Broadcast(_requestID, onSuccess, onFail, userId, token, requestBody);
                    }
                    else
                    {
                        onFail?.Invoke(err);
                    }
                }
            };

            NameValueCollection headers = GetHeaders("");

            // requestBody goes straight to PostJsonAsync and is not placed inside another JSON
            // node, so it gains no parent here.
            NetUtil.GetInstance().PostJsonAsync(headers, url, SecureUtil.EncodeBase64(token), false, requestBody, response);
        }
    }
}
