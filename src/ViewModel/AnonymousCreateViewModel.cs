/*
 * Holds the form state for creating an anonymous group chat: group name and introduction with
 * length limits and their counter texts, a contact list summarized in Members, a message lifetime
 * choice and empty-state texts. Text limits are enforced in the property setters, which keep the
 * old value when input is too long. Labels and counter prefixes come from the application
 * resources, so those keys must exist when the object is built. InviteBot asks the account service
 * to add a bot to an existing group and, on a success status, requests that group's chatroom data.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.DB.Data;
using LorraRex.DB;
using LorraRex.Util;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using LorraRex.Api.Account;

using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Input;
using Application = System.Windows.Application;
using System.Windows.Interop;

namespace LorraRex.ViewModel
{
    class AnonymousCreateViewModel : BindableBase, IDisposable
    {
        //받아오ㅑ하는 contact. /바인딩된 contact

        private ObservableCollection<Contact> contactList = new ObservableCollection<Contact>();
        private string thumbPath = "";
        private string personalThumbPath = "";
        private string members = "";
        private string groupName = "";

        #region normal var
        /// <summary>
        /// Starts as the counter prefix alone; GroupName appends the length and "/30)" once a name
        /// is entered.
        /// </summary>
        private string numberCount = (Application.Current.Resources["WindowCreateGroupChatReadingTextCount"]).ToString();
        private string introductionCount = "0";
        private string introduction = "";
        private string anonymousDisplayName = "";
        #endregion
        #region combobox var
        bool page = false;

        /// <summary>
        /// Per the existing note, -1 means messages are never removed; 0 is the starting value.
        /// </summary>
        private long msgSurviveTime = 0; // -1은 파기 안함.

        private CollectionView msgServiveComboBox;

        private string groupDataEmpty = (Application.Current.Resources["CRUD_Data.NotLoadDataMessage"]).ToString();

        private string userDataEmpty = (Application.Current.Resources["CRUD_Data.NotLoadDataMessage"]).ToString();
        #endregion

        /// <summary>
        /// Applies the current language before reading the icon resource, so the resource lookups
        /// that follow use it.
        /// </summary>
        public AnonymousCreateViewModel() {

            //언어 변경 확인 부분
            LanguageUtil.SetLanguage();
            AppIcon = (Application.Current.Resources["GlobalProductIcon"]).ToString();

        }

        #region GroupCreate Function

        /// <summary>
        /// Sends the account, stored token, group id and the bot's AccountName without its first
        /// character. AccountName must therefore be at least one character long, or Substring
        /// throws. Both failure callbacks are empty, so a failed invite leaves no trace here.
        /// </summary>
        private void InviteBot(long groupId, Contact botContact)
        {
            AccountManager.GetInstance().InviteBotToChatroom(
                (data) =>
                {
                    JsonObject jsonData = data as JsonObject;
                    // The status field must parse as an integer, or int.Parse throws inside the
                    // callback.
                    int code = int.Parse(jsonData[Constants.STATUS].ToString());
            
                    if (code == (int)Constants.HttpResponseCode.SUCCESS)
                    {
                        GetMessageManager.GetInstance().GetChatroomData(groupId.ToString());
                    }
                    else
                    {
                        //봇 초대 실패 fail
                    }

                },
                (exception) =>
                {
                    //봇 초대 실패 에러
                },
            DataManager.GetInstance().GetAccount(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            groupId,
            botContact.AccountName.Substring(1)
            );
        }
        #endregion

        #region Variable
        public string ThumbPath
        {
            get { return thumbPath; }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    OnPropertyChanged(nameof(ThumbPath));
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
                    OnPropertyChanged(nameof(Members));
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
                    OnPropertyChanged(nameof(NumberCount));
                }
            }
        }

        /// <summary>
        /// A value longer than 30 characters is rejected and the old name kept. An accepted name
        /// updates the counter, for example "Team" gives the resource prefix followed by "4/30)".
        /// </summary>
        public string GroupName
        {
            get { return groupName; }
            set
            {
                if (groupName != value)
                {
                    if (value.Length > 30)
                    {
                        GroupName = groupName;
                        return;
                    }
                    groupName = value;
                    OnPropertyChanged(nameof(GroupName));
                    NumberCount = (Application.Current.Resources["WindowCreateGroupChatReadingTextCount"]).ToString() + GroupName.Length.ToString() + "/30)";
                }
            }
        }

        public ICommand CropImageCommand { get; set; }

        /// <summary>
        /// Appends to the existing list rather than replacing it, so Members counts all contacts
        /// held, not just those passed in.
        /// </summary>
        private void LoadContact(List<Contact> defaultContact)
        {
            foreach (Contact contact in defaultContact)
            {
                contactList.Add(contact);
            }
            Members = string.Format((Application.Current.Resources["WindowCreateGroupTitle2"]).ToString(), ContactList.Count);
        }

        public ObservableCollection<Contact> ContactList
        {
            get { return contactList; }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    OnPropertyChanged(nameof(ContactList));
                }
            }
        }

        public void Dispose()
        {
        }

        public string IntroductionCount
        {
            get { return introductionCount; }
            set
            {
                if (introductionCount != value)
                {
                    introductionCount = value;
                    OnPropertyChanged(nameof(IntroductionCount));
                }
            }
        }

        /// <summary>
        /// Input longer than 200 characters is dropped without notice. An accepted value sets
        /// IntroductionCount to its length as text, such as "12".
        /// </summary>
        public string Introduction
        {
            get { return introduction; }
            set
            {
                if (introduction != value)
                {
                    if (value.Length > 200)
                    {
                        return;
                    }

                    introduction = value;
                    OnPropertyChanged(nameof(Introduction));
                    IntroductionCount = Introduction.Length.ToString();
                }
            }
        }

        public string AnonymousDisplayName
        {
            get { return anonymousDisplayName; }
            set
            {
                if (anonymousDisplayName != value)
                {
                    anonymousDisplayName = value;
                    OnPropertyChanged(nameof(AnonymousDisplayName));
                }
            }
        }

        public bool Page
        {
            get { return page; }
            set
            {
                if (page != value)
                {
                    page = value;
                    OnPropertyChanged(nameof(Page));
                }
            }
        }

        public long MsgSurviveTime
        {
            get { return msgSurviveTime; }
            set
            {
                if (msgSurviveTime != value)
                {
                    msgSurviveTime = value;
                    OnPropertyChanged(nameof(MsgSurviveTime));
                }
            }
        }


        public System.Windows.Data.CollectionView MsgServiveComboBox
        {
            get { return msgServiveComboBox; }
            set
            {
                if (msgServiveComboBox != value)
                {
                    msgServiveComboBox = value;
                    OnPropertyChanged(nameof(MsgServiveComboBox));
                }
            }
        }

        public string GroupDataEmpty
        {
            get { return groupDataEmpty; }
            set
            {
                if (groupDataEmpty != value)
                {
                    groupDataEmpty = value;
                    OnPropertyChanged(nameof(GroupDataEmpty));
                }
            }
        }

        public string UserDataEmpty
        {
            get { return userDataEmpty; }
            set
            {
                if (userDataEmpty != value)
                {
                    userDataEmpty = value;
                    OnPropertyChanged(nameof(UserDataEmpty));
                }
            }
        }
        public string AppIcon { get; set; }
        #endregion

        /// <summary>
        /// Pairs an action kind with an untyped payload, so a receiver must know the kind before it
        /// casts Param.
        /// </summary>
        public class CreateGroupMemberListAction
        {
            public CreateGroupMemberListActionType Type { get; set; }
            public object Param { get; set; }

        }

        public enum CreateGroupMemberListActionType
        {
            ServiceError
        }
    }
}
