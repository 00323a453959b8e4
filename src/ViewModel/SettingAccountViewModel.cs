/*
 * Backs the account settings page: it loads the profile from the local settings store, shows or
 * downloads the portrait, and lets the user edit the nickname and status message through commands
 * bound to the view. Each edit records the old value when it starts, checks the length limit as
 * the text changes, sends the new value to the server when committed, and either saves it and
 * notifies the main menu or restores the stored value. A profile fetch at construction and the
 * portrait-change event refresh the shown data afterwards. The dialog service is the only path
 * back to the view for the password dialog, file picker and error messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Most properties raise OnPropertyChanged only when the value really changes, so assigning the
    /// current value again is a no-op for bindings.
    /// </summary>
    class SettingAccountViewModel : BindableBase
    {
        /// <summary>
        /// Set only by the full constructor; the parameterless one leaves it null.
        /// </summary>
        private IDialogService dialogService;

        /// <summary>
        /// These four back developer and server options; the constructor sets them from fixed
        /// values and from ServerConstant.
        /// </summary>
        private bool enableSetDomain;
        private bool useAkamai;
        private bool useUAT;
        private bool autoSend;

        /// <summary>
        /// Only applies the language; no profile data is loaded and no commands are created, so the
        /// command properties stay null.
        /// </summary>
        public SettingAccountViewModel()
        {
            LanguageUtil.SetLanguage();
        }

        /// <summary>
        /// Field initializers (limits, empty strings, StrLogout) run before this body, so
        /// DisplayNameLimit is already 60 when the counter is built below.
        /// </summary>
        public SettingAccountViewModel(IDialogService dialogService, string accountId, string token)
        {
            LanguageUtil.SetLanguage();
            this.dialogService = dialogService;

            DisplayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
            // An empty stored status message is shown as the localized no_status_message text
            // instead of a blank line.
            StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage).Equals(string.Empty) ? Application.Current.Resources["no_status_message"].ToString() : DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
            Email = DataManager.GetInstance().GetEmail();

            // The portrait key comes from DBManager, not DataManager, unlike every other value
            // read here.
            var photoKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
            // The counter reads "length/limit", e.g. a 5-character nickname gives "5/60".
            DisplayNameCount = DisplayName.Length.ToString() + "/" + DisplayNameLimit.ToString();
            // Only the stored string "1" turns OPVersion on; any other value leaves it off.
            OPVersion = DataManager.GetInstance().GetSetting(SettingKeys.IsOPVersion) == "1";
            SeedText = DataManager.GetInstance().GetAccount();
            DisplayText = DisplayName;
            Phone = DataManager.GetInstance().GetSetting(SettingKeys.Phone);
            // With no photo key the thumbnail path stays empty and nothing is downloaded.
            if (ProfileHandler.IsEmptyPhotoKey(photoKey))
            {
                ThumbPath = "";
            }
            else
            {
                // Cached portraits sit under the data folder in portrait\<account id>\<photo
                // key>.jpg.
                var portraitFolderPath = DataManager.GetInstance().GetFolder() + "\\portrait\\" + AccountID;
                var thumbPath = Path.Combine(portraitFolderPath, photoKey + ".jpg");
                if (File.Exists(thumbPath))
                {
                    ThumbPath = thumbPath;
                }
                else
                {
                    // When the file is missing it is downloaded to the same path, and ThumbPath is
                    // only set in the completion callback, marshalled to the UI dispatcher, so the
                    // image binds once the file exists.
                    new FileManager().DownloadPortrait(AccountID, token, thumbPath, photoKey, delegate (object data)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ThumbPath = thumbPath;
                        }, 0);
                    }, null, null, null, false);
                }
            }

            //Try to get my profile to sync data wiht server
            GetMyProfile();

            // Subscribes to the shared MQTT event singleton; the finalizer below removes this
            // handler.
            MqttEvent.GetInstance().OnPortraitChange += SettingAccountViewModel_OnPortraitChange;
            StartEditNickNameCommand = new SimpleCommand(StartEditNickName);
            EndEditNickNameCommand = new SimpleCommand(EndEditNickName);
            ChangeNickNameCommand = new SimpleCommand(ChangeNickName);
            CropImageCommand = new SimpleCommand(CropImage);
            StartChangePasswordCommand = new SimpleCommand(StartChangePassword);

            StartEditStatusMessageCommand = new SimpleCommand(StartEditStatusMessage);
            EndEditStatusMessageCommand = new SimpleCommand(EndEditStatusMessage);
            ChangeStatusMessageCommand = new SimpleCommand(ChangeStatusMessage);

            // Both strings are filled from localized format templates with the account id as the
            // single argument.
            TitleAppId = string.Format(Application.Current.Resources["app_id"].ToString(), AccountID) ;
            AutoLogoutHint = string.Format(Application.Current.Resources["auto_logout_hint"].ToString(), AccountID);

            EnableAutoLogin = true;
            EnableSetDomain = false;
            // Developer options appear only when the account id is in the developer list.
            ShowDeveloperFunctions = ConstantUtil.IsInDeveloperList(AccountID);
            UseAkamai = ServerConstant.USE_AKAMAI_DOMAIN;
            UseUAT = ServerConstant.USE_API_UAT;
            AutoSend = ServerConstant.AUTO_SEND;
        }

        /// <summary>
        /// Detaches the portrait handler from the singleton event source.
        /// </summary>
        ~SettingAccountViewModel()
        {
            MqttEvent.GetInstance().OnPortraitChange -= SettingAccountViewModel_OnPortraitChange;
        }

        /// <summary>
        /// Passes the current Email value under the "email" key, which may be the localized
        /// no_email text when no email is stored.
        /// </summary>
        private void StartChangePassword(object obj)
        {
            var param = new Dictionary<string, object>();
            param.Add("email", Email);
            dialogService.ShowChangePassword(param);
        }

        public ICommand StartChangePasswordCommand { get; set; }

        public ICommand CropImageCommand { get; set; }

        public ICommand ChangeNickNameCommand { get; set; }

        public ICommand StartEditNickNameCommand { get; set; }

        public ICommand EndEditNickNameCommand { get; set; }


        public ICommand ChangeStatusMessageCommand { get; set; }

        public ICommand StartEditStatusMessageCommand { get; set; }

        public ICommand EndEditStatusMessageCommand { get; set; }

        /// <summary>
        /// Uses ?. so it does nothing when the parameterless constructor built this object.
        /// </summary>
        private void CropImage(object value)
        {
            dialogService?.ShowFileWindow();
        }

        /// <summary>
        /// The setter expects a non-null value, since it reads value.Length once the value differs
        /// from the current one.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                if (displayName != value)
                {
                    // An over-long value is rejected by reassigning the current name, which hits
                    // the equality check and changes nothing, so the stored name and counter stay
                    // as they were.
                    if (value.Length > DisplayNameLimit)
                    {
                        DisplayName = displayName;
                    }
                    else
                    {
                        // The counter is refreshed on every accepted change, so the view can show
                        // e.g. "61" is never reached: at 60 characters it reads "60/60".
                        displayName = value;
                        OnPropertyChanged("DisplayName");
                        DisplayNameCount = DisplayName.Length.ToString() + "/" + DisplayNameLimit.ToString();
                    }
                }
            }
        }

        public bool EditingDisplayName
        {
            get
            {
                return editingDisplayName;
            }
            set
            {
                if (editingDisplayName != value)
                {
                    editingDisplayName = value;
                    OnPropertyChanged("EditingDisplayName");
                }
            }
        }

        public string DisplayNameCount
        {
            get
            {
                return displayNameCount;
            }
            set
            {
                if (displayNameCount != value)
                {
                    displayNameCount = value;
                    OnPropertyChanged("DisplayNameCount");
                }
            }
        }

        /// <summary>
        /// Implemented by the view layer so this view model can open windows without referencing
        /// them.
        /// </summary>
        public interface IDialogService
        {
            void ShowFileWindow();
            void ShowChangePassword(Dictionary<string, object> param);

            /// <summary>
            /// Receives the server status code when a reply was parsed but was not a success, and
            /// null when the call failed or the reply could not be read.
            /// </summary>
            void ShowServiceError(int? status);
        }


        /// <summary>
        /// Commit handler for the nickname editor; value is the edited text.
        /// </summary>
        private void ChangeNickName(object value)
        {
            // Unchanged text (compared with the value saved when editing began) only closes the
            // editor, with no server call.
            if (value.ToString() != OriDisplayName)
            {
                // The new name is shown at once, before the server answers; every failure branch
                // below puts the stored name back.
                DisplayName = value.ToString();
                // Arguments after the two callbacks are account id, token, new nickname, null for
                // the status message and -1; the status-message update uses the same call with the
                // text in the other slot.
                AccountManager.GetInstance().UpdateProfile(delegate (object data)
                {
                    JsonObject jsonObject = data as JsonObject;
                    try
                    {
                        // A reply with no "status" member or a non-numeric one throws here and
                        // falls into the catch branch; status 1 is the only value treated as
                        // success.
                        int status = int.Parse(jsonObject["status"].ToString());
                        if (status == 1)
                        {
                            DataManager.GetInstance().SetSetting(SettingKeys.Nickname, value.ToString());
                            DisplayText = DisplayName;
                            StrLogout = string.Format(Application.Current.Resources["app_log_out"].ToString(), DisplayName);
                            // Tells the main menu, through the weak-reference messenger, to show
                            // the new nickname.
                            WeakReferenceMessenger.Default.Send(new MainMenuAction
                            {
                                Type = MainMenuActionType.EditNickName,
                                Param = DisplayName
                            });
                        }
                        else
                        {
                            // Rollback: the stored nickname is restored, or the account id when no
                            // nickname is stored.
                            if (DataManager.GetInstance().GetSetting(SettingKeys.Nickname) == string.Empty)
                                DisplayName = AccountID;
                            else
                                DisplayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);

                            dialogService.ShowServiceError(status);
                        }
                    }
                    catch (Exception e)
                    {
                        // Same rollback as above for a reply that could not be parsed, then a
                        // generic error with no status code.
                        if (DataManager.GetInstance().GetSetting(SettingKeys.Nickname) == string.Empty)
                            DisplayName = AccountID;
                        else
                            DisplayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);

                        dialogService.ShowServiceError(null);
                    }
                }, delegate (Exception e)
                {
                    // Called when the request itself fails; rolls back the same way and shows a
                    // generic error.
                    if (DataManager.GetInstance().GetSetting(SettingKeys.Nickname) == string.Empty)
                        DisplayName = AccountID;
                    else
                        DisplayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);

                    dialogService.ShowServiceError(null);
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), value.ToString(), null, -1);

                // The editor closes right after the request is issued, without waiting for the
                // reply.
                EditingDisplayName = false;
            }
            else
            {
                EditingDisplayName = false;
            }

        }

        /// <summary>
        /// The nickname and status-message editors are kept exclusive: opening one closes the
        /// other.
        /// </summary>
        private void StartEditNickName(object value)
        {
            DisplayNameCount = DisplayName.Length.ToString() + "/" + DisplayNameLimit.ToString();
            // Saved so ChangeNickName can detect an unchanged name and EndEditNickName can restore
            // it.
            OriDisplayName = DisplayName;
            EditingDisplayName = true;
            EditingStatusMessage = false;

        }

        /// <summary>
        /// Cancel handler: puts back the name from when editing began and closes the editor.
        /// </summary>
        private void EndEditNickName(object value)
        {
            DisplayName = OriDisplayName;
            EditingDisplayName = false;
        }

        /// <summary>
        /// Same "length/limit" format as the nickname counter, with a limit of 200.
        /// </summary>
        public string StatusMessageCount
        {
            get
            {
                return statusMessageCount;
            }
            set
            {
                if (statusMessageCount != value)
                {
                    statusMessageCount = value;
                    OnPropertyChanged("StatusMessageCount");
                }
            }
        }

        /// <summary>
        /// Like DisplayName, a non-null value is expected and an over-long one is ignored; here the
        /// counter is updated before the change is raised.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return statusMessage;
            }
            set
            {
                if (statusMessage != value)
                {
                    // Reassigning the current value is a no-op because of the equality check
                    // above.
                    if (value.Length > StatusMessageLimit)
                    {
                        StatusMessage = statusMessage;
                    }
                    else
                    {
                        statusMessage = value;
                        StatusMessageCount = StatusMessage.Length.ToString() + "/" + StatusMessageLimit.ToString();
                        OnPropertyChanged("StatusMessage");
                    }
                }
            }
        }

        public bool EditingStatusMessage
        {
            get
            {
                return editingStatusMessage;
            }
            set
            {
                if (editingStatusMessage != value)
                {
                    editingStatusMessage = value;
                    OnPropertyChanged("EditingStatusMessage");
                }
            }



        }
        /// <summary>
        /// Commit handler for the status-message editor, following the same optimistic update and
        /// rollback steps as ChangeNickName.
        /// </summary>
        private void ChangeStatusMessage(object value)
        {
            if (value.ToString() != OriStatusMessage)
            {
                StatusMessage = value.ToString();

                // On success the text is saved and reread from the store; on any failure the
                // stored value, or the placeholder if empty, replaces the optimistic text.
                AccountManager.GetInstance().UpdateProfile(delegate (object data)
                {
                    JsonObject jsonObject = data as JsonObject;
                    try
                    {
                        int status = int.Parse(jsonObject["status"].ToString());
                        if (status == 1)
                        {
                            DataManager.GetInstance().SetSetting(SettingKeys.StatusMessage, value.ToString());
                            // Rereading from the store means an empty message is shown as the
                            // localized placeholder rather than a blank.
                            StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage).Equals(string.Empty) ? Application.Current.Resources["no_status_message"].ToString() : DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
                            //for main menu page
                            WeakReferenceMessenger.Default.Send(new MainMenuAction
                            {
                                Type = MainMenuActionType.EditStatus,
                                Param = StatusMessage
                            });
                        }
                        else
                        {
                            StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage).Equals(string.Empty) ? Application.Current.Resources["no_status_message"].ToString() : DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
                            dialogService.ShowServiceError(status);
                        }
                    }
                    catch (Exception e)
                    {
                        StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage).Equals(string.Empty) ? Application.Current.Resources["no_status_message"].ToString() : DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
                        dialogService.ShowServiceError(null);
                    }
                }, delegate (Exception e)
                {
                    StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage).Equals(string.Empty) ? Application.Current.Resources["no_status_message"].ToString() : DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
                    dialogService.ShowServiceError(null);
                }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), null, value.ToString(), -1);
                // Closed as soon as the request is sent, as with the nickname editor.
                EditingStatusMessage = false;
            }
            else
            {
                EditingStatusMessage = false;
            }



        }


        /// <summary>
        /// Loads the raw stored text, so the editor starts empty instead of showing the
        /// placeholder, and records it for the unchanged check.
        /// </summary>
        private void StartEditStatusMessage(object value)
        {
            // Counter example: a stored 12-character message gives "12/200".
            StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage); 
            OriStatusMessage = StatusMessage;
            StatusMessageCount = OriStatusMessage.Length.ToString() + "/" + StatusMessageLimit.ToString();
            EditingStatusMessage = true;
            EditingDisplayName = false;
        }

        /// <summary>
        /// Cancel handler: closes the editor and shows the stored message again, or the placeholder
        /// when it is empty.
        /// </summary>
        private void EndEditStatusMessage(object value)
        {
            EditingStatusMessage = false;
            StatusMessage = DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage).Equals(string.Empty) ? Application.Current.Resources["no_status_message"].ToString() : DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage);
        }


        /// <summary>
        /// Runs when the MQTT event reports a portrait change and points ThumbPath at &lt;data
        /// folder&gt;/&lt;account id&gt;/&lt;photo key&gt;.png built from the current key.
        /// </summary>
        private void SettingAccountViewModel_OnPortraitChange()
        {
            var portraitFolderPath = DataManager.GetInstance().GetFolder() + "/" + AccountID;
            ThumbPath = Path.Combine(portraitFolderPath, DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey) + ".png");


        }


        /// <summary>
        /// Fetches the account's own profile; only the failure path shows an error, with no status
        /// code.
        /// </summary>
        private void GetMyProfile()
        {
            AccountManager.GetInstance().GetProfileV5(OnGetProfileSuccess, delegate (Exception e)
            {
                dialogService.ShowServiceError(null);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// The reply is passed to ProfileHandler first, and the shown fields are then reread from
        /// DataManager.
        /// </summary>
        private void OnGetProfileSuccess(object data)
        {
            ProfileHandler.HandleSelfProfileV5(data as JsonObject);
            UpdateAccountData();
        }

        /// <summary>
        /// Posts the refresh to the dispatcher so the property changes are raised on the UI thread;
        /// the portrait and status message are not refreshed here.
        /// </summary>
        private void UpdateAccountData()
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                DisplayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                Email = DataManager.GetInstance().GetEmail();
                Phone = DataManager.GetInstance().GetSetting(SettingKeys.Phone);

            }, 0);

            
        }


        public bool OPVersion
        {
            get
            {
                return opVersion;
            }
            set
            {
                if (opVersion != value)
                {
                    opVersion = value;
                    OnPropertyChanged("OPVersion");
                }
            }
        }

        /// <summary>
        /// Read from DataManager on every access rather than cached.
        /// </summary>
        public string AccountID
        {
            get
            {
                return DataManager.GetInstance().GetAccount();
            }
        }

        /// <summary>
        /// Falls back to the account id when no custom id is stored.
        /// </summary>
        public string CustomID
        {
            get
            {
                    string customID = DataManager.GetInstance().GetSetting(SettingKeys.CustomId);
                    return (customID.Length > 0) ? customID : DataManager.GetInstance().GetAccount();
            }
        }

        /// <summary>
        /// The getter substitutes the localized no_email text when no email is stored, so readers
        /// of Email never see an empty string.
        /// </summary>
        public string Email
        {
            get
            {
                return email.Length == 0 ? Application.Current.Resources["no_email"].ToString() : email;
            }
            set
            {
                if (email != value)
                {
                    email = value;
                    OnPropertyChanged("Email");
                }
            }
        }
        public string ThumbPath
        {
            get
            {
                return thumbPath;
            }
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
            get
            {
                return displayText;
            }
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
            get
            {
                return seedText;
            }
            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    OnPropertyChanged("SeedText");
                }
            }
        }

        public string TitleAppId { get; set; }

        /// <summary>
        /// Phone keeps the raw stored value internally; only the getter maps special values to
        /// display text.
        /// </summary>
        public string Phone
        {
            get
            {
                // Both an empty value and the value "1" are shown as the localized no_phone_number
                // text.
                return !phone.Equals("") && !phone.Equals("1") ? phone : Application.Current.Resources["no_phone_number"].ToString();
            }
            set
            {
                if (phone != value)
                {
                    phone = value;
                    OnPropertyChanged("Phone");
                }
            }
        }

        public bool AutoLogin
        {
            get
            {
                return autoLogin;
            }
            set
            {
                if (autoLogin != value)
                {
                    autoLogin = value;
                    OnPropertyChanged("AutoLogin");
                }
            }
        }

        public string AlertMsg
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

        public long AutoLogoutValue
        {
            get
            {
                return autoLogoutValue;
            }
            set
            {
                if (autoLogoutValue != value)
                {
                    autoLogoutValue = value;
                    OnPropertyChanged("AutoLogoutValue");
                }
            }
        }

        public string AutoLogoutHint
        {
            get;
            set;
        }

        public bool EnableAutoLogin
        {
            get;
            set;
        }

        /// <summary>
        /// Set to false by the constructor and changed only through binding.
        /// </summary>
        public bool EnableSetDomain
        {
            get => enableSetDomain;
            set
            {
                if (enableSetDomain != value)
                {
                    enableSetDomain = value;
                    OnPropertyChanged("EnableSetDomain");
                }
            }
        }

        public bool UseAkamai
        {
            get => useAkamai;
            set
            {
                if (useAkamai != value)
                {
                    useAkamai = value;
                    OnPropertyChanged("UseAkamai");
                }
            }
        }

        public bool UseUAT
        {
            get => useUAT;
            set
            {
                if (useUAT != value)
                {
                    useUAT = value;
                    OnPropertyChanged("UseUAT");
                }
            }
        }

        public bool AutoSend
        {
            get => autoSend;
            set
            {
                if (autoSend != value)
                {
                    autoSend = value;
                    OnPropertyChanged("AutoSend");
                }
            }
        }

        public bool ShowDeveloperFunctions
        {
            get;
            set;
        }

        /// <summary>
        /// Built once when the object is created from the stored nickname; ChangeNickName rebuilds
        /// it after a successful rename.
        /// </summary>
        public string StrLogout { get; set; } = string.Format(Application.Current.Resources["app_log_out"].ToString(), DataManager.GetInstance().GetSetting(SettingKeys.Nickname));

        public bool CanLeave { get; set; } = false;

        /// <summary>
        /// Public fields rather than properties; changing them does not refresh the counters
        /// already shown.
        /// </summary>
        public int DisplayNameLimit = 60;
        /// <summary>
        /// Holds the nickname from when editing began, for the unchanged check and for cancel.
        /// </summary>
        private string OriDisplayName = "";
        private string displayName = "";
        private bool editingDisplayName = false;
        private string displayNameCount = "";

        /// <summary>
        /// Status messages longer than this are rejected by the StatusMessage setter.
        /// </summary>
        public int StatusMessageLimit = 200;
        private string statusMessageCount = "";
        private string statusMessage = "";
        private bool editingStatusMessage = false;

        private string phone = "";
        /// <summary>
        /// Holds the stored status message from when editing began, for the unchanged check in
        /// ChangeStatusMessage.
        /// </summary>
        private string OriStatusMessage = "";
        private bool autoLogin = false;
        private string alertMsg = "";
        private long autoLogoutValue = 0;
        private string email = "";
        private string thumbPath = "";
        private bool opVersion = false;


        private string displayText = "";
        private string seedText = "";
    }
}
