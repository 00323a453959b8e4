/*
 * Sends outgoing messages from the chat view: postback, plain text, pin, broadcast, single image
 * and multi-image album messages, and brings an already open separate chat window to the front.
 * Text and postback go straight to SendMessageManager, but only for one-to-one rooms. For images,
 * SendImage shows a file dialog and hands the chosen files to a thread-pool worker. The worker
 * routes each file to handleSelectedImage or batches files into handleSelectedAlbum. Those
 * compress the files, write a local row with sending status through SaveImageMessage or
 * SaveAlbumMessage, refresh the view through the mqttManager_ handlers, and then queue uploads
 * with UploadUtil. The shared state is lastRoom, hasUnsended and TextFontSize; each successful
 * send path resets hasUnsended.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using Microsoft.Win32;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Text.Json.Nodes;
using LorraRex.Util.NewMvvmAction;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;

namespace LorraRex.ViewModel
{
	public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
	{
		/// <summary>
		/// Restores and activates the existing separate window for the room held in
		/// currentSingleRoomAction; it never opens a new one. The lambda reads
		/// currentSingleRoomAction again when the dispatcher runs it, so it sees the value at that
		/// moment, not the value at queue time.
		/// </summary>
		internal void ShowSeparate()
		{
			if (currentSingleRoomAction == null)
			{
				return;
			}

			DispatcherUtil.BeginInvoke(new Action(() =>
			{
				// Param may be a CompoundChatRoom, a CompoundContact or a TagContactData; any
				// other type falls through and nothing happens.
				if (currentSingleRoomAction.Param is CompoundChatRoom)
				{
					// ReSharper disable once PossibleInvalidCastException
					CompoundChatRoom Room = currentSingleRoomAction.Param as CompoundChatRoom;
					// ReSharper restore once PossibleInvalidCastException
					Contact contact = null;
					// A group room can have no ChatRoom, so contact stays null and GetChatWindow
					// finds the window by GroupInfo alone.
					if (Room.ChatRoom != null)
					{
						contact = Room.ChatRoom.Contact;
					}
					var chatWindow = DataManager.GetInstance().GetChatWindow(contact, Room.GroupInfo);
					// GetChatWindow returns null when no separate window is open for this room; in
					// that case the call simply ends.
					if (chatWindow != null)
					{
						// A minimized window is set back to Normal first so that Activate brings
						// up a visible window.
						if (chatWindow.WindowState == WindowState.Minimized)
						{
							chatWindow.WindowState = WindowState.Normal;
						}

						chatWindow.Activate();
					}
				}
				else if (currentSingleRoomAction.Param is CompoundContact)
				{
					// ReSharper disable once PossibleInvalidCastException
					var room = currentSingleRoomAction.Param as CompoundContact;
					// ReSharper restore once PossibleInvalidCastException

					ChatWindow chatWindow = DataManager.GetInstance().GetChatWindow(room.Contact, room.GroupInfo);
					if (chatWindow != null)
					{
						if (chatWindow.WindowState == WindowState.Minimized)
						{
							chatWindow.WindowState = WindowState.Normal;
						}

						chatWindow.Activate();
					}
				}
				else if (currentSingleRoomAction.Param is TagContactData)
				{
					var contact = currentSingleRoomAction.Param as TagContactData;

					// ContactType 1 treats UserId as a person and looks up the contact; 2 treats
					// the same UserId as a group id. Other values do nothing.
					if (contact.ContactType == 1)
					{
						var personal_contact = DataManager.GetInstance().GetContactByUserId(contact.UserId);

						if (personal_contact != null)
						{
							var chatWindow = DataManager.GetInstance().GetChatWindow(personal_contact, null);
							if (chatWindow != null)
							{
								if (chatWindow.WindowState == WindowState.Minimized)
								{
									chatWindow.WindowState = WindowState.Normal;
								}

								chatWindow.Activate();
							}
						}
					}
					else if (contact.ContactType == 2)
					{
						var groupinfo = DataManager.GetInstance().GetGroupInfo(contact.UserId);
						var chatWindows = DataManager.GetInstance().GetChatWindow(null, groupinfo);
						if (chatWindows != null)
						{
							if (chatWindows.WindowState == WindowState.Minimized)
							{
								chatWindows.WindowState = WindowState.Normal;
							}

							chatWindows.Activate();
						}
					}
				}
			}));
		}

		/// <summary>
		/// Prefers the user's per-group name when the last room is a group and falls back to the
		/// account name. In a one-to-one room the name stays "" and the account is returned.
		/// </summary>
		public string GetMyUserName()
		{
			string myUserName = "";
			if (lastRoom?.GroupInfo != null)
			{
				myUserName = CommonUtil.GetMyUserName(lastRoom.GroupInfo.ID, true);
			}

			if (myUserName.Equals("")) // get account
			{
				myUserName = DataManager.GetInstance().GetAccount();
			}

			return myUserName;
		}

		/// <summary>
		/// Returns the anonymous contact's display name for this group and owner, or the localized
		/// anonymous-name resource when no such contact exists.
		/// </summary>
		public string GetAnonymousDisplayName(GroupInfo groupInfo, string owner)
		{
			Contact anonymousContact = DataManager.GetInstance().GetAnonymousContact(groupInfo, owner);
			if (anonymousContact == null)
			{
				return Application.Current.Resources["ChatWindow_RightMenu_AnonymousName"].ToString();
			}
			else
			{
				return anonymousContact.DisplayName;
			}
		}

		/// <summary>
		/// Only one-to-one rooms can receive postbacks; with no room or a group room the call is
		/// silently ignored. After handing the message to SendMessageManager it resets the input
		/// font size to 14 and clears the unsent flag.
		/// </summary>
		public void SendPostbackMessage(string text, string postback)
		{
			if (lastRoom == null || lastRoom.Type == ConstantUtil.ROOM_TYPE_GROUP)
			{
				return;
			}

			string msg = MqttMessage.CreatePostbackJsonMessage(text, postback);

			SendMessageManager.SendMessage(msg, lastRoom.ChatRoom.Contact, MqttMessage.MessageType.MSG);

			this.TextFontSize = 14;
			this.hasUnsended = false;
		}

		/// <summary>
		/// Uses the same one-to-one guard, but on the room passed in rather than lastRoom. The
		/// defaults mean no quote: empty title and content, and global id -1.
		/// </summary>
		private void SendMessage(string text, CompoundChatRoom room, string quoteTitle = "", string quoteContent = "", long quoteGlobalId = -1, int customFontSize = 0, bool IsHtml = false)
		{
			if (room == null || room.Type == ConstantUtil.ROOM_TYPE_GROUP)
			{
				return;
			}
			string msg = MqttMessage.CreateJsonMessage(text, quoteTitle, quoteContent, quoteGlobalId, false, customFontSize, IsHtml);
			SendMessageManager.SendMessage(msg, room.ChatRoom.Contact, MqttMessage.MessageType.MSG);
			TextFontSize = 14;
			this.hasUnsended = false;
		}

		/// <summary>
		/// Needs no current room; the tag alone addresses the broadcast, and the same message type
		/// is used for both the local save and the send.
		/// </summary>
		private void SendBroadcastMessage(string text, TagData tagData, MqttMessage.MessageType type)
		{
			// Save first
			long databaseID = SendMessageManager.SaveBroadcastMessage(text, tagData, type);

			// reload the ContactMessage list to render the message in the chat window
			this.LoadBrocastMessage(tagData);

			// Then send the log.id to server:
			SendMessageManager.SendBroadcastMessage(databaseID, tagData, type);
		}

		/// <summary>
		/// Builds the pin payload from the message text and its GlobalID, then routes it to the
		/// contact or group channel by room type. Any other room type sends nothing but still
		/// clears hasUnsended.
		/// </summary>
		private void SendPinMessage(BaseMessage msg, CompoundChatRoom room)
		{
			if (room == null)
			{
				return;
			}

			string pinMsg = MqttMessage.CreatePinJsonMessage(msg.Msg, msg.GlobalID, true);
			if (room.Type == ConstantUtil.ROOM_TYPE_CONTACT)
			{
				SendMessageManager.SendMessage(pinMsg, room.ChatRoom.Contact, MqttMessage.MessageType.PIN);
			}
			else if (room.Type == ConstantUtil.ROOM_TYPE_GROUP)
			{
				SendMessageManager.SendGroupMessage(pinMsg, room.GroupInfo, MqttMessage.MessageType.PIN);
			}
			this.hasUnsended = false;
		}

		/// <summary>
		/// Needs a current room unless broadcasting. A blocked contact or blocked group raises the
		/// matching notice instead of opening the dialog. There are three paths: broadcast,
		/// scheduled, and immediate multi-select.
		/// </summary>
		private void SendImage(object value)
		{
			if (lastRoom == null && !IsBroadcast)
			{
				return;
			}

			if (BlockedContact)
			{
				this.HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.BlockedContact });
				return;
			}

			if (BlockedGroup)
			{
				this.HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.BlockedGroup });
				return;
			}

			// Leaves quote and edit mode before picking files, so a pending quote or edit does not
			// stay active alongside the attachment.
			UseQuote = false;
			UseEdit = false;
			OpenFileDialog openFileDialog = new OpenFileDialog();
			// The first filter entry lists images plus zip and mp4; the second entry narrows the
			// dialog to mp4 only.
			openFileDialog.Filter = "Media Files|*.bmp;*.gif;*.jpg;*.jpeg;*.png;*.tiff;*.tif;*.zip;*.mp4|Video Files|*.mp4";
			if (IsBroadcast)
			{
				openFileDialog.Multiselect = false;
				if (openFileDialog.ShowDialog() == true)
				{
					// Compression and saving run off the UI thread. The list is reloaded
					// afterwards so the new broadcast row shows up. lastBroadcastTag is read when
					// the worker runs.
					ThreadPool.QueueUserWorkItem(o =>
					{
						handleBroadcastSelectedImage(openFileDialog.FileName, true, lastBroadcastTag);
						LoadBrocastMessage(lastBroadcastTag);
					});
				}
			}
			else
			{
				// Scheduled sends allow a single file, which is passed with type 4 together with
				// the schedule time and detail.
				if (ScheduleTime > 0) //schedule logic
				{
					// avoid possible thread issue
					openFileDialog.Multiselect = false;
					if (openFileDialog.ShowDialog() == true)
					{
						// A new CompoundChatRoom holds the current type, ChatRoom and GroupInfo
						// references, so switching lastRoom later does not change where this file
						// goes.
						CompoundChatRoom chatRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
						SendScheduleMsg(openFileDialog.FileName, chatRoom, ScheduleTime, 4, ScheduleDetail);
					}
				}
				else
				{

					openFileDialog.Multiselect = true;
					if (openFileDialog.ShowDialog() == true)
					{
						// Copies the selected names into a list that the worker loop consumes from
						// the front until it is empty.
						List<string> fileList = new List<string>();
						foreach (var file in openFileDialog.FileNames)
						{
							fileList.Add(file);
						}
						ThreadPool.QueueUserWorkItem(o =>
						{
							// The room is captured when the worker starts, not when the dialog
							// closes.
							CompoundChatRoom chatRoom = new CompoundChatRoom(lastRoom.Type, lastRoom.ChatRoom, lastRoom.GroupInfo);
							// Read-to-delete time in milliseconds: the contact's value for a
							// one-to-one room, the group's value otherwise, and 0 when neither is
							// set.
							long time2Delete = chatRoom.ChatRoom != null ? chatRoom.ChatRoom.Contact.ReadToDeleteMillisecond
						: chatRoom.GroupInfo != null ? chatRoom.GroupInfo.ReadToDeleteMillisecond : 0;
							while (fileList.Count > 0)
							{
								// With more than one file left, a read-to-delete time above 0 and
								// below 1261440000000 sends every file as a separate image.
								// Otherwise files go out as albums of at most 10. For example, 23
								// files become albums of 10, 10 and 3. With 21 files, two albums
								// of 10 go out and the last file falls to the single-image branch.
								if (fileList.Count > 1)
								{
									// chat room only
									if (time2Delete > 0 && time2Delete < 1261440000000)
									{
										for (var i = 0; i < fileList.Count; i++)
										{
											handleSelectedImage(fileList[i], true, chatRoom);
										}
										fileList.Clear();
									}
									else
									{
										List<string> AlbumList = new List<string>();
										for (var i = 0; i < fileList.Count; i++)
										{
											AlbumList.Add(fileList[i]);
											// Caps each album at 10 files.
											if (AlbumList.Count >= 10) break;
										}
										// Drops the files just taken from the front so the next
										// pass starts after them.
										fileList.RemoveRange(0, AlbumList.Count);
										if (AlbumList.Count > 1)
										{
											handleSelectedAlbum(AlbumList, chatRoom);
										}
										else if (AlbumList.Count == 1)
										{
											handleSelectedImage(AlbumList[0], true, chatRoom);
										}
									}
								}
								else
								{
									// The last remaining file is removed before it is handled, so
									// the loop always ends.
									string path = fileList[0];
									fileList.RemoveAt(0);
									handleSelectedImage(path, true, chatRoom);
								}
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Writes the album's media rows first, keyed by a new AlbumID. It then writes one
		/// sending-status message row that points to that AlbumID. Returns the stored message, or
		/// null when the room is null, the media save fails, a group room lacks GroupInfo or the
		/// message save fails.
		/// </summary>
		private BaseMessage SaveAlbumMessage(CompoundChatRoom room, string zipPassword, List<Tuple<string, string, string>> albumFiles)
		{
			BaseMessage result = null;
			if (room == null)
			{
				return null;
			}

			bool IsGroupRoom = room.GroupInfo != null;
			string UserName = IsGroupRoom ? CommonUtil.GetMyUserName(lastRoom.GroupInfo, true) : DataManager.GetInstance().GetAccount();
			// AlbumID joins user name, device UUID setting and current milliseconds with "@",
			// which keeps ids apart across users, devices and send times.
			string AlbumID = UserName + "@" + DataManager.GetInstance().GetSetting(SettingKeys.UUID) + "@" + TimeUtil.GetCurrentMilliseconds().ToString();
			long RoomID = IsGroupRoom ? room.GroupInfo.ID : room.ChatRoom.ID;
			// If the media rows cannot be saved, no message row is written.
			if (!DBManager.GetInstance().SaveAlbumMedias(AlbumID, zipPassword, albumFiles, IsGroupRoom, RoomID, UserName))
			{
				return null;
			}

			if (room.Type == ConstantUtil.ROOM_TYPE_CONTACT)
			{
				var currentTime = TimeUtil.GetCurrentMilliseconds();

				long id = DBManager.GetInstance().SaveMessage(
					  room.ChatRoom.ID,
					  Message.MSG_IS_ALBUM,
					  Message.MSG_IS_SEND,
					  -1,
					  DataManager.GetInstance().GetAccount(),
					  "",
					  currentTime,
					  0,
					  "",
					  Message.MSG_STATUS_SENDING,
					  true,
					  currentTime,
					  0,
					  currentTime,
					  DataManager.GetInstance().GetSetting(SettingKeys.UUID),
					  0,
					  -1,
					  0,
					  AlbumID);

				// On success the stored row becomes the room's last message and is pushed through
				// the new-message and arrival handlers so the view shows it. When the id is -1,
				// the media rows saved above are deleted so none are left without a message.
				if (id != -1)
				{
					result = DBManager.GetInstance().GetMessageByID(id);
					DataManager.GetInstance().SetLastMessage(room.ChatRoom.ID, result);
					mqttManager_OnNewMessage(room.ChatRoom.Contact.AccountName, result as Message);
					mqttManager_OnMessageArrived(room);
				}
				else
				{
					DBManager.GetInstance().DeleteAlbumMediaByAlbumId(AlbumID);
				}
			}
			else if (room.Type == ConstantUtil.ROOM_TYPE_GROUP)
			{
				GroupInfo groupInfo = room.GroupInfo;
				if (groupInfo == null)
				{
					return null;
				}

				long CurrentTime = TimeUtil.GetCurrentMilliseconds();

				long id = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID,
					  GroupMessage.MSG_IS_ALBUM,
					  -1,
					  CommonUtil.GetMyUserName(groupInfo.ID, true),
					  DataManager.GetInstance().GetAccount(),
					  "",
					  GroupMessage.MSG_IS_SEND,
					  0,
					  "",
					  CurrentTime,
					  true,
					  GroupMessage.MSG_STATUS_SENDING,
					  CurrentTime,
					  0,
					  CurrentTime,
					  DataManager.GetInstance().GetSetting(SettingKeys.UUID),
					  -1,
					  0,
					  0,
					  AlbumID);

				// Mirrors the contact branch, using group message storage and the group handlers.
				if (id != -1)
				{
					result = DBManager.GetInstance().GetGroupMessageByID(id);
					DataManager.GetInstance().SetGroupLastMessage(groupInfo.ID, result);
					mqttManager_OnNewGroupMessage(room.GroupInfo.ID, result as GroupMessage);
					mqttManager_OnMessageArrived(room);
				}
				else
				{
					DBManager.GetInstance().DeleteAlbumMediaByAlbumId(AlbumID);
				}
			}

			return result;
		}

		/// <summary>
		/// Measures the thumbnail, then stores a message whose JSON holds the local thumb, image
		/// and gif paths plus width and height. Returns the new row id, or -1 when nothing was
		/// saved.
		/// </summary>
		private long SaveImageMessage(CompoundChatRoom room, string thumbPath, string imagePath, string gifPath)
		{
			long id = -1;
			if (room == null)
			{
				return id;
			}

			ImageUtil.GetImageWidthAndHeight(thumbPath, out var width, out var height);
			if (room.Type == ConstantUtil.ROOM_TYPE_CONTACT)
			{
				var currentTime = TimeUtil.GetCurrentMilliseconds();
				// The contact's read-to-delete time is stored with the row.
				id = DBManager.GetInstance().SaveMessage(
					  room.ChatRoom.ID,
					  Message.MSG_IS_IMAGE,
					  Message.MSG_IS_SEND,
					  -1,
					  DataManager.GetInstance().GetAccount(),
					  MqttMessage.CreateLocalImageMessage(string.Empty, thumbPath, string.Empty, imagePath, string.Empty, gifPath, string.Empty, 0, string.Empty, string.Empty, string.Empty, width, height),
					  currentTime,
					  0,
					  "",
					  Message.MSG_STATUS_SENDING,
					  true,
					  currentTime,
					  0,
					  currentTime,
					  DataManager.GetInstance().GetSetting(SettingKeys.UUID),
					  room.ChatRoom.Contact.ReadToDeleteMillisecond);
				if (id != -1)
				{
					DataManager.GetInstance().SetLastMessage(room.ChatRoom.ID, DBManager.GetInstance().GetMessageByID(id));
					// When the flag for this account is false, the whole first page (MESSAGE_LIMIT
					// rows) is reloaded and swapped in instead of appending the single message.
					if (!chatUnreadMessageEmpty[room.ChatRoom.Contact.AccountName])
					{
						isJustLoad = true;
						bool isEnd = false;
						ObservableCollection<BaseMessage> new_messages = DBManager.GetInstance().GetMessages(room.ChatRoom.Contact, 0, MESSAGE_LIMIT, out isEnd);
						SetUnsendMsg(new_messages);
						// The reload is applied on the dispatcher. LastMsgID is "-2" for an empty
						// list; otherwise it is the id at the index returned by HandleMessageData,
						// or of the last message when that index is -1.
						DispatcherUtil.BeginInvoke(new Action(() =>
						{
							Messages = new_messages;
							int LastMessageIndex = HandleMessageData(Messages, true);
							if (Messages.Count < 1)
							{
								LastMsgID = "-2";
							}
							else
							{
								if (LastMessageIndex == -1)
								{
									LastMsgID = Messages[Messages.Count - 1].ID.ToString();
								}
								else
								{
									LastMsgID = Messages[LastMessageIndex].ID.ToString();
								}
							}
							SelectItem(LastMessageIndex, false);
						}));
					}
					else
					{
						mqttManager_OnNewMessage(room.ChatRoom.Contact.AccountName, DBManager.GetInstance().GetMessageByID(id));
					}
					// Both branches then signal arrival and ask for the room's last-message
					// refresh.
					mqttManager_OnMessageArrived(room);
					MqttEvent.GetInstance().DipatchRefreshLastMessage(room.ChatRoom.Contact.AccountName);
				}
			}
			else if (room.Type == ConstantUtil.ROOM_TYPE_GROUP)
			{
				GroupInfo groupInfo = room.GroupInfo;
				if (groupInfo == null)
				{
					return id;
				}

				var currentTime = TimeUtil.GetCurrentMilliseconds();
				id = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID,
					  GroupMessage.MSG_IS_IMAGE,
					  -1, // to all
					  CommonUtil.GetMyUserName(groupInfo.ID, true),
					  DataManager.GetInstance().GetAccount(),
					  MqttMessage.CreateLocalImageMessage(string.Empty, thumbPath, string.Empty, imagePath, string.Empty, gifPath, string.Empty, 0, string.Empty, string.Empty, string.Empty, width, height),
					  GroupMessage.MSG_IS_SEND,
					  0,
					  "",
					  currentTime,
					  true,
					  GroupMessage.MSG_STATUS_SENDING,
					  currentTime,
					  0,
					  currentTime,
					  DataManager.GetInstance().GetSetting(SettingKeys.UUID),
					  -1,
					  groupInfo.ReadToDeleteMillisecond);
				if (id != -1)
				{
					DataManager.GetInstance().SetGroupLastMessage(groupInfo.ID, DBManager.GetInstance().GetGroupMessageByID(id));
					// The group version of the reload also applies read counts from GroupReadList
					// before the list is shown.
					if (!groupUnreadMessageEmpty[room.GroupInfo.ID])
					{
						isJustLoad = true;
						bool isEnd = false;
						ObservableCollection<BaseMessage> new_messages = DBManager.GetInstance().GetGroupMessages(groupInfo, MESSAGE_LIMIT, out isEnd);
						SetUnsendMsg(new_messages);
						SetReadCount(new_messages, GroupReadList);
						DispatcherUtil.BeginInvoke(new Action(() =>
						{
							Messages = new_messages;
							int LastMessageIndex = HandleMessageData(new_messages, true);
							if (Messages.Count < 1)
							{
								LastMsgID = "-2";
							}
							else
							{
								if (LastMessageIndex == -1)
								{
									LastMsgID = Messages[Messages.Count - 1].ID.ToString();
								}
								else
								{
									LastMsgID = Messages[LastMessageIndex].ID.ToString();
								}
							}
							SelectItem(LastMessageIndex, false);
						}));
					}
					else
					{
						mqttManager_OnNewGroupMessage(room.GroupInfo.ID, DBManager.GetInstance().GetGroupMessageByID(id));
					}
					// As in the contact branch, both paths signal arrival and refresh the group's
					// last message.
					mqttManager_OnMessageArrived(room);
					MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(room.GroupInfo.ID);
				}
			}
			return id;
		}

		/// <summary>
		/// Only stores the local row with the tag id and the image JSON. It does not update any
		/// last message or the view; SendImage reloads the broadcast list itself after the handler
		/// returns.
		/// </summary>
		private long SaveBroadcastImageMessage(TagData tagData, string thumbPath, string imagePath, string gifPath)
		{
			long id;
			var currentTime = TimeUtil.GetCurrentMilliseconds();
			ImageUtil.GetImageWidthAndHeight(thumbPath, out var width, out var height);
			id = DBManager.GetInstance().SaveBroadcastMessage(
				  tagData.TagId,
				  Message.MSG_IS_IMAGE,
				  0,
				  DataManager.GetInstance().GetAccount(),
				  "",
				  MqttMessage.CreateLocalImageMessage(string.Empty, thumbPath, string.Empty, imagePath, string.Empty, gifPath, string.Empty, 0, string.Empty, string.Empty, string.Empty, width, height),
				  Message.MSG_IS_SEND,
				  0,
				  "",
				  currentTime,
				  false,
				  4,
				  currentTime,
				  0,
				  currentTime,
				  "");
			return id;
		}

		/// <summary>
		/// The upload account key is the contact's account name, or GROUP_ACCOUNT_PREFIX plus the
		/// group ID; a group room without GroupInfo returns at once. A new AES key serves as the
		/// zip password and is saved with the album rows. Uploads are then queued per media item.
		/// </summary>
		public void handleSelectedAlbum(List<string> albumList, CompoundChatRoom chatroom)
		{
			string accountName = string.Empty;
			GroupInfo groupInfo = chatroom.GroupInfo;
			if (chatroom.Type == ConstantUtil.ROOM_TYPE_CONTACT)
			{
				accountName = chatroom.ChatRoom.Contact.AccountName; // accountname
			}
			else
			{
				if (groupInfo != null)
				{
					accountName = Common.GROUP_ACCOUNT_PREFIX + chatroom.GroupInfo.ID; // groupid
				}
				else
				{
					return;
				}
			}
			// get Img(Thumb), Img, Gif file list
			List<Tuple<string, string, string>> CompressedFilesList = CommonUtil.CompressAlbumFiles(albumList, classType);
			// If no file could be compressed, the unsupported-format notice is shown and nothing
			// is saved.
			if (CompressedFilesList.Count == 0)
			{
				this.HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.ShowUnSupportFormat });
				return;
			}
			string zipPassword = SecureUtil.CreateAesKey();
			BaseMessage message_info = SaveAlbumMessage(chatroom, zipPassword, CompressedFilesList);
			if (message_info != null)
			{
				List<Tuple<string, string, string>> ZippedFileList = CommonUtil.ZipAlbumFiles(zipPassword, CompressedFilesList);
				// AlbumMedias[i] is paired with ZippedFileList[i], so both must keep the order of
				// CompressedFilesList.
				for (int i = 0; i < message_info.AlbumMedias.Count; i++)
				{
					AlbumMediaData albumEntity = message_info.AlbumMedias[i];

					//Http ImageThumb
					UploadUtil.GetInstance().Add(chatroom, albumEntity, FileType.ImageThumb, ZippedFileList[i].Item1, accountName);
					//Http Image
					UploadUtil.GetInstance().Add(chatroom, albumEntity, FileType.Image, ZippedFileList[i].Item2, accountName);
					//Http Gif
					if (ZippedFileList[i].Item3 != null && ZippedFileList[i].Item3.Length > 0)
					{
						UploadUtil.GetInstance().Add(chatroom, albumEntity, FileType.GifImage, ZippedFileList[i].Item3, accountName);
					}
				}
				this.hasUnsended = false; // Gửi tin nhắn album
			}
			// Runs whether or not the album was saved.
			mqttManager_OnMessageArrived(chatroom);
			// Reports files lost during compression. For example, 10 selected and 8 compressed
			// raises the upload error with Param 2.
			if (albumList.Count > CompressedFilesList.Count)
			{
				this.HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.ShowUploadFileError, Param = albumList.Count - CompressedFilesList.Count });
			}
		}

		/// <summary>
		/// Returns true when the file compressed, even if the save or upload step then did nothing.
		/// Returns false for an unsupported file, a group room without GroupInfo, or a saved row
		/// that cannot be read back. showDialog decides whether the unsupported-format notice
		/// appears.
		/// </summary>
		public bool handleSelectedImage(string path, bool showDialog, CompoundChatRoom chatroom)
		{
			int type = chatroom.Type;
			string accountName = string.Empty;
			GroupInfo groupInfo = chatroom.GroupInfo;
			ChatRoom chatRoom = chatroom.ChatRoom;
			if (chatroom.Type == ConstantUtil.ROOM_TYPE_CONTACT)
			{
				accountName = chatroom.ChatRoom.Contact.AccountName; // accountname
			}
			else
			{
				if (groupInfo != null)
				{
					accountName = Common.GROUP_ACCOUNT_PREFIX + chatroom.GroupInfo.ID; // groupid
				}
				else
				{
					return false;
				}
			}

			var (thumb_origin, orign_img, gif_img) = CommonUtil.CompressImageFile(path, classType);
			// Both thumbnail and original paths must be non-empty; the gif path is optional.
			if (thumb_origin != string.Empty && orign_img != string.Empty)
			{
				#region Save Message to db
				// Call save message to DB
				// need to know  the messsage to doawnload or upload => GroupMessage or Message
				long id = SaveImageMessage(chatroom, thumb_origin, orign_img, gif_img);

				#endregion

				// Uploads are queued only for a saved row with a resolved account key.
				if (id != -1 && accountName != string.Empty)
				{
					if (type == ConstantUtil.ROOM_TYPE_CONTACT)
					{
						// save to db first
						var entity = DBManager.GetInstance().GetMessageByID(id);
						if (entity == null)
						{
							return false;
						}

						// zipMediaFile returns the resized thumbnail, which is written into the
						// message JSON under DOWNLOAD_TEMP_THUMB_TAG. It also returns the zipped
						// file paths that get uploaded. The row is updated before the uploads are
						// queued, so the queued entity already carries the new Msg.
						var (reSizeThumb, newThumbPath, newFilePath, newGifPath) = CommonUtil.zipMediaFile(thumb_origin, orign_img, gif_img);
						// Update Msg info
						var jsonMessage = CommonUtil.GetJsonObjectFromString(entity.Msg);

						jsonMessage[MqttMessage.DOWNLOAD_TEMP_THUMB_TAG] = reSizeThumb;
						entity.Msg = jsonMessage.ToRelaxedJson();
						DBManager.GetInstance().UpdateMessageById(id, entity.Msg);

						// Http ImageThumb
						UploadUtil.GetInstance().Add(chatroom, entity, FileType.ImageThumb, newThumbPath, accountName);
						// Http Image
						UploadUtil.GetInstance().Add(chatroom, entity, FileType.Image, newFilePath, accountName);
						// Http Gif
						if (newGifPath != null && newGifPath.Length > 0)
						{
							// A gif upload is queued only when a gif file was produced.
							UploadUtil.GetInstance().Add(chatroom, entity, FileType.GifImage, newGifPath, accountName);
						}
						this.hasUnsended = false; // Gửi tin nhắn image
					}
					else if (type == ConstantUtil.ROOM_TYPE_GROUP)
					{
						var entity = DBManager.GetInstance().GetGroupMessageByID(id);
						if (entity == null)
						{
							return false;
						}

						var (reSizeThumb, newThumbPath, newFilePath, newGifPath) = CommonUtil.zipMediaFile(thumb_origin, orign_img, gif_img);
						// Update Msg info
						var jsonMessage = CommonUtil.GetJsonObjectFromString(entity.Msg);

						// Same thumbnail update as the contact branch, stored through the group
						// message table.
						jsonMessage[MqttMessage.DOWNLOAD_TEMP_THUMB_TAG] = reSizeThumb;


						entity.Msg = jsonMessage.ToRelaxedJson();

						DBManager.GetInstance().UpdateGroupMessageById(id, entity.Msg);

						// Http ImageThumb
						UploadUtil.GetInstance().Add(chatroom, entity, FileType.ImageThumb, newThumbPath, accountName);
						// Http Image
						UploadUtil.GetInstance().Add(chatroom, entity, FileType.Image, newFilePath, accountName);
						// Http Gif
						if (newGifPath != null && newGifPath.Length > 0)
						{
							UploadUtil.GetInstance().Add(chatroom, entity, FileType.GifImage, newGifPath, accountName);
						}
						this.hasUnsended = false; // Gửi tin nhắn image
					}
				}

				// Signals arrival for the room even when the save returned -1.
				mqttManager_OnMessageArrived(chatroom);

				return true; // continue
			}
			else
			{
				if (showDialog)
				{
					this.HandleMainchatAction.Execute(new MainChatAction { Type = MainChatActionType.ShowUnSupportFormat });
				}
				return false;
			}
		}
	}
}
