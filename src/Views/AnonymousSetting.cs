/*
 * Settings window for one group chat, which is either ordinary (GroupType 0) or anonymous
 * (GroupType 1). The constructor copies a GroupInfo into an AnonymousSettingViewModel:
 * permissions, sub-group creation rights, message-deletion choice, the caller's own position, and
 * a short member list. It then wires the edit controls' handlers and subscribes to messenger and
 * MqttEvent events. The static instance and show fields let GetInstance keep one window per group
 * id, replacing it when a different group is asked for. ShowWindow then either shows that window
 * or activates it. CloseInstance closes the window's active owned windows first and then the
 * window itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using LetsControls;
using AlertString = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
	/// <summary>
	/// AnonymousSetting.xaml 的互動邏輯
	/// </summary>
	public partial class AnonymousSetting : Window, IRecipient<AnonymousSetting.AnonymousSettingAction>,
		IRecipient<LorraRex.ViewModel.EditContactWindowViewModel.EditContactWindowAction>, 
		IRecipient<LorraRex.Views.AnonymousEditData.AnonymousDataFeeback>
	{
		private ThumbDatas Thumbs = new ThumbDatas();

		private AnonymousSettingViewModel viewModel;
		private Window progressDialog;

		/// <summary>
		/// Durations in milliseconds: 0, 30 minutes, 12 hours, 1 day, 3, 7, 15 and 30 days. The L
		/// suffix keeps the arithmetic in long, because 30 days is 2,592,000,000 ms, which is above
		/// int's maximum of 2,147,483,647.
		/// </summary>
		private List<long> GroupMsgServiveList = new List<long>() { 0, 30 * 60 * 1000, 12 * 60 * 60 * 1000, 24 * 60 * 60 * 1000, 3 * 24 * 60 * 60 * 1000, 7L * 24 * 60 * 60 * 1000, 15L * 24 * 60 * 60 * 1000, 30L * 24 * 60 * 60 * 1000 };
		/// <summary>
		/// Choices compared with group.MsgDeleteSec in the constructor. Any stored value not in
		/// this list selects the trailing -1 entry and is shown through a custom time name instead.
		/// </summary>
		private List<long> SelfMsgServiveList = new List<long>() { 0, 12 * 60 * 60 * 1000, 24 * 60 * 60 * 1000, 7L * 24 * 60 * 60 * 1000, 15L * 24 * 60 * 60 * 1000, 30L * 24 * 60 * 60 * 1000, -1 };

		private PropertyGroupDescription groupDescription = new PropertyGroupDescription(nameof(SimpleSubGroup.DisplayGroupTitle));
		private SortDescription sortDescription = new SortDescription(nameof(SimpleSubGroup.SortNum), ListSortDirection.Ascending);
		/// <summary>
		/// Shared window returned by GetInstance, and replaced whenever a different group id is
		/// requested.
		/// </summary>
		private static AnonymousSetting instance;
		/// <summary>
		/// Whether ShowWindow has already shown the current instance; it is reset to false each
		/// time GetInstance creates a new window.
		/// </summary>
		private static bool show = false;

		public AnonymousSetting(GroupInfo group)
		{
			// With no group or an empty member list, any open instance is closed and this window
			// queues its own Close. The return comes before InitializeComponent, so the view model
			// and events are never set up.
			if (group == null || group.MemberList == string.Empty)
			{
				if (instance != null)
				{
					instance.Close();
				}
				DispatcherUtil.BeginInvoke(new Action(() =>
				{
					this.Close();
				}));
				return;
			}

			if (viewModel != null)
			{
				if (group.ID == viewModel.GroupId)
				{
					DispatcherUtil.BeginInvoke(new Action(() =>
					{
						this.Activate();
					}));
					return;
				}

				viewModel.Dispose();
			}

			InitializeComponent();

			viewModel = new AnonymousSettingViewModel(group);
			this.DataContext = viewModel;
			this.Title = viewModel.WindowsTitle;
			viewModel.GroupId = group.ID;
			viewModel.GroupThumb = group.ThumbPath;
			// Names are cut to 60 characters; a 75-character name shows only its first 60.
			viewModel.GroupName = group.GroupName.Length > 60 ? group.GroupName.Substring(0, 60) : group.GroupName;
			this.DataContext = viewModel;
			viewModel.CanQr = group.CanQr();
			// A sub group (MainChatroomId > 0) that is not private never offers a QR code, even
			// when group.CanQr() is true.
			if (group.MainChatroomId > 0 && !group.IsPrivate)
			{
				viewModel.CanQr = false;
			}

			viewModel.ThumbBmp = SetThumbPic();
			viewModel.MemberCount = group.MemberCount;

			viewModel.SendRead = !group.NoRead;
			viewModel.NoNotification = group.Mute;
			viewModel.CanEditProfilePhoto = group.CanEditProfilePhoto();
			viewModel.CanEditGroupName = group.CanEditGroupName();
			viewModel.CanAddMembers = group.CanAddMembers();
			viewModel.CanRemoveMembers = group.CanRemoveMembers();
			viewModel.CanCreateEditPosts = group.CanCreateEditPosts();
			viewModel.CanRemindOthers = group.CanRemindOthers();
			viewModel.CanGroupCall = group.CanGroupCall();
			viewModel.CanChatPrivately = !group.BlockPrivateChat();
			// For a sub group, the creation rights come from its main chatroom. Being an admin
			// there enables the buttons even when the permission itself is false. If the main
			// group is not found, all four flags keep their view-model defaults.
			if (group.MainChatroomId > 0)
			{
				GroupInfo mainGroup = DataManager.GetInstance().GetGroupInfo(group.MainChatroomId);
				if (mainGroup != null)
				{
					bool isAdmin = DataManager.GetInstance().CheckIsSelfAdmin(mainGroup);

					viewModel.CanCreateSubGroup = mainGroup.CanCreateSubGroup();
					viewModel.CanCreatePrivateSubGroup = mainGroup.CanCreatePrivateSubGroup();
					viewModel.EnableCreateSubGroup = isAdmin || mainGroup.CanCreateSubGroup();
					viewModel.EnableCreatePrivateSubGroup = isAdmin || mainGroup.CanCreatePrivateSubGroup();
				}
			}
			else
			{
				bool isAdmin = DataManager.GetInstance().CheckIsSelfAdmin(group);

				viewModel.CanCreateSubGroup = group.CanCreateSubGroup();
				viewModel.CanCreatePrivateSubGroup = group.CanCreatePrivateSubGroup();
				viewModel.EnableCreateSubGroup = isAdmin || group.CanCreateSubGroup();
				viewModel.EnableCreatePrivateSubGroup = isAdmin || group.CanCreatePrivateSubGroup();
			}

			viewModel.PaintBackground(0);
			viewModel.PaintBackground(1);
			viewModel.SwitchChat = group.SwitchChat;

			if (viewModel.DisbandDateVisible)
			{
				SetCalendarLimit(this.DisbandCalendar, false, 1, "");
				SetCalendarLimit(this.DisbandCalendar, true, 1, "");
			}

			viewModel.MsgServiveValue = group.SendDueDate;
			// Example: a MsgDeleteSec of 12 * 60 * 60 * 1000 is in the list and is selected
			// directly, while a value such as 5 maps to -1 with a custom label.
			if (!SelfMsgServiveList.Contains(group.MsgDeleteSec))
			{
				viewModel.SelfMsgServiveValue = -1;
				viewModel.MsgDeleteTimeDisplay = MessageDateTimeConverter.GetCustomTimeName(group.MsgDeleteSec);
			}
			else
			{
				viewModel.SelfMsgServiveValue = group.MsgDeleteSec;
				viewModel.MsgDeleteTimeDisplay = "";
			}

			// adminValue is the caller's position in the group. An anonymous group reads it from
			// the group.Me object, and a missing key gives 0. Other groups scan MemberList for the
			// entry whose account matches the own account. If no entry matches, the value stays 0,
			// and any value above 0 counts as admin.
			int adminValue = 0;
			if (viewModel.Anonymous)
			{
				var jsonArray = JsonNode.Parse(group.Me) as JsonObject;
				adminValue = (int)(jsonArray[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION] == null ? 0 : jsonArray[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION]);
			}
			else
			{
				var jsonArray = JsonNode.Parse(group.MemberList) as JsonArray;
				foreach (var item in jsonArray)
				{
					if (item[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString() == DataManager.GetInstance().GetAccount())
					{
						adminValue = (int)item[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
						break;
					}
				}
			}

			if (adminValue > 0)
			{
				viewModel.Admin = true;
				viewModel.TitleMemberSetting = Application.Current.Resources[AlertString.room_setting_manage_member].ToString();
				// The member list is told to load either the admin variant or the read-only one,
				// depending on that position.
				WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction() { Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData, Param = group });
			}
			else
			{
				viewModel.Admin = false;
				viewModel.TitleMemberSetting = Application.Current.Resources[AlertString.room_setting_see_member].ToString();
				WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction() { Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupDataNoPermission, Param = group });
			}

			// UserData and IntroData are set up only for anonymous groups; ordinary groups use
			// only GroupData.
			if (viewModel.Anonymous)
			{
				UserData.Width = 372;
				UserData.SetBasicInfo(group);
				IntroData.SetCanEdit(viewModel.Admin || viewModel.CanEditProfilePhoto, viewModel.Admin || viewModel.CanEditGroupName);
			}

			this.GroupData.SetCanEdit(viewModel.Admin || viewModel.CanEditProfilePhoto, viewModel.Admin || viewModel.CanEditGroupName);
			GroupData.Width = 372;
			if (viewModel.Anonymous)
			{
				this.GroupData.ControlTitle = Application.Current.Resources[AlertString.page_anonymous_name_chat].ToString();
			}
			else
			{
				this.GroupData.ControlTitle = Application.Current.Resources[AlertString.page_group_name_chat].ToString();
			}
			this.GroupData.SetBasicInfo(group);
			// Registration sends LoadData to the edit-group view model and subscribes this window
			// to the messenger and MqttEvent before the edit handlers below are attached.
			RegisterMqttEvent();
			this.GroupData.SetContent(viewModel.Group.GroupName.Length > 60 ? viewModel.Group.GroupName.Substring(0, 60) : viewModel.Group.GroupName);
			if (viewModel.Anonymous)
			{
				IntroData.SetBasicInfo(group);
				IntroData.SetContent(viewModel.Group.Introduction);
				UserData.SetContent(viewModel.Group.AnonymousDisplayName);
				UserData.SetCanEdit(true, true);
			}

			// Confirming the name field calls EditUsualGroup for ordinary groups and
			// EditAnonymousGroup with field index 0 otherwise. The introduction field below uses
			// index 1.
			GroupData.OkHandler += (object m, EventArgs n) =>
			{
				if (viewModel.Group.GroupType == 0)
				{
					EditUsualGroup(this.GroupData.GetControlContent());
				}
				else
				{
					EditAnonymousGroup(this.GroupData.GetControlContent(), 0);
				}
			};
			// For anonymous groups, a new thumbnail is submitted through EditAnonymousGroup.
			// Otherwise the name, thumbnail path and bitmap are refreshed from viewModel.Group on
			// the dispatcher.
			GroupData.ChangeThumbHandler += (object m, EventArgs n) =>
			{
				DispatcherUtil.BeginInvoke(new Action(() =>
				{
					if (viewModel.Group.GroupType == 1)
					{
						EditAnonymousGroup(this.GroupData.GetControlContent(), 0);
					}
					else
					{
						viewModel.GroupName = viewModel.Group.GroupName.Length > 60 ? viewModel.Group.GroupName.Substring(0, 60) : viewModel.Group.GroupName;
						viewModel.GroupThumb = viewModel.Group.ThumbPath;
						viewModel.ThumbBmp = SetThumbPic();
					}
				}));
			};
			IntroData.OkHandler += (object m, EventArgs n) =>
			{
				EditAnonymousGroup(this.IntroData.GetControlContent(), 1);
			};
			UserData.OkHandler += (object m, EventArgs n) =>
			{
				EditUserData(this.UserData.GetControlContent());
			};

			// Only anonymous groups save the personal data when its thumbnail changes.
			if (viewModel.Group.GroupType == 1)
			{
				UserData.ChangeThumbHandler += (object m, EventArgs n) =>
				{
					EditUserData(this.UserData.GetControlContent());
				};
			}

			if (group.GroupType == 0)
			{
				GroupData.PortraitType = CropImageWindow.ImageType.GroupPortraitBySetting;
			}
			else
			{
				GroupData.PortraitType = CropImageWindow.ImageType.AnonymousRoomPortrait;
				UserData.PortraitType = CropImageWindow.ImageType.AnonymousPersonalPortrait;
			}

			viewModel.SpeakingFrequency = group.SpeakingFrequency;

			SetBannedList(group);
		}

		/// <summary>
		/// Builds at most four Contacts for viewModel.BannedList from member entries that carry a
		/// nonzero "aid". Groups with Relation 0 are skipped. The caller's own entry is built from
		/// the JSON, and for anonymous groups it uses the name fields from group.Me. Other members
		/// are looked up as contacts, falling back to group contacts, and skipped if neither is
		/// found. Any exception leaves BannedList unchanged.
		/// </summary>
		private void SetBannedList(GroupInfo groupInfo)
		{
			if (groupInfo == null || groupInfo.Relation == 0)
			{
				return;
			}

			try
			{
				var jsonArray = JsonNode.Parse(groupInfo.MemberList) as JsonArray;
				ObservableCollection<Contact> collection = new ObservableCollection<Contact>();
				foreach (var item in jsonArray)
				{
					var itemObject = item as JsonObject;
					long anonymousID = CommonUtil.GetLongFromJson(itemObject, "aid", 0);
					if (anonymousID == 0)
					{
						continue;
					}

					string account = itemObject[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
					int pos = (int)itemObject[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
					// Without a "dname" key, the account string is used as the display name.
					string displayName = itemObject["dname"] == null ? account : CommonUtil.GetStringFromJson(itemObject, "dname", "");
					string nicknameOfNickname = itemObject[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] == null ? "" : itemObject[GroupInfo.JSON_KEY_MEMBER_LIST_NAME].ToString();
					long serial = itemObject[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] == null ? 0 : (long)itemObject[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID];
					string note = CommonUtil.GetStringFromJson(itemObject, GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE, "");

					Contact contact = null;
					if (account == DataManager.GetInstance().GetAccount())
					{
						if (groupInfo.GroupType == 1)
						{
							var meObject = JsonNode.Parse(groupInfo.Me) as JsonObject;
							displayName = CommonUtil.GetStringFromJson(meObject, "dname", "");
							// The nickname from group.Me replaces the member-list value only when
							// it is present and non-empty.
							if (meObject[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] != null && meObject[GroupInfo.JSON_KEY_MEMBER_LIST_NAME].ToString() != string.Empty && meObject[GroupInfo.JSON_KEY_MEMBER_LIST_NAME].ToString() != "")
							{
								nicknameOfNickname = meObject[GroupInfo.JSON_KEY_MEMBER_LIST_NAME].ToString();
							}
						}

						contact = new Contact(0, account, note, displayName, "", false, false, "", "", false, "", "", nicknameOfNickname, 0, false, false, true, 0, 0, false, "", 0, serial, 0, false, "", 0, -1, 0, 0, 0, 0);
					}
					else
					{
						contact = DataManager.GetInstance().GetContact(account, false);
						if (contact == null)
						{
							contact = DataManager.GetInstance().GetGroupContact(groupInfo, account);
						}
					}

					if (contact == null)
					{
						continue;
					}

					CommonUtil.SetThumbBmp(contact);
					collection.Add(contact);
					// The loop stops once four contacts are collected, so later members are never
					// parsed.
					if (collection.Count >= 4)
					{
						break;
					}
				}

				viewModel.BannedList = collection;
			}
			catch (Exception e)
			{

			}
		}
		/// <summary>
		/// The window is built from DataManager's current copy of the group, looked up by id,
		/// rather than from the argument. A request for the same group returns the existing window
		/// without reloading it. If the lookup returns null, the new window closes itself through
		/// the constructor's first branch.
		/// </summary>
		public static AnonymousSetting GetInstance(GroupInfo group)
		{
			if (instance == null)
			{
				instance = new AnonymousSetting(DataManager.GetInstance().GetGroupInfo(group.ID));
				show = false;
			}
			else if (instance.viewModel.GroupId != group.ID)
			{
				instance.Close();
				instance = new AnonymousSetting(DataManager.GetInstance().GetGroupInfo(group.ID));
				show = false;
			}

			return instance;
		}

		public static void CloseInstance()
		{
			instance?.CheckClose();
		}

		/// <summary>
		/// Reloads members only when the open window shows groupId. It re-reads the group and sends
		/// the admin LoadData variant on the dispatcher.
		/// </summary>
		public static void CheckReloadMemebers(long groupId)
		{
			if (instance != null && instance.viewModel != null)
			{
				GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(instance.viewModel.GroupId);
				if (groupInfo != null && groupInfo.ID == groupId)
				{
					DispatcherUtil.BeginInvoke(new Action(() =>
					{
						WeakReferenceMessenger.Default.Send(new AnonymousMemberList.AnonymousMemberListAction() { Type = AnonymousMemberList.AnonymousMemberListActionType.LoadGroupData, Param = groupInfo });
					}));
				}
			}
		}

		/// <summary>
		/// On the dispatcher, closes every window owned by this one that is both active and
		/// visible, then closes this window. Owned windows that are inactive stay open.
		/// </summary>
		private void CheckClose()
		{
			DispatcherUtil.BeginInvoke(new Action(() =>
			{
				foreach (var n in App.Current.Windows)
				{
					var window = n as Window;
					if (window != this && window.Owner == this && window.IsActive)
					{
						if (window.IsVisible)
						{
							window.Close();
						}
					}
				}

				this.Close();
			}));
		}

		/// <summary>
		/// Topmost is set for the moment needed to bring the window to the front. Inside the queued
		/// action it is cleared after a minimized window is restored. After the first call, show
		/// makes later calls use Activate instead of Show.
		/// </summary>
		public void ShowWindow()
		{
			Topmost = true;
			if (show)
			{
				this.Activate();
			}
			else
			{
				this.Show();
			}
			DispatcherUtil.BeginInvoke(new Action(() =>
			{
				if (this.WindowState == WindowState.Minimized)
				{
					this.WindowState = WindowState.Normal;
				}

				Topmost = false;
				this.Focus();
			}));
			show = true;
		}
		/// <summary>
		/// Every subscription here has a matching removal in UnRegisterMqttEvent. Both language
		/// change and logout close the window through OnEventCloseInstance.
		/// </summary>
		private void RegisterMqttEvent()
		{
			WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction() { Type = EditGroupWindowViewModel.EditGroupWindowActionType.LoadData, Param = viewModel.Group });
			WeakReferenceMessenger.Default.RegisterAll(this);

			MqttEvent.GetInstance().OnChangeGroupPos += OnChangeGroupPos;
			MqttEvent.GetInstance().OnLeaveGroup += OnLeaveGroup;
			MqttEvent.GetInstance().OnChangeLanguage += OnEventCloseInstance;
			MqttEvent.GetInstance().OnDoLogout += OnEventCloseInstance;
			MqttEvent.GetInstance().OnChatroomFunctionControl += OnChatroomFunctionControl;
			MqttEvent.GetInstance().OnUserPhotoChanged += OnUserPhotoChanged;
			MqttEvent.GetInstance().OnGroupTitleChanged += OnGroupTitleChanged;
			MqttEvent.GetInstance().OnGroupChange += OnGroupChange;
			MqttEvent.GetInstance().OnContactChange += OnContactChange;
			MqttEvent.GetInstance().OnCreateNewItem += OnCreateNewItem;
		}

		private void UnRegisterMqttEvent()
		{
			WeakReferenceMessenger.Default.UnregisterAll(this);

			MqttEvent.GetInstance().OnChangeGroupPos -= OnChangeGroupPos;
			MqttEvent.GetInstance().OnLeaveGroup -= OnLeaveGroup;
			MqttEvent.GetInstance().OnChangeLanguage -= OnEventCloseInstance;
			MqttEvent.GetInstance().OnDoLogout -= OnEventCloseInstance;
			MqttEvent.GetInstance().OnChatroomFunctionControl -= OnChatroomFunctionControl;
			MqttEvent.GetInstance().OnUserPhotoChanged -= OnUserPhotoChanged;
			MqttEvent.GetInstance().OnGroupTitleChanged -= OnGroupTitleChanged;
			MqttEvent.GetInstance().OnGroupChange -= OnGroupChange;
			MqttEvent.GetInstance().OnContactChange -= OnContactChange;
			MqttEvent.GetInstance().OnCreateNewItem -= OnCreateNewItem;
			MqttEvent.GetInstance().OnLeaveGroup -= OnLeaveGroup;
		}

		/// <summary>
		/// Only server-side NewSubGroup events carrying a GroupInfo are handled. If this window
		/// shows a main group (MainGroup is null) that is the new group's main chatroom, the
		/// sub-group data is reloaded. If it shows a sub group of that same main chatroom, the new
		/// group is added on the dispatcher.
		/// </summary>
		private void OnCreateNewItem(MqttEvent.MqttEventFrom from, MqttEvent.MqttActionType action, object obj)
		{
			if (from == MqttEvent.MqttEventFrom.Server && action == MqttEvent.MqttActionType.NewSubGroup)
			{
				if (obj is GroupInfo && obj != null)
				{
					GroupInfo groupInfo = obj as GroupInfo;
					if (viewModel.MainGroup == null && viewModel.Group.ID == groupInfo.MainChatroomId)
					{
						LoadSubGroupData();
					}
					else if (viewModel.MainGroup != null && viewModel.MainGroup.ID == groupInfo.MainChatroomId)
					{
						DispatcherUtil.BeginInvoke(() => viewModel.AddNewSubGroup(groupInfo));
					}
				}
			}
		}

	}
}
