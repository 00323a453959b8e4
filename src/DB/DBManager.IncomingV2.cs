/*
 * Stores a batch of processed group messages in the local SQLite database and records mentions and
 * forward results in the same pass. Every message is written inside one transaction under the
 * shared database lock, keyed by its sequence in the incoming dictionary. Updated file messages
 * that belong to an album are taken out of the loop, gathered by album id, and given to the album
 * handler only after the commit. Mention detection also sets the mentioned flag on the caller's
 * group object.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using LetsCalendar;
using LorraRex.CustomUI.IMC;
using LorraRex.CustomUI.IMC.DataModel;
using LorraRex.CustomUI.SearchArea;
using LorraRex.CustomUI.Valance.DataManager;
using LorraRex.DB.Data;
using LorraRex.DB.DataManager;
using LorraRex.Network.Manager.NetworkDataManager;
using LorraRex.Network.Manager.NetworkDataManager.ResponseRequestHandler;
using LorraRex.Popup.SOSMeeting.DataModel;
using LorraRex.Popup.SOSMeeting.DataModel.Enum;
using LorraRex.IPC.IPCO;
using LorraRex.Data;
using Key = LorraRex.Util.TranslationkeyConstants.SearchAreaKeys.Key;
using LorraRex.Network.LetstalkService;
using LorraRex.Auth;
using LorraRex.Auth.Provider.Password;
using LorraRex.Popup;
using LorraRex.Popup.OldUsers;
using LorraRex.UI.Popup.Dto;
using LorraRex.UI.Popup.UserSelection;
using LorraRex.Popup.Flexible;
using LorraRex.Util;
using WelsaLin;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using LorraRex.Auth.Provider.NaverWorks;
using LorraRex.Env.Dto;
using LorraRex.EveryoneRanking;
using LorraRex.Push.Provider.Fcm;
using LorraRex.Push;
using Microsoft.Xaml.Behaviors.Core;
using LorraRex.Window.Util;
using LorraRex.Util.Storage.Dto;
using LorraRex.Util.Network.Dto;
using LorraRex.LOD;
using LorraRex.Network;
using LorraRex.Network.Dto;
using LorraRex.Network.Manager.NetworkDataManager.Request.Dto;
using LorraRex.Network.Manager.NetworkDataManager.RequestManager.Dto;
using LorraRex.Util.Network.Manager;
using LorraRex.Angelus.Messenger.Dto;
using LorraRex.Angelus.Messenger.MessageModel.Interface;
using LorraRex.Angelus.Messenger.MessageModel.Dto;
using LorraRex.Angelus.Messenger.MessageModel;
using LorraRex.Network.Manager.Socket;
using Microsoft.Win32;
using LorraRex.Angelus.Commons;
using LorraRex.Angelus.Calendars;
using LorraRex.Angelus.Calendars.SchedulerList.Dto;
using LorraRex.Angelus.Reactions.Dto;
using LorraRex.Angelus.Server.Dto;
using LorraRex.Angelus.Server;
using LorraRex.Angelus.AppUpdate.Dto;
using LorraRex.Angelus.AppUpdate;
using LorraRex.Popup.Dto;
using Badge = LorraRex.DB.Data.Badge;
using LorraRex.Popup.TranslatePopup.Service;
using LorraRex.Service.QuickSearch;

namespace LorraRex.DB
{
	internal partial class DBManager
	{
		/** 그룹 메시지 처리 */
		public void SaveHandledGroupMessagesV2(Dictionary<long, JsonObject> handledList, GroupInfo groupInfo, string myUserName)
		{
			// Holding dbLock for the whole method, album step included, keeps other DBManager
			// calls from touching the database until the whole batch is written.
			lock (dbLock)
			{
				// Any exception here is logged at debug level and not rethrown, so callers get no
				// sign that the batch failed.
				try
				{
					// Maps each album id to every updated file message that refers to it, so each
					// album is processed once after the main loop.
					Dictionary<string, List<JsonObject>> albumIdList = new Dictionary<string, List<JsonObject>>();

					var db = GetDBInstance();
					// Every row written in the loop is committed together at CommitTransaction
					// below.
					db.BeginTransaction();
					foreach (var handledMessage in handledList)
					{
						var handledMessageJson = handledMessage.Value;
						var messageStatus = GetMessageStatus(handledMessageJson);
						var messageType = GetDbMessageType(CommonUtil.GetIntFromJson(handledMessageJson, DB.Data.Columns.MESSAGE_TYPE.Key, 0));

                        // Only updated file messages whose URL yields a non-empty album id skip
                        // the rest of the loop: no message row, mention or forward row is written
                        // for them here.
                        if ((messageStatus == MessageStatus.Updated) && (messageType == DbMessageType.FILE))
                        {
	                        var albumId = CommonUtil.GetAlbumId(CommonUtil.GetStringFromJson(handledMessageJson, DB.Data.Columns.URL.Key, ""));
	                        if (albumId.Length > 0)
	                        {
		                        AddToAlbumList(albumIdList, albumId, handledMessageJson);
		                        continue;
                            }
                        }

						// Kanban move and invite messages are saved under the fixed kanban owner
						// name instead of the sender name in the JSON.
						var sendName = messageType == (int)DbMessageType.KANBAN_MOVE || messageType == (int)DbMessageType.KANBAN_INVITE
							? ConstantUtil.KANBAN_MSG_OWNER
							: CommonUtil.GetStringFromJson(handledMessageJson, DB.Data.Columns.SEND_NAME.Key, "");
						var seq = CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.SEQ.Key, 0);
						var savedTimestamp = CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.SAVED_TIMESTAMP.Key, 0);
						// The starting due date comes from GetSaveDuedate for every type except
						// calendar, and the block below may override it.
						var duedate = (messageType == (int) DbMessageType.CALENDAR) ? savedTimestamp + 600000 : GetSaveDuedate(groupInfo.ID, savedTimestamp, CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.SEND_TIMESTAMP.Key, -1), true);

						if (messageType == (int)DbMessageType.CALENDAR) // 유효기간 계산은 기존대로(백서버 유효기간)
						{
							duedate = savedTimestamp + 600000;
						}
						else
						{
							// A positive group send due date replaces the GetSaveDuedate result,
							// so a savedTimestamp of 1000 with SendDueDate 500 gives a due date of
							// 1500.
							if (groupInfo.SendDueDate > 0L) // 그룹 설정 유효기간이 있으면 그룹 설정 유효기간을 사용
							{
								duedate = savedTimestamp + groupInfo.SendDueDate;
							}
						}

						// A raw message type of 71 forces this value to 1; every other type copies
						// the target-is-all flag from the JSON, defaulting to 0.
						var extMessageType = CommonUtil.GetIntFromJson(handledMessageJson, DB.Data.Columns.MESSAGE_TYPE.Key, 0) == 71 ?  1 : CommonUtil.GetIntFromJson(handledMessageJson, Data.Columns.TARGET_IS_ALL.Key, 0);
						var url = CommonUtil.GetStringFromJson(handledMessageJson, DB.Data.Columns.URL.Key, "");
						// first is 0 only for type 400 with an empty URL, and 1 in every other
						// case.
						var first = url.Length <= 0 && messageType == 400 ? 0 : 1;
						var uniqueId = CommonUtil.GetStringFromJson(handledMessageJson, ConstantUtil.UNIQUE_ID_KEY, "");
						var sql = SQLiteDB.InsertReplaceMessage;
						// The parameters are positional, so their order must match
						// InsertReplaceMessage: SEQ and MESSAGE_ID are each bound twice, and the
						// message type is bound as both integer and text.
						db.Execute(sql, new Value.Integer(messageStatus)
													, new Value.Integer(0)
													, new Value.Text(sendName)
													, new Value.Text(DbMessageGroupType.GROUP)
													, new Value.Text(string.Empty)
													, new Value.Text(url)
													, new Value.Integer(groupInfo.ID)
													, new Value.Integer(CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.SEQ.Key, 0))
													, new Value.Integer(CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.SEQ.Key, 0))
													, new Value.Integer(messageType)
													, new Value.Integer(duedate)
													, new Value.Integer(first)
													, new Value.Integer(CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.MESSAGE_ID.Key, 0))
													, new Value.Integer(CommonUtil.GetIntFromJson(handledMessageJson, DB.Data.Columns.SEND_USER_NO.Key, 0))
													, new Value.Integer(CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.SEND_TIMESTAMP.Key, 0))
													, new Value.Text(string.Empty)
													, new Value.Text(CommonUtil.GetStringFromJson(handledMessageJson, DB.Data.Columns.SOURCE_ID.Key, ""))
													, new Value.Integer(CommonUtil.GetIntFromJson(handledMessageJson, DB.Data.Columns.MESSAGE_TYPE.Key, 0))
													, new Value.Integer(CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.MESSAGE_ID.Key, 0))
													, new Value.Integer(seq)
													, new Value.Integer(savedTimestamp)
													, new Value.Text(CommonUtil.GetStringFromJson(handledMessageJson, DB.Data.Columns.MESSAGE_TYPE.Key, ""))
													, new Value.Integer(CommonUtil.GetLongFromJson(handledMessageJson, DB.Data.Columns.TARGET_ID.Key, 0))
													, new Value.Integer(extMessageType)
													, new Value.Text(uniqueId));

						// Mention handling runs only for talk messages from someone else; a
						// forward message from any sender falls through to the next branch.
						if (!sendName.Equals(myUserName) && messageType == DbMessageType.TALK)
						{
							try
							{
								// The message text is read from the content field of the JSON
								// object stored under the URL key.
								var sendMessageContent = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromJson(handledMessageJson, DB.Data.Columns.URL.Key), DB.Data.Columns.CONTENT.Key, "");
								// A GroupType of 1 matches against the group's anonymous display
								// name; any other type uses the user's nickname setting.
								var nickname = groupInfo.GroupType == 1  ? groupInfo.AnonymousDisplayName : LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
								// Matching is a plain substring test for "@" plus the name, or an
								// at-all mention, so an empty nickname matches any text containing
								// "@".
								if (sendMessageContent.Contains("@" + nickname) || ConstantUtil.HasAtAll(sendMessageContent))
								{
									sql = SQLiteDB.InsertMentionV2;
									db.Execute(sql, new Value.Text(sendName)
													, new Value.Integer(groupInfo.ID)
													, new Value.Integer(TaskType.MyUnRead)
													, new Value.Integer(seq)
													, new Value.Integer(0)
													, new Value.Integer(savedTimestamp)
													, new Value.Integer((int)MentionType.ATME)
													, new Value.Text(sendMessageContent));
									// After the mention row is inserted, the group row is updated
									// with flag 1 so the group shows as mentioned.
									sql = SQLiteDB.UpdateMentionV2;
									db.Execute(sql, new Value.Integer(1)
													, new Value.Integer(groupInfo.ID));

									// Sets the flag on the caller's GroupInfo object, so the
									// caller sees it without reading the database again.
									groupInfo.IsMentioned = true;
								}
							}
							catch (Exception e)
							{
								// A failed mention write is logged and skipped; the loop and the
								// transaction go on with the next message.
								LogUtil.GetInstance().Error(typeof(DBManager), "SaveHandledGroupMessagesV2 setMentioned Failed : " + e.Message);
							}
						}
						else if (messageType == DbMessageType.FORWARD)
						{
							// messageResult only decides whether a forward row is written; the row
							// itself always stores REPLIED_FORWARD. Any status other than Updated
							// or Deleted keeps -1 and writes nothing.
							int messageResult = -1;
							switch (messageStatus)
							{
								case MessageStatus.Updated:
									messageResult = DbMessageResult.UNREAD;
									break;
								case MessageStatus.Deleted:
									messageResult = DbMessageResult.READ_UNREPLIED;
									break;
							}

							if (messageResult > 0)
							{
								sql = SQLiteDB.InsertMentionV2;
								db.Execute(sql
										, new Value.Text(sendName)
										, new Value.Integer(groupInfo.ID)
										, new Value.Integer(TaskType.MyUnRead)
										, new Value.Integer(seq)
										, new Value.Integer(MessageResult.REPLIED_FORWARD)
										, new Value.Integer(savedTimestamp)
										, new Value.Integer(1)
										, new Value.Text(string.Empty));
							}
						}
					}

					// The album messages are handled after this commit, so a failure there leaves
					// the committed message rows in place.
					db.CommitTransaction();

					if (albumIdList.Count > 0)
					{
						SaveHandledGroupAlbumMessages(albumIdList, groupInfo); // 앨범 메시지는 변경된 데이터 날아옴
					}
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(DBManager), "SaveHandledGroupMessages Failed : " + e.Message);
				}
			}
		}
	}
}
