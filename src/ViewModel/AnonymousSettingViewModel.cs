/*
 * Backs the settings window of a group with bindable state taken from a GroupInfo. The constructor
 * copies the group's values and computed rights into properties once, takes a snapshot of the tag
 * list, and subscribes to the MqttEvent singleton's member list change so the member count follows
 * updates. Because that singleton keeps the handler, UnregisterEvent or Dispose must be called
 * when the window closes; otherwise this object stays alive and keeps updating. Search text
 * changes go to the member list view by messenger, and PaintBackground resolves and loads the two
 * wallpapers on request.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The settings window of a group or an anonymous room: its name, picture, wallpapers, member rights, sub
    /// groups and messages' lifetime.
    /// </summary>
    public class AnonymousSettingViewModel : BindableBase
    {
        private bool admin = false;
        private bool adminMenbers = false;
        private string alertMsg = "";
        private bool anonymous = false;
        private ObservableCollection<Contact> bannedList = new ObservableCollection<Contact>();
        private bool canAddMembers = false;
        private bool canChatPrivately = false;
        private bool canCreateEditPosts = false;
        private bool canCreatePrivateSubGroup = false;
        private bool canCreateSubGroup = false;
        private bool canEditGroupName = false;
        private bool canEditProfilePhoto = false;
        private bool canGroupCall = false;
        private bool canQr = false;
        private bool canRemindOthers = false;
        private bool canRemoveMembers = false;
        private Color defaultThumbColor = Colors.Transparent;
        private string defaultThumbText = "";
        private bool disbandDateVisible = false;
        private string disbandTime = "";
        private bool enableCreatePrivateSubGroup = false;
        private bool enableCreateSubGroup = false;
        private ImageSource groupChatWallPaper = null;
        private string groupName = "";
        private string groupThumb = "";
        private long lastGetSubGroupTime = 0;
        /// <summary>
        /// Default line colour, kept as a hex string.
        /// </summary>
        private string lineColor = "#ccc";
        private SimpleSubGroup mainGroup = null;
        private int memberCount = 0;
        private string msgDeleteTimeDisplay = "";
        private long msgServiveValue = 0;
        private bool noNotification = false;
        private string searchSubGroupText = "";
        private string searchText = "";
        private string selfChatWallPaperPath = "";
        private ImageSource selfChatWallPaper = null;
        /// <summary>
        /// Starts at -1 and is not set by the constructor, unlike MsgServiveValue, which comes from
        /// the group's SendDueDate.
        /// </summary>
        private long selfMsgServiveValue = -1;
        private bool sendRead = true;
        private long speakingFrequency = 0;
        private ObservableCollection<SimpleSubGroup> subGroupList = new ObservableCollection<SimpleSubGroup>();
        private int subGroupSelectCount = 0;
        private bool subGroupSelectMode = false;
        private bool switchChat = true;
        private ImageSource thumbBmp = null;
        private string titleMemberSetting = "";
        /// <summary>
        /// The group this window edits; handlers read it again later, e.g. for the member count, so
        /// replacing it changes what they show.
        /// </summary>
        private GroupInfo group;

        public AnonymousSettingViewModel(GroupInfo group)
        {
            Group = group;
            GroupId = group.ID;
            // Only GroupType 1 counts as anonymous; every other type is shown as an ordinary
            // group.
            Anonymous = group.GroupType == 1;
            GroupName = group.GroupName;
            MemberCount = group.MemberCount;
            NoNotification = group.Mute;
            // Stored inverted: the group keeps NoRead, while the switch shows sending read
            // receipts as on.
            SendRead = !group.NoRead;
            SwitchChat = group.SwitchChat;
            SpeakingFrequency = group.SpeakingFrequency;
            MsgServiveValue = group.SendDueDate;
            // Admin later decides which member search message SearchText sends.
            Admin = DataManager.GetInstance().CheckIsSelfAdmin(group);
            CanAddMembers = group.CanAddMembers();
            CanRemoveMembers = group.CanRemoveMembers();
            CanEditGroupName = group.CanEditGroupName();
            CanEditProfilePhoto = group.CanEditProfilePhoto();
            CanQr = group.CanQr();
            // Also inverted: the group's BlockPrivateChat flag becomes a positive switch.
            CanChatPrivately = !group.BlockPrivateChat();
            CanCreateEditPosts = group.CanCreateEditPosts();
            CanRemindOthers = group.CanRemindOthers();
            CanGroupCall = group.CanGroupCall();
            CanCreateSubGroup = group.CanCreateSubGroup();
            CanCreatePrivateSubGroup = group.CanCreatePrivateSubGroup();
            WindowsTitle = group.DisplayGroupTitle;
            ContactBroadcastTagViewModel tags = new ContactBroadcastTagViewModel(group);
            // The helper's handlers are removed at once, so AllTagList is a snapshot of this
            // moment that does not follow tag creation or deletion, and the event singleton holds
            // no reference to the helper.
            tags.UnRegisterEvent();
            AllTagList = tags.TagList;
            // Paired with UnregisterEvent; the singleton's reference keeps this object alive until
            // then.
            MqttEvent.GetInstance().OnMemberListChange += OnMemberListChange;
        }

        public GroupInfo Group { get => group; set => SetProperty(ref group, value); }

        /// <summary>
        /// All tags; the ones holding this group are selected (as ChatRoomSettingViewModel.AllTagList for a contact).
        /// </summary>
        public ObservableCollection<TagData> AllTagList { get; }

        /// <summary>
        /// OnMemberListChange uses this to pick out this group's events.
        /// </summary>
        public long GroupId { get; set; }

        public string WindowsTitle { get; }

        public bool Admin { get => admin; set => SetProperty(ref admin, value); }

        public bool AdminMenbers { get => adminMenbers; set => SetProperty(ref adminMenbers, value); }

        public string AlertMsg { get => alertMsg; set => SetProperty(ref alertMsg, value); }

        public bool Anonymous { get => anonymous; set => SetProperty(ref anonymous, value); }

        public ObservableCollection<Contact> BannedList { get => bannedList; set => SetProperty(ref bannedList, value); }

        public bool CanAddMembers { get => canAddMembers; set => SetProperty(ref canAddMembers, value); }

        public bool CanChatPrivately { get => canChatPrivately; set => SetProperty(ref canChatPrivately, value); }

        public bool CanCreateEditPosts { get => canCreateEditPosts; set => SetProperty(ref canCreateEditPosts, value); }

        public bool CanCreatePrivateSubGroup { get => canCreatePrivateSubGroup; set => SetProperty(ref canCreatePrivateSubGroup, value); }

        public bool CanCreateSubGroup { get => canCreateSubGroup; set => SetProperty(ref canCreateSubGroup, value); }

        public bool CanEditGroupName { get => canEditGroupName; set => SetProperty(ref canEditGroupName, value); }

        public bool CanEditProfilePhoto { get => canEditProfilePhoto; set => SetProperty(ref canEditProfilePhoto, value); }

        public bool CanGroupCall { get => canGroupCall; set => SetProperty(ref canGroupCall, value); }

        public bool CanQr { get => canQr; set => SetProperty(ref canQr, value); }

        public bool CanRemindOthers { get => canRemindOthers; set => SetProperty(ref canRemindOthers, value); }

        public bool CanRemoveMembers { get => canRemoveMembers; set => SetProperty(ref canRemoveMembers, value); }

        public Color DefaultThumbColor { get => defaultThumbColor; set => SetProperty(ref defaultThumbColor, value); }

        public string DefaultThumbText { get => defaultThumbText; set => SetProperty(ref defaultThumbText, value); }

        public bool DisbandDateVisible { get => disbandDateVisible; set => SetProperty(ref disbandDateVisible, value); }

        public string DisbandTime { get => disbandTime; set => SetProperty(ref disbandTime, value); }

        public bool EnableCreatePrivateSubGroup { get => enableCreatePrivateSubGroup; set => SetProperty(ref enableCreatePrivateSubGroup, value); }

        public bool EnableCreateSubGroup { get => enableCreateSubGroup; set => SetProperty(ref enableCreateSubGroup, value); }

        public ImageSource GroupChatWallPaper { get => groupChatWallPaper; set => SetProperty(ref groupChatWallPaper, value); }

        public string GroupName { get => groupName; set => SetProperty(ref groupName, value); }

        public string GroupThumb { get => groupThumb; set => SetProperty(ref groupThumb, value); }

        public long LastGetSubGroupTime { get => lastGetSubGroupTime; set => SetProperty(ref lastGetSubGroupTime, value); }

        public string LineColor { get => lineColor; set => SetProperty(ref lineColor, value); }

        public SimpleSubGroup MainGroup { get => mainGroup; set => SetProperty(ref mainGroup, value); }

        public int MemberCount { get => memberCount; set => SetProperty(ref memberCount, value); }

        public string MsgDeleteTimeDisplay { get => msgDeleteTimeDisplay; set => SetProperty(ref msgDeleteTimeDisplay, value); }

        public long MsgServiveValue { get => msgServiveValue; set => SetProperty(ref msgServiveValue, value); }

        public bool NoNotification { get => noNotification; set => SetProperty(ref noNotification, value); }

        public string SearchSubGroupText { get => searchSubGroupText; set => SetProperty(ref searchSubGroupText, value); }

        /// <summary>
        /// The member search: the shown member list (GroupList for an admin, GroupListNoPermission otherwise) filters by it.
        /// </summary>
        public string SearchText
        {
            get => searchText;
            set
            {
                SetProperty(ref searchText, value);
                // Sent on every assignment, even an unchanged one. Admin is read at send time, so
                // a later change of Admin switches which list the search filters.
                WeakReferenceMessenger.Default.Send(new LorraRex.Views.AnonymousMemberList.AnonymousMemberListAction()
                {
                    Type = Admin ? LorraRex.Views.AnonymousMemberList.AnonymousMemberListActionType.SearchMemberGroupData
                        : LorraRex.Views.AnonymousMemberList.AnonymousMemberListActionType.SearchMemberNoPermission,
                    Param = value
                });
            }
        }

        public string SelfChatWallPaperPath { get => selfChatWallPaperPath; set => SetProperty(ref selfChatWallPaperPath, value); }

        public ImageSource SelfChatWallPaper { get => selfChatWallPaper; set => SetProperty(ref selfChatWallPaper, value); }

        public long SelfMsgServiveValue { get => selfMsgServiveValue; set => SetProperty(ref selfMsgServiveValue, value); }

        public bool SendRead { get => sendRead; set => SetProperty(ref sendRead, value); }

        public long SpeakingFrequency { get => speakingFrequency; set => SetProperty(ref speakingFrequency, value); }

        public ObservableCollection<SimpleSubGroup> SubGroupList { get => subGroupList; set => SetProperty(ref subGroupList, value); }

        public int SubGroupSelectCount { get => subGroupSelectCount; set => SetProperty(ref subGroupSelectCount, value); }

        public bool SubGroupSelectMode { get => subGroupSelectMode; set => SetProperty(ref subGroupSelectMode, value); }

        public bool SwitchChat { get => switchChat; set => SetProperty(ref switchChat, value); }

        public ImageSource ThumbBmp { get => thumbBmp; set => SetProperty(ref thumbBmp, value); }

        public string TitleMemberSetting { get => titleMemberSetting; set => SetProperty(ref titleMemberSetting, value); }

        private void OnMemberListChange(long groupId)
        {
            // Events for other groups are ignored.
            if (groupId == GroupId)
            {
                // Posted through DispatcherUtil so the bound property changes on the dispatcher.
                // Group.MemberCount is read when the posted action runs, so it shows what the
                // group object holds then; the event carries no count.
                DispatcherUtil.BeginInvoke(() => { MemberCount = Group.MemberCount; });
            }
        }

        public void UnregisterEvent()
        {
            MqttEvent.GetInstance().OnMemberListChange -= OnMemberListChange;
        }

        /// <summary>
        /// The switch shows the group's value again (after a failed change).
        /// </summary>
        public void RefreshSwitchChat()
        {
            // Writing the field and raising the notification by hand makes the view re-read the
            // group's value whether or not the field already holds it, which puts back a toggle
            // that did not take effect.
            switchChat = Group.SwitchChat;
            OnPropertyChanged(nameof(SwitchChat));
        }

        public void AddNewSubGroup(GroupInfo groupInfo)
        {
            // The new sub group is appended at the end without sorting; IsOfficial 1 becomes true
            // and any other value false.
            SubGroupList.Add(new SimpleSubGroup(groupInfo.ID, groupInfo.MemberCount, groupInfo.GroupName, groupInfo.PhotoKey, true, true,
                groupInfo.IsPrivate, groupInfo.Favorite, 0, groupInfo.IsOfficial == 1));
        }

        /// <summary>
        /// 0: my own wallpaper of the room (a number of ConstantUtil.BG_LIST, "0" for none, or a file);
        /// 1: the group's wallpaper, the file of its background key.
        /// </summary>
        public void PaintBackground(int type)
        {
            if (type == 0)
            {
                // A null name is treated as empty, which means no own wallpaper.
                string background = Group.BackgroundFileName ?? "";
                // A name longer than two characters that exists on disk is used as a custom
                // picture file; anything else falls through to the numbered wallpapers.
                if (background.Length > 2 && File.Exists(background))
                {
                    SelfChatWallPaperPath = background;
                }
                else if (background != "" && background != "0" && background != ConstantUtil.DEFAULT_BG_CODE)
                {
                    try
                    {
                        // A number such as "3" becomes PATH_PREFIX_BACKGROUND + BG_LIST[3] +
                        // ".jpg"; a number outside BG_LIST throws and lands in the catch, which
                        // leaves no wallpaper.
                        SelfChatWallPaperPath = ConstantUtil.PATH_PREFIX_BACKGROUND + ConstantUtil.BG_LIST[CommonUtil.ParseToInt(background, 1)] + ".jpg";
                    }
                    catch
                    {
                        SelfChatWallPaperPath = "";
                    }
                }
                else
                {
                    // Empty, "0" and the default code all mean no own wallpaper.
                    SelfChatWallPaperPath = "";
                }
                // LoadImage returns null for an empty path or one missing on disk, so every
                // failure path above ends with no image.
                SelfChatWallPaper = LoadImage(SelfChatWallPaperPath);
            }
            else
            {
                // Any type other than 0 lands here. The group wallpaper is read from <data
                // folder>/<group id>/<BackgroundKey>.jpg, and an empty key means there is none.
                string path = Group.BackgroundKey == "" ? "" : Path.Combine(DataManager.GetInstance().GetFolder(), Group.ID.ToString(), Group.BackgroundKey + ".jpg");
                GroupChatWallPaper = LoadImage(path);
            }
        }

        private static ImageSource LoadImage(string path)
        {
            // Null means no image is shown, for an empty path, a missing file, or a file that
            // cannot be loaded.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            try
            {
                // Uri needs an absolute path, so a relative one is made full first; passing the
                // relative string would throw.
                return new BitmapImage(new Uri(Path.GetFullPath(path)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            // Does the same as UnregisterEvent; calling either one releases the singleton's
            // reference.
            UnregisterEvent();
        }
    }
}
