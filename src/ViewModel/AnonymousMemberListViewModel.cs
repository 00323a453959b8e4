/*
 * Builds and maintains the member list for one group in a WPF list, filtered by search text and
 * sorted by admin flag, position and edited display name. LoadGroup turns the group's member JSON
 * into Contact objects, copies changed fields back to stored contacts, and hands missing
 * thumbnails to LoadImageUtil in one batch. AddContacts appends further contacts later. The
 * OnThumbLoaded handler refreshes avatar sources on contacts whose thumbnail file has arrived.
 * LoadGroup, AddContacts and SearchTextChanged each compare a permission argument with
 * VMPermission and act only on a match, and Dispose must be called to detach the event handler
 * that the constructor attaches.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Mqtt.Handler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Data;
using System.Windows;
using static LorraRex.Mqtt.Event.MqttEvent;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using LorraRex.Data;
using LorraRex.Messages;
using CefSharp;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using LorraRex.Util;
using System.Windows.Threading;
using LorraRex.Api.Account;
namespace LorraRex.ViewModel
{
    class AnonymousMemberListViewModel : BindableBase, IDisposable
    {
        private ObservableCollection<Contact> contactList;
        public GroupInfo GroupInfo;
        private String searchText = "";
        /// <summary>
        /// Set to the role value of the own account during LoadGroup; it is not reset, so it keeps
        /// the previous load's value when the own account is absent or filtered out.
        /// </summary>
        public int SelfPosition = 0;
        /// <summary>
        /// Counts JSON entries whose role is 9 or more, across every entry, including entries that
        /// the permission filter leaves out of the list.
        /// </summary>
        public int AdminCount = 0;
        public String MyUserName = "";

        /// <summary>
        /// The collection view applies these three keys in order, looking each property up by name
        /// at runtime: admin flag first, then higher Position, then alphabetical EditDisplayName.
        /// </summary>
        private SortDescription SortDescription1 = new SortDescription("isAdmin", ListSortDirection.Descending);
        private SortDescription SortDescription2 = new SortDescription("Position", ListSortDirection.Descending);
        private SortDescription SortDescription3 = new SortDescription("EditDisplayName", ListSortDirection.Ascending);
        /// <summary>
        /// Each instance subscribes to the MqttEvent singleton here, and that event holds a
        /// reference to this instance until Dispose unsubscribes it.
        /// </summary>
        public AnonymousMemberListViewModel() 
        {
            LanguageUtil.SetLanguage();
            RegisterMessenger();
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
        /// Receives the paths of thumbnails that have just loaded. The outer null check avoids
        /// queuing work when there is no list, and the inner check repeats it because ContactList
        /// can change before the dispatcher runs the action. For each path, only the first contact
        /// whose ThumbPath matches and whose ThumbBmp does not already equal it is refreshed, and
        /// then the loop stops.
        /// </summary>
        private void RemoveMemberListViewModel_OnThumbLoaded(List<String> imagePathMap)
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
                foreach (String item in imagePathMap)
                {
                    for (int i = 0; i <= ContactList.Count; i++)
                    {
                        if (ContactList.Count > i && ContactList[i].ThumbPath != null && ContactList[i].ThumbPath.Equals(item) && !ContactList[i].ThumbBmp.Equals(item))
                        {
                            SetThumbBmp(ContactList[i]);
                            break;
                        }
                    }
                }
            }));
        }
        /// <summary>
        /// Copies every entry except those with the same AccountName into a new collection, so
        /// duplicates are dropped as well. The new collection replaces the old one on the
        /// dispatcher, and the ContactList setter then reapplies the sort.
        /// </summary>
        private void HandleKickContact(LorraRex.DB.Data.Contact contact)
        {
            ObservableCollection<LorraRex.DB.Data.Contact> newContactList = new ObservableCollection<LorraRex.DB.Data.Contact>();
            foreach (LorraRex.DB.Data.Contact item in ContactList)
            {
                if (item.AccountName == contact.AccountName)
                {
                    continue;
                }
                newContactList.Add(item); 
            }
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                ContactList = newContactList;
            }));    
            
        }
        /// <summary>
        /// Identifies which list this instance serves. LoadGroup treats the values 10, 0 and -1
        /// specially, and entry points with a different permission return without doing anything.
        /// </summary>
        public int VMPermission { get; set; }
        public void LoadGroup(GroupInfo groupInfo, int permission)
        {
            if(VMPermission != permission)
            {
                return;
            }
            GroupInfo = groupInfo;
            MyUserName = CommonUtil.GetMyUserName(groupInfo, true);
            // Each array element is treated as a member object carrying account, position, name,
            // profile photo key and user id.
            JsonArray jArray = CommonUtil.GetJArray(groupInfo.MemberList);
            ObservableCollection<LorraRex.DB.Data.Contact> list = new ObservableCollection<LorraRex.DB.Data.Contact>();
            List<string> thumbPathList = new List<string>();
            AdminCount = 0;
            Boolean existMe = false;
            for (int i = 0; i < jArray.Count; i++)
            {
                JsonObject item = jArray[i] as JsonObject;
                String accountName = item[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                int role_l = (int)item[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
                // When the name key is absent, the account name is used as the display name; when
                // it is present, its string value is used, with "" as the default.
                String displayName = item[GroupInfo.JSON_KEY_MEMBER_LIST_NAME] == null ? accountName : CommonUtil.GetStringFromJson(item, GroupInfo.JSON_KEY_MEMBER_LIST_NAME, "");
                String photoKey = item[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE] == null ? "" : item[GroupInfo.JSON_KEY_MEMBER_LIST_PROFILE].ToString();
                long userId = item[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID] == null ? 0 : ((long)item[GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID]);
                String customId = CommonUtil.GetStringFromJson(item, GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT, "");
                long visitedTime = CommonUtil.GetLongFromJson(item, "lastConnectTime", 0);
                // The admin count uses the raw role, before the permission filter below.
                if (role_l >= 9)
                {
                    AdminCount++;
                }
                // With VMPermission 10, only members whose role is above 0 are listed; 0 and -1
                // list everyone; any other value lists no one, though AdminCount is still updated.
                if ((VMPermission == 10 && role_l > 0) || VMPermission == 0 || VMPermission == -1)
                {
                    // The own account is inserted at index 0 and flagged Self, and continue skips
                    // the shared thumbnail and position code further down.
                    if (accountName.Equals(MyUserName))
                    {
                        SelfPosition = role_l;
                        
                        LorraRex.DB.Data.Contact myMemberInfo;
                        // Both branches build the same contact. For GroupType 1, the name always
                        // comes from the groupInfo.Me JSON, and its photoKey replaces the member's
                        // key only when it is non-empty.
                        if (groupInfo.GroupType == 1)
                        {
                            JsonObject me = JsonNode.Parse(groupInfo.Me) as JsonObject;
                            displayName = CommonUtil.GetStringFromJson(me, "DisplayName", "");
                            if (me["photoKey"] != null && me["photoKey"].ToString() != String.Empty && me["photoKey"].ToString() != "")
                            {
                                photoKey = me["photoKey"].ToString();
                            }
                            myMemberInfo = new DB.Data.Contact(0, accountName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false,false, true, 0, 0, false, "", 0,userId, 0, false, "", 0, -1, 0, 0, 0, 0);
                        }
                        else
                        {
                            myMemberInfo = new DB.Data.Contact(0, accountName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, userId, 0, false, "", 0, -1, 0, 0, 0, 0);
                        }
                        myMemberInfo.Position = SelfPosition;
                        // When there is a photo key but no local file, ThumbBmp points at the
                        // remote URL built from domain, user folder and key. Otherwise the local
                        // or default image is used, and the path is queued for download only if no
                        // image resolved while a key exists.
                        if (!ProfileHandler.IsEmptyPhotoKey(myMemberInfo.PhotoKey) &&
                            !File.Exists(myMemberInfo.ThumbPath))
                        {
                            myMemberInfo.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + myMemberInfo.PhotoKey;
                        }
                        else
                        {
                            SetThumbBmp(myMemberInfo);
                            if(myMemberInfo.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(myMemberInfo.PhotoKey))
                            {
                                thumbPathList.Add(myMemberInfo.ThumbPath);
                            }
                        }
                        myMemberInfo.Self = true;
                        list.Insert(0, myMemberInfo);
                        existMe = true;
                        continue;
                    }
                    else
                    {

                        Contact memberInfo;

                        // For GroupType 1, a fresh contact is built from the JSON alone. For other
                        // types, the stored contact is reused, and any change to its name, custom
                        // id, photo key or user id is written through DBManager.
                        if (groupInfo.GroupType == 1)
                        {
                            memberInfo = new Contact(0, accountName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0,userId, 0, false, "", 0, -1, 0, 0, 0, 0);

                        }
                        else
                            {
                            memberInfo = DataManager.GetInstance().GetContact(accountName);
                            if (memberInfo == null)
                            {
                                memberInfo = new Contact(0, accountName, customId, displayName, "", false, false, "", "", false, "", "", photoKey, 0, false, false, true, 0, 0, false, "", 0, userId, 0, false, "", 0, -1, 0, 0, 0, 0);
                            }
                            else
                            {
                                // An empty JSON name never overwrites a stored display name.
                                if (displayName.Length > 0)
                                {
                                    if (memberInfo.DisplayName != displayName)
                                    {
                                        memberInfo.DisplayName = displayName;
                                        DBManager.GetInstance().UpdateDisplayName(memberInfo, displayName);
                                        DB.Data.Contact contact = DataManager.GetInstance().GetContact(memberInfo.AccountName);
                                        if (contact != null)
                                        {
                                            contact.DisplayName = displayName;
                                        }
                                        // Fired after the name is written to the store, carrying
                                        // the contact fetched again from DataManager.
                                        MqttEvent.GetInstance().DispatchNickNameChange(MqttEvent.MqttEventFrom.None, contact);
                                    }
                                }
                                if (memberInfo.CustomId != customId)
                                {
                                    memberInfo.CustomId = customId;
                                    DBManager.GetInstance().UpdateCustomId(memberInfo, customId);
                                    DB.Data.Contact contact = DataManager.GetInstance().GetContact(memberInfo.AccountName);
                                    if (contact != null)
                                    {
                                        contact.CustomId = customId;
                                    }
                                }
                                if (memberInfo.PhotoKey != photoKey)
                                {
                                    memberInfo.PhotoKey = photoKey;
                                    DBManager.GetInstance().UpdatePhotoKey(memberInfo, photoKey);
                                    DB.Data.Contact contact = DataManager.GetInstance().GetContact(memberInfo.AccountName);
                                    if (contact != null)
                                    {
                                        contact.PhotoKey = photoKey;
                                        // Changing the photo key makes the stored thumb path out
                                        // of date, so it is recomputed here.
                                        contact.SetThumbPath();
                                    }
                                }
                                if(memberInfo.UserId != userId)
                                {
                                    memberInfo.UserId = userId;
                                    DBManager.GetInstance().UpdateUserId(memberInfo.AccountName, userId);
                                }
                            }
                        }

                        // This is the same remote-URL or local-file choice as for the own account,
                        // applied to every other member.
                        if (!ProfileHandler.IsEmptyPhotoKey(memberInfo.PhotoKey) && !File.Exists(memberInfo.ThumbPath))
                        {
                            memberInfo.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + memberInfo.PhotoKey;
                        }
                        else
                        {
                            SetThumbBmp(memberInfo);
                            if (memberInfo.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(memberInfo.PhotoKey))
                            {
                                thumbPathList.Add(memberInfo.ThumbPath);
                            }
                        }

                        // Position is set on the contact object itself, which for other group
                        // types is the one held by DataManager.
                        memberInfo.Position = role_l;
                        list.Add(memberInfo);
                        
                    }
                }
            }
            // Bots are added only for the 0 list, and permission already equals VMPermission here
            // because of the check at the top. A bot missing from the database triggers a fetch
            // and is left out of this pass.
            if (VMPermission == 0 && permission == 0)
            {
                List<long> idList = groupInfo.GetBotIds();
                foreach (long botId in idList)
                {
                    Contact botInfo = DBManager.GetInstance().GetContactByUserId(botId, true);
                    if (botInfo == null)
                    {
                        GetMessageManager.GetInstance().GetBotInfoById(botId);
                    }
                    else
                    {
                        botInfo.Position = groupInfo.GetBotPosition(botId);
                        SetThumbBmp(botInfo);
                        list.Add(botInfo);
                    }
                }
            }
            // Assigning the list schedules the sort on the dispatcher. The filter is then
            // installed on the new list's default view, because each collection instance has its
            // own view.
            ContactList = list;
            SetContactDescriptions();
            if(thumbPathList.Count > 0)
            {
                LoadImageUtil.GetInstance().Add(thumbPathList);
            }
        }
        /// <summary>
        /// A permission of 0 is accepted when VMPermission is -1 or 0, and any other permission
        /// must equal VMPermission. In every accepted case an existing ContactList is required.
        /// Added contacts get Position 0, so they sort below any contact with a higher Position in
        /// the same admin group.
        /// </summary>
        public void AddContacts(ObservableCollection<Contact> contacts, int permission)
        {

            if (permission == 0)
            {
                if (VMPermission == -1 || VMPermission == 0)
                {
                    if(ContactList == null)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else if (VMPermission != permission || ContactList == null)
            {
                    return;
                
            }
            
                DispatcherUtil.BeginInvoke(new Action(() =>
                {

                    foreach (Contact item in contacts)
                    {
                        SetThumbBmp(item);
                        item.Position = 0;
                        ContactList.Add(item);
                    }
                }));
        }
        /// <summary>
        /// Fills the placeholder avatar and chooses ThumbBmp. DefaultThumbText is the first
        /// character of the display name, or "" when the name is empty. The background colour comes
        /// from a number derived from the account name and is converted from a System.Drawing
        /// colour to a WPF colour.
        /// </summary>
        private void SetThumbBmp(Contact contact)
        {
            contact.DefaultThumbText = contact.DisplayName.Substring(0, Math.Min(contact.DisplayName.Length, 1));
            System.Drawing.Color color = LorraRex.Util.ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
            contact.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
            Boolean empty = contact.ThumbPath == null || (!contact.ThumbPath.StartsWith("pack:") && !contact.ThumbPath.StartsWith("file:")) && !File.Exists(contact.ThumbPath);
            if (empty)
            {
                if (contact != null && contact.IsBotAccount())
                {
                    // With no image, bots get a shared resource image and other contacts get "",
                    // which leaves the coloured initial visible.
                    contact.ThumbBmp = Application.Current.Resources["basicBotSelectThumb"].ToString();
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
        /// Must run again after every replacement of ContactList; otherwise the new view shows all
        /// items regardless of search text.
        /// </summary>
        private void SetContactDescriptions()
        {
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(ContactList);
            view.Filter = SearchFilter;
        }
        /// <summary>
        /// Refresh runs SearchFilter again over every item in the current view.
        /// </summary>
        private void SearchTextChange()
        {
            CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        /// <summary>
        /// An empty search shows everything. Otherwise a contact is shown when DisplayName,
        /// EditDisplayName or AccountName contains the text, ignoring case, so "ann" matches
        /// "Joanna". Items that are not contacts are hidden.
        /// </summary>
        private bool SearchFilter(object item)
        {

            if (String.IsNullOrEmpty(searchText))
            {
                return true;
            }
            if (item is Contact)
            {
                return (((item as Contact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0) || ((item as Contact).EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)) || (((item as Contact).AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            return false;
        }
        /// <summary>
        /// Only the instance whose VMPermission matches takes the new text; the SearchText setter
        /// then notifies and refilters only if the value actually differs.
        /// </summary>
        public void SearchTextChanged(String searchText, int permission)
        {
            if(VMPermission != permission)
            {
                return;
            }
            SearchText = searchText;
        }
        public void Dispose()
        {
            UnregisterMessenger();
            
        }
        #region Properties
        public String SearchText
        {
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged("SearchText");
                    SearchTextChange();
                }
            }
        }
        /// <summary>
        /// The check compares references, so assigning the same collection again does nothing. The
        /// sort is queued on the dispatcher, so it runs after the change notification raised below.
        /// </summary>
        public ObservableCollection<Contact> ContactList
        {
            get { return contactList; }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        SetSort();

                    }));
                    OnPropertyChanged("ContactList");
                }
            }
        }
        /// <summary>
        /// Clearing first keeps repeated calls from stacking duplicate keys. GetDefaultView returns
        /// the same view for the same collection, so every line here works on one view.
        /// </summary>
        private void SetSort()
        {
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Clear();
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(SortDescription1);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(SortDescription2);
            CollectionViewSource.GetDefaultView(ContactList).SortDescriptions.Add(SortDescription3);

        }
        #endregion
    }
}
