/*
 * View model for a window that shows one contact's profile: name, remark, status, photo, favorite
 * flag, broadcast tags and, when opened from group settings by an admin, group-management
 * switches. LoadData copies a Contact into bindable properties. The action methods (chat, call,
 * add friend, favorite, moment) send WeakReferenceMessenger messages that other view models
 * handle. The constructor subscribes to two events on the MqttEvent singleton so photo, favorite
 * and friend changes from elsewhere update the open window. Dispose must be called to unsubscribe,
 * because otherwise the singleton's event delegates keep this instance alive and still receiving
 * updates.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using static LorraRex.Util.ConstantUtil;

namespace LorraRex.ViewModel
{
    public class EditContactWindowViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// The contact being shown. LoadData sets it, and CheckDBContact can replace it with the
        /// stored instance. The DisplayName setter and every action method read it, so it must be
        /// set before any of them runs.
        /// </summary>
        public Contact contact;

        /// <summary>
        /// Where the window was opened from. LoadData sets it. "GroupSetting" turns on the
        /// group-management block, and the value is also sent to InviteFriendV4 and passed to
        /// HandleAddFriend when the invite returns result 16.
        /// </summary>
        public string From = "";
        /// <summary>
        /// Assigned only on the group-setting path of LoadData, so other loads keep whatever group
        /// an earlier load stored.
        /// </summary>
        public GroupInfo Group { get; set; } = null;

        private string remark = "";

        private string remarkAddOrMore = "";
        private bool addOrMore = false;

        public string MomentTitle { get; set; } = "";
        private bool enableMoment = false;

        /// <summary>
        /// Maximum length accepted by EditDisplayName and the denominator shown in NumberCount, for
        /// example "12/60".
        /// </summary>
        public int DisplayNameLimit = 60;
        private string editDisplayName;
        private string numberCount = "";
        private String displayName = "";
        private String seedText = "";
        private String thumbPath = "";
        private bool isFriend = false;
        private bool favorite = false;
        /// <summary>
        /// Status message as it was at load time, kept apart from the bindable StatusMessage.
        /// </summary>
        public String OriStatus = "";
        private String statusMessage = "";
        private bool statusExists = false;
        private LorraRex.Util.ConstantUtil.IDENTITY_ICON isTalleraOfficial;
        private ObservableCollection<TagData> tagList;
        private bool officialAccount = false;
        private bool statusMore = false;
        private String alertMsg = "";
        private string nameByFriend = "";
        private bool canEditName = false;
        private bool canEditRemark = false;
        private bool ban = false;
        private bool manager = false;
        private bool groupFunc = false;
        private bool kickVisible = false;
        private bool jointGroupVisible = false;

        /// <summary>
        /// Sets the language, wires the crop and chat commands, sets the icon URL and moment title,
        /// and subscribes to MqttEvent. ChangeNickNameCommand, StartEditNickNameCommand,
        /// EndEditNickNameCommand and HandleAddFriend are not set here and must be assigned by the
        /// owner.
        /// </summary>
        public EditContactWindowViewModel()
        {
            LanguageUtil.SetLanguage();

            this.CropImageCommand = new SimpleCommand(this.CropImage);
            this.ChatCommand = new SimpleCommand(this.GoChat);
            AppIcon = ConstantUtil.ROOT_URL + "/dynamic/resources/image/logo/app_icon_32.ico";
            MomentTitle = Application.Current.Resources["momentTitle"].ToString();
            LabelID = "letsID";

            RegisterMessenger();
        }
        private void RegisterMessenger()
        {
            MqttEvent.GetInstance().OnUserPhotoChanged += UserPhotoChanged;
            MqttEvent.GetInstance().OnContactChange += OnContactChange;
        }

        private void UnregisterMessenger()
        {
            MqttEvent.GetInstance().OnUserPhotoChanged -= UserPhotoChanged;
            MqttEvent.GetInstance().OnContactChange -= OnContactChange;
        }

        public void Dispose()
        {
            UnregisterMessenger();
        }


        /// <summary>
        /// Copies the contact into the bound properties and works out the permission flags. The
        /// whole body sits in a catch-all, so any exception returns false with only the properties
        /// set before the failure updated. It is also called again from OnContactChange when the
        /// contact becomes a friend.
        /// </summary>
        public bool LoadData(Contact contact, String from, bool admin, GroupInfo groupInfo)
        {
            bool result = false;

            try
            {
                this.contact = contact;
                // The contact field is assigned first because the DisplayName setter further down
                // reads contact.Friend and contact.DisplayName.
                SeedText = contact.AccountName;

                // The thumbnail path is rebuilt only when a photo key exists and the current file
                // name does not match it. For example, key "p1" with ThumbPath ending in "p0.jpg"
                // calls SetThumbPath, while a path ending in "p1.jpg" is left alone. Bot accounts,
                // secret-base contacts and accounts starting with "-" are never rebuilt.
                if (contact.PhotoKey != "" && Path.GetFileName(contact.ThumbPath) != contact.PhotoKey + ".jpg")
                {
                    if (contact.PhotoKey != "" && !contact.IsBotAccount() && !contact.IsSecretBase() && !contact.AccountName.StartsWith("-"))
                    {
                        contact.SetThumbPath();
                    }
                }

                ThumbPath = contact.ThumbPath;
                DisplayName = contact.GetDisplayName();
                EditDisplayName = contact.GetDisplayName();
                IsFriend = contact.Friend;
                Favorite = contact.Favorite;
                StatusMessage = contact.StatusMessage;
                OriStatus = contact.StatusMessage;
                // Line breaks in the remark are turned into spaces so it displays on one line.
                Remark = RemakeRemark(contact.Remark);
                // StatusExists, RemarkAddOrMore and AddOrMore are worked out only here. Later
                // changes to Remark or StatusMessage do not update them.
                StatusExists = StatusMessage != "" ? true : false;
                RemarkAddOrMore = Remark == "" ? Application.Current.Resources["remarkAddText"].ToString() : "";
                AddOrMore = !Remark.Equals("") ? true : false;
                IsTalleraOfficial = contact.IsTalleraOfficial;
                // True only for the two official identity values. An official account never gets
                // EnableMoment.
                OfficialAccount = contact.IsTalleraOfficial == IDENTITY_ICON.TalleraOfficial || contact.IsTalleraOfficial == IDENTITY_ICON.CommonOfficial ? true : false;
                EnableMoment = !OfficialAccount && ConstantUtil.EnableMoment(DataManager.GetInstance().GetAccount()) && IsFriend;
                GetBroadcastTag();

                // Name and remark are editable only for friends who are not bots.
                if (contact.IsBotAccount() || !contact.Friend)
                {
                    CanEditName = false;
                    CanEditRemark = false;
                }
                else
                {
                    CanEditName = true;
                    CanEditRemark = true;
                }

                From = from;

                // Group flags are reset on every load, so a reload from OnContactChange (with from
                // "" and no group) clears any group-management state an earlier load had set.
                Manager = false;
                GroupFunc = false;
                KickVisible = false;
                JointGroupVisible = true;

                if (From == "GroupSetting" && groupInfo != null && admin)
                {
                    Group = groupInfo;

                    // GetPosition returns 0 when the contact is not in the member list or the list
                    // can't be parsed. Since 0 is at most 10, that case also sets GroupFunc.
                    var nPos = GetPosition();

                    // Positions up to 10 enable GroupFunc, and of those, positions at or above
                    // GROUP_ADMIN_POS also set Manager. Position 11, and anything higher, leaves
                    // GroupFunc false as reset above. For example, position 5 gives GroupFunc
                    // true, and Manager is true only if GROUP_ADMIN_POS is 5 or less.
                    if (nPos <= 10)
                    {
                        GroupFunc = true;

                        if (nPos >= ConstantUtil.GROUP_ADMIN_POS)
                        {
                            Manager = true;
                        }
                    }
                    else if (nPos == 11)
                    {
                        GroupFunc = false;
                    }

                    Ban = CommonUtil.CheckIsBan(groupInfo, contact.AccountName);
                    KickVisible = false;
                }
                result = true;

            }
            catch { }
            return result;
        }

        /// <summary>
        /// Scans Group.MemberList for the first entry whose account equals the contact's. It
        /// returns that entry's position and also writes it into contact.Position. Any parse or
        /// cast error is swallowed and gives 0. Group must already be set, as LoadData does just
        /// before calling this.
        /// </summary>
        private int GetPosition()
        {
            int pos = 0;
            try
            {
                JsonArray memberList = CommonUtil.GetJArray(Group.MemberList);

                for (int i = 0; i < memberList.Count; i++)
                {
                    JsonObject user = memberList[i] as JsonObject;
                    var joinMember = user[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();

                    if (joinMember.Equals(contact.AccountName))
                    {
                        contact.Position = (int)user[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
                        pos = (int)user[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION];
                        break;
                    }
                }
            }
            catch { }
            return pos;
        }

        public void GetBroadcastTag()
        {
            // Replaces the whole collection rather than editing it, so the TagList setter raises a
            // change notification for the new instance.
            TagList = new ObservableCollection<TagData>(DBManager.GetInstance().GetTagList(contact));
        }

        public string AppIcon { get; set; }

        public ICommand CropImageCommand
        {
            get; set;
        }
        public ICommand ChangeNickNameCommand
        {
            get; set;
        }
        public ICommand StartEditNickNameCommand
        {
            get; set;
        }
        public ICommand EndEditNickNameCommand
        {
            get; set;
        }
        public SimpleCommand ChatCommand
        {
            get; set;
        }
        /// <summary>
        /// Makes sure the contact is stored, then asks the listener to open the file window. It
        /// reuses the group edit window's message type for this.
        /// </summary>
        private void CropImage(object value)
        {
            CheckDBContact();
            WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction { Type = EditGroupWindowViewModel.EditGroupWindowActionType.ShowFileWindow });
        }

        /// <summary>
        /// A friend opens the chat at once. A non-friend is first added: bot accounts through
        /// AddFriend, and others through InviteFriendV4 with obj as the invite text when it is a
        /// string. Both callbacks call HandleAddFriend, so it must be assigned before this runs.
        /// </summary>
        public void GoChat(object obj)
        {
            // May swap contact for the stored instance, so every branch below works on the
            // database-backed object.
            CheckDBContact();

            if (contact.Friend)
            {
                WeakReferenceMessenger.Default.Send(new EditContactWindowAction { Type = EditContactWindowActionType.GoChat, Param = contact });
            }
            else
            {
                if (contact.IsBotAccount())
                {
                    AccountManager.GetInstance().AddFriend(delegate (object data)
                    {
                        var item = data as JsonObject;
                        // A missing "result" key reads as 0, which is then passed to
                        // HandleAddFriend as a failure code.
                        int result = CommonUtil.GetIntFromJson(item, "result", 0);

                        if (result == 1)
                        {
                            AddFriendSuccess();
                        }
                        else
                        {
                            HandleAddFriend.Execute(result);
                        }
                    }, delegate (Exception e)
                    {
                        // A transport failure is reported as code -1.
                        HandleAddFriend.Execute(-1);
                    },
                      DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, 0);
                }
                else
                {
                    // Any non-string argument, or null, becomes an empty invite message.
                    var addMsg = (obj != null && obj is string) ? (string)obj : "";
                    AccountManager.GetInstance().InviteFriendV4(delegate (object data)
                    {
                        var item = data as JsonObject;
                        // Unlike the bot branch, this cast has no default, so a missing "result"
                        // throws inside the callback.
                        int result = (int)item["result"];

                        switch (result)
                        {
                            case 1:
                                {
                                    AddFriendSuccess();
                                    break;
                                }
                            // Result 16 passes the From string to HandleAddFriend instead of the
                            // numeric code. Any other non-1 result passes the code.
                            case 16:
                                {
                                    HandleAddFriend.Execute(From);
                                    break;
                                }
                            default:
                                HandleAddFriend.Execute(result);
                                break;
                        }

                    }, delegate (Exception e)
                    {
                        HandleAddFriend.Execute(-1);
                        LogUtil.GetInstance().Debug(typeof(MainMenuAddGroupViewModel), "AddFriend_fail e:" + e.Message);
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, From, addMsg);
                }
            }
        }

        /// <summary>
        /// Marks the contact as an unblocked new friend in the database, in the in-memory object
        /// and in the DataManager cache, in that order. It then tells the add-group view model
        /// about the new contact and tells this window's listener to react.
        /// </summary>
        public void AddFriendSuccess()
        {
            DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, Constants.CONTACT_STATUS_FRIEND, false);
            DBManager.GetInstance().UpdateNewContact(contact.AccountName, true);
            contact.Status = Constants.CONTACT_STATUS_FRIEND;
            contact.Block = false;
            contact.Friend = true;
            contact.NewFriend = true;
            DataManager.GetInstance().SetContact(contact.AccountName, contact);
            WeakReferenceMessenger.Default.Send(new MainMenuAddGroupViewModel.MainMenuAddGroupAction { Type = MainMenuAddGroupViewModel.MainMenuAddGroupActionType.AddContact, Param = contact });
            WeakReferenceMessenger.Default.Send(new EditContactWindowAction { Type = EditContactWindowActionType.AddOfficial });
        }

        /// <summary>
        /// Only friends can be called. The call request goes to the main menu first, then this
        /// window is asked to close.
        /// </summary>
        public void Call()
        {
            CheckDBContact();

            if (contact.Friend)
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.Call, Param = contact });
                WeakReferenceMessenger.Default.Send(new EditContactWindowAction { Type = EditContactWindowActionType.CloseEdit });
            }
        }

        /// <summary>
        /// Same flow as Call, but with the video-call action type.
        /// </summary>
        public void VideoCall()
        {
            CheckDBContact();

            if (contact.Friend)
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.VideoCall, Param = contact });
                WeakReferenceMessenger.Default.Send(new EditContactWindowAction { Type = EditContactWindowActionType.CloseEdit });
            }
        }

        /// <summary>
        /// The moment view is raised through DispatcherUtil.BeginInvoke rather than inline, and
        /// only for friends.
        /// </summary>
        public void GoMoment()
        {
            CheckDBContact();

            if (contact.Friend)
            {
                DispatcherUtil.BeginInvoke(delegate
                {
                    MqttEvent.GetInstance().DispatchShowMoment(contact);
                }, 0);
            }
        }

        /// <summary>
        /// A contact with ID zero or below is not yet stored. It is looked up in the DataManager
        /// cache by account, and if it is absent it is inserted into the database, with the photo
        /// key copied when it is not empty. Either way the field is replaced by that instance, so
        /// references to the old object no longer track this view model.
        /// </summary>
        public void CheckDBContact()
        {
            if (contact.ID <= 0)
            {
                var dbContact = DataManager.GetInstance().GetContact(contact.AccountName, false);

                if (dbContact == null)
                {
                    dbContact = DBManager.GetInstance().AddContact(contact.AccountName, contact.DisplayName, contact.UserId, "");

                    if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                    {
                        dbContact.PhotoKey = contact.PhotoKey;
                        DBManager.GetInstance().UpdatePhotoKey(dbContact, contact.PhotoKey);
                    }
                }
                contact = dbContact;
            }
        }

        public string Remark
        {
            get { return remark; }
            set
            {
                if (remark != value)
                {
                    remark = value;
                    OnPropertyChanged("Remark");
                }
            }
        }

        public string RemarkAddOrMore
        {
            get { return remarkAddOrMore; }
            set
            {
                if (remarkAddOrMore != value)
                {
                    remarkAddOrMore = value;
                    OnPropertyChanged("RemarkAddOrMore");
                }
            }
        }

        public bool AddOrMore
        {
            get { return addOrMore; }
            set
            {
                if (addOrMore != value)
                {
                    addOrMore = value;
                    OnPropertyChanged("AddOrMore");
                }
            }
        }

        public bool EnableMoment
        {
            get { return enableMoment; }
            set
            {
                if (enableMoment != value)
                {
                    enableMoment = value;
                    OnPropertyChanged("EnableMoment");
                }
            }
        }

        /// <summary>
        /// Text being edited for the display name. A value longer than DisplayNameLimit is rejected
        /// and the stored text stays as it was. The self-assignment in that branch meets the
        /// equality check and returns without raising a notification. An accepted value also
        /// updates the counter, for example "Alice" gives "5/60".
        /// </summary>
        public string EditDisplayName
        {
            get { return editDisplayName; }
            set
            {
                if (editDisplayName != value)
                {
                    if (value.Length > DisplayNameLimit)
                    {
                        EditDisplayName = editDisplayName;
                    }
                    else
                    {
                        editDisplayName = value;
                        OnPropertyChanged("EditDisplayName");
                        NumberCount = EditDisplayName.Length.ToString() + "/" + DisplayNameLimit.ToString();
                    }
                }
            }
        }

        public string NumberCount
        {
            get { return numberCount; }
            set
            {
                if (numberCount != value)
                {
                    numberCount = value;
                    OnPropertyChanged("NumberCount");
                }
            }
        }

        /// <summary>
        /// Besides storing the name, fills NameByFriend with the contact's own DisplayName when the
        /// contact is a friend and the shown name differs from it. Otherwise NameByFriend is
        /// cleared. It reads the contact field, so it needs LoadData to have set contact first.
        /// </summary>
        public String DisplayName
        {
            get { return displayName; }
            set
            {
                if (displayName != value)
                {
                    displayName = value;

                    if (contact.Friend && displayName != contact.DisplayName)
                    {
                        NameByFriend = contact.DisplayName;
                    }
                    else
                    {
                        NameByFriend = "";
                    }
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public String SeedText
        {
            get { return seedText; }
            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    OnPropertyChanged("SeedText");
                }
            }
        }
        public String ThumbPath
        {
            get { return thumbPath; }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    OnPropertyChanged("ThumbPath");
                }
            }
        }


        public bool IsFriend
        {
            get
            {
                return isFriend;
            }
            set
            {
                if (isFriend != value)
                {
                    isFriend = value;
                    OnPropertyChanged("IsFriend");
                }
            }
        }

        public bool Favorite
        {
            get
            {
                return favorite;
            }
            set
            {
                if (favorite != value)
                {
                    favorite = value;
                    OnPropertyChanged("Favorite");
                }
            }
        }

        public String StatusMessage
        {
            get
            {
                return statusMessage;
            }
            set
            {
                if (statusMessage != value)
                {
                    statusMessage = value;
                    OnPropertyChanged("StatusMessage");
                }
            }
        }

        public bool StatusExists
        {
            get
            {
                return statusExists;
            }
            set
            {
                if (statusExists != value)
                {
                    statusExists = value;
                    OnPropertyChanged("StatusExists");
                }
            }
        }

        public bool OfficialAccount
        {
            get
            {
                return officialAccount;
            }
            set
            {
                if (officialAccount != value)
                {
                    officialAccount = value;
                    OnPropertyChanged("OfficialAccount");
                }
            }
        }

        public LorraRex.Util.ConstantUtil.IDENTITY_ICON IsTalleraOfficial
        {
            get
            {
                return isTalleraOfficial;
            }
            set
            {
                if (isTalleraOfficial != value)
                {
                    isTalleraOfficial = value;
                    OnPropertyChanged("IsTalleraOfficial");
                }
            }
        }

        /// <summary>
        /// Read straight from the contact on each get, with no change notification. The binding
        /// only refreshes if something else raises "AccountID".
        /// </summary>
        public String AccountID
        {
            get
            {
                return contact.GetCustomID();
            }
        }

        /// <summary>
        /// Flips the favorite flag locally and on the bound property, then leaves the persistent
        /// change to the main menu. It sends a ToggleFavorite action carrying a compound chat room
        /// built from the contact's (possibly newly created) chat room with no group.
        /// </summary>
        public void ToogleFavorite()
        {
            ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);

            CompoundChatRoom compoundChatRoom = new CompoundChatRoom(0, chatRoom, (GroupInfo)null);

            contact.Favorite = !contact.Favorite;
            Favorite = contact.Favorite;

            WeakReferenceMessenger.Default.Send(new MainMenuAction { Type = MainMenuActionType.ToggleFavorite, Param = compoundChatRoom });
        }

        public ObservableCollection<TagData> TagList
        {
            get { return tagList; }
            set
            {
                if (tagList != value)
                {
                    tagList = value;
                    OnPropertyChanged("TagList");
                }
            }
        }

        public bool StatusMore
        {
            get
            {
                return statusMore;
            }
            set
            {
                if (statusMore != value)
                {
                    statusMore = value;
                    OnPropertyChanged("StatusMore");
                }
            }
        }

        public String AlertMsg
        {
            get
            {
                return alertMsg;
            }
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged("AlertMsg");
                }
            }
        }

        public string NameByFriend
        {
            get
            {
                return nameByFriend;
            }
            set
            {
                if (nameByFriend != value)
                {
                    nameByFriend = value;
                    OnPropertyChanged("NameByFriend");
                }
            }
        }

        public bool CanEditName
        {
            get
            {
                return canEditName;
            }
            set
            {
                if (canEditName != value)
                {
                    canEditName = value;
                    OnPropertyChanged("CanEditName");
                }

            }
        }

        public bool CanEditRemark
        {
            get
            {
                return canEditRemark;
            }
            set
            {
                if (canEditRemark != value)
                {
                    canEditRemark = value;
                    OnPropertyChanged("CanEditRemark");
                }
            }
        }

        public string LabelID { get; set; }

        public bool Ban
        {
            get
            {
                return ban;
            }
            set
            {
                if (ban != value)
                {
                    ban = value;
                    OnPropertyChanged("Ban");
                }

            }
        }

        public bool Manager
        {
            get
            {
                return manager;
            }
            set
            {
                if (manager != value)
                {
                    manager = value;
                    OnPropertyChanged("Manager");
                }

            }
        }

        public bool GroupFunc
        {
            get
            {
                return groupFunc;
            }
            set
            {
                if (groupFunc != value)
                {
                    groupFunc = value;
                    OnPropertyChanged("GroupFunc");
                }

            }
        }

        public bool KickVisible
        {
            get
            {
                return kickVisible;
            }
            set
            {
                if (kickVisible != value)
                {
                    kickVisible = value;
                    OnPropertyChanged("KickVisible");
                }

            }
        }

        public bool JointGroupVisible
        {
            get
            {
                return jointGroupVisible;
            }
            set
            {
                if (jointGroupVisible != value)
                {
                    jointGroupVisible = value;
                    OnPropertyChanged("JointGroupVisible");
                }

            }
        }

        /// <summary>
        /// Reacts only to photo changes for the shown account. It builds the path as folder + "/" +
        /// account combined with key + ".jpg". When that path equals the current ThumbPath, the
        /// setter would see no change, so the notification is raised by hand so the bound image
        /// reloads. Either way the contact keeps the new key and path.
        /// </summary>
        private void UserPhotoChanged(string account, string photokey, bool isGroup, bool isBackgroundKey)
        {
            if (contact.AccountName == account)
            {
                contact.PhotoKey = photokey;
                var pkRootFolder = DataManager.GetInstance().GetFolder() + "/" + contact.AccountName;
                var chatThumbPath = Path.Combine(pkRootFolder, photokey + ".jpg");

                if (ThumbPath == chatThumbPath)
                {
                    OnPropertyChanged("ThumbPath");
                }
                else
                {
                    ThumbPath = Path.Combine(pkRootFolder, photokey + ".jpg");
                }
                contact.ThumbPath = ThumbPath;
            }
        }

        /// <summary>
        /// Handles only the Favorite and Friend change types and ignores the rest. Each case
        /// swallows its own exceptions.
        /// </summary>
        private void OnContactChange(MqttEvent.MqttEventFrom from, MqttEvent.MqttContactChangeType type, Object param1, Object param2)
        {
            switch (type)
            {

                case MqttEvent.MqttContactChangeType.Favorite:
                    {
                        try
                        {
                            // Applies only when a Contact with the same account and a bool value
                            // are supplied. Other payloads are ignored.
                            if (param1 is Contact && param2 is bool)
                            {
                                if (contact.AccountName == (param1 as Contact).AccountName)
                                {
                                    Favorite = Boolean.Parse(param2.ToString());
                                    contact.Favorite = Favorite;
                                }
                            }
                        }
                        catch { }

                        break;
                    }
                case MqttEvent.MqttContactChangeType.Friend:
                    {
                        try
                        {
                            // The friend payload can name the account either as a string or as a
                            // Contact. Only a Contact carries enough data to reload the window.
                            string account = "";
                            Contact paramContact = null;
                            if (param1 is string)
                            {
                                account = param1.ToString();
                            }
                            else if (param1 is Contact)
                            {
                                paramContact = (param1 as Contact);
                                account = paramContact.AccountName;
                            }

                            if (account == contact.AccountName)
                            {
                                if (param2 is bool)
                                {
                                    var friend = bool.Parse(param2.ToString());
                                    // The update is queued through DispatcherUtil instead of
                                    // running inside the event handler. When the contact becomes a
                                    // friend and a Contact was supplied, the window is fully
                                    // reloaded with no group context. When the contact stops being
                                    // a friend, only the friend flags are cleared, and
                                    // CanEditName, CanEditRemark and EnableMoment keep their
                                    // earlier values. A friend=true event that gives only a string
                                    // changes nothing.
                                    DispatcherUtil.BeginInvoke(delegate ()
                                    {
                                        if (friend && paramContact != null)
                                        {
                                            LoadData(paramContact, "", false, null);
                                        }
                                        else if (!friend)
                                        {
                                            IsFriend = friend;
                                            contact.Friend = friend;
                                        }
                                    }, 0);

                                }
                            }
                        }
                        catch { }

                        break;
                    }
            }
        }

        /// <summary>
        /// Called with the failure result of an add or invite: an int code, -1 for transport
        /// errors, or the From string for result 16. The owner must assign it.
        /// </summary>
        public ICommand HandleAddFriend { get; set; }

        /// <summary>
        /// CRLF is replaced before the single characters so each Windows line break becomes one
        /// space. For example, "a\r\nb" gives "a b", whereas replacing "\n" first would leave "a
        /// b". A null remark throws.
        /// </summary>
        public string RemakeRemark(string remark)
        {
            string changeRemark = remark;
            changeRemark = changeRemark.Replace("\r\n", " ");
            changeRemark = changeRemark.Replace("\n", " ");
            changeRemark = changeRemark.Replace("\r", " ");

            return changeRemark;
        }

        /// <summary>
        /// Kinds of message this view model sends through WeakReferenceMessenger for its window's
        /// listener.
        /// </summary>
        public enum EditContactWindowActionType
        {
            LoadData, GoChat, BolloonGoChat, CloseEdit, AddOfficial
        }

        /// <summary>
        /// Message payload. Param carries the Contact for GoChat and is left null for the other
        /// types sent here.
        /// </summary>
        public class EditContactWindowAction
        {
            public EditContactWindowActionType Type { get; set; }
            public Object Param { get; set; }
        }
    }
}
