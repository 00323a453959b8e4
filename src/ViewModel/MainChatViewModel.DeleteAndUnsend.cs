/*
 * Deletes and unsends chat messages in the main chat view for one-to-one, group, announce,
 * broadcast and album-media items. Most paths flag the row deleted through DBManager, remove or
 * refresh the item in Messages, and remove local files. When the item was the room's last message,
 * each path points the room at the final remaining item, or at -1 when none are left. The other
 * side then gets a DELETE through SendMessageManager, or the delete is queued with SyncManager
 * under a prefixed room name. The hasUnsended flag links the entry points: a non-media unsend sets
 * it, MenuDelete clears it, and only while it is false does an unsend restore the quote view of
 * the message being unsent.
 */
using CefSharp;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using static LorraRex.Mqtt.MqttMessage;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using MsgType = LorraRex.Util.MsgType;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction> {
		/// <summary>
		/// Turns one album item into a standalone message in the same room by saving a copy of its
		/// JSON, then deletes the item and refreshes its parent album. Returns the new row ID, or
		/// -1 when the save fails or an exception is thrown before it; after a failed save the
		/// album item stays in place.
		/// </summary>
		private long MoveAlbumToMessage(CompoundChatRoom compoundChatRoom, AlbumMediaData albumMediaData)
		{
			long newId = -1;
			try
			{
				JsonObject msgJson = CommonUtil.GetJsonObjectFromString(albumMediaData.Msg);

				// Stripped so the new message does not carry over the album item's deleted or
				// admin-delete state.
				msgJson.Remove(Constants.DELETED);
				msgJson.Remove(ConstantUtil.MESSAGE_IS_ADMIN_DELETE);

				// One timestamp fills every time field of the new row, so they all match.
				var now = TimeUtil.GetCurrentMilliseconds();
				if (compoundChatRoom.GroupInfo != null)
				{
					newId = DBManager.GetInstance().SaveGroupMessage(compoundChatRoom.GroupInfo.ID,
						albumMediaData.MsgType,
						-1,
						CommonUtil.GetMyUserName(compoundChatRoom.GroupInfo.ID, true),
						Common.EMPTY_STRING,
						msgJson.ToRelaxedJson(),
						1,
						0,
						"",
						now,
						true,
						1,
						now,
						0,
						now,
						DataManager.GetInstance().GetSetting(SettingKeys.UUID),
						-1,
						0,
						11,
						"",
						0,
						-1);
					if (newId == -1)
						return newId;
					else
					{
						// The item is deleted only after a successful save, so a failed save loses
						// nothing. The parent album is read back afterwards, so its AlbumMedias
						// count is taken after this removal.
						DBManager.GetInstance().DeleteAlbumMedia(albumMediaData.ID);

						// CheckAlbumMessageAndDelete..
						var groupMsg = DBManager.GetInstance().GetGroupMessageByUniqueID(albumMediaData.AlbumId);
						// When the parent album is not found, it is neither deleted nor refreshed,
						// but the new message is still dispatched below.
						if (groupMsg != null)
						{
							if (groupMsg.AlbumMedias.Count == 0)
							{
								// All Removed.. BubbleMsg Removed....
								DBManager.GetInstance().SetGroupMessageDelete(groupMsg.ID, 0, 0, false);
								MqttEvent.GetInstance().DipatchGroupMessageDelete(groupMsg.GroupID, groupMsg.ID);
							}
							else
							{
								mqttManager_OnGroupMessageChange(groupMsg.GroupID, groupMsg, false);
							}
						}

						// The saved row is reloaded by newId so listeners receive the stored
						// message rather than the JSON built here.
						MqttEvent.GetInstance().DispatchNewGroupMessage(compoundChatRoom.GroupInfo.ID, DBManager.GetInstance().GetGroupMessageByID(newId));
						MqttEvent.GetInstance().DispatchMessageArrived(compoundChatRoom, false);
					}
				}
				else
				{
					// Same flow for one-to-one rooms, with the account as sender and the parent
					// album looked up among chat messages.
					newId = DBManager.GetInstance().SaveMessage(compoundChatRoom.ChatRoom.ID,
						albumMediaData.MsgType,
						1,
						-1,
						DataManager.GetInstance().GetAccount(),
						msgJson.ToRelaxedJson(),
						now,
						0,
						"",
						1,
						true,
						now,
						0,
						now,
						DataManager.GetInstance().GetSetting(SettingKeys.UUID),
						0,
						-1,
						11,
						"",
						0,
						-1);
					if (newId == -1)
						return newId;
					else
					{
						DBManager.GetInstance().DeleteAlbumMedia(albumMediaData.ID);

						// CheckAlbumMessageAndDelete..
						Message msg = DBManager.GetInstance().GetMessageByUniqueID(albumMediaData.AlbumId);
						if (msg != null)
						{
							if (msg.AlbumMedias.Count == 0)
							{
								// All Removed.. BubbleMsg Removed....
								DBManager.GetInstance().SetMessageDelete(msg.ID, 0, 0);
								MqttEvent.GetInstance().DipatchMessageDelete(compoundChatRoom.ChatRoom.AccountName, msg.ID);
							}
							else
							{
								mqttManager_OnMessageChange(compoundChatRoom.ChatRoom.AccountName, msg);
							}
						}

						MqttEvent.GetInstance().DispatchNewMessage(compoundChatRoom.ChatRoom.AccountName, DBManager.GetInstance().GetMessageByID(newId));
						MqttEvent.GetInstance().DispatchMessageArrived(compoundChatRoom, false);
					}
				}
			}
			catch (Exception e)
			{
			}
			return newId;
		}

		/// <summary>
		/// Deletes msg from the context menu, branching on its runtime type. Room IDs come from
		/// lastRoom, not from msg, so msg is assumed to belong to the open room. A DELETE goes to
		/// the other side only for the user's own messages deleted for everyone, or for group admin
		/// deletes. Otherwise the delete is queued for sync when sync-delete is on. An
		/// AlbumMediaData is handled after the type branches.
		/// </summary>
		public void MenuDelete(BaseMessage msg, bool forEveryOne, bool isAdminDelete = false)
		{
			if (msg is Message)
			{
				long roomID = lastRoom.ChatRoom.ID;
				string accountName = lastRoom.ChatRoom.Contact.AccountName;

				DBManager.GetInstance().SetMessageDelete(msg.ID, 0, msg.GlobalID);

				int msgType = msg.MsgType;
				msg.MsgType = Constants.MessageType.DELETE;
				var collection = Messages;
				collection.Remove(msg);

				if (UnsentMsg != null && UnsentMsg.ID == msg.ID)
					SetUnsendMsg(Messages);

				CommonUtil.CheckDeleteFiles(msg);
				// The room is reloaded from the database and SetLastMessage is run before its
				// LastMsgID is compared with the deleted ID.
				var room = DBManager.GetInstance().GetChatRoomByID(lastRoom.ChatRoom.ID);
				room.SetLastMessage();
				var lastMsgID = room.LastMsgID;
				// Example: with three messages shown, deleting the third leaves the second as the
				// room's last message. If the list is now empty, the room gets -1/-1 and a null
				// last message. ReloadChatroom then refreshes the room list.
				if(lastMsgID == msg.ID) 
				{
					if (collection.Count > 0)
					{
						DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, collection[collection.Count - 1].ID, collection[collection.Count - 1].ServerTime);
						DataManager.GetInstance().SetLastMessage(roomID, collection[collection.Count - 1]);
					}
					else
					{
						DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, -1, -1);
						DataManager.GetInstance().SetLastMessage(roomID, null);
					}
					WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction { Type = MainMenuActionType.ReloadChatroom });
				}

				if (msg.MsgType != MsgType.Media)
				{
				    // Album-photo additions never send a DELETE here, even when they are the
				    // user's own and deleted for everyone.
				    if(forEveryOne && msg.Owner == GetMyUserName() && msg.MsgType != (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ADD_ALBUM_PHOTO)
				        SendMessageManager.SendMessage("", lastRoom.ChatRoom.Contact, MessageType.DELETE, msg.ID);
					else
					{
						if (DataManager.GetInstance().IsSyncDelete())
						{
							var roomName = GetSyncDeleteCharoomName();
							SyncManager.GetInstance().SetSyncDeletedMessages(roomName, msg);
						}
					}
				}
			}
			else if (msg is GroupMessage)
			{
				long roomID = lastRoom.GroupInfo.ID;
				int msgType = msg.MsgType;
				msg.MsgType = Constants.MessageType.DELETE;
                // The admin flag is stored as 1 or 0 and also passed as a bool.
                DBManager.GetInstance().SetGroupMessageDelete(msg.ID, isAdminDelete? 1: 0, msg.GlobalID, isAdminDelete);
                var collection = Messages;
				// An admin delete for everyone keeps the bubble in the list and re-renders it from
				// the stored row through the change handler. Any other delete removes the bubble.
				if (isAdminDelete && forEveryOne)
				{
                    if (isAdminDelete || msgType != 0)
                    {
                        var groupMesasge = DBManager.GetInstance().GetGroupMessageByID(msg.ID);
                        if(groupMesasge != null)
                            mqttManager_OnGroupMessageChange((msg as GroupMessage).GroupID, groupMesasge, true);
                    }
                    else
                        (msg as GroupMessage).Delete(isAdminDelete);
				}
				else
				{
					collection.Remove(msg);
				}


				if (UnsentMsg != null && UnsentMsg.ID == msg.ID)
					SetUnsendMsg(Messages);


				CommonUtil.CheckDeleteFiles(msg);
				// The group's last message ID is read from the stored group info, not from
				// lastRoom.
				var lastMsgID = DBManager.GetInstance().GetGroupInfoByID(lastRoom.GroupInfo.ID).LastMsgID;
				if(lastMsgID == msg.ID)
				{
					if (collection.Count > 0)
					{
						DBManager.GetInstance().UpdateGroupLastMessageID(roomID, collection[collection.Count - 1].ID, collection[collection.Count - 1].ServerTime);
						DataManager.GetInstance().SetGroupLastMessage(roomID, collection[collection.Count - 1]);
					}
					else
					{
						DBManager.GetInstance().UpdateGroupLastMessageID(roomID, -1, -1);
						DataManager.GetInstance().SetGroupLastMessage(roomID, null);
					}
					WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction { Type = MainMenuActionType.ReloadChatroom });
				}

				// In groups nothing is sent or synced unless GlobalID is above 1.
				if (msg.MsgType != MsgType.Media && msg.GlobalID > 1)
				{
                    // && binds tighter than ||, so an admin delete is sent whatever the owner or
                    // type, with the action string set for it.
                    if (isAdminDelete || forEveryOne && msg.Owner == GetMyUserName() && msg.MsgType != (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ADD_ALBUM_PHOTO)
					{
                        string sAction = isAdminDelete ? "admin_delele" : "";
						SendMessageManager.SendGroupMessage(sAction, lastRoom.GroupInfo, MessageType.DELETE, msg.ID);
					}
					else
					{
						if (DataManager.GetInstance().IsSyncDelete())
						{
							if (msg.MsgType == MsgType.Notification)
							{
								// This return skips the hasUnsended reset at the end.
								return;
							}
							// The sync room name here is the bare group ID, without the group
							// prefix that GetSyncDeleteCharoomName adds.
							var roomName = roomID.ToString();
							SyncManager.GetInstance().SetSyncDeletedMessages(roomName, msg);
						}
					}
				}
			}
			else if (msg is Announce)
			{
				var contact = lastRoom.ChatRoom.Contact;
				DBManager.GetInstance().DeleteAnnounce(msg.ID);

				// Announces are kept per contact account in chatAnnounces. The room's last message
				// is reset to the final remaining announce, or to -1, without first checking
				// whether the deleted one was last.
				var announce = chatAnnounces[contact.AccountName];
				announce.Remove(msg);

				if (announce.Count > 0)
				{
					DBManager.GetInstance().UpdateChatRoomLastMessage(lastRoom.ChatRoom.ID, announce[announce.Count - 1].ID, announce[announce.Count - 1].ServerTime);
				}
				else
				{
					DBManager.GetInstance().UpdateChatRoomLastMessage(lastRoom.ChatRoom.ID, -1, -1);
				}

				WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction { Type = MainMenuActionType.ReloadChatroom });
			}
			else if (msg is BroadcastMessage)
			{
				// Broadcasts are only flagged and removed from the list. There is no last-message
				// update and no send.
				DBManager.GetInstance().SetBroadcastMessageDelete(msg.ID);
				var collection = Messages;
				collection.Remove(msg);
			}



			// Runs in addition to the branches above. The item is flagged deleted, then its parent
			// album is looked up by AlbumId. An emptied album is deleted by calling MenuDelete on
			// its bubble, which is found by ID in messages. A non-empty album is re-rendered with
			// its remaining items.
			if (msg is AlbumMediaData)
			{
				var albumMediaData = msg as AlbumMediaData;

				DBManager.GetInstance().SetAlbumMediaDelete(msg.ID, isAdminDelete ? 1 : 0, msg.GlobalID, isAdminDelete);
				CommonUtil.CheckDeleteFiles(msg);

				if(albumMediaData.IsGroup)
				{
					// CheckAlbumMessageAndDelete..
					var groupMsg = DBManager.GetInstance().GetGroupMessageByUniqueID(albumMediaData.AlbumId);
					if (groupMsg != null)
					{
						if (groupMsg.AlbumMedias.Count == 0)
						{
							// All Removed.. BubbleMsg Removed....
							for (int i = 0; i < messages.Count; i++)
							{
								if (messages[i].ID == groupMsg.ID)
								{
									// The parent album takes its own admin flag, and an
									// admin-deleted album is deleted for everyone. The recursive
									// call also resets hasUnsended.
									MenuDelete(messages[i], groupMsg.IsAdminDelete || forEveryOne, groupMsg.IsAdminDelete);
									break;
								}
							}
						}
						else
						{
							mqttManager_OnGroupMessageChange(groupMsg.GroupID, groupMsg, false);

							var lastMsgID = DBManager.GetInstance().GetGroupInfoByID(groupMsg.GroupID).LastMsgID;
							// 마지막메세지가 삭제하고져 하는 메세지이고.. 미디어리스트가 하나만 남았을때가 비어있을때 한다
							if (lastMsgID == groupMsg.ID && groupMsg.AlbumMedias.Count == 0)
							{
								MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupMsg.GroupID);
							}
						}
					}
				}
				else
				{
					// CheckAlbumMessageAndDelete..
					var albumMsg = DBManager.GetInstance().GetMessageByUniqueID(albumMediaData.AlbumId);
					// If either the album message or the room is missing, nothing is refreshed or
					// deleted here, but the send or sync step below still runs.
					var room = DBManager.GetInstance().GetChatRoomByID(albumMediaData.ChatRoomID);

					if (albumMsg != null && room != null)
					{
						if (albumMsg.AlbumMedias.Count == 0)
						{
							// All Removed.. BubbleMsg Removed....
							for (int i = 0; i < messages.Count; i++)
							{
								if (messages[i].ID == albumMsg.ID)
								{
									// Unlike the group case, the caller's flags are passed on
									// unchanged.
									MenuDelete(messages[i], forEveryOne, isAdminDelete);
									break;
								}
							}
						}
						else
						{
							mqttManager_OnMessageChange(room.AccountName, albumMsg);

							var lastMsgID = room.LastMsgID;
							// 마지막메세지가 삭제하고져 하는 메세지이고.. 미디어리스트가 하나만 남았을때가 비어있을때 한다
							if (lastMsgID == albumMsg.ID && albumMsg.AlbumMedias.Count == 0)
							{
								MqttEvent.GetInstance().DipatchRefreshLastMessage(room.AccountName);
							}
						}

					}
				}

				// Album deletes are sent for admins or for the owner deleting for everyone.
				// Otherwise they are queued for sync under the open room's prefixed name.
				if (isAdminDelete || (forEveryOne && msg.Owner == GetMyUserName()))
				{
					SendMessageManager.SendAlbumDelete(albumMediaData, isAdminDelete);
				}
				else
				{
					if (DataManager.GetInstance().IsSyncDelete())
					{
						if (msg.MsgType == MsgType.Notification)
						{
							return;
						}
						SyncManager.GetInstance().SetSyncDeletedMessages(GetSyncDeleteCharoomName(), msg);
					}
				}
			}

			// Reached on every path except the notification returns, so the next UnsendMessage
			// again restores its quote view.
			hasUnsended = false;
		}

		/// <summary>
		/// Builds the sync room name from lastRoom. A secret contact gets the pair prefix plus the
		/// account name without its first 12 characters. Other contacts get the one-chat prefix
		/// plus the full account name, and groups get the group prefix plus the ID. Returns an
		/// empty string when lastRoom is null or a step throws, e.g. when Substring(12) meets an
		/// account name shorter than 12 characters.
		/// </summary>
		private string GetSyncDeleteCharoomName()
		{
			string roomName = "";
			try
			{
				if (lastRoom != null && lastRoom.ChatRoom != null)
				{
					if (lastRoom.ChatRoom.Contact.IsSecretBase())
					{
						roomName = Common.CHATROOM_PREFIX_PAIR + lastRoom.ChatRoom.Contact.AccountName.Substring(12);
					}
					else
					{
						roomName = Common.CHATROOM_PREFIX_ONECHAT + lastRoom.ChatRoom.Contact.AccountName;
					}
				}
				else if (lastRoom != null && lastRoom.GroupInfo != null)
					roomName = Common.CHATROOM_PREFIX_GROUP + lastRoom.GroupInfo.ID.ToString();
			}
			catch (Exception e)
			{
			}
            return roomName;
		}

		/// <summary>
		/// Withdraws a message after cancelling any pending quote. A media message has each album
		/// item flagged deleted, and the album row is then flagged and removed. Other messages take
		/// the else branch, which marks them DELETE and removes them the same way. In both cases
		/// the last message is fixed up, the unsend is sent or synced, and the quoted message may
		/// be restored to the quote view.
		/// </summary>
		public void UnsendMessage(BaseMessage msg)
		{
			CancelQuote();
			if (msg.MsgType == MsgType.Media)
			{
				foreach (var albumMediaData in msg.AlbumMedias)
				{
					DBManager.GetInstance().SetAlbumMediaDelete(albumMediaData.ID, 0, albumMediaData.GlobalID, false);
					CommonUtil.CheckDeleteFiles(albumMediaData);

					// Items without a positive GlobalID are deleted only locally; nothing is sent
					// or synced for them.
					if (albumMediaData.GlobalID > 0)
					{
						if (IsSecretBase)
						{
							var roomName = GetSyncDeleteCharoomName();
							SyncManager.GetInstance().SetSyncDeletedMessages(roomName, msg);
						}
						else
						{
							SendMessageManager.SendAlbumDelete(albumMediaData, false);
						}
					}
				}

				bool isAdmin = false;
				if (msg is Message)
					DBManager.GetInstance().SetMessageDelete(msg.ID, isAdmin ? 1 : 0, msg.GlobalID);
				else if (msg is GroupMessage)
					DBManager.GetInstance().SetGroupMessageDelete(msg.ID, isAdmin ? 1 : 0, msg.GlobalID, false);
				if (isAdmin)
				{
					if (msg is Message)
						(msg as Message).Delete();
					else if (msg is GroupMessage)
						(msg as GroupMessage).Delete(false);


					for (int i = 0; i < messages.Count; i++)
					{
						if (messages[i].Equals(msg))
						{
							messages.Remove(msg);
							messages.Insert(i, msg);
							break;
						}
					}
				}
				else
				{
					messages.Remove(msg);
				}


				if (UnsentMsg != null && UnsentMsg.ID == msg.ID)
					SetUnsendMsg(Messages);

				CommonUtil.CheckDeleteFiles(msg);

				// The room is reloaded and SetLastMessage is run before the comparison. An unsent
				// last message falls back to the final remaining one, or to -1, and a refresh
				// event is dispatched for the account.
				if (msg is Message)
				{
					var room = DBManager.GetInstance().GetChatRoomByID(lastRoom.ChatRoom.ID);
					room.SetLastMessage();

					var lastMsgID = room.LastMsgID;
					var roomID = lastRoom.ChatRoom.ID;
					if (lastMsgID == msg.ID)
					{
						if (messages.Count > 0)
						{
							DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, messages[messages.Count - 1].ID, messages[messages.Count - 1].ServerTime);
							DataManager.GetInstance().SetLastMessage(roomID, messages[messages.Count - 1]);
						}
						else
						{
							DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, -1, -1);
							DataManager.GetInstance().SetLastMessage(roomID, null);
						}
						MqttEvent.GetInstance().DipatchRefreshLastMessage(room.AccountName);
					}

					// Secret rooms queue the unsend for sync instead of sending a DELETE to the
					// contact.
					if (IsSecretBase)
					{
						var roomName = GetSyncDeleteCharoomName();
						SyncManager.GetInstance().SetSyncDeletedMessages(roomName, msg);
					}
					else
					{
						SendMessageManager.SendMessage("", lastRoom.ChatRoom.Contact, MessageType.DELETE, msg.ID);
					}

					// While hasUnsended is false, the quoted message is looked up by global ID,
					// first among messages and then among album items. It is shown in the quote
					// view unless it is itself deleted.
					if (!hasUnsended)
					{
						var messageData = msg as Message;
						if (messageData.QuoteGlobalId > 0)
						{
							BaseMessage quoteMsg = DBManager.GetInstance().GetMessageByGlobalID(messageData.QuoteGlobalId);
							if (quoteMsg == null)
								quoteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(messageData.QuoteGlobalId);

							if (quoteMsg != null && quoteMsg.MsgType != Constants.MessageType.DELETE)
							{
								SetUseQuoteView(quoteMsg);
							}
						}
					}
				}
				else if (msg is GroupMessage)
				{
					var lastMsgID = DBManager.GetInstance().GetGroupInfoByID(lastRoom.GroupInfo.ID).LastMsgID;
					var groupID = lastRoom.GroupInfo.ID;

					if (lastMsgID == msg.ID)
					{
						if (messages.Count > 0)
						{
							DBManager.GetInstance().UpdateGroupLastMessageID(groupID, messages[messages.Count - 1].ID, messages[messages.Count - 1].ServerTime);
							DataManager.GetInstance().SetGroupLastMessage(groupID, messages[messages.Count - 1]);
						}
						else
						{
							DBManager.GetInstance().UpdateGroupLastMessageID(groupID, -1, -1);
							DataManager.GetInstance().SetGroupLastMessage(groupID, null);
						}
						MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupID);
					}

					// Group unsends are always sent to the group; there is no secret-room sync
					// branch.
					SendMessageManager.SendGroupMessage("", lastRoom.GroupInfo, MessageType.DELETE, msg.ID);

					if (!hasUnsended)
					{
						var messageData = msg as GroupMessage;
						if (messageData.QuoteGlobalId > 0)
						{
							BaseMessage quoteMsg = DBManager.GetInstance().GetGroupMessageByGlobalID(messageData.QuoteGlobalId);
							if (quoteMsg == null)
								quoteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(messageData.QuoteGlobalId);

							if (quoteMsg != null && quoteMsg.MsgType != Constants.MessageType.DELETE)
							{
								SetUseQuoteView(quoteMsg);
							}
						}
					}
				}
			}
			else 
			{
				if(msg is Message) {
					if (msg.MsgType == MsgType.Text)
					{
						// Text is passed to HandleMainchatAction as AddUnsendText before the
						// message is marked DELETE and removed.
						var txt = (msg as Message).Msg;
						HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.AddUnsendText, Param = txt });
					}

					var roomID = lastRoom.ChatRoom.ID;
					var accountName = lastRoom.ChatRoom.Contact.AccountName;
					int type = msg.MsgType;
					msg.MsgType = Constants.MessageType.DELETE;
					DBManager.GetInstance().SetMessageDelete(msg.ID, 0, msg.GlobalID);
					var collection = Messages;
					collection.Remove(msg);


					if (UnsentMsg != null && UnsentMsg.ID == msg.ID)
						SetUnsendMsg(Messages);


					CommonUtil.CheckDeleteFiles(msg);

					// LastMsgID is read from the in-memory lastRoom.ChatRoom rather than reloaded.
					// It is updated in place when a new last message is chosen, and left unchanged
					// when the list is empty.
					var room = lastRoom.ChatRoom;
					if(room.LastMsgID == msg.ID)
					{
						if (collection.Count > 0)
						{
							DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, collection[collection.Count - 1].ID, collection[collection.Count - 1].ServerTime);
							DataManager.GetInstance().SetLastMessage(roomID, collection[collection.Count - 1]);
							room.LastMsgID = collection[collection.Count - 1].ID;
						}
						else
						{
							DBManager.GetInstance().UpdateChatRoomLastMessage(roomID, -1, -1);
							DataManager.GetInstance().SetLastMessage(roomID, null);
						}
						MqttEvent.GetInstance().DipatchRefreshLastMessage(room.AccountName);
					}

					if (IsSecretBase)
					{
						var roomName = GetSyncDeleteCharoomName();
						SyncManager.GetInstance().SetSyncDeletedMessages(roomName, msg);
					}
					else
					{
						SendMessageManager.SendMessage("", lastRoom.ChatRoom.Contact, MessageType.DELETE, msg.ID);
					}
					if (!hasUnsended)
					{
						var messageData = msg as Message;
						if (messageData.QuoteGlobalId > 0)
						{
							BaseMessage quoteMsg = DBManager.GetInstance().GetMessageByGlobalID(messageData.QuoteGlobalId);
							if (quoteMsg == null)
								quoteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(messageData.QuoteGlobalId);

							if (quoteMsg != null && quoteMsg.MsgType != Constants.MessageType.DELETE)
							{
								SetUseQuoteView(quoteMsg);
							}
						}
					}
				} else if(msg is GroupMessage) {

					if (msg.MsgType == MsgType.Text)
					{
						var txt = (msg as GroupMessage).Msg;
						HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.AddUnsendText, Param = txt });
					}

					var roomID = lastRoom.GroupInfo.ID;
					int type = msg.MsgType;
					msg.MsgType = Constants.MessageType.DELETE;
					DBManager.GetInstance().SetGroupMessageDelete(msg.ID, 0, msg.GlobalID, false);
					var collection = Messages;
					collection.Remove(msg);

					if (UnsentMsg != null && UnsentMsg.ID == msg.ID)
						SetUnsendMsg(Messages);


					CommonUtil.CheckDeleteFiles(msg);

					// Same in-memory check as the one-to-one branch, on lastRoom.GroupInfo.
					if (lastRoom.GroupInfo.LastMsgID == msg.ID)
					{
						if (collection.Count > 0)
						{
							DBManager.GetInstance().UpdateGroupLastMessageID(roomID, collection[collection.Count - 1].ID, collection[collection.Count - 1].ServerTime);
							DataManager.GetInstance().SetGroupLastMessage(roomID, collection[collection.Count - 1]);
							lastRoom.GroupInfo.LastMsgID = collection[collection.Count - 1].ID;
						}
						else
						{
							DBManager.GetInstance().UpdateGroupLastMessageID(roomID, -1, -1);
							DataManager.GetInstance().SetGroupLastMessage(roomID, null);
						}
						MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(roomID);
					}

					SendMessageManager.SendGroupMessage("", lastRoom.GroupInfo, MessageType.DELETE, msg.ID);
					if (!hasUnsended)
					{
						var messageData = msg as GroupMessage;
						if (messageData.QuoteGlobalId > 0)
						{
							BaseMessage quoteMsg = DBManager.GetInstance().GetGroupMessageByGlobalID(messageData.QuoteGlobalId);
							if (quoteMsg == null)
								quoteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(messageData.QuoteGlobalId);

							if (quoteMsg != null && quoteMsg.MsgType != Constants.MessageType.DELETE)
							{
								SetUseQuoteView(quoteMsg);
							}
						}
					}
				}
				// Set only after a non-media unsend, so later unsends skip quote restoration until
				// MenuDelete clears it.
				hasUnsended = true;
			}
		}
	}
}
