/*
 * Sends kanban tag, sort, simple-list, card copy, card share and checklist requests, using the
 * same two routes as the other kanban calls. Each method fills a URL template declared here with
 * the user id (plus the kanban and tag ids for tag info and tag delete) and Base64-encodes the
 * token. While the socket is connected it first tries WebSocketClient.SendProxyData with a newly
 * generated message id. It falls back to the matching NetUtil HTTP method only when the socket is
 * down or the proxy send returns false. Bodies here use snake_case keys. Optional checklist fields
 * are left out when they hold their default values.
 */
using LorraRex.Api.Net;
using LorraRex.WebSocket;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account
{
    public partial class AccountManager
    {
        /// <summary>
        /// tag info
        /// </summary>
        private static string URL_KANBAN_TAG_INFO = "/api/v1/letskanban/kanban/{0}/card_tag/{1}";

        /// <summary>
        /// tag delete
        /// </summary>
        private static string URL_KANBAN_DELETE_TAG = "/api/v1/letskanban/kanban/{0}/card_tag/{1}/{2}";

        /// <summary>
        /// edit tag
        /// </summary>
        private static string URL_KANBAN_CREATE_OR_EDIT_TAG = "/api/v1/letskanban/{0}/card_tag";

        /// <summary>
        /// sort table or card
        /// </summary>
        private static string URL_KANBAN_SORT = "/api/v1/letskanban/{0}/kanban/sort";

        /// <summary>
        /// get simple card
        /// </summary>
        private static string URL_KANBAN_GET_ALL_SIMPLE = "/api/v1/letskanban/{0}/kanban/get_all_simple";

        /// <summary>
        /// copy card
        /// </summary>
        private static string URL_KANBAN_CARD_COPY = "/api/v1/letskanban/{0}/kanban/board/kanban_card/copy";

        /// <summary>
        /// share card
        /// </summary>
        private static string URL_KANBAN_CARD_SHARE = "/api/v1/letskanban/{0}/kanban/card/share_topic";

        /// <summary>
        /// card check list
        /// </summary>
        private static string URL_KANBAN_CARD_CHECK_LIST = "/api/v1/letskanban/{0}/kanban/card/check_list";


        /// <summary>
        /// tag info
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        public void KanbanAllTagsInfo(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId)
        {
            // The kanban id is in the path, so this GET has no body. Example: user 12 and kanban 5
            // give /api/v1/letskanban/kanban/12/card_tag/5 after the domain.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_TAG_INFO, userId, kanbanId);

            // The encoded token is used for both the socket headers and the HTTP authorization
            // argument, so both routes carry the same credential.
            string authorization = SecureUtil.EncodeBase64(token);

            // The && short-circuits, so SendProxyData runs only while connected. A new message id
            // is generated for each attempt and is not reused by the HTTP fallback.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_GET, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, null))
            {
                return;
            }

            // Malformed JSON and exceptions raised inside onSuccess both end in onFail. A body
            // that parses to something other than an object reaches onSuccess as null.
            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            // Reached only when the proxy route was not taken. GetHeaders gets null here, while
            // the socket headers get a generated id.
            NetUtil.GetInstance().GetJsonAsync(GetHeaders(null), url, authorization, false, onRequestCallback);
        }


        /// <summary>
        /// tag delete
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        public void KanbanDeleteTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long tagId)
        {
            // Three path slots are filled in order: user id, kanban id, tag id. The DELETE has no
            // body on either route.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_DELETE_TAG, userId, kanbanId, tagId);

            string authorization = SecureUtil.EncodeBase64(token);

            // Sent with the DELETE action, matching the HTTP DELETE fallback, so both routes ask
            // for the same operation.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_DELETE, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, null))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
            {
                if (err == null)
                {
                    try
                    {
                        // The raw response is logged before parsing, so it is recorded even when
                        // parsing then fails and onFail runs.
                        LogUtil.GetInstance().Debug(typeof(AccountManager), "FORDEV 【KanbanDeleteTag】response : " + response);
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
            });

            NetUtil.GetInstance().DeleteJsonAsync(GetHeaders(null), url, authorization, false, onRequestCallback);
        }


        /// <summary>
        /// create tag
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        public void KanbanCreateTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, string title, int color)
        {
            // Creating and editing a tag share this one URL. This POST with no tag_id is told
            // apart from the PUT with tag_id in KanbanEditCardTag.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CREATE_OR_EDIT_TAG, userId);

            // title and color are not checked. A null title is added as a JSON null, and any color
            // value is forwarded.
            JsonObject data = new()
            {
                { "kanban_id", kanbanId },
                { "title", title },
                { "color", color }
            };

            string authorization = SecureUtil.EncodeBase64(token);

            // POST is used on the socket route and on HTTP, so the server sees a create request by
            // either path.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }


        /// <summary>
        /// edit card's tag
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        public void KanbanEditCardTag(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long tagId, string title, int color)
        {
            // Same URL as KanbanCreateTag. tag_id in the body and the PUT action mark this as an
            // edit.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CREATE_OR_EDIT_TAG, userId);

            JsonObject data = new()
            {
                { "kanban_id", kanbanId },
                { "tag_id", tagId },
                { "title", title },
                { "color", color }
            };

            string authorization = SecureUtil.EncodeBase64(token);

            // PUT over the socket when connected and the send is accepted; otherwise it falls
            // through to the HTTP PUT.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_PUT, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PutJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }


        /// <summary>
        /// sort table or card
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        public void KanbanSort(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long boardId, int sortBy)
        {
            // sortBy is forwarded unchanged with the kanban and board ids. No value is checked or
            // mapped here.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_SORT, userId);

            JsonObject data = new()
            {
                { "kanban_id", kanbanId },
                { "board_id", boardId },
                { "sort_by", sortBy },
            };

            string authorization = SecureUtil.EncodeBase64(token);

            // Sort is sent as POST on both routes, with the body built above.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }


        /// <summary>
        /// get simple card
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        public void KanbanGetAllSimple(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token)
        {
            // Only the user id is needed, so this GET has no body and no optional fields.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_GET_ALL_SIMPLE, userId);

            string authorization = SecureUtil.EncodeBase64(token);

            // Uses the GET action with a null body, like KanbanAllTagsInfo.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_GET, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, null))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().GetJsonAsync(GetHeaders(null), url, authorization, false, onRequestCallback);
        }

        /// <summary>
        /// copy card
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        /// <param name="sourceKanbanId"></param>
        /// <param name="targetKanbanId"></param>
        /// <param name="sourceCardId"></param>
        /// <param name="targetBoardId"></param>
        /// <param name="payload"></param>
        /// <param name="copyFile"></param>
        /// <param name="copyTag"></param>
        /// <param name="copyExpire"></param>
        /// <param name="copyDelegate"></param>
        /// <param name="copyReply"></param>
        /// <param name="copyChecklist"></param>
        public void KanbanCardCopy(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long sourceKanbanId, long targetKanbanId, long sourceCardId, long targetBoardId, string payload, int copyFile, int copyTag, int copyExpire, int copyDelegate, int copyReply, int copyChecklist )
        {
            // The copy flags are ints sent exactly as passed, with no default or range check here.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CARD_COPY, userId);

            // sourceCardId is sent under card_id, while the kanban ids keep their source_ and
            // target_ prefixes. The board key takes only the target side.
            JsonObject data = new()
            {
                { "source_kanban_id", sourceKanbanId },
                { "target_kanban_id", targetKanbanId },
                { "card_id", sourceCardId },
                { "target_board_id", targetBoardId },
                { "payload", payload },
                { "copy_file", copyFile },
                { "copy_tag", copyTag },
                { "copy_expire", copyExpire },
                { "copy_delegate", copyDelegate },
                { "copy_reply", copyReply },
                { "copy_checklist", copyChecklist }  
            };

            string authorization = SecureUtil.EncodeBase64(token);

            // Copy goes as POST on both routes, and the whole body is sent each time.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }


        /// <summary>
        /// share card
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        public void KanbanCardShare(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId, JsonArray topics, string kanbanTitle)
        {
            // The kanban title is forwarded unchanged alongside the ids and the topic list.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CARD_SHARE, userId);

            // topics is attached without copying. It must not already belong to another
            // JsonObject, because a JsonNode can have only one parent and the initializer would
            // throw.
            JsonObject data = new()
            {
                { "kanban_id", kanbanId },
                { "card_id", cardId },
                { "topics", topics },
                { "kanban_title", kanbanTitle }
            };

            string authorization = SecureUtil.EncodeBase64(token);

            // Share goes as POST, and the socket route gets the same body as the HTTP fallback.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }

        /// <summary>
        /// add card check list
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        public void KanbanCardAddCheckList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId, string title)
        {
            // Adds a checklist item with only a title. No checked state or position is sent;
            // KanbanCardEditCheckList handles those.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CARD_CHECK_LIST, userId);

            // The title is not checked here, unlike in the edit method. A null title would be sent
            // as a JSON null.
            JsonObject data = new()
            {
                { "kanban_id", kanbanId },
                { "card_id", cardId },
                { "title", title },

            };

            string authorization = SecureUtil.EncodeBase64(token);

            // Adding is a POST to the shared checklist URL. Editing uses PUT on the same URL.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_POST, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PostJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }


        /// <summary>
        /// edit card check list
        /// </summary>
        /// <param name="onSuccess"></param>
        /// <param name="onFail"></param>
        /// <param name="userId"></param>
        /// <param name="token"></param>
        public void KanbanCardEditCheckList(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, long kanbanId, long cardId, long itemId, string title, int isChecked, double position = -1)
        {
            // Same URL as adding, but sent as PUT with item_id to name the item being changed.
            string url = ServerConstant.GetApiDomain() + string.Format(URL_KANBAN_CARD_CHECK_LIST, userId);

            JsonObject data = new()
            {
                { "kanban_id", kanbanId },
                { "card_id", cardId },
                { "item_id", itemId }
            };

            // A null, empty or whitespace-only title is left out rather than sent, so only the
            // other fields change.
            if(title != null && title.Trim() != "")
            {
                data.Add("title", title);
            }

            // A negative isChecked means the field is left out. Any value of zero or more is sent
            // as given.
            if (isChecked >= 0)
            {
                data.Add("is_checked", isChecked);
            }

            // position defaults to -1, so it is sent only when passed explicitly as zero or more.
            // Example: title " ", isChecked 1, position -1 sends kanban_id, card_id, item_id and
            // is_checked only.
            if (position >= 0)
            {
                data.Add("position", position);
            }
            
            string authorization = SecureUtil.EncodeBase64(token);

            // The socket PUT carries the trimmed-down body. If the socket is down or the send is
            // refused, the same body goes by HTTP PUT below.
            if (WebSocketClient.GetInstance().IsConnect() && WebSocketClient.GetInstance().SendProxyData(onSuccess, onFail, WebSocketClient.ACTION_PUT, GetJsonHeaders(MSG_ID_GENERATOR.GenerateId(), authorization), url, data))
            {
                return;
            }

            Action<Exception, String> onRequestCallback = new((err, response) =>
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
            });

            NetUtil.GetInstance().PutJsonAsync(GetHeaders(null), url, authorization, false, data, onRequestCallback);
        }
    }
}
