/*
 * Lets the chat view clear pinned messages and save a message's file, image, video or voice
 * attachment to a user-chosen path before it is added to a post. DeleteAllPin deletes pins in the
 * database on a thread-pool thread, then reloads the pin list on the UI dispatcher.
 * DoSaveAsBeforeAddToPost reads the attachment paths from the message's JSON body and opens a save
 * dialog. If a local copy exists, the dialog starts from that file; otherwise it queues a download
 * to the chosen path. Private Message and GroupMessage follow the same steps but write to their
 * own database tables.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.DB.Data.Types;
using LorraRex.Util;

namespace LorraRex.ViewModel;

public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<NewMvvmAction.MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
{
	/// <summary>
	/// Collapses the pin panel at once, while the delete runs in the background; nothing is deleted
	/// or reloaded unless the room is a private chat with a contact or a group with group info.
	/// </summary>
	public void DeleteAllPin()
	{
		this.IsPinExpand = false;
		// lastRoom is read when the work item runs, not when it is queued, so a room switch in
		// between changes which pins are deleted.
		ThreadPool.QueueUserWorkItem(delegate
		{
			if (this.lastRoom.Type == ChatRoomType.Private && this.lastRoom.ChatRoom != null && this.lastRoom.ChatRoom.Contact != null)
			{
				// The contact is captured in a local first, so the UI callback reloads pins for
				// the same room whose pins were deleted, even if lastRoom changes before it runs.
				Contact contact = this.lastRoom.ChatRoom.Contact;
				DBManager.GetInstance().DeleteAllPinMessages(this.lastRoom.ChatRoom.ID);
				DispatcherUtil.BeginInvoke(delegate
				{
					this.LoadPinMessages(contact);
				});
			}
			else if (this.lastRoom.Type == ChatRoomType.Group && this.lastRoom.GroupInfo != null)
			{
				GroupInfo groupInfo = this.lastRoom.GroupInfo;
				DBManager.GetInstance().DeleteGroupAllPinMessages(groupInfo.ID);
				DispatcherUtil.BeginInvoke(delegate
				{
					this.LoadPinMessages(groupInfo);
				});
			}
		});
	}

	/// <summary>
	/// Returns the path picked in the save dialog, or an empty string when the message type is not
	/// handled, the needed local file is missing, or the dialog is cancelled; the path may refer to
	/// a download that is still queued.
	/// </summary>
	public string DoSaveAsBeforeAddToPost(object param)
	{
		string resultPath = "";
		string savePath = "";
		if (param is Message)
		{
			Message vMsg = param as Message;
			JsonObject jsonObjectFromString = CommonUtil.GetJsonObjectFromString(vMsg.Msg);
			if (vMsg.MsgType == MsgType.File)
			{
				// Prefers the "oriPath" file and falls back to "DownLoadPath"; oriPath stays empty
				// only when neither exists on disk.
				string oriPath = "";
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath")))
				{
					oriPath = CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath");
				}
				else if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					oriPath = CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath");
				}
				if (oriPath == "")
				{
					// Creates the RecentFile folder under the data folder before the dialog opens.
					if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/RecentFile"))
					{
						Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/RecentFile");
					}
					savePath = OpenFileUtil.SaveFileAs("", Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")), isOpenFile: false, isExport: true);
					if (savePath != "")
					{
						// The download is queued with the "oriPath" JSON value as its source and
						// the chosen path as its target.
						DownloadUtil.GetInstance().Add(vMsg, FileType.File, CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath"), savePath);
						resultPath = savePath;
					}
				}
				else
				{
					savePath = OpenFileUtil.SaveFileAs(oriPath, CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), isOpenFile: true, isExport: true);
					// Only a path longer than two characters is written back to the JSON, the
					// database and the in-memory message; a cancelled dialog returning "" (length
					// 0) leaves the stored oriPath unchanged, though resultPath is still set.
					if (savePath.Length > 2)
					{
						jsonObjectFromString["oriPath"] = savePath;
						DBManager.GetInstance().UpdateMessageById(vMsg.ID, jsonObjectFromString.ToRelaxedJson());
						vMsg.OriPath = savePath;
					}
					resultPath = savePath;
				}
			}
			else if (vMsg.MsgType == MsgType.Image)
			{
				// A downloaded image is saved under its own file name.
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					string fileName = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"));
					savePath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: true);
					resultPath = savePath;
				}
				else if (jsonObjectFromString["downLoading"] == null || (int)jsonObjectFromString["downLoading"] != 1)
				{
					// A download starts only when "downLoading" is absent or not 1, so a second
					// request while a download is in progress returns an empty string; the
					// Downloading flag is set through the dispatcher because it drives the UI.
					DispatcherUtil.BeginInvoke(delegate
					{
						vMsg.Downloading = true;
					});
					if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/RecentFile"))
					{
						Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/RecentFile");
					}
					string fileName = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath"));
					// The suggested name is the oriPath file name, or "pic_" plus a 14-digit
					// timestamp and ".png" when oriPath has no file name.
					savePath = OpenFileUtil.SaveFileAs("", (fileName == "") ? ("pic_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png") : fileName, isOpenFile: false, isExport: true);
					if (savePath != "")
					{
						// Unlike the group branch, this reads "DownLoadPath" by indexing the JSON
						// directly rather than through GetStringFromJson.
						DownloadUtil.GetInstance().Add(vMsg, FileType.Image, jsonObjectFromString["DownLoadPath"].ToString(), savePath);
						resultPath = savePath;
					}
				}
			}
			else if (vMsg.MsgType == MsgType.Video)
			{
				// Video and voice are saved only from an existing local download; they have no
				// download fallback and use timestamped names with isExport off.
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					string fileName = "vedio_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp4";
					savePath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: false);
					resultPath = savePath;
				}
			}
			else if (vMsg.MsgType == MsgType.Voice && File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
			{
				string fileName = "voice_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp3";
				savePath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: false);
				resultPath = savePath;
			}
		}
		else if (param is GroupMessage)
		{
			GroupMessage vMsg = param as GroupMessage;
			JsonObject jsonObjectFromString = CommonUtil.GetJsonObjectFromString(vMsg.Msg);
			// Group announcement files take the same path as ordinary files.
			if (vMsg.MsgType == MsgType.File || vMsg.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_FILE)
			{
				string oriPath = "";
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath")))
				{
					oriPath = CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath");
				}
				else if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					oriPath = CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath");
				}
				if (oriPath == "")
				{
					if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/RecentFile"))
					{
						Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/RecentFile");
					}
					savePath = OpenFileUtil.SaveFileAs("", Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")), isOpenFile: false, isExport: true);
					if (savePath != "")
					{
						DownloadUtil.GetInstance().Add(vMsg, FileType.File, CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath"), savePath);
						resultPath = savePath;
					}
				}
				else
				{
					savePath = OpenFileUtil.SaveFileAs(oriPath, CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), isOpenFile: true, isExport: true);
					// Same write-back rule as for private messages, but the update goes to the
					// group message table.
					if (savePath.Length > 2)
					{
						jsonObjectFromString["oriPath"] = savePath;
						DBManager.GetInstance().UpdateGroupMessageById(vMsg.ID, jsonObjectFromString.ToRelaxedJson());
						vMsg.OriPath = savePath;
					}
					resultPath = savePath;
				}
			}
			else if (vMsg.MsgType == MsgType.Image)
			{
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					string fileName = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"));
					// The dialog's result goes straight into resultPath; savePath is not used in
					// this branch.
					resultPath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: true);
				}
				else if (jsonObjectFromString["downLoading"] == null || (int)jsonObjectFromString["downLoading"] != 1)
				{
					DispatcherUtil.BeginInvoke(delegate
					{
						vMsg.Downloading = true;
					});
					if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/RecentFile"))
					{
						Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/RecentFile");
					}
					string fileName = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath"));
					savePath = OpenFileUtil.SaveFileAs("", (fileName == "") ? ("pic_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png") : fileName, isOpenFile: false, isExport: true);
					if (savePath != "")
					{
						DownloadUtil.GetInstance().Add(vMsg, FileType.Image, CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), savePath);
						resultPath = savePath;
					}
				}
			}
			else if (vMsg.MsgType == MsgType.Video)
			{
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					string fileName = "vedio_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp4";
					savePath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: false);
					resultPath = savePath;
				}
			}
			else if (vMsg.MsgType == MsgType.Voice && File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
			{
				string fileName = "voice_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp3";
				savePath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: false);
				resultPath = savePath;
			}
		}
		// resultPath keeps its initial empty string when no branch assigns it.
		return resultPath;
	}
}
