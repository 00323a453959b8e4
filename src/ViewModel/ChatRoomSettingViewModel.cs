/*
 * Backs the settings panel of one chat room. It takes the room and its contact, loads the
 * contact's tags and the full tag list from DBManager, and marks the contact's tags as selected in
 * the full list. The constructor picks which sections are visible by account type and subscribes
 * to three tag events on the MqttEvent singleton; these keep both tag lists in step with tag
 * changes made elsewhere, and Dispose detaches them. The wallpaper is resolved separately by
 * PaintBackground from the room's BackgroundFileName. The two commands write the read-receipt
 * choice to the database and ask the main menu to toggle notifications.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model;
using LorraRex.Api;
using LorraRex.Command;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace LorraRex.ViewModel
{
    class ChatRoomSettingViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Set once by the constructor; ContactInfo is the room's contact, and its AccountName is
        /// the key every tag event is matched against.
        /// </summary>
        public Contact ContactInfo;
        public ChatRoom ChatRoomInfo;
        CollectionView msgServiveComboBox =null;
        string personalThumbPath = "";
        BitmapImage thumbBmp;
        /// <summary>
        /// allTagList holds every known tag, with IsSelected marking the ones this contact has;
        /// contactTag holds only this contact's tags. Both are replaced wholesale when a refresh
        /// reloads them from the database.
        /// </summary>
        ObservableCollection<TagData> allTagList;
        ObservableCollection<TagData> contactTag = null;
        ObservableCollection<Contact> contactList = new ObservableCollection<Contact>();
        string groupName = "";
        public ObservableCollection<ThumbDatas> ListThumbPath = new ObservableCollection<ThumbDatas>();
        string groupThumb = "";
        long msgServiveValue = 0;
        long selfMsgServiveValue = 0;
        string msgDeleteTimeDisplay = "";
        bool admin = false;
        private bool sendRead = false;
        ImageSource selfChatWallPaper = null;
        string selfChatWallPaperPath = "";
        string nameByFriend = "";
        /// <summary>
        /// Name, read-receipt and notification rows start visible and the other three start hidden;
        /// the constructor then overrides these per account type.
        /// </summary>
        bool tagsVisible = false;
        bool appearanceVisible = false;
        bool noteVisible = false;
        bool nameVisible = true;
        bool sendReadVisible = true;
        bool notificationsVisible = true;
        bool noNotification = false;
        public ChatRoomSettingViewModel(ChatRoom chatRoom)
        {
            LanguageUtil.SetLanguage();
            this.AppIcon = "/Resources/logo64.ico";
            this.ChatRoomInfo = chatRoom;
            this.ContactInfo = chatRoom.Contact;
            
            // ContactTag must be filled before DefaultTagSelect runs, because that method walks it
            // to flag the matching entries in AllTagList.
            this.ContactTag = new ObservableCollection<TagData>(DBManager.GetInstance().GetTagList(ContactInfo));
            this.AllTagList = new ObservableCollection<TagData>(DBManager.GetInstance().GetTagInfo());
            DefaultTagSelect();

            this.CheckSendReadCommand = new SimpleCommand(OnCheckSendRead);
            this.CheckNotificationCommand = new SimpleCommand(OnCheckNotification);

            // Bot accounts hide tags, appearance and note but leave name, read-receipt and
            // notification rows at their visible defaults. A secret base shows only the appearance
            // section. Any other contact shows tags, appearance and note as well.
            if (chatRoom.Contact.IsBotAccount())
            {
                TagsVisible = false;
                AppearanceVisible = false;
                NoteVisible = false;
            }else if (chatRoom.Contact.IsSecretBase())
            {
                TagsVisible = false;
                NoteVisible = false;
                NameVisible = false;
                AppearanceVisible = true;
                SendReadVisible = false;
                NotificationsVisible = false;
            }
            else
            {
                TagsVisible = true;
                AppearanceVisible = true;
                NoteVisible = true;
            }

            // Subscribing last means no handler can run before both tag lists exist. The singleton
            // keeps a reference to these handlers, so this view model stays reachable until
            // Dispose or UnregisterEvent detaches them.
            RegisterEvent();
        }

        private void RegisterEvent()
        {
            MqttEvent.GetInstance().OnTagChange += OnTagChange;
            MqttEvent.GetInstance().OnDeleteBroadcastTag += OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += OnCreateTagOrRefreshTag;
        }

        public void UnregisterEvent()
        {
            MqttEvent.GetInstance().OnTagChange -= OnTagChange;
            MqttEvent.GetInstance().OnDeleteBroadcastTag -= OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= OnCreateTagOrRefreshTag;
        }

        public ICommand CheckSendReadCommand { get; set; }
        public ICommand CheckNotificationCommand { get; set; }
        /// <summary>
        /// Stores 0 when SendRead is true and 1 otherwise, and mirrors the inverse into
        /// ContactInfo.NoRead. For example, SendRead true gives a stored value of 0 and NoRead
        /// false.
        /// </summary>
        private void OnCheckSendRead(object parameter)
        {
            DBManager.GetInstance().UpdateNoRead(ContactInfo.AccountName, SendRead ? 0 : 1);
            ContactInfo.NoRead = !sendRead;
        }

        /// <summary>
        /// Does not change NoNotification here; it only posts a ToggleNotification message carrying
        /// this room to whichever recipient is registered for MainMenuAction.
        /// </summary>
        private void OnCheckNotification(object parameter)
        {
            WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.ToggleNotification, Param = ChatRoomInfo });
        }

        public string PersonalThumbPath
        {
            get { return personalThumbPath; }
            set
            {
                if (personalThumbPath != value)
                {
                    personalThumbPath = value;
                    OnPropertyChanged("PersonalThumbPath");
                }
            }
        }

        public string GroupName
        {
            get { return groupName; }
            set
            {
                if (groupName != value)
                {
                    groupName = value;
                    OnPropertyChanged("GroupName");
                }
            }
        }

        public string GroupThumb
        {
            get { return groupThumb; }
            set
            {
                if (groupThumb != value)
                {
                    groupThumb = value;
                    OnPropertyChanged("GroupThumb");
                }
            }
        }

        public void Dispose()
        {
            UnregisterEvent();
        }

        public long MsgServiveValue
        {
            get
            {
                return msgServiveValue;
            }
            set
            {
                if (msgServiveValue != value)
                {
                    msgServiveValue = value;
                    OnPropertyChanged("MsgServiveValue");
                }
            }
        }
        public CollectionView MsgServiveComboBox
        {
            get
            {
                return msgServiveComboBox;
            }
            set
            {
                if (msgServiveComboBox != value)
                {
                    msgServiveComboBox = value;
                    OnPropertyChanged("MsgServiveComboBox");
                }
            }
        }



        public long SelfMsgServiveValue
        {
            get
            {
                return selfMsgServiveValue;
            }
            set
            {
                if (selfMsgServiveValue != value)
                {
                    selfMsgServiveValue = value;
                    OnPropertyChanged("SelfMsgServiveValue");
                }
            }
        }

        public string MsgDeleteTimeDisplay
        {
            get { return msgDeleteTimeDisplay; }
            set
            {
                if (msgDeleteTimeDisplay != value)
                {
                    msgDeleteTimeDisplay = value;
                    OnPropertyChanged("MsgDeleteTimeDisplay");
                }
            }
        }


        public bool Admin
        {
            get { return admin; }
            set
            {
                if (admin != value)
                {
                    admin = value;
                    OnPropertyChanged("Admin");
                }
            }
        }


        public BitmapImage ThumbBmp
        {
            get { return thumbBmp; }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    OnPropertyChanged("ThumbBmp");
                }
            }
        }

        public string AppIcon { get; set; }

        
        /// <summary>
        /// Also raises a change for AccountTagText, so bindings on that name re-read it whenever
        /// the list instance is swapped. The ContactTag setter does the same.
        /// </summary>
        public ObservableCollection<TagData> AllTagList
        {
            get
            {
                return allTagList;
            }
            set
            {
                if (allTagList != value)
                {
                    allTagList = value;
                    OnPropertyChanged("AccountTagText");
                    OnPropertyChanged("AllTagList");
                }
            }
        }

        public ObservableCollection<TagData> ContactTag
        {
            get
            {
                return contactTag;
            }
            set
            {
                if (contactTag != value)
                {
                    contactTag = value;
                    OnPropertyChanged("AccountTagText");
                    OnPropertyChanged("ContactTag");
                }
            }
        }

        /// <summary>
        /// Only sets IsSelected to true and never clears it, so it relies on AllTagList being
        /// freshly loaded. Each contact tag marks the first entry with the same TagId. For example,
        /// with contact tags {3} and all tags {1,2,3}, only tag 3 ends up selected. ContactTag must
        /// be non-null whenever AllTagList is.
        /// </summary>
        private void DefaultTagSelect()
        {
            // Default Select Tags this contact has.
            if (AllTagList != null)
            {
                foreach (TagData td in ContactTag)
                {
                    for (int i = 0; i < AllTagList.Count; i++)
                    {
                        if (AllTagList[i].TagId == td.TagId)
                        {
                            AllTagList[i].IsSelected = true;
                            break;
                        }
                    }
                }
            }
        }

        public bool SendRead
        {
            get { return sendRead; }
            set
            {
                if (sendRead != value)
                {
                    sendRead = value;
                    OnPropertyChanged("SendRead");
                }
            }
        }

        public ImageSource SelfChatWallPaper
        {
            get
            {
                return selfChatWallPaper;
            }
            set
            {
                if (selfChatWallPaper != value)
                {
                    selfChatWallPaper = value;
                    OnPropertyChanged("SelfChatWallPaper");
                }
            }
        }

        public string SelfChatWallPaperPath
        {
            get { return selfChatWallPaperPath; }
            set
            {
                if (selfChatWallPaperPath != value)
                {
                    selfChatWallPaperPath = value;
                    OnPropertyChanged("SelfChatWallPaperPath");
                }
            }
        }

        /// <summary>
        /// BackgroundFileName is decoded as follows: an empty string or "0" means no wallpaper; a
        /// value longer than two characters that names an existing file is used directly; anything
        /// else is read as an index into ConstantUtil.BG_LIST under the Background folder.
        /// </summary>
        public void PaintBackground()
        {
            string background = ChatRoomInfo.BackgroundFileName;
            if (background != "")
            {
                // The length check sends short values such as "12" straight to the index path
                // without touching the file system, even if a file of that name exists.
                if (background.Length > 2 && File.Exists(background))
                {
                    SelfChatWallPaperPath = background;
                    SetSelfBackgroud(background);
                }
                else
                {
                    // The try covers both the BG_LIST lookup and the image load, so any failure
                    // there falls back to no wallpaper instead of propagating.
                    try
                    {
                        if (background == "0")
                        {
                            SelfChatWallPaperPath = "";
                            SelfChatWallPaper = null;
                        }
                        else
                        {
                            // For example, "5" becomes the Background folder path followed
                            // directly by the BG_LIST entry returned for that index, plus ".png".
                            SelfChatWallPaperPath = Path.Combine(LorraRex.Data.DataManager.GetInstance().GetFolder(), "Background") + ConstantUtil.BG_LIST[CommonUtil.ParseToInt(background, 1)] + ".png";
                            SetSelfBackgroud(SelfChatWallPaperPath);
                        }
                        
                    }
                    catch
                    {
                        SelfChatWallPaperPath = "";
                        SelfChatWallPaper = null;
                    }
                }
            }
            else
            {
                SelfChatWallPaperPath = "";
                SelfChatWallPaper = null;
            }
        }

        /// <summary>
        /// Images under the app's Background folder are loaded from a file URI with forward
        /// slashes. Any other path is opened through System.Drawing, so user-picked photos go
        /// through ImageUtil.BitmapOrientation before conversion. An empty path clears the
        /// wallpaper.
        /// </summary>
        private void SetSelfBackgroud(string path)
        {
            if (path != "")
            {
                if (path.StartsWith(Path.Combine(LorraRex.Data.DataManager.GetInstance().GetFolder(), "Background")))
                {
                    path = path.Replace(@"\", "/");
                    SelfChatWallPaper = new BitmapImage(new Uri(@"file:///" + path));
                }
                else
                {
                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(path);
                    ImageUtil.BitmapOrientation(bmp, path);
                    SelfChatWallPaper = ImageUtil.ToBitmapSource(bmp);
                }
                
            }
            else
            {
                SelfChatWallPaper = null;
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

        public bool TagsVisible
        {
            get
            {
                return tagsVisible;
            }
            set
            {
                if (tagsVisible != value)
                {
                    tagsVisible = value;
                    OnPropertyChanged("TagsVisible");
                }
            }
        }

        public bool AppearanceVisible
        {
            get
            {
                return appearanceVisible;
            }
            set
            {
                if (appearanceVisible != value)
                {
                    appearanceVisible = value;
                    OnPropertyChanged("AppearanceVisible");
                }
            }
        }

        public bool NoteVisible
        {
            get
            {
                return noteVisible;
            }
            set
            {
                if (noteVisible != value)
                {
                    noteVisible = value;
                    OnPropertyChanged("NoteVisible");
                }
            }
        }

        public bool NameVisible
        {
            get
            {
                return nameVisible;
            }
            set
            {
                if (nameVisible != value)
                {
                    nameVisible = value;
                    OnPropertyChanged("NameVisible");
                }
            }
        }

        public bool SendReadVisible
        {
            get
            {
                return sendReadVisible;
            }
            set
            {
                if (sendReadVisible != value)
                {
                    sendReadVisible = value;
                    OnPropertyChanged("SendReadVisible");
                }
            }
        }

        public bool NotificationsVisible
        {
            get
            {
                return notificationsVisible;
            }
            set
            {
                if (notificationsVisible != value)
                {
                    notificationsVisible = value;
                    OnPropertyChanged("NotificationsVisible");
                }
            }
        }


        public bool NoNotification
        {
            get { return noNotification; }
            set
            {
                if (noNotification != value)
                {
                    noNotification = value;
                    OnPropertyChanged("NoNotification");
                }
            }
        }


        
        /// <summary>
        /// Applies a tag being added to or removed from a contact, but only when that contact is
        /// this room's contact. AllTagList's IsSelected flag and ContactTag membership are updated
        /// together so the two views agree.
        /// </summary>
        void OnTagChange(MqttEvent.MqttEventFrom from, TagData tagData, object data, bool add)
        {
            // Changes that come from the group settings screen are ignored here.
            if(from == MqttEvent.MqttEventFrom.GroupSetting)
            {
                return;
            }


            if (tagData != null && data != null && data is Contact c)
            {

                if (c.AccountName == ContactInfo.AccountName)
                {
                    if (add)
                    {
                        foreach(TagData a in AllTagList)
                        {
                            if(a.TagId == tagData.TagId)
                            {
                                a.IsSelected = true;
                                break;
                            }
                        }
                        // Returns early if the tag is already in ContactTag, so a repeated add
                        // event never creates a duplicate entry. The selection flag above is still
                        // set in that case.
                        foreach(TagData ct in ContactTag)
                        {
                            if(ct.TagId == tagData.TagId)
                            {
                                return;
                            }
                        }
                        ContactTag.Add(tagData);
                    }
                    else
                    {
                        // Breaking right after Remove is required: continuing a foreach over an
                        // ObservableCollection after changing it throws InvalidOperationException.
                        foreach (TagData c1 in ContactTag)
                        {
                            if (c1.TagId == tagData.TagId)
                            {
                                ContactTag.Remove(c1);
                                break;
                            }
                        }
                        foreach (TagData a in AllTagList)
                        {
                            if (a.TagId == tagData.TagId)
                            {
                                a.IsSelected = false;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A tag deleted everywhere is removed from both lists, whoever owned it. Only the first
        /// entry with that id is removed from each list, and a missing id leaves the list
        /// unchanged.
        /// </summary>
        void OnDeleteBroadcastTag(long tagId)
        {
            foreach (TagData ct in ContactTag)
            {
                if (ct.TagId == tagId)
                {
                    ContactTag.Remove(ct);
                    break;
                }
            }

            foreach (TagData a in AllTagList)
            {
                if (a.TagId == tagId)
                {
                    AllTagList.Remove(a);
                    break;
                }
            }
        }

        /// <summary>
        /// A non-null tag created from this chat-room settings screen is appended in place, and it
        /// is added to ContactTag too when it arrives already selected. Any other source, or a null
        /// tag, triggers a full reload from the database, which also re-applies the selection
        /// flags.
        /// </summary>
        void OnCreateTagOrRefreshTag(MqttEvent.MqttEventFrom from, TagData tagData)
        {
            if(tagData != null && from == MqttEvent.MqttEventFrom.ChatromSetting)
            {
                if(tagData.IsSelected)
                {
                    ContactTag.Add(tagData);
                }
                AllTagList.Add(tagData);
            }
            else
            {
                // Replacing both collections goes through the setters, so bindings and
                // AccountTagText are notified. DefaultTagSelect must follow, because fresh TagData
                // objects come back unselected.
                ContactTag = new ObservableCollection<TagData>(DBManager.GetInstance().GetTagList(ContactInfo));
                AllTagList = new ObservableCollection<TagData>(DBManager.GetInstance().GetTagInfo());
                DefaultTagSelect();
            }
        }
    }

}
