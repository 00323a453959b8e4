/*
 * Re-sends a stored group message, choosing the work by the message's control type. Before
 * branching it copies the group's read-to-delete setting into the stored row, reloads the message,
 * removes it from the warning list and dispatches a change event so views refresh. Plain types are
 * re-encrypted and published at once. Image, video and file messages re-queue zipped uploads when
 * UploadUtil's check of the original message returns false, and are re-published otherwise. Video
 * in status 0 is first converted to MP4, and the converter's events drive progress, failure and
 * the later uploads.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
	partial class SendMessageManager
	{
		public static void ResendGroupMessage(GroupInfo groupInfo, long msgID)
		{
			// Written before the reload on the next line, so the loaded message already reflects
			// the group's current read-to-delete value.
			DBManager.GetInstance().SetGroupMessageReadToDeleteMillisecond(msgID, groupInfo.ReadToDeleteMillisecond);
			GroupMessage message = DBManager.GetInstance().GetGroupMessageByID(msgID);
			DataManager.GetInstance().RemoveShowWarnList(message);
			MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, message);
			string sendMsg = "";
			CompoundChatRoom chatroom = null;
			string videoPath = "";
			string thumbPath = "";
			string zipPassword = "";
			FileInfo fileInfo = null;

			switch (GetControlType(message.MsgType))
			{
				case MqttMessage.MessageType.TEXT:
				case MqttMessage.MessageType.QUOTE:
				case MqttMessage.MessageType.KEY:
				case MqttMessage.MessageType.GIFIMAGE:
				case MqttMessage.MessageType.KICK:
				case MqttMessage.MessageType.INVITE:
				case MqttMessage.MessageType.CARD:
				case MqttMessage.MessageType.LOCATION:
				case MqttMessage.MessageType.NOTICE:
                    sendMsg = CreateEncryptGroupMsg(msgID, groupInfo, (MqttMessage.MessageType)message.MsgType, message.ReadToDeleteTime);
					// An empty result from CreateEncryptGroupMsg is treated as failure: the row is
					// marked FAIL and nothing is published.
					if (sendMsg == string.Empty)
					{
						DBManager.GetInstance().UpdateGroupMessageStatusById(msgID, (int)MessageBase.Status.FAIL);
						return;
					}
					// The last argument is true only when the group's GroupType is 1.
					SendMsg(msgID, sendMsg, groupInfo.ID.ToString(), (MqttMessage.MessageType)message.MsgType, true, groupInfo.GroupType == 1);
					break;

				case MqttMessage.MessageType.IMAGE:
					// Each part (thumbnail, image, gif) is zipped with the message's zipPassword
					// and queued only while its URL field is still empty, so parts that already
					// have a URL are not uploaded again. Every upload uses the queue key
					// "sendFileGroup" plus the group ID.
					if (UploadUtil.CheckImageMsg(message.OriMsg) == false)
					{
						JsonObject jsonObject = JsonNode.Parse(message.Msg) as JsonObject;
						zipPassword = CommonUtil.GetStringFromJson(jsonObject, "zipPassword");
						chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo);
						if (CommonUtil.GetStringFromJson(jsonObject, "thumbURL") == string.Empty)
						{
							thumbPath = CommonUtil.GetStringFromJson(jsonObject, "thumbPath");
							thumbPath = ZipUtil.DoZipFile(thumbPath, zipPassword);
							UploadUtil.GetInstance().Add(chatroom, message, FileType.ImageThumb, thumbPath, "sendFileGroup" + groupInfo.ID.ToString());
						}
						if (CommonUtil.GetStringFromJson(jsonObject, "url") == string.Empty)
						{
							// Despite its name, videoPath holds the full image path in this
							// branch.
							videoPath = CommonUtil.GetStringFromJson(jsonObject, "path");
							videoPath = ZipUtil.DoZipFile(videoPath, zipPassword);
							UploadUtil.GetInstance().Add(chatroom, message, FileType.Image, videoPath, "sendFileGroup" + groupInfo.ID.ToString());
						}

						// The gif part is optional and is queued only when gif_path is present,
						// non-empty and gif_url is still empty.
						if (jsonObject["gif_path"] != null && !jsonObject["gif_path"].ToString().Equals(string.Empty) && CommonUtil.GetStringFromJson(jsonObject, "gif_url") == string.Empty)
						{
							string path = jsonObject["gif_path"].ToString();
							path = ZipUtil.DoZipFile(path, zipPassword);
							UploadUtil.GetInstance().Add(chatroom, message, FileType.GifImage, path, "sendFileGroup" + groupInfo.ID.ToString());
						}
					}
					else
					{
						// Messages with status 11 or higher are left alone here; lower statuses
						// are rebuilt and published.
						if (message.Status < 11)
						{
							sendMsg = CreateGroupMsg(msgID, groupInfo, MqttMessage.MessageType.IMAGE);
							SendMsg(msgID, sendMsg, groupInfo.ID.ToString(), MqttMessage.MessageType.IMAGE, true, groupInfo.GroupType == 1);
						}
					}
					break;

				case MqttMessage.MessageType.VOICE:
					sendMsg = CreateGroupMsg(msgID, groupInfo, MqttMessage.MessageType.VOICE);
					SendMsg(msgID, sendMsg, groupInfo.ID.ToString(), MqttMessage.MessageType.VOICE, true, groupInfo.GroupType == 1);
					break;

				case MqttMessage.MessageType.VIDEO:
					// Status 0 means the video has not been converted yet. Completion sets status
					// 1 and failure sets 404, which steers the next resend into a different
					// branch.
					if (message.Status == 0)
					{
						int width = 0;
						int height = 0;
						VideoConverter videoConverter = new VideoConverter();

						JsonObject jsonObject = JsonNode.Parse(message.Msg) as JsonObject;
						videoPath = CommonUtil.GetStringFromJson(jsonObject, "path");
						thumbPath = CommonUtil.GetStringFromJson(jsonObject, "thumbPath");
						// With no stored thumbnail, one is taken from the video and compressed,
						// and the new path is saved to both the database and the in-memory message
						// so later steps and resends see it.
						if (thumbPath == string.Empty)
						{
							thumbPath = videoConverter.GetVideoThumbnail(videoPath);
							thumbPath = ImageUtil.CompressThumb(thumbPath, 20);

							jsonObject["thumbPath"] = thumbPath;
							DBManager.GetInstance().UpdateMessageById(message.ID, jsonObject.ToRelaxedJson());
							message.Msg = jsonObject.ToRelaxedJson();
						}

						// The converter is registered before its events are wired and before
						// conversion starts.
						DataManager.GetInstance().GetConvertList().Add(message, videoConverter);

						videoConverter.ConvertProgress += (progress) =>
						{
							// Conversion fills only the first half of the shown progress, so a
							// converter value of 80 is displayed as 40.
							message.Progress = progress / 2;

							MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, message);
						};

						videoConverter.ConvertFail += (cancel) =>
						{
							DataManager.GetInstance().GetShowWarnList().Add(message);
							// On failure the message is marked 404 in memory and in the database,
							// its progress resets to 0, and it joins the warning list.
							message.Status = 404;
							message.Progress = 0;
							DBManager.GetInstance().UpdateGroupMessageStatusById(message.ID, 404);

							MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, message);
						};

						// The converted file's path arrives as the handler parameter. Size and
						// rounded duration are written into the JSON, and status 1 is stored
						// before the uploads are queued. The thumbnail path used here is the one
						// captured when the handlers were set up.
						videoConverter.ConvertComplete += (videoPath, totalMillisecond) =>
						{
							fileInfo = new FileInfo(videoPath);
							long s = fileInfo.Length;
							jsonObject = JsonNode.Parse(message.Msg) as JsonObject;
							jsonObject["path"] = videoPath;
							jsonObject["size"] = s;
							jsonObject["duration"] = Convert.ToInt32(Math.Round(totalMillisecond));
							DBManager.GetInstance().UpdateGroupMessageStatusById(message.ID, 1);
							DBManager.GetInstance().UpdateGroupMessageById(message.ID, jsonObject.ToRelaxedJson());
							message.Msg = jsonObject.ToRelaxedJson();
							chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo);
							zipPassword = jsonObject["zipPassword"].ToString();
							videoPath = ZipUtil.DoZipFile(videoPath, zipPassword);
							thumbPath = ZipUtil.DoZipFile(thumbPath, zipPassword);
							UploadUtil.GetInstance().Add(chatroom, message, FileType.VideoThumb, thumbPath, "sendFileGroup" + groupInfo.ID.ToString());
							UploadUtil.GetInstance().Add(chatroom, message, FileType.Video, videoPath, "sendFileGroup" + groupInfo.ID.ToString());
						};

						// Width and height are passed as 0.
						videoConverter.ConvertVideoToMp4(videoPath, width, height);
					}
					else if (message.Status == 1 && UploadUtil.CheckVideoMsg(message.OriMsg) == false)
					{
						// Status 1 with a failed upload check means conversion finished but the
						// uploads did not complete. Parts whose URL is still empty are re-zipped
						// and queued, and nothing happens if either local path is empty.
						JsonObject jsonObject = JsonNode.Parse(message.Msg) as JsonObject;
						string path = CommonUtil.GetStringFromJson(jsonObject, "path");
						thumbPath = CommonUtil.GetStringFromJson(jsonObject, "thumbPath");
						zipPassword = CommonUtil.GetStringFromJson(jsonObject, "zipPassword");
						if (path != string.Empty && thumbPath != string.Empty)
						{
							chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo);
							if (CommonUtil.GetStringFromJson(jsonObject, "thumbURL") == string.Empty)
							{
								thumbPath = ZipUtil.DoZipFile(thumbPath, zipPassword);
								UploadUtil.GetInstance().Add(chatroom, message, FileType.VideoThumb, thumbPath, "sendFileGroup" + groupInfo.ID.ToString());
							}
							if (CommonUtil.GetStringFromJson(jsonObject, "url") == string.Empty)
							{
								path = ZipUtil.DoZipFile(path, zipPassword);
								UploadUtil.GetInstance().Add(chatroom, message, FileType.Video, path, "sendFileGroup" + groupInfo.ID.ToString());
							}
						}
					}
					else if (message.Status < 11)
					{
						// In any remaining case with status below 11, the video message is rebuilt
						// and published.
						sendMsg = CreateGroupMsg(msgID, groupInfo, MqttMessage.MessageType.VIDEO);
						SendMsg(msgID, sendMsg, groupInfo.ID.ToString(), MqttMessage.MessageType.VIDEO, true, groupInfo.GroupType == 1);
					}
					break;

				case MqttMessage.MessageType.FILE:
					if (UploadUtil.CheckFileMsg(message.OriMsg) == false)
					{
						JsonObject jsonObject = JsonNode.Parse(message.Msg) as JsonObject;
						string path = CommonUtil.GetStringFromJson(jsonObject, "path");
						string thumbURL = CommonUtil.GetStringFromJson(jsonObject, "thumbURL");
						// When the source file is gone, thumbURL is tried as a local file. If that
						// is missing too, the message is marked opened, its downloading flag is
						// cleared, a change is dispatched, and the method returns without
						// uploading.
						if (!File.Exists(path))
						{
							if (!File.Exists(thumbURL))
							{
								if (jsonObject["opened"] != null)
								{
									jsonObject["opened"] = 1;
								}
								else
								{
									jsonObject.Add("opened", 1);
								}
								DBManager.GetInstance().UpdateGroupMessageById(message.ID, jsonObject.ToRelaxedJson());
								message.Msg = jsonObject.ToRelaxedJson();
								message.Downloading = false;
								MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, message);
								return;
							}
							else
							{
								if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/temp"))
								{
									Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/temp");
								}

								// The copy goes to a 32-character random name under the temp
								// folder, with names redrawn until one does not collide with an
								// existing file.
								path = DataManager.GetInstance().GetFolder() + "/temp/" + CommonUtil.GetRandomStr(32);
								while (File.Exists(path))
								{
									path = DataManager.GetInstance().GetFolder() + "/temp/" + CommonUtil.GetRandomStr(32);
								}

								File.Copy(thumbURL, path);
							}
						}

						fileInfo = new FileInfo(path);
						long size = fileInfo.Length;
						string name = fileInfo.Name;
						// A fresh key is made on every resend and is stored in the JSON together
						// with the path, so the saved record matches the newly zipped file.
						zipPassword = SecureUtil.CreateAesKey();
						string aesPath = ZipUtil.DoZipFile(path, zipPassword);

						jsonObject["path"] = path;
						jsonObject["zipPassword"] = zipPassword;
                        message.Msg = jsonObject.ToRelaxedJson();
						DBManager.GetInstance().UpdateGroupMessageById(message.ID, jsonObject.ToRelaxedJson());
						DataManager.GetInstance().RemoveShowWarnList(message);
						chatroom = new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo);
						UploadUtil.GetInstance().Add(chatroom, message, FileType.File, aesPath, "sendFileGroup" + groupInfo.ID.ToString());
					}
					else
					{
						// The file is marked as uploaded, so only the message is rebuilt and
						// published, and its warning entry is cleared.
						sendMsg = CreateGroupFileMsg(msgID, groupInfo);
						SendMsg(msgID, sendMsg, groupInfo.ID.ToString(), MqttMessage.MessageType.FILE, true, groupInfo.GroupType == 1);
						DataManager.GetInstance().RemoveShowWarnList(message);
					}
					break;
					
				// Other control types are ignored, so they are only refreshed by the steps before
				// the switch.
				default:
				break;

			}
		}
	}
}
