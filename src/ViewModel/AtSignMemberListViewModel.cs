/*
 * Builds and keeps the member list shown for @-mentions in a group chat, driven by AtSignAction
 * messages received through WeakReferenceMessenger. A LoadData or LoadWithFilter message parses
 * the group's member JSON, which stays cached in MemberList until the group changes. It turns each
 * member into a Contact with either a thumbnail or a default initial and colour, then publishes
 * the result through ContactList. Publishing an empty list sends a close message, and switching
 * groups sends a close message for the previous group. Thumbnail-loaded events from MqttEvent
 * refresh matching contacts on the dispatcher, and Dispose removes both subscriptions made in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Views;
using Color = System.Windows.Media.Color;

namespace LorraRex.ViewModel;

public class AtSignMemberListViewModel : BindableBase, IDisposable, IRecipient<AtSignMemberListViewModel.AtSignAction>
{
    /// <summary>
    /// Message payload: Type picks the action, Param carries the GroupInfo for the load actions,
    /// and Text carries the filter for LoadWithFilter.
    /// </summary>
    public class AtSignAction
    {
        public AtSignActionType Type { get; set; }
        public object Param { get; set; }
        public string Text { get; set; }
    }

    public enum AtSignActionType
    {
        LoadData,
        LoadWithFilter,
        SelectionUp,
        SelectionDown,
        SelectionEnter
    }

    private ObservableCollection<Contact> contactList;

    public Contact currentContactItem = null;

    /// <summary>
    /// Parsed member array of the group in GroupId. It is kept between loads so that repeated
    /// filtering of the same group does not parse the JSON again, and it is reset to null when a
    /// different group arrives.
    /// </summary>
    private JsonArray MemberList = null;
    /// <summary>
    /// 0 means no group has been loaded yet, so no close message is sent for a previous group.
    /// </summary>
    public long GroupId = 0;

    /// <summary>
    /// Chooses which close message the ContactList setter sends when the list becomes empty:
    /// MyAtSignAction when true, MainChatAction otherwise.
    /// </summary>
    public bool UseAtSignAction = false;
    
    public AtSignMemberListViewModel()
    {
        LanguageUtil.SetLanguage();
        RegisterMessenger();
    }

    void RegisterMessenger()
    {
        MqttEvent.GetInstance().OnThumbLoaded += AtSignMemberListViewModel_OnThumbLoaded;
        WeakReferenceMessenger.Default.Register<AtSignAction>(this);       
    }

    private void UnregisterMessenger()
    {
        WeakReferenceMessenger.Default.Unregister<AtSignAction>(this);
        MqttEvent.GetInstance().OnThumbLoaded -= AtSignMemberListViewModel_OnThumbLoaded;
    }

    /// <summary>
    /// The work is posted to the dispatcher. ContactList is checked again inside the posted action
    /// because it can be replaced before that action runs.
    /// </summary>
    private void AtSignMemberListViewModel_OnThumbLoaded(List<string> imagePathMap)
    {
        if(ContactList == null)
        {
            return;
        }

        DispatcherUtil.BeginInvoke(() =>{

            if(ContactList == null)
            {
                return;
            }

            foreach (var path in imagePathMap)
            {
                // The loop runs up to Count inclusive, but the Count > j test keeps indexing in
                // range. For each path, only the first contact whose ThumbPath equals that path
                // and whose ThumbBmp is not already that path is refreshed, then the search moves
                // on to the next path.
                for (int j = 0; j <= ContactList.Count; j++)
                {
                    if (ContactList.Count > j  && ContactList[j].ThumbPath != null && ContactList[j].ThumbPath.Equals(path) 
                            && !ContactList[j].ThumbBmp.Equals(path))
                    {
                        SetThumbBmp(ContactList[j]);
                        break;
                    }
                }
            }
        });
    }

    public void Receive(AtSignAction obj)
    {
        // Only the two load actions are handled here; the selection actions pass through with no
        // effect.
        switch (obj.Type)
        {
            case AtSignActionType.LoadData:
            {
                var groupInfo = obj.Param as GroupInfo;

                // A different group clears the cached member array and sends AtSignClose for the
                // previous group id before loading. Param must be a GroupInfo, because its ID is
                // read without a null check.
                if (groupInfo.ID != GroupId)
                {
                    MemberList = null;

                    if(GroupId != 0)
                    {
                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
                        {
                            Type = MainChatViewModel.MainChatActionType.AtSignClose,
                            Param = GroupId
                        });
                    }
                }

                LoadData(groupInfo);
                break;
            }
            case AtSignActionType.LoadWithFilter:
            {
                var groupInfo = obj.Param as GroupInfo;

                if (groupInfo.ID != GroupId)
                {
                    MemberList = null;
                    
                    if(GroupId != 0)
                    {
                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
                        {
                            Type = MainChatViewModel.MainChatActionType.AtSignClose,
                            Param = GroupId
                        });
                    }
                }

                LoadDataWithFilter(groupInfo, obj.Text);
                break;
            }
        }
    }
    
    private void LoadData(GroupInfo groupInfo)
    {
        GroupId = groupInfo.ID;

        var anonymousFormat = Application.Current.Resources["Anonymous00"].ToString();

        if (MemberList == null)
        {
            MemberList = CommonUtil.GetJArray(groupInfo.MemberList);
        }

        var list = new List<string>();
        
        var contactList = new ObservableCollection<Contact>();

        // The everyone entry always comes first in the unfiltered list, ahead of all members.
        var everyoneContact = new Contact(0, "everyone", "", anonymousFormat, "", false, false, "", "", false, "", "", "", 0, false, false, true, 0, 0, false, "", 0, 0, 0, false, "", 0, -1, 0, 0, 0, 0);
        everyoneContact.ThumbBmp = "/Resources/Icon/Icon_Everyone_120_Fill_A5.png";
        contactList.Add(everyoneContact);
        
        for (var i = 0; i < MemberList.Count; i++)
        {
            var jUser = MemberList[i].AsObject();
            var accountName = jUser[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();

            // The user's own account and accounts starting with that prefix are never offered.
            if (accountName.Equals(CommonUtil.GetMyUserName(groupInfo))
                || accountName.StartsWith("mmeIX")
                )
            {
                continue;
            }

            Contact contact;

            // Anonymous groups resolve members through the anonymous lookup. Other groups use the
            // stored contact, and when none exists they build one from the member JSON, using the
            // an field with the account name as fallback and reading show_at as a number.
            if (groupInfo.GroupType == Constants.GroupType.ANONYMOUS)
            {
                contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, accountName);
            }
            else
            {
                contact = DataManager.GetInstance().GetContact(accountName);
                if (contact == null)
                {
                    var id = CommonUtil.GetStringFromJson(jUser, "an", accountName);
                    var access = CommonUtil.GetStringFromJson(jUser, "id", "");
                    var show_at = CommonUtil.GetLongFromJson(jUser, "show_at");
                    var nick_name = CommonUtil.GetStringFromJson(jUser, "id", "");
                    contact = new Contact(0, accountName, nick_name, id, "", false, false, "", "", false, "", "", access, 0, false, false, true, 0, 0, false, "", 0, show_at, 0, false, "", 0, -1, 0, 0, 0, 0);
                }
            }

            // A photo key with no local thumbnail file makes the contact use the remote image URL,
            // built from the photo domain, the user folder and the key. Otherwise SetThumbBmp sets
            // the local path or a default avatar.
            if (!ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey) && !File.Exists(contact.ThumbPath))
            {
                contact.ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + contact.PhotoKey;
            }
            else
            {
                SetThumbBmp(contact);
                
                if(contact.ThumbBmp.Length == 0 && !ProfileHandler.IsEmptyPhotoKey(contact.PhotoKey))
                {
                    list.Add(contact.ThumbPath);
                }
            }
            
            contactList.Add(contact);
        }

        ContactList = contactList;

        // Collected thumbnail paths are handed to LoadImageUtil in one batch after the list is
        // published.
        if(list.Count > 0)
        {
            LoadImageUtil.GetInstance().Add(list);
        }
        
        if(ContactList.Count == 0)
        {
            WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
            {
                Type = MainChatViewModel.MainChatActionType.AtSignClose,
                Param = GroupId
            });
        }
    }

    private void LoadDataWithFilter(GroupInfo groupInfo, string filter)
    {
        GroupId = groupInfo.ID;

        var anonymousFormat = Application.Current.Resources["Anonymous00"].ToString();

        if (MemberList == null)
        {
            MemberList = CommonUtil.GetJArray(groupInfo.MemberList);
        }

        var contactList = new ObservableCollection<Contact>();

        // IndexOf with an empty filter returns 0, so an empty filter keeps the everyone entry and
        // every member. For example, the filter "an" matches the display name "Dana" regardless of
        // case.
        if (anonymousFormat.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var everyoneContact = new Contact(0, "everyone", "", anonymousFormat, "", false, false, "", "", false, "", "", "", 0, false, false, true, 0, 0, false, "", 0, 0, 0, false, "", 0, -1, 0, 0, 0, 0);
            everyoneContact.ThumbBmp = "/Resources/Icon/Icon_Everyone_120_Fill_A5.png";
            contactList.Add(everyoneContact);
        }

        for (var i = 0; i < MemberList.Count; i++)
        {
            var jUser = MemberList[i].AsObject();
            var accountName = CommonUtil.GetStringFromJson(jUser, GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT, "");

            if (accountName.Equals(CommonUtil.GetMyUserName(groupInfo))
                || accountName.StartsWith("mmeIX")
                )
            {
                continue;
            }

            Contact contact;

            if (groupInfo.GroupType == Constants.GroupType.ANONYMOUS)
            {
                contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, accountName);
            }
            else
            {
                contact = DataManager.GetInstance().GetContact(accountName);
                if (contact == null)
                {
                    var id = CommonUtil.GetStringFromJson(jUser, "an", accountName);
                    var access = CommonUtil.GetStringFromJson(jUser, "id", "");
                    var show_at = CommonUtil.GetLongFromJson(jUser, "show_at");
                    var nick_name = CommonUtil.GetStringFromJson(jUser, "id", "");
                    contact = new Contact(0, accountName, nick_name, id, "", false, false, "", "", false, "", "", access, 0, false, false, true, 0, 0, false, "", 0, show_at, 0, false, "", 0, -1, 0, 0, 0, 0);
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

            // Members are filtered on their display name only after their thumbnail is set, so
            // contacts that are filtered out still have ThumbBmp assigned.
            if (contact.GetDisplayName().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                contactList.Add(contact);
            }
        }

        ContactList = contactList;
        
        // When nothing matches, the ContactList setter has already sent its close message, and
        // this sends a MainChatAction AtSignClose as well, whatever UseAtSignAction holds.
        if(ContactList.Count == 0)
        {
            WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
            {
                Type = MainChatViewModel.MainChatActionType.AtSignClose,
                Param = GroupId
            });
        }
    }

    private void SetThumbBmp(Contact contact)
    {
        // The default thumb text is the first character of the display name, or an empty string
        // when the name is empty. The background colour is derived from the account name through
        // GetTxtNum.
        contact.DefaultThumbText = contact.DisplayName.Substring(0, Math.Min(contact.DisplayName.Length, 1));
        
        var bgColor = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
        contact.DefaultThumbColor = Color.FromArgb(bgColor.A, bgColor.R, bgColor.G, bgColor.B);

        // A thumb path counts as present when it starts with pack or http, or names an existing
        // file; a null path counts as absent.
        var isEmptyThumbImage = contact.ThumbPath == null || (!contact.ThumbPath.StartsWith("pack") && !contact.ThumbPath.StartsWith("http") && !System.IO.File.Exists(contact.ThumbPath));

        if (isEmptyThumbImage)
        {
            // Without a thumbnail, bot accounts get the profileLogo resource and other contacts
            // get an empty ThumbBmp.
            if (contact !=null && contact.IsBotAccount())
            {
                contact.ThumbBmp = Application.Current.Resources["profileLogo"].ToString();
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
    /// Removes the messenger registration and the thumbnail event handler that the constructor
    /// added.
    /// </summary>
    public void Dispose()
    {
        UnregisterMessenger();
    }

    public ObservableCollection<Contact> ContactList
    {
        get
        {
            return contactList;
        }
        set
        {
            if (contactList != value)
            {
                contactList = value;
                // Each load assigns a new collection, so every load that ends with no contacts
                // sends a close message from here.
                if (contactList.Count == 0)
                {
                    if(UseAtSignAction)
                    {
                        WeakReferenceMessenger.Default.Send(new MyAtSignAction()
                        {
                            Type = MyAtSignActionType.AtSignClose
                        });
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
                        {
                            Type = MainChatViewModel.MainChatActionType.AtSignClose,
                            Param = GroupId
                        });
                    }
                }
                OnPropertyChanged(nameof(ContactList));
            }
        }
    }

    /// <summary>
    /// Assigning a different contact logs it; writing the public field currentContactItem directly
    /// skips the log.
    /// </summary>
    public Contact CurrentContactItem
    {
        set
        {
            if (currentContactItem != value)
            {
                currentContactItem = value;
                LogUtil.GetInstance().Debug(GetType(), "CurrentContactItem : " + currentContactItem);
            }
        }
        get { return currentContactItem; }
    }
}
