/*
 * Wraps account and contact endpoints of the server API as callback-style calls on AccountManager.
 * Each method joins the API domain with an endpoint constant, builds either a form-encoded string
 * or a JSON body, and hands it to the NetUtil singleton along with a local callback. That callback
 * parses the response into a JsonObject or a typed data class for onSuccess, and sends parse
 * errors, and exceptions thrown by onSuccess itself, to onFail. Methods that take a requestID
 * share the requestIDs counter table: on a transport error the callback bumps the counter for its
 * id and calls the same method again with that id until the counter reaches its limit. Some
 * methods pass the token Base64-encoded as a NetUtil argument, while others put it raw in the form
 * body.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;

using LorraRex;
using LorraRex.Model;
using LorraRex.Util;
using LorraRex.Api.Account.Data;
using LorraRex.Api.Net;

namespace LorraRex.Api.Account
{
	//account related api
	public partial class AccountManager
	{
		public void KickBotFromChatroom(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, long chatroom_id, string bot_name)
		{
			string url = ServerConstant.GetApiDomain() + URL_KICK_BOT_FROM_CHATROOM;
			// The id from GetRequestId keys requestIDs and is passed back unchanged on each retry,
			// so the attempt count survives across the recursive calls.
			int newRequestID = GetRequestId(requestID);

			void callback(Exception err, string response)
			{
				if (err == null)
				{
					try
					{
						LogUtil.GetInstance().Debug(typeof(AccountManager), "KickBot response : " + response);
						// The `as` cast yields null when the response parses to an array or
						// primitive, so onSuccess can receive null; text that is not JSON throws
						// and goes to onFail.
						onSuccess?.Invoke((JsonNode.Parse(response) as JsonObject));
                    }
					catch (Exception e)
					{
						// This catch also covers exceptions thrown inside onSuccess, so onFail can
						// run after onSuccess has already been entered.
						onFail?.Invoke(e);
					}
				}
				else
				{
					// Retries only while the counter is below 3; if it holds 0 at the first
					// failure, the call is reissued three times and the fourth failure goes to
					// onFail.
					if (requestIDs[newRequestID] < 3)
					{
						requestIDs[newRequestID]++;
						KickBotFromChatroom(newRequestID, onSuccess, onFail, user_name, token, chatroom_id, bot_name);
					}
					else
					{
						onFail?.Invoke(err);
					}
				}
			}

			// The bot name travels under the "contact" key; the token is not in the body but is
			// passed Base64-encoded to PostJsonAsync.
			JsonObject body = new JsonObject()
			{
				["user_name"] = user_name,
				["chatroom_id"] = chatroom_id,
				["contact"] = bot_name
			};

			NetUtil.GetInstance().PostJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, body, callback);
		}

		public void Logout(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, string uuid)
		{
			// The short overloads here all pass -1 as the request id to the overload that takes
			// one.
			Logout(-1, onSuccess, onFail, user_name, token, uuid);
		}

		public void Logout(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, string uuid)
		{
			string url = ServerConstant.GetApiDomain() + URL_DESKTOP_LOGOUT;
			int newRequestID = GetRequestId(requestID);

			void callback(Exception err, string response)
			{
				if (err == null)
				{
					try
					{
						LogUtil.GetInstance().Debug(typeof(AccountManager), "response : " + response);
						// Deserialization errors, including a null response, are thrown here and
						// routed to onFail by the catch.
						DefaultData result = JsonSerializer.Deserialize<DefaultData>(response);

						onSuccess?.Invoke(result);
                    }
					catch (Exception e)
					{
						onFail?.Invoke(e);
					}
				}
				else
				{
					// Unlike the other retrying methods here, this one compares the counter with 0
					// rather than 3.
					if (requestIDs[newRequestID] < 0)
					{
						requestIDs[newRequestID]++;
						Logout(newRequestID, onSuccess, onFail, user_name, token, uuid);
					}
					else
					{
						onFail?.Invoke(err);
					}
				}
			}

			// Values are joined without URL escaping, so a value containing '&' or '=' would
			// change the form fields.
			StringBuilder body = new StringBuilder("");
			body.Append("user_name=" + user_name);
			body.Append("&");
			body.Append("token=" + token);
			body.Append("&");
			body.Append("uuid=" + uuid);

			// The logged line leaves out the token that the real body carries.
			LogUtil.GetInstance().Debug(typeof(AccountManager), "Logout body >> user_name=" + user_name + "&uuid=" + uuid);

			NetUtil.GetInstance().PostAsync(GetHeaders(""), url, "", false, body.ToString(), callback);
		}

		public void GetRemoteDelete(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string uuid)
		{
			GetRemoteDelete(-1, onSuccess, onFail, user_name, uuid);
		}

		public void GetRemoteDelete(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string uuid)
		{
			string url = ServerConstant.GetApiDomain() + URL_REMOTE_DELETE;
			int newRequestID = GetRequestId(requestID);

			void callback(Exception err, string response)
			{
				if (err == null)
				{
					try
					{
						LogUtil.GetInstance().Debug(typeof(AccountManager), "GetRemoteDelete response : " + response);
						DefaultData result = JsonSerializer.Deserialize<DefaultData>(response);

						onSuccess?.Invoke(result);
                    }
					catch (Exception e)
					{
						onFail?.Invoke(e);
					}
				}
				else
				{
					if (requestIDs[newRequestID] < 3)
					{
						requestIDs[newRequestID]++;
						GetRemoteDelete(newRequestID, onSuccess, onFail, user_name, uuid);
					}
					else
					{
						onFail?.Invoke(err);
					}
				}
			}

			StringBuilder body = new StringBuilder("");
			body.Append("user_name=" + user_name);
			body.Append("&");
			body.Append("uuid=" + uuid);
			LogUtil.GetInstance().Debug(typeof(AccountManager), "GetRemoteDelete body >> " + body);
			// Goes through DoPostAsync without a token argument, unlike the other form posts here,
			// which use PostAsync.
			NetUtil.GetInstance().DoPostAsync(GetHeaders(""), url, "", body.ToString(), callback);
		}

		public void GetContact(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, long timestamp = 0)
		{
			string url = ServerConstant.GetApiDomain() + URL_GET_CONTACTS_V2;
			// A timestamp of 0 or less requests the contact list with no lastModified filter; for
			// example 1700 gives the query "?lastModified=1700".
			if (timestamp > 0)
			{
				url += "?lastModified=" + timestamp.ToString();
			}

			// This callback never retries: any transport error goes straight to onFail.
			void callback(Exception err, string response)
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
			}

			NameValueCollection header = GetHeaders("");
			// The user name is sent as a request header, not in a body or the query string.
			header.Add("user_name", user_name);

			NetUtil.GetInstance().GetJsonAsync(header, url, SecureUtil.EncodeBase64(token), false, callback);
		}

		public void SetDisplayName(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, int action, string contacts)
		{
			SetDisplayName(-1, onSuccess, onFail, user_name, token, action, contacts);
		}

		public void SetDisplayName(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, int action, string contacts)
		{
			string url = ServerConstant.GetApiDomain() + URL_SET_DISPLAYNAME;
			int newRequestID = GetRequestId(requestID);

			void callback(Exception err, string response)
			{
				if (err == null)
				{
					try
					{
						LogUtil.GetInstance().Debug(typeof(AccountManager), "SetDisplayName response : " + response);
						DefaultData result = JsonSerializer.Deserialize<DefaultData>(response);

						onSuccess?.Invoke(result);
                    }
					catch (Exception e)
					{
						onFail?.Invoke(e);
					}
				}
				else
				{
					if (requestIDs[newRequestID] < 3)
					{
						requestIDs[newRequestID]++;
						SetDisplayName(newRequestID, onSuccess, onFail, user_name, token, action, contacts);
					}
					else
					{
						onFail?.Invoke(err);
					}
				}
			}

			StringBuilder body = new StringBuilder("");
			body.Append("user_name=" + user_name);
			body.Append("&");
			body.Append("token=" + token);
			body.Append("&");
			body.Append("action=" + action.ToString());
			body.Append("&");
			// Only contacts is escaped with Uri.EscapeDataString, since it may hold characters
			// that would break the form encoding; the other values are appended raw.
			body.Append("contacts=" + Uri.EscapeDataString(contacts));
			// The logged line omits the token and the contacts payload.
			LogUtil.GetInstance().Debug(typeof(AccountManager), "SetDisplayName body >> user_name=" + user_name + "&action=" + action.ToString());

			NetUtil.GetInstance().PostAsync(GetHeaders(""), url, "", false, body.ToString(), callback);
		}

		public void BlockOrUnBlock(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, JsonArray targetId, string contactType, bool isBlock)
		{
			BlockOrUnBlock(-1, onSuccess, onFail, userId, token, targetId, contactType, isBlock);
		}

		/// <summary>
		/// This overload is private and never reads requestID, so BlockOrUnBlock does not retry.
		/// </summary>
		private void BlockOrUnBlock(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long userId, string token, JsonArray targetId, string contactType, bool isBlock)
		{
			// userId is formatted into the endpoint template, so the target user goes in the URL
			// path.
			string url = ServerConstant.GetApiDomain() + String.Format(URL_BLOCK_CONTACT, userId);

			void callback(Exception err, string response)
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
			}

			// A null targetId sends an empty info array instead of failing.
			JsonArray blockUsers = new JsonArray();
			if (targetId != null)
			{
				for (int i = 0; i < targetId.Count; ++i)
				{
					// For example, targetId [5, 7] with isBlock true yields two entries, each
					// holding contactType, one id and result true; the same type and flag apply to
					// every target.
					JsonObject json = new JsonObject()
					{
						["type"] = contactType,
						["contact"] = targetId[i].DeepClone(),
						["result"] = isBlock
					};
					blockUsers.Add(json);
				}
			}

			JsonObject jsonBody = new JsonObject()
			{
				["info"] = blockUsers
			};
			// Sent as a PUT with a JSON body, with the token passed Base64-encoded.
			NetUtil.GetInstance().PutJsonAsync(GetHeaders(""), url, SecureUtil.EncodeBase64(token), false, jsonBody, callback);
		}

		public void GetGroupAnnouncement(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token, long chatroom_id, long id, int number, bool isAnonymous)
		{
			string url = ServerConstant.GetApiDomain() + URL_GET_GROUP_ANNOUNCE;

			void callback(Exception err, string response)
			{
				if (err == null)
				{
					try
					{
						LogUtil.GetInstance().Debug(typeof(AccountManager), "GetGroupAnnouncement response : " + response);
						Announcements result = JsonSerializer.Deserialize<Announcements>(response);

						onSuccess?.Invoke(result);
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
			}

			StringBuilder body = new StringBuilder("");
			body.Append("user_name=" + user_name);
			body.Append("&");
			body.Append("token=" + token);
			body.Append("&");
			body.Append("chatroom_id=" + chatroom_id.ToString());
			body.Append("&");
			body.Append("id=" + id.ToString());
			body.Append("&");
			body.Append("number=" + number.ToString());
			LogUtil.GetInstance().Debug(typeof(AccountManager), "GetGroupAnnouncement body >> user_name=" + user_name + "&chatroom_id=" + chatroom_id.ToString() + "&id=" + id.ToString() + "&number=" + number.ToString());
			NameValueCollection headers = GetHeaders("");
			// For anonymous access the chatroom id is also sent in a user_chatroom_id header, on
			// top of the chatroom_id body field.
			if (isAnonymous)
			{
				headers.Add("user_chatroom_id", chatroom_id.ToString());
			}
			NetUtil.GetInstance().PostAsync(headers, url, "", false, body.ToString(), callback);
		}

		public void GetSyncKey(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token)
		{
			GetSyncKey(-1, onSuccess, onFail, user_name, token);
		}

		public void GetSyncKey(int requestID, OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, string user_name, string token)
		{
			string url = ServerConstant.GetApiDomain() + URL_GET_SYNC_KEY;
			int newRequestID = GetRequestId(requestID);

			void callback(Exception err, string response)
			{
				if (err == null)
				{
					try
					{
						// The response text is not logged here, unlike the other methods, which
						// log the full response.
						LogUtil.GetInstance().Debug(typeof(AccountManager), "GetSyncKey response received");
						// The parsed result is a KeyData instance, not the DefaultData used by the
						// other form posts.
						KeyData result = JsonSerializer.Deserialize<KeyData>(response);

						onSuccess?.Invoke(result);
                    }
					catch (Exception e)
					{
						onFail?.Invoke(e);
					}
				}
				else
				{
					if (requestIDs[newRequestID] < 3)
					{
						requestIDs[newRequestID]++;
						GetSyncKey(newRequestID, onSuccess, onFail, user_name, token);
					}
					else
					{
						onFail?.Invoke(err);
					}
				}
			}

			StringBuilder body = new StringBuilder("");
			body.Append("user_name=" + user_name);
			body.Append("&");
			body.Append("token=" + token);
			LogUtil.GetInstance().Debug(typeof(AccountManager), "GetSyncKey body >> user_name=" + user_name);

			NetUtil.GetInstance().PostAsync(GetHeaders(""), url, "", false, body.ToString(), callback);
		}

		public void UpdateProfile(OnRequestSuccessHandler onSuccess, OnRequestFailHandler onFail, long user_id, string token, string nickname, string statusMessage, int bubbleColor)
		{
			// Uses the same -1 request id as the other short overloads.
			UpdateProfile(-1, onSuccess, onFail, user_id, token, nickname, statusMessage, bubbleColor);
		}
	}
}
