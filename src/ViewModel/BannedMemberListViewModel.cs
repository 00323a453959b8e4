/*
 * Builds a bindable list of the group members who are currently banned, taken from the group's
 * JSON member list, and lets the view filter it by search text and drop members once they are
 * unbanned. The constructor subscribes to thumbnail-loaded events before LoadGroup runs, so images
 * downloaded later for members queued in LoadGroup can replace their placeholder avatars. Dispose
 * must be called to remove that subscription. For each member outside anonymous groups, LoadGroup
 * reconciles the entry with the stored contact and writes changed fields back to the database. It
 * then installs the collection and its search filter. Unban passes the selection to GroupInfo,
 * then on the dispatcher swaps in a copy of the list without those contacts.
 */
using LorraRex.DB.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Mqtt.Event;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using System.Windows.Data;
using System.Text.Json.Nodes;

namespace LorraRex.ViewModel
{
    class BannedMemberListViewModel : BindableBase, IDisposable
    {
        private ObservableCollection<Contact> contactList;
        private string searchText = "";
        private List<string> banList = new List<string>();
        private bool enabledUnban = false;

        public GroupInfo GroupInfo;

        /// <summary>
        /// Set from the position field of the member whose account equals MyUserName, and copied
        /// onto that member's Contact.
        /// </summary>
        public int SelfPosition = 0;
        public int AdminCount = 0;

        /// <summary>
        /// LoadGroup compares this with each banned member's account to choose the entry that goes
        /// first in the list.
        /// </summary>
        public string MyUserName = "";

        public BannedMemberListViewModel(GroupInfo groupInfo)
        {
            LanguageUtil.SetLanguage();
            RegisterMessenger();

            GroupInfo = groupInfo;
            LoadGroup(groupInfo);
        }

        private void RegisterMessenger()
        {
            MqttEvent.GetInstance().OnThumbLoaded += RemoveMemberListViewModel_OnThumbLoaded;
        }

        private void UnregisterMessenger()
        {
            MqttEvent.GetInstance().OnThumbLoaded -= RemoveMemberListViewModel_OnThumbLoaded;
        }

        /// <summary>
        /// Runs on the thread that raises the event, so the work is handed to the dispatcher.
        /// ContactList is checked again there because it may be replaced or cleared before the
        /// queued action runs. For each downloaded path, the first contact whose ThumbPath matches
        /// and whose ThumbBmp differs is passed back through SetThumbBmp, which now finds the file
        /// on disk.
        /// </summary>
        private void RemoveMemberListViewModel_OnThumbLoaded(List<string> imagePathMap)
        {
            if (ContactList == null)
            {
                return;
            }

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (ContactList == null)
                {
                    return;
                }

                foreach (string data in imagePathMap)
                {
                    // The loop runs one step past the end, and the Count > i test in the condition
                    // keeps that last step from indexing out of range.
                    for (int i = 0; i <= ContactList.Count; i++)
                    {
                        if ((ContactList.Count > i) && (ContactList[i].ThumbPath != null) && ContactList[i].ThumbPath.Equals(data) && !(ContactList[i].ThumbBmp.Equals(data)))
                        {
                            SetThumbBmp(ContactList[i]);
                            break;
                        }
                    }
                }
            }), 0);
        }

        /// <summary>
        /// Builds a fresh collection and only assigns it at the end, so bindings see one
        /// replacement rather than many single additions. Members whose ban expiry time is missing
        /// or not positive are skipped, so the list holds only banned members.
        /// </summary>
        public void LoadGroup(GroupInfo groupInfo)
        {
            string myUserName = CommonUtil.GetMyUserName(groupInfo, true);

            JsonArray jsonArray = CommonUtil.GetJArray(groupInfo.MemberList);
            ObservableCollection<Contact> visibleMemberList = new ObservableCollection<Contact>();

            List<string> syncList = new List<string>();
            for (int i = 0; i < jsonArray.Count; i++)
            {
                JsonObject jo = jsonArray[i] as JsonObject;
                string userName = jo[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                int status = (int)jo[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
                // Falls back to the account name when the name key is absent, so a member without
                // a name shows the account instead.
                string displayName = jo[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] == null ? userName : CommonUtil.GetStringFromJson(jo, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                string photoKey = jo[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE] == null ? "" : jo[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString();
                // A missing user id becomes 0.
                long userId = jo[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] == null ? 0 : (long)jo[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID];
                string customId = CommonUtil.GetStringFromJson(jo, GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT, "");
                long banTime = CommonUtil.GetLongFromJson(jo, GroupInfo.JSON_KEY_MEMBER_LIST_BAN_EXPIRED_TIME, 0);

                if (banTime <= 0)
                {
                    continue;
                }

                if (userName.Equals(MyUserName))
                {
                    SelfPosition = status;
                    Contact c;
                    if (groupInfo.GroupType == (int)ConstantUtil.GroupType.ANONYMOUS)
                    {
                        // In anonymous groups, the display name and photo key for this member come
                        // from the group's own profile in groupInfo.Me, not from the member list
                        // entry. The photo key is replaced only when that profile has a non-empty
                        // one.
                        JsonObject me = JsonNode.Parse(groupInfo.Me) as JsonObject;
                        displayName = CommonUtil.GetStringFromJson(me, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                        if (me[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE] != null && me[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString() != string.Empty
                            && me[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString() != "")
                        {
                            photoKey = me[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString();
                        }
                    }

                    c = new Contact(0, userName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, userId, 0, false, "", 0, -1, 0, 0, 0, 0);
                    c.Position = SelfPosition;

                    // With a photo key but no local thumbnail file, the avatar is the remote
                    // address built from the photo domain, the user folder and the key. Otherwise
                    // SetThumbBmp picks the local file or a placeholder.
                    if (!(ProfileHandler.IsEmptyPhotoKey(c.PhotoKey) || File.Exists(c.ThumbPath)))
                    {
                        c.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + c.PhotoKey;
                    }
                    else
                    {
                        SetThumbBmp(c);

                        // The thumbnail path is queued for download only when the fallback left no
                        // image even though a photo key exists. The OnThumbLoaded handler updates
                        // the avatar once the download finishes.
                        if (((c.ThumbBmp).Length == 0) && !(ProfileHandler.IsEmptyPhotoKey(c.PhotoKey)))
                        {
                            syncList.Add(c.ThumbPath);
                        }
                    }

                    c.IsSelected = false;

                    // Inserting at index 0 keeps this member at the top, ahead of the others,
                    // which are appended in JSON order.
                    visibleMemberList.Insert(0, c);
                }
                else
                {
                    Contact c;

                    if (groupInfo.GroupType == (int)ConstantUtil.GroupType.ANONYMOUS)
                    {
                        c = new Contact(0, userName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, userId, 0, false, "", 0, -1, 0, 0, 0, 0);
                    }
                    else
                    {
                        // Groups that are not anonymous reuse the stored contact when one exists,
                        // so its other fields carry over. A fresh Contact is built only when none
                        // is stored.
                        c = DataManager.GetInstance().GetContact(userName, false);

                        if (c == null)
                        {
                            c = new Contact(0, userName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, userId, 0, false, "", 0, -1, 0, 0, 0, 0);
                        }
                        else
                        {
                            // Each field is written to the database only when it differs. An empty
                            // display name from the server never overwrites the stored one, while
                            // the custom id, photo key and user id are copied even when empty or
                            // 0.
                            if (displayName.Length > 0 && c.DisplayName != displayName)
                            {
                                c.DisplayName = displayName;
                                DBManager.GetInstance().UpdateDisplayName(c, displayName);
                            }
                            if (c.CustomId != customId)
                            {
                                c.CustomId = customId;
                                DBManager.GetInstance().UpdateCustomId(c, customId);
                            }
                            if (c.PhotoKey != photoKey)
                            {
                                c.PhotoKey = photoKey;
                                DBManager.GetInstance().UpdatePhotoKey(c, photoKey);
                            }
                            if (c.UserId != userId)
                            {
                                c.UserId = userId;
                                DBManager.GetInstance().UpdateUserId(c.AccountName, userId);
                            }
                        }
                    }

                    if (!(ProfileHandler.IsEmptyPhotoKey(c.PhotoKey) || File.Exists(c.ThumbPath)))
                    {
                        c.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + c.PhotoKey;
                    }
                    else
                    {
                        SetThumbBmp(c);

                        if (((c.ThumbBmp).Length == 0) && !(ProfileHandler.IsEmptyPhotoKey(c.PhotoKey)))
                        {
                            syncList.Add(c.ThumbPath);
                        }
                    }

                    c.Position = status;
                    c.IsSelected = false;
                    visibleMemberList.Add(c);
                }
            }

            // The filter is attached after the assignment because it belongs to the default view
            // of this particular collection instance.
            ContactList = visibleMemberList;
            SetContactDescriptions();

            if (syncList.Count > 0)
            {
                // All missing thumbnails are sent in one batch. Their completion comes back
                // through OnThumbLoaded.
                LoadImageUtil.GetInstance().Add(syncList);
            }
        }

        /// <summary>
        /// Always fills in the placeholder initial and colour, then picks the image. The initial is
        /// the first character of the display name, or "" when the name is empty. The colour is
        /// derived from the account name, so one account always gets the same colour.
        /// </summary>
        private void SetThumbBmp(Contact contact)
        {
            contact.DefaultThumbText = contact.DisplayName.Substring(0, Math.Min(contact.DisplayName.Length, 1));
            System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
            contact.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

            // A thumb path is kept when it starts with "http:" or "pack" or names an existing
            // file. For example, a pack resource path is used as is, while a local path whose file
            // is missing falls to the placeholder.
            bool isDefaultProfileImage = ((contact.ThumbPath == null) || (!contact.ThumbPath.StartsWith("http:") && !contact.ThumbPath.StartsWith("pack") && !File.Exists(contact.ThumbPath)));

            if (isDefaultProfileImage)
            {
                if ((contact != null) && (contact.IsBotAccount()))
                {
                    // Bot accounts get the application's default bot image resource; everyone else
                    // gets "", which leaves the placeholder initial and colour to show.
                    contact.ThumbBmp = Application.Current.Resources[ServerConstant.DEFAULT_BOT_IMAGE].ToString();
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
        /// Binds the filter to the view of whatever collection ContactList holds at the time of the
        /// call.
        /// </summary>
        private void SetContactDescriptions()
        {
            var view = (CollectionView)CollectionViewSource.GetDefaultView(ContactList);
            view.Filter = SearchFilter;
        }

        private void SearchTextChange()
        {
            CollectionViewSource.GetDefaultView(this.contactList).Refresh();
        }


        /// <summary>
        /// A case-insensitive substring match on either DisplayName or EditDisplayName. For
        /// example, "an" matches "Daniel". Empty search text shows every item, and items that are
        /// not Contacts are hidden.
        /// </summary>
        private bool SearchFilter(object item)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return true;
            }

            if (item is Contact)
            {
                return (item as Contact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 || (item as Contact).EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return false;
        }

        public void SearchTextChanged(string searchText, int permission)
        {
            SearchText = searchText;

        }

        public void Dispose()
        {
            UnregisterMessenger();
        }
        /// <summary>
        /// The view is refreshed only when the text actually changes, so the filter reruns once per
        /// edit.
        /// </summary>
        public string SearchText
        {
            get { return this.searchText; }
            set
            {
                if (this.searchText != value)
                {
                    this.searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    this.SearchTextChange();
                }
            }
        }

        public ObservableCollection<Contact> ContactList
        {
            get { return this.contactList; }
            set
            {
                if (this.contactList != value)
                {
                    this.contactList = value;
                    OnPropertyChanged(nameof(ContactList));
                }
            }
        }

        public bool EnabledUnban
        {
            get { return this.enabledUnban; }
            set
            {
                if (this.enabledUnban != value)
                {
                    this.enabledUnban = value;
                    OnPropertyChanged(nameof(EnabledUnban));
                }
            }
        }

        /// <summary>
        /// The caller's list is copied first, so the dispatcher action removes exactly the contacts
        /// passed in even if the caller changes its list afterwards. GroupInfo.SetIsBanned runs
        /// synchronously with false before the UI update is queued. Any exception thrown before the
        /// queueing returns is caught and ignored, leaving the displayed list unchanged.
        /// </summary>
        public void Unban(List<Contact> contactList)
        {
            try
            {
                if (contactList == null)
                {
                    return;
                }

                List<Contact> cloneList = new List<Contact>(contactList);

                GroupInfo.SetIsBanned(null, false, contactList);

                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // Removing items from a new collection and assigning it raises one ContactList
                    // change for the binding, instead of one change per removed item.
                    var newList = new ObservableCollection<Contact>(this.ContactList);
                    foreach (var item in cloneList)
                    {
                        item.IsSelected = false;
                        newList.Remove(item);
                    }
                    this.ContactList = newList;

                    // Turns the unban action off until the view enables it again.
                    EnabledUnban = false;

                }), 0);
            }
            catch (Exception)
            {
            }
        }
    }
}
