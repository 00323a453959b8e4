/*
 * Drives the create-group window on top of the member list and request handling inherited from
 * CreateGroupMemberListViewModel. The constructor sets labels from application resources and
 * forwards change notifications of inherited properties to this window's own names for them, so
 * bindings to GroupName, GroupThumbPath and MemberCount update. The Receive override filters the
 * window's messages before the base sees them. GetPresignedLink copies the management page's
 * choices onto inherited properties and then sends the create action.
 */
using System.Collections.Generic;
using System.Windows;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The two steps of creating a group (1: name, picture, settings; 2: members). The members and the request
    /// are those of CreateGroupMemberListViewModel, which answers the window's CreateGroupWindowAction messages.
    /// </summary>
    public class CreateAllTypeGroupWindowViewModel : CreateGroupMemberListViewModel
    {
        private int step = 1;
        private string btnNext = "";
        private string btnCancel = "";
        /// <summary>
        /// Next stays disabled until an EnableCreateGroup message arrives.
        /// </summary>
        private bool nextEnabled = false;
        private string groupDesc = "";
        private string userName = "";
        private string userThumbPath = "";
        private string dateValue1 = "";
        private bool subGroupType = false;
        private string strSubGroupType = "";
        private string descSubGroupType = "";
        private string defaultThumbText = "";
        private string userThumbText = "";

        public CreateAllTypeGroupWindowViewModel(ConstantUtil.GROUP_TYPE type, long mainGroupId)
        {
            GroupType = type;
            MainGroupId = mainGroupId;
            // A missing resource falls back to "" rather than null.
            BtnNext = Application.Current.Resources["CreateAllTypeGroupBtnNext"]?.ToString() ?? "";
            BtnCancel = Application.Current.Resources["BtnCancel"]?.ToString() ?? "";
            // Only temporary groups show a date title; other types get "".
            TitleDate1 = type == ConstantUtil.GROUP_TYPE.Temporary ? Application.Current.Resources["CreateAllTypeGroupTitleDate"]?.ToString() ?? "" : "";
            TitleGroupEmptyHint = Application.Current.Resources["CreateAllTypeGroupNameHint"]?.ToString() ?? "";
            StrSubGroupType = Application.Current.Resources["TxtNoPrivateSubChatroomType"]?.ToString() ?? "";
            DescSubGroupType = Application.Current.Resources["TxtNoPrivateSubChatroomDesc"]?.ToString() ?? "";
            // Holds the settings page edited in step 1; GetPresignedLink reads from it and Dispose
            // releases it.
            manageViewModel = new GroupManagementViewModel();
            // GroupName, GroupThumbPath and MemberCount only wrap inherited properties, so their
            // change events are raised here whenever the wrapped property changes; without this
            // handler those bindings would go stale.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Members))
                {
                    OnPropertyChanged(nameof(MemberCount));
                }
                else if (e.PropertyName == nameof(ThumbPath))
                {
                    OnPropertyChanged(nameof(GroupThumbPath));
                }
                else if (e.PropertyName == nameof(NumberCount))
                {
                    // A change of NumberCount refreshes GroupName.
                    OnPropertyChanged(nameof(GroupName));
                }
            };
        }

        public GroupManagementViewModel manageViewModel { get; }

        public ConstantUtil.GROUP_TYPE GroupType { get; }

        public long MainGroupId { get; set; }

        public int Step { get => step; set => SetProperty(ref step, value); }

        public string BtnNext { get => btnNext; set => SetProperty(ref btnNext, value); }

        public string BtnCancel { get => btnCancel; set => SetProperty(ref btnCancel, value); }

        public bool NextEnabled { get => nextEnabled; set => SetProperty(ref nextEnabled, value); }

        public string GroupName
        {
            get => DisplayName;
            // A null name is stored as "".
            set => DisplayName = value ?? "";
        }

        public string GroupDesc { get => groupDesc; set => SetProperty(ref groupDesc, value); }

        public string GroupThumbPath
        {
            get => ThumbPath;
            set => ThumbPath = value;
        }

        public string DefaultThumbText { get => defaultThumbText; set => SetProperty(ref defaultThumbText, value); }

        public string UserName { get => userName; set => SetProperty(ref userName, value); }

        public string UserThumbPath { get => userThumbPath; set => SetProperty(ref userThumbPath, value); }

        public string UserThumbText { get => userThumbText; set => SetProperty(ref userThumbText, value); }

        public string DateValue1 { get => dateValue1; set => SetProperty(ref dateValue1, value); }

        public string TitleDate1 { get; }

        public string TitleGroupEmptyHint { get; }

        public string MemberCount
        {
            get => Members;
            set => Members = value;
        }

        /// <summary>
        /// True for a private sub group.
        /// </summary>
        public bool SubGroupType { get => subGroupType; set => SetProperty(ref subGroupType, value); }

        public string StrSubGroupType { get => strSubGroupType; set => SetProperty(ref strSubGroupType, value); }

        public string DescSubGroupType { get => descSubGroupType; set => SetProperty(ref descSubGroupType, value); }

        public void SetDefaultMember(List<Contact> contacts)
        {
            // Calls the base directly, because this class's own Receive drops LoadData.
            base.Receive(new CreateGroupWindowAction { Type = CreateGroupWindowActionType.LoadData, Param = contacts });
        }

        /// <summary>
        /// The window's LoadData messages are for its member list control (the default members come through
        /// SetDefaultMember); EnableCreateGroup (members chosen, a request running) enables Next; the others go to
        /// the create-group steps.
        /// </summary>
        public override void Receive(CreateGroupWindowAction obj)
        {
            if (obj.Type == CreateGroupWindowActionType.EnableCreateGroup)
            {
                // Param must be a bool or text that bool.Parse accepts; anything else throws a
                // FormatException, and a null Param throws before that.
                NextEnabled = bool.Parse(obj.Param.ToString());
            }
            else if (obj.Type != CreateGroupWindowActionType.LoadData)
            {
                base.Receive(obj);
            }
        }

        public void RemoveMember(Contact contact)
        {
            // Goes through the override, which passes RemoveMember on to the base.
            Receive(new CreateGroupWindowAction { Type = CreateGroupWindowActionType.RemoveMember, Param = contact });
        }

        /// <summary>
        /// Takes the settings of the management page and sends the create request (pictures first).
        /// </summary>
        public void GetPresignedLink()
        {
            // Every copy must happen before the CreateGroup action below, so the request is
            // handled with the page's current values; later edits on the page count only if this
            // runs again.
            CanQr = manageViewModel.CanQr;
            MsgServiveValue = manageViewModel.MsgServiveValue;
            WallPaperPath = manageViewModel.WallPaperPath;
            CanEditProfilePhoto = manageViewModel.CanEditProfilePhoto;
            CanEditGroupName = manageViewModel.CanEditGroupName;
            CanAddMembers = manageViewModel.CanAddMembers;
            CanRemoveMembers = manageViewModel.CanRemoveMembers;
            CanCreateEditPosts = manageViewModel.CanCreateEditPosts;
            CanRemindOthers = manageViewModel.CanRemindOthers;
            CanGroupCall = manageViewModel.CanGroupCall;
            CanChatPrivately = manageViewModel.CanChatPrivately;
            SpeakingFrequency = manageViewModel.SpeakingFrequency;
            SwitchChat = manageViewModel.SwitchChat;
            Receive(new CreateGroupWindowAction { Type = CreateGroupWindowActionType.CreateGroup });
        }

        public new void Dispose()
        {
            manageViewModel.Dispose();
            base.Dispose();
        }
    }
}
