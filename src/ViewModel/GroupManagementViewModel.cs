/*
 * Holds the bindable settings of a group management screen: two drop-down lists of fixed long
 * values with a chosen value for each, a wallpaper path and image, a set of member-permission
 * switches, and a set of visibility and group-kind flags. Every public property wraps one private
 * field. Its setter stores the new value and calls OnPropertyChanged with the property's name only
 * when the value differs, so assigning the current value raises nothing. No property reads or
 * changes another, so any link between them, such as hiding sections for a sub-group, has to be
 * made by the code that sets them.
 */
using CommunityToolkit.Mvvm.Input;
using System.Windows.Media;
using Microsoft.Win32;
using rmg = CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using LorraRex.ViewModel;
using log4net;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.ViewModel
{
    public class GroupManagementViewModel : BindableBase, IDisposable
    {
        // 下拉选单
        private CollectionView msgServiveComboBox = new CollectionView(new List<long> { 0, 1800000, 43200000, 86400000, 259200000, 604800000, 1296000000, 2592000000 });
        /// <summary>
        /// Five ascending long values starting at 0 for the second drop-down. As with the list
        /// above, no field keeps the List itself, so offering other choices means assigning a new
        /// CollectionView through FrequencyComboBox.
        /// </summary>
        private CollectionView frequencyComboBox = new CollectionView(new List<long> { 0, 3000, 5000, 10000, 30000 });
        private bool canQr = false;
        /// <summary>
        /// Starts at 0, the first entry of the first drop-down, but the setter accepts any long,
        /// including values that list does not offer.
        /// </summary>
        private long msgServiveValue = 0;
        /// <summary>
        /// Path and image are separate fields: setting WallPaperPath never loads or replaces
        /// GroupChatWallPaper, so callers must update both for them to agree.
        /// </summary>
        private string wallPaperPath = "";
        private ImageSource groupChatWallPaper = null;
        /// <summary>
        /// The permission switches below start false except CanCreateEditPosts, CanGroupCall and
        /// CanChatPrivately, which start true, so bindings read true for those three before
        /// anything is assigned.
        /// </summary>
        private bool canEditProfilePhoto = false;
        private bool canEditGroupName = false;
        private bool canAddMembers = false;
        private bool canRemoveMembers = false;
        private bool canCreateEditPosts = true;
        private bool canRemindOthers = false;
        private bool canGroupCall = true;
        private bool canChatPrivately = true;
        private bool canCreateSubGroup = false;
        private bool canCreatePrivateSubGroup = false;
        /// <summary>
        /// Starts at 0, matching the first frequency choice; like MsgServiveValue, it is never
        /// checked against its list.
        /// </summary>
        private long speakingFrequency = 0;
        private bool switchChat = true;
        /// <summary>
        /// All four visibility flags start true and nothing in this class clears them, so they stay
        /// true until a caller sets them.
        /// </summary>
        private bool memberPermissionVisible = true;
        private bool wallPaperVisible = true;
        private bool banAllVisible = true;
        private bool frequencyVisible = true;
        /// <summary>
        /// A new instance describes a non-temporary group that is not a sub-group, yet
        /// SubGroupIsPrivate starts true; nothing here ties that flag to IsSubGroup.
        /// </summary>
        private bool isSubGroup = false;
        private bool isTemporary = false;
        private bool subGroupIsPrivate = true;

        /// <summary>
        /// Empty body: every default comes from the field initializers above, so a new instance is
        /// complete as soon as it is constructed.
        /// </summary>
        public GroupManagementViewModel()
        {
        }

        /// <summary>
        /// The class holds no handles or subscriptions to release, so the body is empty and calling
        /// it any number of times changes nothing.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// CollectionView is compared by reference here, so assigning a new view over the same
        /// numbers still raises a change, while assigning the current view again does not.
        /// </summary>
        public CollectionView MsgServiveComboBox
        {
            get => msgServiveComboBox;
            set
            {
                if (msgServiveComboBox != value)
                {
                    msgServiveComboBox = value;
                    OnPropertyChanged(nameof(MsgServiveComboBox));
                }
            }
        }

        public CollectionView FrequencyComboBox
        {
            get => frequencyComboBox;
            set
            {
                if (frequencyComboBox != value)
                {
                    frequencyComboBox = value;
                    OnPropertyChanged(nameof(FrequencyComboBox));
                }
            }
        }

        public bool CanQr
        {
            get => canQr;
            set
            {
                if (canQr != value)
                {
                    canQr = value;
                    OnPropertyChanged(nameof(CanQr));
                }
            }
        }

        public long MsgServiveValue
        {
            get => msgServiveValue;
            set
            {
                if (msgServiveValue != value)
                {
                    msgServiveValue = value;
                    OnPropertyChanged(nameof(MsgServiveValue));
                }
            }
        }

        /// <summary>
        /// Strings compare by value, so an equal path built elsewhere raises nothing; null is
        /// stored as given and counts as different from the initial empty string.
        /// </summary>
        public string WallPaperPath
        {
            get => wallPaperPath;
            set
            {
                if (wallPaperPath != value)
                {
                    wallPaperPath = value;
                    OnPropertyChanged(nameof(WallPaperPath));
                }
            }
        }

        /// <summary>
        /// Compared by reference: a second image object decoded from the same file counts as a
        /// change and is raised.
        /// </summary>
        public ImageSource GroupChatWallPaper
        {
            get => groupChatWallPaper;
            set
            {
                if (groupChatWallPaper != value)
                {
                    groupChatWallPaper = value;
                    OnPropertyChanged(nameof(GroupChatWallPaper));
                }
            }
        }

        public bool CanEditProfilePhoto
        {
            get => canEditProfilePhoto;
            set
            {
                if (canEditProfilePhoto != value)
                {
                    canEditProfilePhoto = value;
                    OnPropertyChanged(nameof(CanEditProfilePhoto));
                }
            }
        }

        public bool CanEditGroupName
        {
            get => canEditGroupName;
            set
            {
                if (canEditGroupName != value)
                {
                    canEditGroupName = value;
                    OnPropertyChanged(nameof(CanEditGroupName));
                }
            }
        }

        public bool CanAddMembers
        {
            get => canAddMembers;
            set
            {
                if (canAddMembers != value)
                {
                    canAddMembers = value;
                    OnPropertyChanged(nameof(CanAddMembers));
                }
            }
        }

        public bool CanRemoveMembers
        {
            get => canRemoveMembers;
            set
            {
                if (canRemoveMembers != value)
                {
                    canRemoveMembers = value;
                    OnPropertyChanged(nameof(CanRemoveMembers));
                }
            }
        }

        public bool CanCreateEditPosts
        {
            get => canCreateEditPosts;
            set
            {
                if (canCreateEditPosts != value)
                {
                    canCreateEditPosts = value;
                    OnPropertyChanged(nameof(CanCreateEditPosts));
                }
            }
        }

        public bool CanRemindOthers
        {
            get => canRemindOthers;
            set
            {
                if (canRemindOthers != value)
                {
                    canRemindOthers = value;
                    OnPropertyChanged(nameof(CanRemindOthers));
                }
            }
        }

        public bool CanGroupCall
        {
            get => canGroupCall;
            set
            {
                if (canGroupCall != value)
                {
                    canGroupCall = value;
                    OnPropertyChanged(nameof(CanGroupCall));
                }
            }
        }
        public bool CanChatPrivately
        {
            get => canChatPrivately;
            set
            {
                if (canChatPrivately != value)
                {
                    canChatPrivately = value;
                    OnPropertyChanged(nameof(CanChatPrivately));
                }
            }
        }
        public bool CanCreateSubGroup
        {
            get => canCreateSubGroup;
            set
            {
                if (canCreateSubGroup != value)
                {
                    canCreateSubGroup = value;
                    OnPropertyChanged(nameof(CanCreateSubGroup));
                }
            }
        }

        public bool CanCreatePrivateSubGroup
        {
            get => canCreatePrivateSubGroup;
            set
            {
                if (canCreatePrivateSubGroup != value)
                {
                    canCreatePrivateSubGroup = value;
                    OnPropertyChanged(nameof(CanCreatePrivateSubGroup));
                }
            }
        }

        /// <summary>
        /// Stored even while FrequencyVisible is false; hiding the section does not reset or lock
        /// this value.
        /// </summary>
        public long SpeakingFrequency
        {
            get => speakingFrequency;
            set
            {
                if (speakingFrequency != value)
                {
                    speakingFrequency = value;
                    OnPropertyChanged(nameof(SpeakingFrequency));
                }
            }
        }

        /// <summary>
        /// Defaults to true and is independent of the permission switches above, so turning it off
        /// leaves CanChatPrivately and the rest unchanged.
        /// </summary>
        public bool SwitchChat
        {
            get => switchChat;
            set
            {
                if (switchChat != value)
                {
                    switchChat = value;
                    OnPropertyChanged(nameof(SwitchChat));
                }
            }
        }

        public bool MemberPermissionVisible
        {
            get => memberPermissionVisible;
            set
            {
                if (memberPermissionVisible != value)
                {
                    memberPermissionVisible = value;
                    OnPropertyChanged(nameof(MemberPermissionVisible));
                }
            }
        }

        public bool WallPaperVisible
        {
            get => wallPaperVisible;
            set
            {
                if (wallPaperVisible != value)
                {
                    wallPaperVisible = value;
                    OnPropertyChanged(nameof(WallPaperVisible));
                }
            }
        }

        public bool BanAllVisible
        {
            get => banAllVisible;
            set
            {
                if (banAllVisible != value)
                {
                    banAllVisible = value;
                    OnPropertyChanged(nameof(BanAllVisible));
                }
            }
        }

        public bool FrequencyVisible
        {
            get => frequencyVisible;
            set
            {
                if (frequencyVisible != value)
                {
                    frequencyVisible = value;
                    OnPropertyChanged(nameof(FrequencyVisible));
                }
            }
        }

        /// <summary>
        /// Changing this raises only IsSubGroup; MemberPermissionVisible, WallPaperVisible and the
        /// other flags keep their values unless each is set separately.
        /// </summary>
        public bool IsSubGroup
        {
            get => isSubGroup;
            set
            {
                if (isSubGroup != value)
                {
                    isSubGroup = value;
                    OnPropertyChanged(nameof(IsSubGroup));
                }
            }
        }
        public bool IsTemporary
        {
            get => isTemporary;
            set
            {
                if (isTemporary != value)
                {
                    isTemporary = value;
                    OnPropertyChanged(nameof(IsTemporary));
                }
            }
        }
        public bool SubGroupIsPrivate
        {
            get => subGroupIsPrivate;
            set
            {
                if (subGroupIsPrivate != value)
                {
                    subGroupIsPrivate = value;
                    OnPropertyChanged(nameof(SubGroupIsPrivate));
                }
            }
        }
    }
}
