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
	public void DeleteAllPin()
	{
		this.IsPinExpand = false;
		ThreadPool.QueueUserWorkItem(delegate
		{
			if (this.lastRoom.Type == ChatRoomType.Private && this.lastRoom.ChatRoom != null && this.lastRoom.ChatRoom.Contact != null)
			{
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

	public string DoSaveAsBeforeAddToPost(object param)
	{
		string val = "";
		string text = "";
		if (param is Message)
		{
			Message vMsg = param as Message;
			JsonObject jsonObjectFromString = CommonUtil.GetJsonObjectFromString(vMsg.Msg);
			if (vMsg.MsgType == MsgType.File)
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
					text = OpenFileUtil.SaveFileAs("", Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")), isOpenFile: false, isExport: true);
					if (text != "")
					{
						DownloadUtil.GetInstance().Add(vMsg, FileType.File, CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath"), text);
						val = text;
					}
				}
				else
				{
					text = OpenFileUtil.SaveFileAs(oriPath, CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), isOpenFile: true, isExport: true);
					if (text.Length > 2)
					{
						jsonObjectFromString["oriPath"] = text;
						DBManager.GetInstance().UpdateMessageById(vMsg.ID, jsonObjectFromString.ToRelaxedJson());
						vMsg.OriPath = text;
					}
					val = text;
				}
			}
			else if (vMsg.MsgType == MsgType.Image)
			{
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					string fileName = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"));
					text = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName, isOpenFile: true, isExport: true);
					val = text;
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
					string fileName2 = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString, "oriPath"));
					text = OpenFileUtil.SaveFileAs("", (fileName2 == "") ? ("pic_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png") : fileName2, isOpenFile: false, isExport: true);
					if (text != "")
					{
						DownloadUtil.GetInstance().Add(vMsg, FileType.Image, jsonObjectFromString["DownLoadPath"].ToString(), text);
						val = text;
					}
				}
			}
			else if (vMsg.MsgType == MsgType.Video)
			{
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
				{
					string fileName3 = "vedio_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp4";
					text = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName3, isOpenFile: true, isExport: false);
					val = text;
				}
			}
			else if (vMsg.MsgType == MsgType.Voice && File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath")))
			{
				string fileName4 = "voice_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp3";
				text = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString, "DownLoadPath"), fileName4, isOpenFile: true, isExport: false);
				val = text;
			}
		}
		else if (param is GroupMessage)
		{
			GroupMessage vMsg = param as GroupMessage;
			JsonObject jsonObjectFromString2 = CommonUtil.GetJsonObjectFromString(vMsg.Msg);
			if (vMsg.MsgType == MsgType.File || vMsg.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ANNOUNCE_FILE)
			{
				string oriPath2 = "";
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString2, "oriPath")))
				{
					oriPath2 = CommonUtil.GetStringFromJson(jsonObjectFromString2, "oriPath");
				}
				else if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath")))
				{
					oriPath2 = CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath");
				}
				if (oriPath2 == "")
				{
					if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/RecentFile"))
					{
						Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/RecentFile");
					}
					text = OpenFileUtil.SaveFileAs("", Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath")), isOpenFile: false, isExport: true);
					if (text != "")
					{
						DownloadUtil.GetInstance().Add(vMsg, FileType.File, CommonUtil.GetStringFromJson(jsonObjectFromString2, "oriPath"), text);
						val = text;
					}
				}
				else
				{
					text = OpenFileUtil.SaveFileAs(oriPath2, CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath"), isOpenFile: true, isExport: true);
					if (text.Length > 2)
					{
						jsonObjectFromString2["oriPath"] = text;
						DBManager.GetInstance().UpdateGroupMessageById(vMsg.ID, jsonObjectFromString2.ToRelaxedJson());
						vMsg.OriPath = text;
					}
					val = text;
				}
			}
			else if (vMsg.MsgType == MsgType.Image)
			{
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath")))
				{
					string fileName5 = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath"));
					val = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath"), fileName5, isOpenFile: true, isExport: true);
				}
				else if (jsonObjectFromString2["downLoading"] == null || (int)jsonObjectFromString2["downLoading"] != 1)
				{
					DispatcherUtil.BeginInvoke(delegate
					{
						vMsg.Downloading = true;
					});
					if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "/RecentFile"))
					{
						Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "/RecentFile");
					}
					string fileName6 = Path.GetFileName(CommonUtil.GetStringFromJson(jsonObjectFromString2, "oriPath"));
					text = OpenFileUtil.SaveFileAs("", (fileName6 == "") ? ("pic_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png") : fileName6, isOpenFile: false, isExport: true);
					if (text != "")
					{
						DownloadUtil.GetInstance().Add(vMsg, FileType.Image, CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath"), text);
						val = text;
					}
				}
			}
			else if (vMsg.MsgType == MsgType.Video)
			{
				if (File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath")))
				{
					string fileName7 = "vedio_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp4";
					text = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath"), fileName7, isOpenFile: true, isExport: false);
					val = text;
				}
			}
			else if (vMsg.MsgType == MsgType.Voice && File.Exists(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath")))
			{
				string fileName8 = "voice_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp3";
				text = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(jsonObjectFromString2, "DownLoadPath"), fileName8, isOpenFile: true, isExport: false);
				val = text;
			}
		}
		return val;
	}
}
