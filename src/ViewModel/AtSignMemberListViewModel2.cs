/*
 * Builds the candidate list for an @-mention popup, either from every stored contact or from one
 * group's member list, optionally narrowed to display names containing a case-insensitive
 * substring. Requests arrive as AtSignAction2 messages on the default WeakReferenceMessenger, and
 * an instance acts only on messages whose AtSignType and OwnerID equal its own. The result is
 * published through ContactList, and an empty result sends a close message instead of showing an
 * empty popup. Each entry gets a thumbnail source: a local file, a remote photo URL, a bot icon,
 * or an initial with a colour. The OnThumbLoaded handler refreshes matching entries on the UI
 * dispatcher when thumbnail paths are reported. The constructor subscribes to both sources, so
 * Dispose must run to detach them.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.ViewModel
{
    class AtSignMemberListViewModel2 
        : BindableBase
        // It is a BindableBase instance that works as a middleware messenger 
        , IRecipient<AtSignMemberListViewModel2.AtSignAction2> // It is WeakReferenceMessenger receiver
        , IDisposable // Dispose wehen it closes
    {
        /// <summary>
        /// Message payload: Type picks the action, Param is null to load all contacts or a
        /// GroupInfo to load that group's members, Text is the filter for LoadWithFilter, and
        /// AtSignType with OwnerID address the one view model that should react.
        /// </summary>
        public class AtSignAction2
        {
            public AtSignActionType2 Type { get; set; }
            public object Param { get; set; }
            public string Text { get; set; }
            public int AtSignType { get; set; }
            public long OwnerID { get; set; }
            public AtSignAction2()
            {
            }
        }

        /// <summary>
        /// Registration happens here, so the instance receives messages from construction until
        /// Dispose.
        /// </summary>
        public AtSignMemberListViewModel2()
        {
            LanguageUtil.SetLanguage();
            RegisterMessenger();
        }

        /// <summary>
        /// Cache of the database contact read, built once by InitAllContactList on first use and
        /// reused by every later contact load, since nothing resets it.
        /// </summary>
        ObservableCollection<Contact> AllContactList;
        ObservableCollection<Contact> contactList;
        private void RegisterMessenger()
        {
            // MqttEvent is reached through a shared instance, so this event subscription keeps the
            // view model referenced until UnregisterMessenger removes it, unlike the weak
            // messenger registration.
            MqttEvent.GetInstance().OnThumbLoaded += AtSignMemberListViewModel_OnThumbLoaded;
            WeakReferenceMessenger.Default.Register<AtSignAction2>(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<AtSignAction2>(this);
            MqttEvent.GetInstance().OnThumbLoaded -= AtSignMemberListViewModel_OnThumbLoaded;
        }

        /// <summary>
        /// ContactList is checked for null before scheduling and again inside the callback, which
        /// runs later on the UI thread where the list is read and changed.
        /// </summary>
        private void AtSignMemberListViewModel_OnThumbLoaded(List<string> imagePathMap)
        {
            if (ContactList == null)
            {
                return;
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                if (ContactList == null)
                {
                    return;
                }
                // For each reported path, the first contact whose ThumbPath equals it and whose
                // ThumbBmp differs is refreshed through SetThumbBmp, then the search moves to the
                // next path; the last pass with index equal to Count is skipped by the Count >
                // index test.
                foreach (string thumbPath in imagePathMap)
                {
                    for (int index = 0; index <= ContactList.Count; index++)
                    {
                        if (ContactList.Count > index && ContactList[index].ThumbPath != null && ContactList[index].ThumbPath.Equals(thumbPath) && !ContactList[index].ThumbBmp.Equals(thumbPath))
                        {
                            SetThumbBmp(ContactList[index]);
                            break;
                        }
                    }
                }
            });
        }

        public Contact currentContactItem;
        /// <summary>
        /// The setter stores and logs the new selection but raises no PropertyChanged, so bound
        /// controls are not told about changes made through it.
        /// </summary>
        public Contact CurrentContactItem {
            get {
                return currentContactItem;
            }
            set {
                if (currentContactItem != value)
                {
                    currentContactItem = value;
                    LogUtil.GetInstance().Debug(
                        typeof(AtSignMemberListViewModel),
                        "set CurrentContactItem..." + currentContactItem?.ToString()
                    );
                }
            }
        }

        /// <summary>
        /// Parsed member array of the group named by GroupId; Receive clears it only when a
        /// different group ID arrives, so a later GroupInfo for the same group reuses the earlier
        /// parse even if its member list changed.
        /// </summary>
        JsonArray MemberList = null;
        /// <summary>
        /// Zero means no group has been loaded yet, which Receive uses to skip closing a previous
        /// popup on the first group load.
        /// </summary>
        public long GroupId = 0;
        /// <summary>
        /// Only LoadData and LoadWithFilter reach a case; the three Selection types are ignored
        /// here.
        /// </summary>
        public void Receive(AtSignAction2 obj)
        {
            if (!CheckIsForSelf(obj))
            {
                return;
            }
            switch (obj.Type)
            {
                case AtSignActionType2.LoadData:
                    if (obj.Param == null)
                    {
                        LoadContactData();
                    }
                    else
                    {                        
                        GroupInfo groupInfo2 = obj.Param as GroupInfo;
                        // A different group ID forces MemberList to be rebuilt from the new group;
                        // GroupId itself is updated inside LoadData, not here.
                        if (groupInfo2.ID != GroupId)
                        {
                            MemberList = null; // 멤버변수 null 때에는 리피터 닫아주기.
                            // why? 이미 한 번 열린 상태에서 다른  채팅방에서 @사인이 호출 되었을 때에는, 기존 리피터 닫아주기
                            if(GroupId != 0)
                            {
                                WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });
                            }
                        }
                        LoadData(groupInfo2);
                    }
                    break;
                case AtSignActionType2.LoadWithFilter:
                    if (obj.Param == null)
                    {
                        // A null Param filters the whole contact cache rather than a group.
                        LoadContactDataWithFilter(obj.Text);
                    }
                    else
                    {                        
                        GroupInfo groupInfo = obj.Param as GroupInfo;
                        if (groupInfo.ID != GroupId)
                        {
                            MemberList = null; // 멤버변수 null 때에는 리피터 닫아주기.
                            // why? 이미 한 번 열린 상태에서 다른  채팅방에서 @사인이 호출 되었을 때에는, 기존 리피터 닫아주기
                            if (GroupId != 0)
                            {
                                WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });
                            }
                        }
                        LoadDataWithFilter(groupInfo, obj.Text);
                    }
                    break;
            }
        }

        //type.1 : 단톡방 사람들 - necessary :: obj.Param
        //type.2 : my와 연락한 사람들
        //type.3 : 내 팔로우 - necessary :: obj.Param
        //type.4 : 좋아요/검지 - necessary :: obj.Param
        public int AtSignType = 0;

        //:: owner - board any id, groupid, userid
        public long OwnerID = 0;

        /// <summary>
        /// Both routing keys must match: an instance with AtSignType 1 and OwnerID 42 ignores a
        /// message for type 1 with OwnerID 7, which lets several popups share the default
        /// messenger. Any exception yields false.
        /// </summary>
        private bool CheckIsForSelf(AtSignAction2 obj)
        {
            bool isForSelf = false;
            try
            {
                isForSelf = AtSignType == obj.AtSignType && OwnerID == obj.OwnerID;
            }
            catch (Exception)
            {

            }
            return isForSelf;
        }
        /// <summary>
        /// A contact with a photo key but no local thumbnail file gets the remote photo URL (photo
        /// domain, user folder, then the key) and skips the rest. Otherwise SetThumbBmp decides,
        /// and a contact left with an empty ThumbBmp despite a photo key has its ThumbPath queued
        /// to LoadImageUtil in one batch after the loop.
        /// </summary>
        private void InitAllContactList()
        {
            List<string> filteredImagePathList = new List<string>();
            AllContactList = DBManager.GetInstance().GetAllContacts(true);
            foreach (Contact item in AllContactList)
            {
                if (!ProfileHandler.IsEmptyPhotoKey(item.PhotoKey) && !System.IO.File.Exists(item.ThumbPath))
                {
                    item.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + item.PhotoKey;
                    continue;
                }
                SetThumbBmp(item);
                if (item.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(item.PhotoKey))
                {
                    filteredImagePathList.Add(item.ThumbPath);
                }
            }
            if (filteredImagePathList.Count > 0)
            {
                LoadImageUtil.GetInstance().Add(filteredImagePathList);
            }
        }

        /// <summary>
        /// Chooses the close message the ContactList setter sends on an empty list: MyAtSignAction
        /// addressed by AtSignType and OwnerID when true, MainChatViewModel's AtSignClose
        /// otherwise.
        /// </summary>
        public bool UseAtSignAction = false;
        // 연락한 팔로잉 리스트
        public ObservableCollection<Contact> ContactList
        {
            get
            {
                return contactList;
            }
            set
            {
                // Assigning the same collection instance does nothing, not even the empty-list
                // close or the change notification.
                if (contactList != value)
                {
                    contactList = value;
                    // 연락처가 하나도 없을때 팝업 닫음 
                    if (contactList.Count == 0)
                    {
                        if (UseAtSignAction)
                        {
                            WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.AtSignClose });
                        }
                    }
                    OnPropertyChanged("ContactList");
                }
            }
        }

        //:: load data 1
        private void LoadContactData()
        {
            if (AllContactList == null)
            {//초기에 상태값이 null이어서 초기화해줌(한 번만 실행)
                InitAllContactList();
            }
            //카카오톡과 달리 툭집내에서의 @사인 리스트가 아닌 연락처+전체 

            ContactList = AllContactList;
            // 연락처가 하나도 없을때 팝업 닫음
            if (ContactList.Count == 0)
            {
                // From the second call on, AllContactList is the instance ContactList already
                // holds, so the setter returns early and this check is what still closes the popup
                // when there are no contacts.
                WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });
            }
        }

        //:: load data 2
        private void LoadContactDataWithFilter(string filter)
        {
            if (AllContactList == null)
            {//초기에 상태값이 null이어서 초기화해줌(한 번만 실행)
                InitAllContactList();
            }

            // Matching ignores case anywhere in the display name: filter "ki" keeps "Kim" and
            // "Mikie" but drops "Anna". An empty filter keeps every contact, because IndexOf with
            // an empty string returns 0.
            ObservableCollection<Contact> rankList = new ObservableCollection<Contact>();
            foreach (Contact contact in AllContactList)
            {
                if (contact.GetDisplayName().IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) // 부분문자열 지원
                {
                    continue;
                }
                rankList.Add(contact);
            }
            // A new collection is built on each call, so the setter always runs here.
            ContactList = rankList;
            // 연락처가 하나도 없을때 팝업 닫음
            if (ContactList.Count == 0)
            {
                WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });

            }
        }

        /// <summary>
        /// The everyone entry comes first, then each member in array order except the name from
        /// CommonUtil.GetMyUserName and names starting with "str_". Anonymous groups resolve
        /// members through GetAnonymousContact. Other groups use stored contacts or, when none is
        /// stored, build one from the member JSON, with displayName falling back to the account
        /// name and a missing photoKey, fileSize or cc becoming empty or zero.
        /// </summary>
        private void LoadData(GroupInfo groupInfo)
        {
            GroupId = groupInfo.ID;
            string wContactName = Application.Current.Resources["chatmain_at_everyone"].ToString();
            if (MemberList == null)
            {
                MemberList = CommonUtil.GetJArray(groupInfo.MemberList);
            }
            List<string> filteredImagePathList = new List<string>();
            ObservableCollection<Contact> rankList = new ObservableCollection<Contact>();
            // Pseudo-contact with ID 0 whose account and display names are the localized everyone
            // label and whose ThumbBmp is the non-path value "AtSignEveryone".
            Contact wContact = new Contact(0, wContactName, "", wContactName, "", false, false, "", "", false, "", "", "", 0, false, false, true, 0, 0, false, "", 0, 0, 0, false, "", 0, -1, 0, 0, 0, 0);
            wContact.ThumbBmp = "AtSignEveryone";
            rankList.Add(wContact);
            for (int memberListIndex = 0; memberListIndex < MemberList.Count; memberListIndex++)
            {
                JsonObject member = MemberList[memberListIndex] as JsonObject;
                string accountName = member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                if (accountName.Equals(CommonUtil.GetMyUserName(groupInfo, true)) || accountName.StartsWith("str_")) // Filter out the guest user and anonymous user
                {
                    continue;
                }
                Contact contact;
                if (groupInfo.GroupType == (int)ConstantUtil.GroupType.ANONYMOUS) // Anonymous user : 익명 유저.
                {
                    contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, accountName);
                }
                else
                {
                    contact = DataManager.GetInstance().GetContact(accountName, false);// 멤버리스트들의 accountName을 순서대로 탐색
                    if (contact == null)
                    {
                        string displayName = member["displayName"] == null ? accountName : CommonUtil.GetStringFromJson(member, "displayName", "");
                        string filepath = member["photoKey"] == null ? "" : member["photoKey"].ToString();
                        long filesize = (member["fileSize"] == null) ? 0 : (long)member["fileSize"];
                        string msgCountryCode = CommonUtil.GetStringFromJson(member, "cc", "");
                        contact = new Contact(0, accountName, msgCountryCode, displayName, "", false, false, "", "", false, "", "", filepath, 0, false, false, true, 0, 0, false, "", 0, filesize, 0, false, "", 0, -1, 0, 0, 0, 0);
                    }
                }
                // Same thumbnail rule as InitAllContactList: the remote URL when a photo key has
                // no local file; otherwise SetThumbBmp, queueing paths that are still empty.
                if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !System.IO.File.Exists(contact.ThumbPath))
                {
                    contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                }
                else
                {
                    // member's thumbnail photo
                    SetThumbBmp(contact);
                    if (contact.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                    {
                        filteredImagePathList.Add(contact.ThumbPath);
                    }
                }
                rankList.Add(contact);
            }
            ContactList = rankList;
            // Missing thumbnails are queued after ContactList is published, as one batch per load.
            if (filteredImagePathList.Count > 0)
            {
                LoadImageUtil.GetInstance().Add(filteredImagePathList);
            }
            // 연락처가 하나도 없을때 팝업 닫음
            if (ContactList.Count == 0)
            {
                WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });
            }
        }

        //:: load data 3
        private void LoadDataWithFilter(GroupInfo groupInfo, string filter)
        {
            // Members are resolved and given thumbnails before the name filter runs, so skipped
            // members still get ThumbBmp set; unlike LoadData, nothing is queued for download
            // here.
            GroupId = groupInfo.ID;
            string wContactName = Application.Current.Resources["chatmain_at_everyone"].ToString();
            if (MemberList == null)
            {//Caution : reentrance --> For making thread safe, this feature is better be ToList().
                MemberList = CommonUtil.GetJArray(groupInfo.MemberList);
            }

            ObservableCollection<Contact> rankList = new ObservableCollection<Contact>();

            // 1. @에버리버
            if (wContactName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) // 부분문자열 지원
            {
                // The everyone entry is added only when the filter occurs in its label, so a
                // filter matching neither it nor any member leaves the list empty and sends the
                // close message.
                Contact wContact = new Contact(0, wContactName, "", wContactName, "", false, false, "", "", false, "", "", "", 0, false, false, true, 0, 0, false, "", 0, 0, 0, false, "", 0, -1, 0, 0, 0, 0);
                wContact.ThumbBmp = "AtSignEveryone";
                rankList.Add(wContact);
            }

            // 2. member
            for (int memberListIndex = 0; memberListIndex < MemberList.Count; memberListIndex++)
            {
                JsonObject member = MemberList[memberListIndex] as JsonObject;
                string accountName = member[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                if (accountName.Equals(CommonUtil.GetMyUserName(groupInfo, true)) || accountName.StartsWith("str_")) // Filter out the guest user and anonymous user
                {
                    continue;
                }
                Contact contact;
                if (groupInfo.GroupType == (int)ConstantUtil.GroupType.ANONYMOUS) // Anonymous user : 익명 유저.
                {
                    contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, accountName);
                }
                else
                {
                    contact = DataManager.GetInstance().GetContact(accountName, false);
                    if (contact == null)
                    {
                        string displayName = member["displayName"] == null ? accountName : CommonUtil.GetStringFromJson(member, "displayName", "");
                        string filepath = member["photoKey"] == null ? "" : member["photoKey"].ToString();
                        long filesize = (member["fileSize"] == null) ? 0 : (long)member["fileSize"];
                        string msgCountryCode = CommonUtil.GetStringFromJson(member, "cc", "");
                        contact = new Contact(0, accountName, msgCountryCode, displayName, "", false, false, "", "", false, "", "", filepath, 0, false, false, true, 0, 0, false, "", 0, filesize, 0, false, "", 0, -1, 0, 0, 0, 0);
                    }
                }

                // image set and notify
                if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !System.IO.File.Exists(contact.ThumbPath))
                {
                    contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
                }
                else
                {
                    SetThumbBmp(contact);
                }

                // 부분문자열 지원
                if (contact.GetDisplayName().IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                rankList.Add(contact);
            }
            ContactList = rankList;
            // 연락처가 하나도 없을때 팝업 닫음
            if (ContactList.Count == 0)
            {
                WeakReferenceMessenger.Default.Send(new MyAtSignAction() { Type = MyAtSignActionType.AtSignClose, AtSignType = AtSignType, OwnerID = OwnerID });
            }
        }
        
        /// <summary>
        /// Fallback avatar data comes first. DefaultThumbText is the first character of DisplayName
        /// (empty for an empty name), and DefaultThumbColor comes from the number GetTxtNum derives
        /// from AccountName, converted to a WPF colour. ThumbBmp then becomes ThumbPath when that
        /// path starts with http or names an existing file. Otherwise bots get the
        /// SettingChannelPath resource and everyone else an empty string, which the load methods
        /// treat as a thumbnail still to fetch.
        /// </summary>
        private void SetThumbBmp(Contact contact)
        {
            contact.DefaultThumbText = contact.DisplayName.Substring(0, Math.Min(contact.DisplayName.Length, 1));
            System.Drawing.Color bgColor = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
            contact.DefaultThumbColor = System.Windows.Media.Color.FromArgb(bgColor.A, bgColor.R, bgColor.G, bgColor.B);
            bool hasNoThumbUrl = (contact.ThumbPath == null || (!contact.ThumbPath.StartsWith("https://") && !contact.ThumbPath.StartsWith("http") && !System.IO.File.Exists(contact.ThumbPath)));
            if (hasNoThumbUrl)
            {
                if (contact != null && contact.IsBotAccount())
                {
                    contact.ThumbBmp = Application.Current.Resources["SettingChannelPath"].ToString();
                }
                else
                {
                    contact.ThumbBmp = "";
                }
                return;
            }
            contact.ThumbBmp = contact.ThumbPath;
        }
        /// <summary>
        /// Detaches both the messenger registration and the OnThumbLoaded handler attached at
        /// construction.
        /// </summary>
        public void Dispose()
        {
            UnregisterMessenger();
        }

        public enum AtSignActionType2
        {
            LoadData,
            LoadWithFilter,
            SelectionUp,
            SelectionDown,
            SelectionEnter
        }
    }
}
