/*
 * This partial of the main menu view model detaches every MQTT event handler and messenger
 * registration, and handles a group of those events: new-version and country changes,
 * message-fetch completion, tag edits, deleted messages and chatrooms, and contact blocking. Tag
 * data comes from the database in two ways. RefreshTag rebuilds the tag member list, the filter
 * list and the descriptions of empty tags in local variables, then publishes them through one
 * dispatcher callback. ModiBroadcastTagList instead patches AllTagContactList and ChatList in
 * place for a single member that was added or removed.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;

namespace LorraRex.ViewModel
{
	public partial class MainMenuViewModel : BindableBase, IDisposable, IRecipient<NewMvvmAction.MainMenuAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>,
		IRecipient<MainMenuAddGroupViewModel.MainMenuAddGroupAction>, IRecipient<NewMvvmAction.CreateGroupWindowAction>
	{
		/// <summary>
		/// Removes each handler from the MqttEvent singleton, then drops the messenger
		/// registrations. A handler left subscribed keeps this instance referenced by the
		/// singleton's delegate list. The names here must match the ones that were subscribed,
		/// because removing a delegate that was never added changes nothing.
		/// </summary>
		private void UnregisterMessenger()
		{
			MqttEvent.GetInstance().OnDataSync -= MainMenuViewModel_OnDataSync;
			MqttEvent.GetInstance().OnNewMessage -= MainMenuViewModel_OnNewMessage;
			MqttEvent.GetInstance().OnMessageChange -= MainMenuViewModel_OnMessageChange;
			MqttEvent.GetInstance().OnNewGroupMessage -= MainMenuViewModel_OnOnNewGroupMessage;
			MqttEvent.GetInstance().OnGroupMessageChange -= MainMenuViewModel_OnGroupMessageChange;
			MqttEvent.GetInstance().OnGroupTitleChanged -= MainMenuViewModel_OnGroupTitleChanged;
			MqttEvent.GetInstance().OnContactChange -= MainMenuViewModel_OnContactChange;
			MqttEvent.GetInstance().OnUserAliveChanged -= MainMenuViewModel_OnUserAliveChanged;
			MqttEvent.GetInstance().OnUserPhotoChanged -= MainMenuViewModel_OnUserPhotoChanged;
			MqttEvent.GetInstance().OnRefreshLastMessage -= MainMenuViewModel_OnRefreshLastMessage;
			MqttEvent.GetInstance().OnRefreshGroupLastMessage -= MainMenuViewModel_OnRefreshGroupLastMessage;
			MqttEvent.GetInstance().OnMessageDelete -= MainMenuViewModel_OnMessageDelete;
			MqttEvent.GetInstance().OnGroupMessageDelete -= MainMenuViewModel_OnGroupMessageDelete;
			MqttEvent.GetInstance().OnDeletedChatroom -= MainMenuViewModel_OnDeletedChatroom;
			MqttEvent.GetInstance().OnTagChange -= MainMenuViewModel_OnTagChange;
			MqttEvent.GetInstance().OnThumbLoaded -= MainMenuViewModel_OnThumbLoaded;
			MqttEvent.GetInstance().OnKanbanReadTimeChanged -= MainMenuViewModel_OnKanbanReadTimeChanged;
			MqttEvent.GetInstance().OnContactBlockChange -= MainMenuViewModel_OnContactBlockChange;
			MqttEvent.GetInstance().OnChatroomChange -= MainMenuViewModel_OnChatroomChange;
			MqttEvent.GetInstance().OnInputTextChanged -= MainMenuViewModel_OnInputTextChanged;
			MqttEvent.GetInstance().OnChatRoomLoaded -= MainMenuViewModel_OnChatRoomLoaded;
			MqttEvent.GetInstance().OnSelfGroupMessageRead -= MainMenuViewModel_OnSelfGroupMessageRead;
			MqttEvent.GetInstance().OnSelfMessageRead -= MainMenuViewModel_OnSelfMessageRead;
			MqttEvent.GetInstance().OnCountryChanged -= MainMenuViewModel_OnCountryChanged;
			MqttEvent.GetInstance().OnGetMessageFinish -= MainMenuViewModel_OnGetMessageFinish;
			MqttEvent.GetInstance().OnNickNameChange -= MainMenuViewModel_OnNickNameChange;
			MqttEvent.GetInstance().OnRemarkChange -= MainMenuViewModel_OnRemarkChange;
			MqttEvent.GetInstance().OnLeaveGroup -= MainMenuViewModel_OnLeaveGroup;
			MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= MainMenuViewModel_OnCreateTagOrRefreshTag;
			MqttEvent.GetInstance().OnDeleteBroadcastTag -= MainMenuViewModel_OnDeleteBroadcastTag;
			MqttEvent.GetInstance().OnHasNewLastVer -= MainMenuViewModel_OnHasNewLastVer;
			MqttEvent.GetInstance().OnPortraitChange -= MainMenuViewModel_OnPortraitChange;
			MqttEvent.GetInstance().OnToastNotiAction -= MainMenuViewModel_OnToastNotiAction;
			MqttEvent.GetInstance().OnGroupChange -= MainMenuViewModel_OnGroupChange;

			// Drops every IRecipient registration this instance holds, for all message types at
			// once, so none of the five action messages reach it afterwards.
			WeakReferenceMessenger.Default.UnregisterAll(this);
		}

		/// <summary>
		/// Copies the flag straight from DataManager on the thread that raised the event, without
		/// going through DispatcherUtil.
		/// </summary>
		private void MainMenuViewModel_OnHasNewLastVer()
		{
			ShowNewLastVer = Data.DataManager.GetInstance().HasNewLastVer;
		}

		private void MainMenuViewModel_OnGetMessageFinish()
		{
			// The rebuild is handed to DispatcherUtil.BeginInvoke, so it runs later as a queued
			// callback and not inside the event raise.
			DispatcherUtil.BeginInvoke(() =>
			{
				RefreshData(true);		// 메세지를 수신한 후에 마지막 메세지로 다시 표시해줌
			});
		}
		private void MainMenuViewModel_OnCountryChanged()
		{
			// Recomputes the moment feature flag from the current account each time the country
			// changes.
			EnableMoment = ConstantUtil.EnableMoment(Data.DataManager.GetInstance().GetAccount());
		}

		/// <summary>
		/// A null tagData means "reload every tag from the database". Otherwise exactly one member,
		/// either a GroupInfo or a Contact in data, was added or removed from that tag.
		/// </summary>
		private void MainMenuViewModel_OnTagChange(MqttEvent.MqttEventFrom from, TagData tagData, object data, bool add)
		{
			if (tagData == null)
				RefreshTag();
			else
				ModiBroadcastTagList(tagData, data, add);
		}

		/// <summary>
		/// Rebuilds the tag members, the filter entries and the descriptions of empty tags from
		/// GetTagInfoAndMembers. It works only on local collections and assigns them in one
		/// dispatcher callback, so bound properties change together. Members whose group is missing
		/// or has Relation 0, and contacts that are null or blocked, are skipped. A tag whose
		/// members are all skipped therefore shows neither members nor a description.
		/// </summary>
		private void RefreshTag()
		{
			List<TagData> tempTagList = DB.DBManager.GetInstance().GetTagInfoAndMembers();
			ObservableCollection<TagContactData> tempAllTagContact = new ObservableCollection<TagContactData>();
			List<string> descript = new List<string>();
			// This counts tags, not visible members, and it is set right away rather than inside
			// the dispatcher callback.
			if (tempTagList.Count == 0) IsTagEmpty = true;
			else IsTagEmpty = false;
			for (int i = 0; i < tempTagList.Count; i++)
			{
				if (tempTagList[i].TagMembers.Count > 0)
				{
					for (int j = 0; j < tempTagList[i].TagMembers.Count; j++)
					{
						TagContactData s = tempTagList[i].TagMembers[j];
						// ContactType 2 marks a group; any other value takes the contact path.
						if (tempTagList[i].TagMembers[j].ContactType == 2)  // Group
						{
							GroupInfo groupInfo = Data.DataManager.GetInstance().GetGroupInfo(tempTagList[i].TagMembers[j].UserId);
							if (groupInfo == null || groupInfo.Relation == 0)
							{
								continue;
							}

							s.DisplayName = groupInfo.DisplayGroupTitle;
							// Encodes the owning tag as id, TagFilterDelim, name. For example, tag
							// 7 named "Work" gives "7", the delimiter, then "Work". This is the
							// same format used for the empty-tag descriptions.
							s.DisplayStatus = tempTagList[i].TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagList[i].TagName;
							s.IsGroup = "2";
							s.GroupType = groupInfo.GroupType;
							s.SeedText = groupInfo.ID.ToString();
							s.DisplayText = groupInfo.GroupName;
							// Default avatar text is the first two characters of the group name,
							// or the whole name if it is shorter. An empty name gives empty text.
							// Contacts use one character instead.
							s.DefaultThumbText = s.DisplayText.Substring(0, Math.Min(s.DisplayText.Length, 2));
							System.Drawing.Color color = ImageUtil.getAvatarBGColor(groupInfo.ID);
							// Converts the System.Drawing avatar color to a WPF color, keeping
							// alpha. Groups seed the color with their ID, and contacts seed it
							// with a number derived from the account name.
							s.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
							s.ThumbPath = groupInfo.ThumbPath;
							s.SetThumbBmp();
						}
						else
						{
							Contact c = Data.DataManager.GetInstance().GetOrCreateContact(tempTagList[i].TagMembers[j].UserName, tempTagList[i].TagMembers[j].UserName, tempTagList[i].TagMembers[j].UserId);

							if (c == null || c.Block)
							{
								continue;
							}
							// Uses EditDisplayName when it is non-empty and falls back to
							// DisplayName otherwise.
							s.DisplayName = (c.EditDisplayName == string.Empty || c.EditDisplayName == "") ? c.DisplayName : c.EditDisplayName;
							s.DisplayStatus = tempTagList[i].TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagList[i].TagName;
							s.IsGroup = "1";
							s.SeedText = c.AccountName;
							s.DisplayText = c.DisplayName;
							s.ThumbPath = c.ThumbPath;
							s.DefaultThumbText = s.DisplayText.Substring(0, Math.Min(s.DisplayText.Length, 1));
							System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(c.AccountName));
							s.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
							// A non-empty remark replaces the status message and turns on
							// ShowRemark.
							s.ShowRemark = c.Remark.Length > 0;
							s.StatusMessage = s.ShowRemark ? c.Remark : c.StatusMessage;
							s.SetThumbBmp();
						}
						tempAllTagContact.Add(s);
					}
				}
				else
				{
					descript.Add(tempTagList[i].TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagList[i].TagName);
				}
			}
			// 기본 값 세팅 
			ObservableCollection<FilterTypeData> filterTypeList = new ObservableCollection<FilterTypeData>();
			// Built-in filters come first: a default entry, then ids -1 to -4 with localized names
			// from application resources. Each tag follows with its own TagId. An entry is marked
			// selected when its id equals the current FilterTagNum.
			filterTypeList.Add(new FilterTypeData());
			filterTypeList.Add(new FilterTypeData(-1, Application.Current.Resources["ID_TAG_NAME_GROUP"].ToString(), FilterTagNum == -1));
			filterTypeList.Add(new FilterTypeData(-2, Application.Current.Resources["ID_STR_TAB_OFFICIAL_ACCOUNT"].ToString(), FilterTagNum == -2));
			filterTypeList.Add(new FilterTypeData(-3, Application.Current.Resources["EXCHANGE_WORD"].ToString(), FilterTagNum == -3));
			filterTypeList.Add(new FilterTypeData(-4, Application.Current.Resources["ID_KVS_BIZ_MESSAGE"].ToString(), FilterTagNum == -4));

			// Every tag gets a filter entry, including tags that have no members or whose members
			// were all skipped.
			foreach (TagData tagData in tempTagList)
			{
				filterTypeList.Add(new FilterTypeData(tagData.TagId, tagData.TagName, FilterTagNum == tagData.TagId));
			}

			// All four results are published together on the dispatcher, after the database read
			// and the member processing are finished.
			DispatcherUtil.BeginInvoke(() =>
			{
				TagList = tempTagList;
				FilterTypeList = filterTypeList;
				AllTagContactList = tempAllTagContact;
				SetTagDescriptions(descript);
			});
		}

		/// <summary>
		/// Applies one add or remove to the in-memory lists without reloading every tag. The
		/// runtime type of data picks the group or contact branch, and any other type does nothing.
		/// Any exception is caught and discarded, so steps that already ran stay applied.
		/// </summary>
		private void ModiBroadcastTagList(TagData tagData, object data, bool add)
		{
			try
			{
				if (data is GroupInfo)
				{
					GroupInfo groupInfo = data as GroupInfo;
					if (add == true)
					{
						if (groupInfo == null || groupInfo.Relation == 0)
						{
							return;
						}
						// Fills the group member the same way RefreshTag does, plus the disband
						// timestamp and relation.
						TagContactData s = new TagContactData(tagData.TagId, groupInfo.GroupName, groupInfo.ID, 2, 1,
							groupInfo.IsOfficial, true);

						s.DisplayName = groupInfo.DisplayGroupTitle;
						s.DisplayStatus = tagData.TagId.ToString() + ConstantUtil.TagFilterDelim + tagData.TagName;
						s.IsGroup = "2";
						s.GroupType = groupInfo.GroupType;
						s.SeedText = groupInfo.ID.ToString();
						s.DisplayText = groupInfo.GroupName;
						s.DefaultThumbText = s.DisplayText.Substring(0, Math.Min(s.DisplayText.Length, 2));
						System.Drawing.Color color = ImageUtil.getAvatarBGColor(groupInfo.ID);
						s.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
						s.ThumbPath = groupInfo.ThumbPath;
						s.SetThumbBmp();
						s.DisbandTimestamp = groupInfo.DisbandTimestamp;
						// This is always true here, because a Relation of 0 has already returned.
						s.Relation = groupInfo.Relation == 0 ? false : true;

						AllTagContactList.Add(s);
						// After the list changes, the empty-tag descriptions are rebuilt from
						// GetTagWithNoMember in the same id-delimiter-name format.
						List<TagData> tempTagList = DB.DBManager.GetInstance().GetTagWithNoMember();
						List<string> descript = new List<string>();
						foreach (var tempTagData in tempTagList)
						{
							descript.Add(tempTagData.TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagData.TagName);
						}
						SetTagDescriptions(descript);

						// The visible chat list shows this tag's rooms only when this tag is the
						// active filter, the filter list is hidden and "all" is not selected. In
						// that case the group room (type 1) is appended and the list is no longer
						// empty.
						if (FilterTagNum == tagData.TagId && !ShowFilterList && !FilterAll)
						{
							CompoundChatRoom compoundChatRoom = new CompoundChatRoom(1, null, groupInfo);
							ChatList.Add(compoundChatRoom);
							IsChatEmpty = false;
						}
					}
					else
					{
						// Removing inside foreach works only because break leaves the loop right
						// away, before the enumerator moves on. Only the first entry matching type
						// 2, the tag id and the group ID is removed.
						foreach (var tempTagContact in AllTagContactList)
						{
							if (tempTagContact.ContactType == 2 &&
								tempTagContact.TagId == tagData.TagId && tempTagContact.UserId == groupInfo.ID)
							{
								AllTagContactList.Remove(tempTagContact);

								List<TagData> tempTagList = DB.DBManager.GetInstance().GetTagWithNoMember();
								List<string> descript = new List<string>();
								foreach (var tempTagData in tempTagList)
								{
									descript.Add(tempTagData.TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagData.TagName);
								}
								SetTagDescriptions(descript);

								break;
							}
						}

						if (FilterTagNum == tagData.TagId && !ShowFilterList && !FilterAll)
						{
							// Finds the first group room with this group's ID, removes it and
							// recomputes IsChatEmpty. The same break rule applies.
							foreach (CompoundChatRoom tempCompoundChatRoom in ChatList)
							{
								if (tempCompoundChatRoom.IsGroup == ConstantUtil.COMPOUND_CHAT_ROOM_TYPE_GROUP && tempCompoundChatRoom.GroupInfo != null)
								{
									if (tempCompoundChatRoom.GroupInfo.ID == groupInfo.ID)
									{
										ChatList.Remove(tempCompoundChatRoom);

										IsChatEmpty = ChatList.Count == 0;
										break;
									}
								}
							}
						}
					}

				}
				else if (data is Contact)
				{
					Contact contact = data as Contact;
					if (add == true)
					{
						// Blocked contacts are never added, so Relation below, which copies Block,
						// is always false here.
						if (contact.Block)
							return;
						TagContactData s = new TagContactData(tagData.TagId, contact.AccountName, contact.UserId, 1,
							1, contact.Official, true);

						s.DisplayName = (contact.EditDisplayName == string.Empty || contact.EditDisplayName == "") ? contact.DisplayName : contact.EditDisplayName;
						s.DisplayStatus = tagData.TagId.ToString() + ConstantUtil.TagFilterDelim + tagData.TagName;
						s.IsGroup = "1";
						s.SeedText = contact.AccountName;
						s.DisplayText = contact.DisplayName;
						s.ThumbPath = contact.ThumbPath;
						s.DefaultThumbText = s.DisplayText.Substring(0, Math.Min(s.DisplayText.Length, 1));
						System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
						s.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
						s.ShowRemark = contact.Remark.Length > 0;
						s.StatusMessage = s.ShowRemark ? contact.Remark : contact.StatusMessage;
						s.SetThumbBmp();
						s.Relation = contact.Block;

						AllTagContactList.Add(s);
						List<TagData> tempTagList = DB.DBManager.GetInstance().GetTagWithNoMember();
						List<string> descript = new List<string>();
						foreach (var tempTagData in tempTagList)
						{
							descript.Add(tempTagData.TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagData.TagName);
						}
						SetTagDescriptions(descript);

						if (FilterTagNum == tagData.TagId && !ShowFilterList && !FilterAll)
						{
							// A one-to-one room (type 0) is added, taken from GetOrCreateChatRoom
							// for the contact's account.
							CompoundChatRoom compoundChatRoom = new CompoundChatRoom(0,
								Data.DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName), null);
							ChatList.Add(compoundChatRoom);
							IsChatEmpty = false;
						}
					}
					else
					{
						foreach (var tempTagContact in AllTagContactList)
						{
							// Contact members are matched on ContactType 1, the tag id and UserId.
							// Only the first match is removed.
							if (tempTagContact.ContactType == 1 &&
								tempTagContact.TagId == tagData.TagId && tempTagContact.UserId == contact.UserId)
							{
								AllTagContactList.Remove(tempTagContact);

								List<TagData> tempTagList = DB.DBManager.GetInstance().GetTagWithNoMember();
								List<string> descript = new List<string>();
								foreach (var tempTagData in tempTagList)
								{
									descript.Add(tempTagData.TagId.ToString() + ConstantUtil.TagFilterDelim + tempTagData.TagName);
								}
								SetTagDescriptions(descript);

								break;
							}
						}

						if (FilterTagNum == tagData.TagId && !ShowFilterList && !FilterAll)
						{
							foreach (CompoundChatRoom tempCompoundChatRoom in ChatList)
							{
								// Only non-group rooms that have both a ChatRoom and a Contact are
								// compared by UserId.
								if (tempCompoundChatRoom.IsGroup != ConstantUtil.COMPOUND_CHAT_ROOM_TYPE_GROUP && tempCompoundChatRoom.ChatRoom != null && tempCompoundChatRoom.ChatRoom.Contact != null)
								{
									if (tempCompoundChatRoom.ChatRoom.Contact.UserId == contact.UserId)
									{
										ChatList.Remove(tempCompoundChatRoom);

										IsChatEmpty = ChatList.Count == 0;
										break;
									}
								}
							}
						}
					}

				}
			}
			catch
			{

			}
		}



		/// <summary>
		/// The map of deleted rooms is not read; any deletion triggers a full RefreshData(true).
		/// </summary>
		private void MainMenuViewModel_OnDeletedChatroom(Dictionary<string, long> deletedChatroomMap)
		{
			LorraRex.Util.LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "receive deleted chatroom message. refresh.");
			RefreshData(true);
		}

		/// <summary>
		/// Refreshes the unread count of the first room with this group ID in ChatList, then
		/// separately in AllChatList. After both, it recomputes the total unread count. The message
		/// id is not used.
		/// </summary>
		private void MainMenuViewModel_OnGroupMessageDelete(long groupId, long msgID)
		{
			DispatcherUtil.BeginInvoke(() =>
			{
				foreach (CompoundChatRoom tempChatRoom in ChatList)
				{
					if (tempChatRoom.GroupInfo != null)
					{
						if (tempChatRoom.GroupInfo.ID == groupId)
						{
							tempChatRoom.RefreshUnreadCount();
							break;
						}
					}
				}
				foreach (CompoundChatRoom tempChatRoom in AllChatList)
				{
					if (tempChatRoom.GroupInfo != null)
					{
						if (tempChatRoom.GroupInfo.ID == groupId)
						{
							tempChatRoom.RefreshUnreadCount();
							break;
						}
					}
				}
				HandleTotalUnread(GetTotalUnreadCount());
			});
		}

		/// <summary>
		/// Same as the group version, but rooms are matched by ChatRoom.AccountName against the
		/// sender's account.
		/// </summary>
		private void MainMenuViewModel_OnMessageDelete(string account, long msgID)
		{
			DispatcherUtil.BeginInvoke(() =>
			{
				foreach (CompoundChatRoom tempChatRoom in ChatList)
				{
					if (tempChatRoom.ChatRoom != null)
					{
						if (tempChatRoom.ChatRoom.AccountName == account)
						{
							tempChatRoom.RefreshUnreadCount();
							break;
						}
					}
				}
				foreach (CompoundChatRoom tempChatRoom in AllChatList)
				{
					if (tempChatRoom.ChatRoom != null)
					{
						if (tempChatRoom.ChatRoom.AccountName == account)
						{
							tempChatRoom.RefreshUnreadCount();
							break;
						}
					}
				}
				HandleTotalUnread(GetTotalUnreadCount());
			});
		}

		/// <summary>
		/// Runs on a thread-pool thread. It rebuilds the matching one-to-one room with the current
		/// highlightChatRoomID and queues the list replacement onto the dispatcher. Then it
		/// rebuilds contacts and tags, and RefreshTag does its own dispatching. Exceptions are
		/// discarded.
		/// </summary>
		private void MainMenuViewModel_OnContactBlockChange(string accountName)
		{
			ThreadPool.QueueUserWorkItem(o =>
			{
				try
				{
					// The Count > i check makes the last pass, where i equals Count, do nothing.
					for (int i = 0; i <= ChatList.Count; i++)
					{
						if (ChatList.Count > i && ChatList[i].ChatRoom != null)
						{
							if (ChatList[i].ChatRoom.AccountName.Equals(accountName))
							{
								CompoundChatRoom chatRoom = new CompoundChatRoom(0, Data.DataManager.GetInstance().GetOrCreateChatRoom(
									accountName), null, highlightChatRoomID);
								DispatcherUtil.BeginInvoke(() =>
								{
									ChatList[i] = chatRoom;
								});
								break;
							}
						}
					}
					LorraRex.Util.LogUtil.GetInstance().Debug(typeof(MainMenuViewModel), "refresh contact list");
					RefreshContactList();
					RefreshTag();
				}
				catch (Exception)
				{
				}
			});
		}
	}
}
