/*
 * Drives a change-password form, either opened by the user or forced by the login flow. All
 * coordination goes through the weak-reference messenger. A DoChangePassword message with a
 * parameter dictionary starts the request, and outcomes are reported by sending dialog messages of
 * the same LoginWindowAction type. NotBusy is false from the moment a valid request is sent until
 * either callback runs. Local checks and a server reply of INCORRECT_PASSWORD set flags that the
 * view binds to. Dispose must be called to unregister from the messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LorraRex.ViewModel
{
    class ChangePasswordWindowViewModel : BindableBase, IDisposable, IRecipient<LoginWindowViewModel.LoginWindowAction>
    {

        private bool notBusy = true;

        private bool incorrectPassword = false;
        private bool passwordNotMatch = false;
        private bool forceChangePassword = false;
        private bool showTitle = false;

        private string currentPassword = "";
        private string newPassword = "";
        private string reEnterPassword = "";

        /// <summary>
        /// The title is shown only when the change is not forced. It is derived once here, so later
        /// changes to ForceChangePassword do not update ShowTitle.
        /// </summary>
        public ChangePasswordWindowViewModel(bool forceChangePassword)
        {
            LanguageUtil.SetLanguage();

            this.forceChangePassword = forceChangePassword;
            showTitle = !ForceChangePassword;

            RegisterMessenger();

            AppName = "TalleRa";
            AppIcon = "resource_/image/title_windows.png";
        }

        private void UnRegisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<LoginWindowViewModel.LoginWindowAction>(this);
        }

        private void RegisterMessenger()
        {
            WeakReferenceMessenger.Default.Register<LoginWindowViewModel.LoginWindowAction>(this);
        }

        /// <summary>
        /// This recipient also receives the dialog messages it sends itself, because they share the
        /// message type. Only DoChangePassword is acted on, and every other type falls through the
        /// switch.
        /// </summary>
        public void Receive(LoginWindowViewModel.LoginWindowAction obj)
        {
            switch (obj.Type)
            {
                case LoginWindowViewModel.LoginWindowActionType.DoChangePassword:
                    DoChangePasswrod(obj.Param as Dictionary<string, object>);
                    break;
            }
        }

        /// <summary>
        /// Both error flags are cleared first so each attempt shows only its own result. The checks
        /// run in order: an empty current password sets only IncorrectPassowrd, then a mismatched
        /// or empty new password sets only PasswordNotMatch. The dictionary must contain
        /// CURRENT_USER_ID. Both passwords are encoded with SecureUtil's default encoding, hashed
        /// with ByteToSHA384 and lower-cased before sending, together with the Ethernet MAC
        /// address.
        /// </summary>
        private void DoChangePasswrod(Dictionary<string, object> param)
        {
            PasswordNotMatch = false;
            IncorrectPassowrd = false;

            if (CurrentPassword == string.Empty)
            {
                IncorrectPassowrd = true;
            }
            else if (NewPassword != ReEnterPassword || NewPassword == string.Empty)
            {
                PasswordNotMatch = true;
            }
            else
            {
                NotBusy = false;

                AccountManager.GetInstance().OPChangePassword(
                        new AccountManager.OnRequestSuccessHandler(ChangePasswordSuccess),
                        new AccountManager.OnRequestFailHandler(ChangePasswordFail),
                        param[AccountData.CURRENT_USER_ID].ToString(),
                        SecureUtil.ByteToSHA384(Encoding.GetEncoding(SecureUtil.DEFUALT_STRING_ENCODING).GetBytes(CurrentPassword)).ToLower(),
                        SecureUtil.ByteToSHA384(Encoding.GetEncoding(SecureUtil.DEFUALT_STRING_ENCODING).GetBytes(NewPassword)).ToLower(),
                        NetworkUtil.GeEthernetMacAddress());
            }
        }

        /// <summary>
        /// Re-enables the form and asks for the generic service-error dialog, with no status
        /// attached.
        /// </summary>
        private void ChangePasswordFail(Exception error)
        {
            NotBusy = true;
            WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.DialogServiceError });
        }

        /// <summary>
        /// On SUCCESS, a forced change asks for a relogin dialog and a voluntary change asks for a
        /// success dialog. INCORRECT_PASSWORD only sets the flag, so the form stays open. Any other
        /// status is passed as Param with the service-error dialog.
        /// </summary>
        private void ChangePasswordSuccess(Object obj)
        {
            NotBusy = true;
            DefaultData data = obj as DefaultData;

            if (data.status == (int)AccountStatus.SUCCESS)
            {
                if (forceChangePassword)
                    WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.DialogRelogin });
                else
                    WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.DialogChangePasswordSuccess });
            }
            else if (data.status == (int)AccountStatus.INCORRECT_PASSWORD)
            {
                IncorrectPassowrd = true;
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.DialogServiceError, Param = data.status });
            }
        }

        public void Dispose()
        {
            UnRegisterMessenger();
        }

        public bool ShowTitle
        {
            get { return this.showTitle; }
            set
            {
                if (this.showTitle != value)
                {
                    this.showTitle = value;
                    OnPropertyChanged(nameof(ShowTitle));
                }
            }
        }

        public bool NotBusy
        {
            get { return this.notBusy; }
            set
            {
                if (this.notBusy != value)
                {
                    this.notBusy = value;
                    OnPropertyChanged(nameof(NotBusy));
                }
            }
        }

        public bool IncorrectPassowrd
        {
            get { return this.incorrectPassword; }
            set
            {
                if (this.incorrectPassword != value)
                {
                    this.incorrectPassword = value;
                    OnPropertyChanged(nameof(IncorrectPassowrd));
                }
            }
        }

        public bool ForceChangePassword
        {
            get { return this.forceChangePassword; }
            set
            {
                if (this.forceChangePassword != value)
                {
                    this.forceChangePassword = value;
                    OnPropertyChanged(nameof(ForceChangePassword));
                }
            }
        }

        public bool PasswordNotMatch
        {
            get { return this.passwordNotMatch; }
            set
            {
                if (this.passwordNotMatch != value)
                {
                    this.passwordNotMatch = value;
                    OnPropertyChanged(nameof(PasswordNotMatch));
                }
            }
        }

        public string CurrentPassword
        {
            get { return this.currentPassword; }
            set
            {
                if (this.currentPassword != value)
                {
                    this.currentPassword = value;
                    OnPropertyChanged(nameof(CurrentPassword));
                }
            }
        }

        public string NewPassword
        {
            get { return this.newPassword; }
            set
            {
                if (this.newPassword != value)
                {
                    this.newPassword = value;
                    OnPropertyChanged(nameof(NewPassword));
                }
            }
        }

        public string ReEnterPassword
        {
            get { return this.reEnterPassword; }
            set
            {
                if (this.reEnterPassword != value)
                {
                    this.reEnterPassword = value;
                    OnPropertyChanged(nameof(ReEnterPassword));
                }
            }
        }

        public string AppName { get; set; }

        public string AppIcon { get; set; }
    }
}
