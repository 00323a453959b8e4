/*
 * Builds the member list for a chat room's member search, either the user and the one peer of a
 * one-to-one room or the members of a group. Loads are driven by SearchMemberAction messages whose
 * ChatroomId matches this instance. Each load builds a fresh Contact collection, assigns
 * thumbnails or queues missing ones for download, and swaps the collection in with one property
 * change. When downloaded thumbnails arrive through the MQTT OnThumbLoaded event, the matching
 * contacts have their thumbnails set again on the UI thread. Dispose must be called to drop the
 * event subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System.Text.Json.Nodes;
using LorraRex.Mqtt.Handler;

namespace LorraRex.ViewModel
{
    internal class SearchMemberControlViewModel : BindableBase, IDisposable, IRecipient<NewMvvmAction.SearchMemberAction>
    {
        #region 필드 및 생성자
        /// <summary>
        /// Backing field of CurrentContactItem.
        /// </summary>
        public Contact currentContactItem;
        private ObservableCollection<Contact> contactList = new ObservableCollection<Contact>();
        /// <summary>
        /// Group member JSON, parsed from GroupInfo.MemberList on the first group load and then
        /// reused by every later load, including filtered ones, until it is set back to null.
        /// </summary>
        public JsonArray MemberList = null;
        public bool UseAtSignAction = false;
        /// <summary>
        /// Only decides whether a filtered load also sets ChatroomId to the group's ID.
        /// </summary>
        public bool ContainMe = false;
        /// <summary>
        /// Gate for Receive: only messages whose ChatroomId equals this value are handled, so an
        /// owner must set it before sending a load message. A one-to-one load replaces it with the
        /// "smallerId,largerId" form.
        /// </summary>
        public string ChatroomId = "";
        public SearchMemberControlViewModel()
        {
            LanguageUtil.SetLanguage();

            RegisterMessenger();
        }

        /// <summary>
        /// MqttEvent is a singleton that keeps a strong reference to the handler, so this view
        /// model stays reachable until UnregisterMessenger runs. The messenger registration holds
        /// this instance only weakly.
        /// </summary>
        private void RegisterMessenger()
        {
            MqttEvent.GetInstance().OnThumbLoaded += AtSignMemberListViewModel_OnThumbLoaded;
            WeakReferenceMessenger.Default.Register<NewMvvmAction.SearchMemberAction>(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<NewMvvmAction.SearchMemberAction>(this);
            MqttEvent.GetInstance().OnThumbLoaded -= AtSignMemberListViewModel_OnThumbLoaded;
        }

        /// <summary>
        /// For each loaded path, the first contact whose ThumbPath equals it and whose ThumbBmp
        /// differs is refreshed through SetThumbBmp, and the search moves to the next path. The
        /// work runs on the UI dispatcher because ContactList is bound to the view, and ContactList
        /// is checked again there because it may have been replaced after queuing.
        /// </summary>
        private void AtSignMemberListViewModel_OnThumbLoaded(List<string> imagePathMap)
        {
            if (ContactList == null) return;
            DispatcherUtil.BeginInvoke(() =>
            {
                if (ContactList == null) return;
                foreach (string path in imagePathMap)
                {
                    for (int i = 0; i <= ContactList.Count; i++)
                    {
                        if (ContactList.Count > i && ContactList[i].ThumbPath != null && ContactList[i].ThumbPath.Equals(path) && !ContactList[i].ThumbBmp.Equals(path))
                        {
                            SetThumbBmp(ContactList[i]);
                            break;
                        }
                    }
                }
            });
        }

        public void Receive(NewMvvmAction.SearchMemberAction obj)
        {
            // Messages for other chat rooms are ignored, which lets several instances share the
            // default messenger.
            if (ChatroomId != obj.ChatroomId) return;

            GroupInfo groupinfo = null;
            switch (obj.Type)
            {
                case NewMvvmAction.SearchMemberActionType.LoadData:
                    {
                        ChatroomId = obj.ChatroomId;
                        // A ChatRoom param means a one-to-one room. Any other param is read as a
                        // GroupInfo.
                        if (obj.Param is ChatRoom)
                        {
                            LoadData(obj.Param as ChatRoom);
                        }
                        else
                        {
                            groupinfo = obj.Param as GroupInfo;
                            LoadData(groupinfo);
                        }
                    }
                    break;
                case NewMvvmAction.SearchMemberActionType.LoadWithFilter:
                    {
                        groupinfo = obj.Param as GroupInfo;
                        LoadDataWithFilter(groupinfo, obj.Text);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a two-entry list: the signed-in user, marked Self, followed by the room's contact
        /// if present. Thumbnails whose ThumbBmp is still empty after SetThumbBmp but that have a
        /// photo key are queued with LoadImageUtil, and OnThumbLoaded refreshes them later. Any
        /// exception is swallowed, so a failure before ContactList is assigned leaves the previous
        /// list showing.
        /// </summary>
        private void LoadData(ChatRoom chatRoom)
        {
            try
            {
                // Orders the two user IDs so the same room yields the same ID from either side.
                // For example, account 42 and contact 17 give "17,42".
                if (DataManager.GetInstance().GetAccountId() > chatRoom.Contact.UserId)
                {
                    ChatroomId = chatRoom.Contact.UserId + "," + DataManager.GetInstance().GetAccountId();
                }
                else
                {
                    ChatroomId = DataManager.GetInstance().GetAccountId() + "," + chatRoom.Contact.UserId;
                }
                List<string> imagePathMap = new List<string>();
                ObservableCollection<Contact> contacts = new ObservableCollection<Contact>();
                var displayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                if (displayName == "" || displayName == null)
                {
                    displayName = DataManager.GetInstance().GetAccount();
                }
                // The user's own entry is shown as the nickname, or the account name when no
                // nickname is set, followed by the localized "FriendMe" suffix.
                displayName = displayName + Application.Current.Resources["FriendMe"].ToString();

                long userId = DataManager.GetInstance().GetAccountId();
                string PhotoKey = DataManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                string accountName = DataManager.GetInstance().GetAccount();
                string customId = DataManager.GetInstance().GetSetting(SettingKeys.CustomId);
                Contact member = new Contact(0, accountName, customId, displayName, "", false, false, "", "", false, "", "", PhotoKey, 0, false, false, true, 0, 0, false, "", 0, userId);
                SetThumbBmp(member);
                if (member.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(member.PhotoKey))
                {
                    imagePathMap.Add(member.ThumbPath);
                }
                member.Self = true;
                contacts.Add(member);

                member = chatRoom.Contact;
                if (member != null)
                {
                    SetThumbBmp(member);
                    if (member.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(member.PhotoKey))
                    {
                        imagePathMap.Add(member.ThumbPath);
                    }
                    contacts.Add(member);
                }

                ContactList = contacts;
                if (imagePathMap.Count > 0)
                {
                    LoadImageUtil.GetInstance().Add(imagePathMap);
                }
                if (ContactList.Count == 0)
                {
                    WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.SearchNoneMember, Param = ChatroomId });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For each member JSON object, gets a Contact. Anonymous groups (GroupType 1) take it from
        /// DataManager. Otherwise the signed-in user is built from the JSON and marked Self, and
        /// other members come from the local contact store, falling back to a Contact built from
        /// the JSON. Members with no local thumbnail are queued for download, and an empty result
        /// notifies MainChatViewModel with SearchNoneMember.
        /// </summary>
        private void LoadData(GroupInfo groupInfo)
        {
            ChatroomId = groupInfo.ID.ToString();
            if (MemberList == null)
            {
                MemberList = CommonUtil.GetJArray(groupInfo.MemberList);
            }

            List<string> imagePathMap = new List<string>();
            ObservableCollection<Contact> contacts = new ObservableCollection<Contact>();
            for (int i = 0; i < MemberList.Count; i++)
            {
                JsonObject member = (JsonObject)MemberList[i];
                string account = member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                // The position and user ID are cast directly from the JSON nodes, so a missing
                // position or a non-numeric value throws.
                int position = (int)member[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
                // When the name key is absent, the account name is used as the display name.
                string name = member[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] == null ? account : CommonUtil.GetStringFromJson(member, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                string thumbS3 = member[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE] == null ? "" : member[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString();
                long userId = member[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] == null ? 0 : (long)member[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID];
                string displayName = CommonUtil.GetStringFromJson(member, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                Contact contact;
                if (groupInfo.GroupType == 1)
                {
                    contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, account);
                }
                else
                {
                    if (account.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        contact = new Contact(0, account, displayName, name, "", false, false, "", "", false, "", "", thumbS3, 0, false, false, true, 0, 0, false, "", 0, userId);
                        contact.Position = position;

                        if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(contact.ThumbPath))
                        {
                            contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                        }
                        else
                        {
                            SetThumbBmp(contact);
                            if (contact.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                            {
                                imagePathMap.Add(contact.ThumbPath);
                            }
                        }
                        contact.Self = true;
                    }
                    else
                    {
                        contact = DataManager.GetInstance().GetContact(account, false);
                        if (contact == null)
                        {
                            contact = new Contact(0, account, displayName, name, "", false, false, "", "", false, "", "", thumbS3, 0, false, false, true, 0, 0, false, "", 0, userId);
                        }
                    }
                }
                // A photo key with no local file makes ThumbBmp the remote address (photo domain,
                // user folder, key), so the image can show before any download. Otherwise
                // SetThumbBmp runs, and a thumbnail that is still empty but has a photo key is
                // queued for download.
                if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(contact.ThumbPath))
                {
                    contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                }
                else
                {
                    SetThumbBmp(contact);
                    if (contact.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                    {
                        imagePathMap.Add(contact.ThumbPath);
                    }
                }
                contacts.Add(contact);
            }
            ContactList = contacts;
            if (imagePathMap.Count > 0)
            {
                LoadImageUtil.GetInstance().Add(imagePathMap);
            }
            if (ContactList.Count == 0)
            {
                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.SearchNoneMember, Param = ChatroomId });
            }
        }

        /// <summary>
        /// Rebuilds ContactList with only the members whose display name contains filter, ignoring
        /// case. An empty filter matches every member, because IndexOf of an empty string returns
        /// 0. The signed-in user is always built from the group JSON rather than the contact store.
        /// Unlike LoadData, nothing is queued for download and no SearchNoneMember message is sent.
        /// </summary>
        private void LoadDataWithFilter(GroupInfo groupInfo, string filter)
        {
            if (ContainMe)
            {
                ChatroomId = groupInfo.ID.ToString();
            }
            if (MemberList == null)
            {
                MemberList = CommonUtil.GetJArray(groupInfo.MemberList);
            }
            ObservableCollection<Contact> contacts = new ObservableCollection<Contact>();
            string myAccount = DataManager.GetInstance().GetAccount();
            for (int i = 0; i < MemberList.Count; i++)
            {
                JsonObject member = (JsonObject)MemberList[i];
                string account = member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                Contact contact;
                if (groupInfo.GroupType == 1)
                {
                    contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, account);
                }
                else
                {
                    if (account == myAccount)
                    {
                        // Forcing null here makes the signed-in user fall through to the
                        // JSON-built contact below.
                        contact = null;
                    }
                    else
                    {
                        contact = DataManager.GetInstance().GetContact(account, false);
                    }
                    if (contact == null)
                    {
                        string name = member[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] == null ? account : CommonUtil.GetStringFromJson(member, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                        string thumbS3 = member[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE] == null ? "" : member[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString();
                        long userId = member[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] == null ? 0 : (long)member[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID];
                        string displayName = CommonUtil.GetStringFromJson(member, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                        contact = new Contact(0, account, displayName, name, "", false, false, "", "", false, "", "", thumbS3, 0, false, false, true, 0, 0, false, "", 0, userId);
                    }
                }
                if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(contact.ThumbPath))
                {
                    contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                }
                else
                {
                    SetThumbBmp(contact);
                }

                if (contact.GetDisplayName().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    contacts.Add(contact);
                }
            }
            ContactList = contacts;
            if (ContactList.Count == 0)
            {
                ContactList.Clear();
            }
        }

        /// <summary>
        /// Sets the default avatar first: the first character of DisplayName (empty when
        /// DisplayName is empty) and a background colour derived from the account name. ThumbBmp
        /// then takes ThumbPath when the path starts with "http" or "file" or names an existing
        /// file. A null or missing local path gives the bot icon resource for bot accounts and an
        /// empty string otherwise, and callers treat the empty string as "needs download".
        /// </summary>
        private void SetThumbBmp(Contact contact)
        {
            contact.DefaultThumbText = contact.DisplayName.Substring(0, Math.Min(contact.DisplayName.Length, 1));
            var abg = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
            contact.DefaultThumbColor = System.Windows.Media.Color.FromArgb(abg.A, abg.R, abg.G, abg.B);
            if (contact.ThumbPath == null || !(contact.ThumbPath.StartsWith("http") || contact.ThumbPath.StartsWith("file")) && !File.Exists(contact.ThumbPath))
            {
                if (contact != null && contact.IsBotAccount())
                {
                    contact.ThumbBmp = Application.Current.Resources["drawable_bot_white"].ToString();
                }
                else
                {
                    contact.ThumbBmp = "";
                }
            }
            else
            {
                contact.ThumbBmp = contact.ThumbPath;
            }
        }

        /// <summary>
        /// Removes both subscriptions. Without it, the MqttEvent singleton keeps this instance
        /// alive and keeps calling its handler.
        /// </summary>
        public void Dispose()
        {
            UnregisterMessenger();
        }
        #endregion

        #region 프로퍼티
        public ObservableCollection<Contact> ContactList
        {
            get { return contactList; }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    OnPropertyChanged("ContactList");
                }
            }
        }
        /// <summary>
        /// The setter raises no PropertyChanged, so bindings are not notified when this is changed
        /// from code.
        /// </summary>
        public Contact CurrentContactItem
        {
            get { return currentContactItem; }
            set
            {
                if (currentContactItem != value)
                {
                    currentContactItem = value;
                }
            }
        }
        #endregion
    }
}
