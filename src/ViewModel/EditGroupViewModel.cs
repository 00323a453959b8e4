/*
 * View model for a window that shows and renames a group chat or a tag. It receives
 * EditGroupWindowAction messages on the default WeakReferenceMessenger, stores the loaded
 * GroupInfo or TagData, and fills bindable properties through DispatcherUtil.BeginInvoke. A group
 * rename calls AccountManager.ChangeChatroomTitle. On success it updates the GroupInfo and the
 * database, then broadcasts GroupTitleChanged; every reply resets the shown name from
 * GroupInfo.GroupName. The messenger registration made in the constructor lasts until Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Implementing IRecipient lets Register(this) route every EditGroupWindowAction on the default
    /// messenger to Receive, including the ones this class sends itself.
    /// </summary>
    class EditGroupViewModel : BindableBase, IDisposable, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Set by LoadGroup and LoadTag on the dispatcher; the rename, cancel, crop and kick
        /// handlers read these fields afterwards.
        /// </summary>
        private GroupInfo groupInfo = null;
        private TagData tagData = null;
        private string thumbPath = "";
        private string displayName = "";
        private string members = "";
        private string editDisplayName = "";
        private string numberCount = "";
        private bool editingDisplayName = false;
        private string displayText = "";
        private string seedText = "";
        private bool canEdit = false;

        public EditGroupViewModel()
        {
            LanguageUtil.SetLanguage();
            StartEditNickNameCommand = new SimpleCommand(StartEditNickName);
            EndEditNickNameCommand = new SimpleCommand(EndEditNickName);
            ChangeGroupNameCommand = new SimpleCommand(ChangeGroupName);

            CropImageCommand = new SimpleCommand(CropImage);

            // Messages this instance sends (ShowFileWindow, GroupTitleChanged, ShowNoPermission)
            // also reach Receive, where no case matches them.
            RegisterMessenger();
        }
        private void RegisterMessenger()
        {
            WeakReferenceMessenger.Default.Register<EditGroupWindowViewModel.EditGroupWindowAction>(this);
        }
        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<EditGroupWindowViewModel.EditGroupWindowAction>(this);
        }

        public ICommand CropImageCommand { get; set; }

        public ICommand ChangeGroupNameCommand { get; set; }
        public ICommand StartEditNickNameCommand { get; set; }
        public ICommand EndEditNickNameCommand { get; set; }
        private void CropImage(object value)
        {
            // Carries the current groupInfo as Param; it is null if only a tag was loaded.
            WeakReferenceMessenger.Default.Send<EditGroupWindowViewModel.EditGroupWindowAction>(new EditGroupWindowViewModel.EditGroupWindowAction() { Type = EditGroupWindowViewModel.EditGroupWindowActionType.ShowFileWindow, Param = groupInfo });
        }
        private void ChangeGroupName(object value)
        {
            // value is the edited text; an unchanged name just leaves edit mode and restores the
            // edit box from the group.
            if (value.ToString() != DisplayName)
            {
                // DisplayName is set before the server answers, and DisplayText follows it through
                // its setter; SetGroupName's callbacks later overwrite both from
                // groupInfo.GroupName.
                DisplayName = value.ToString();
                if (groupInfo != null)
                {
                    SetGroupName(DisplayName);
                }
                else if (tagData != null)
                {
                    SetTagName(DisplayName);
                }
                EditingDisplayName = false;
            }
            else
            {
                EditDisplayName = groupInfo.GroupName;
                EditingDisplayName = false;
            }
        }
        private void SetTagName(string displayName)
        {
        }
        private void SetGroupName(string displayName)
        {
            // Arguments after the two callbacks are the account, the stored token, the group ID
            // and the new name; the first callback gets the JSON reply, the second an error.
            AccountManager.GetInstance().ChangeChatroomTitle((data) =>
            {
                var result = data as JsonObject;
                int rc = int.Parse(result["rc"].ToString());
                // rc 1 is handled as success and rc 31 as missing permission; any other code
                // leaves groupInfo unchanged, so the reset below restores the old name.
                if (rc == 1)
                {
                    // The in-memory model is updated before the database write and the broadcast,
                    // so receivers of GroupTitleChanged see the new GroupName on the Param object.
                    groupInfo.GroupName = displayName;
                    DBManager.GetInstance().UpdateGroupTitle(groupInfo.ID, displayName);
                    WeakReferenceMessenger.Default.Send<EditGroupWindowViewModel.EditGroupWindowAction>(new EditGroupWindowViewModel.EditGroupWindowAction() { Type = EditGroupWindowViewModel.EditGroupWindowActionType.GroupTitleChanged, Param = groupInfo });

                }
                else if(rc == 31)
                {
                    WeakReferenceMessenger.Default.Send<EditGroupWindowViewModel.EditGroupWindowAction>(new EditGroupWindowViewModel.EditGroupWindowAction() { Type = EditGroupWindowViewModel.EditGroupWindowActionType.ShowNoPermission});
                }
                // Runs for every rc: after success it confirms the new name, otherwise it reverts
                // the optimistic DisplayName set in ChangeGroupName.
                DisplayName = groupInfo.GroupName;
                EditDisplayName = groupInfo.GroupName;
            }, (e) =>
            {
                // On a failed request the visible name and edit text return to the last stored
                // group name.
                DisplayName = groupInfo.GroupName;
                EditDisplayName = groupInfo.GroupName;
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupInfo.ID, displayName);
        }
        private void StartEditNickName(object value)
        {
            EditingDisplayName = true;
        }
        /// <summary>
        /// Cancelling discards typed text by reloading the edit box from whichever source object is
        /// set, checking the group first.
        /// </summary>
        private void EndEditNickName(object value)
        {
            EditingDisplayName = false;
            if(groupInfo != null)
            {
                EditDisplayName = groupInfo.GroupName;
            }
            else if(tagData != null)
            {
                EditDisplayName = tagData.TagName;
            }
        }
        public bool EditingDisplayName
        {
            get { return editingDisplayName; }
            set
            {
                if (editingDisplayName != value)
                {
                    editingDisplayName = value;
                    OnPropertyChanged("EditingDisplayName");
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
        public string DisplayName
        {
            get { return displayName; }
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                    // Keeps DisplayText in step with every change of DisplayName.
                    DisplayText = displayName;
                }
            }
        }
        public string EditDisplayName
        {
            get { return editDisplayName; }
            set
            {
                if (editDisplayName != value)
                {
                    // A value longer than 30 characters is dropped: the inner assignment passes
                    // the current field, which the inequality check ignores, so the field and the
                    // counter stay as they were.
                    if (value.Length > 30)
                    {
                        EditDisplayName = editDisplayName;
                        return;
                    }
                    editDisplayName = value;
                    OnPropertyChanged("EditDisplayName");
                    // For example, "Sales" gives "(5/30)".
                    NumberCount = "(" + EditDisplayName.Length.ToString() + "/30" + ")";
                }
            }
        }

        public void Receive(EditGroupWindowViewModel.EditGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                // Both load types are handled alike; the Param type decides between group and tag,
                // and any other Param is ignored.
                case EditGroupWindowViewModel.EditGroupWindowActionType.LoadData:
                case EditGroupWindowViewModel.EditGroupWindowActionType.LoadDataWithoutMe:
                    if (obj.Param is GroupInfo)
                    {
                        LoadGroup(obj.Param as GroupInfo);
                    }else if(obj.Param is TagData)
                    {
                        LoadTag(obj.Param as TagData);
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.KickContactSuccess:

                    if (obj.Param is Contact)
                    {
                        Contact contact = obj.Param as Contact;
                        // The member removal and count text run together in one dispatcher call,
                        // the same path that LoadGroup uses to set groupInfo.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                                RemoveGroupContact(groupInfo, contact);
                                // member_count is a format string from the application resources,
                                // filled with groupInfo.MemberCount.
                                Members = string.Format(System.Windows.Application.Current.Resources["member_count"].ToString(), groupInfo.MemberCount);
                        });
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.SetProtrarte:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // A Param that is not a string makes ThumbPath null.
                        ThumbPath = obj.Param as string;
                    });
                    break;
            }
            
        }
        private void LoadTag(TagData tagData)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Tags are never editable here, get a fixed image and no seed or member text.
                CanEdit = false;
                this.tagData = tagData;
                SeedText = "";
                DisplayText = tagData.TagName;
                ThumbPath = "/Resources/tag_img.png";
                DisplayName = tagData.TagName;
                EditDisplayName = tagData.TagName;
                Members = "";
            });
        }
        private void LoadGroup(GroupInfo groupInfo)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Group type 1 is read-only; every other type may be renamed.
                CanEdit = groupInfo.GroupType == 1 ? false : true;
                this.groupInfo = groupInfo;
                SeedText = groupInfo.ID.ToString();
                DisplayText = groupInfo.GroupName;
                ThumbPath = groupInfo.ThumbPath;
                // The default square placeholder is replaced by its circular variant for display.
                if (ThumbPath == "/Resources/default_img.jpg")
                    ThumbPath = "/Resources/default_img_circle.png";
                DisplayName = groupInfo.GroupName;
                EditDisplayName = groupInfo.GroupName;
                Members = string.Format(System.Windows.Application.Current.Resources["member_count"].ToString(), groupInfo.MemberCount);
            });
        }

        /// <summary>
        /// Removes every member entry whose account field equals contact.AccountName from the JSON
        /// member list, then writes the list back as a string; an empty MemberList is left
        /// untouched.
        /// </summary>
        private void RemoveGroupContact(GroupInfo gInfo, Contact contact)
        {
            if(gInfo.MemberList != "")
            {
                JsonArray jMemberList = CommonUtil.GetJArray(gInfo.MemberList);
                bool removed = false;
                // The foreach breaks after each removal, because changing the array invalidates
                // the running enumeration, and the scan restarts. For example, with entries [amy,
                // bob, amy] and contact amy, pass one removes the first amy, pass two the second,
                // and pass three finds none and ends the loop.
                do
                {
                    removed = false;
                    foreach (var item in jMemberList.OfType<JsonObject>())
                    {
                        if (item[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString() == contact.AccountName)
                        {
                            removed = true;
                            jMemberList.Remove(item);
                            break;
                        }
                    }
                } while (removed);

                // Reserialized with ToRelaxedJson, so later removals parse the updated list.
                gInfo.MemberList = jMemberList.ToRelaxedJson();
            }
        }
        public void Dispose()
        {
            // Ends the registration made in the constructor, so this instance stops receiving
            // window actions.
            UnregisterMessenger();
        }
        public string ThumbPath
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
        public string DisplayText
        {
            get { return displayText; }
            set
            {
                if (displayText != value)
                {
                    displayText = value;
                    OnPropertyChanged("DisplayText");
                }
            }
        }
        public string SeedText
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
        public string Members
        {
            get { return members; }
            set
            {
                if (members != value)
                {
                    members = value;
                    OnPropertyChanged("Members");
                }
            }
        }
        /// <summary>
        /// False for tags and for groups of type 1, as set by LoadTag and LoadGroup.
        /// </summary>
        public bool CanEdit
        {
            get { return canEdit; }
            set
            {
                if (canEdit != value)
                {
                    canEdit = value;
                    OnPropertyChanged("CanEdit");
                }
            }
        }
    }
}
