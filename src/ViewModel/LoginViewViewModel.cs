/*
 * Signs a user in with a mail address and a password and handles the mailed-code and reset-mail
 * steps around it. DoLogin runs on a DoLogin or DoOPLogin window message or from DesktopLogin. It
 * checks the input, locks the form and passes the hashed password and a saved device id to
 * AccountManager.OPLogin. The success callback closes the open database and stores the account,
 * id, mail, token and device id in DataManager. It then either asks for the main window or, when
 * an Auth setting exists, opens the verify dialog that CheckAuth completes. Results reach the
 * login window as LoginWindowAction messages or bound properties, and Dispose must be called to
 * end the registration made in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Properties;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The login form: signs in with mail and password on DoLogin, checks the mailed code, sends the reset mail.
    /// </summary>
    public class LoginViewViewModel : BindableBase, IRecipient<LoginWindowViewModel.LoginWindowAction>
    {
        private string email = "";
        private string password = "";
        private bool autoStart = false;
        private bool loginEnabled = true;
        private bool showPassword = false;
        private bool showVerifyDialog = false;
        private bool showAuthError = false;
        private bool enableSendAuth = false;
        private bool showResetPasswordDialog = false;
        private bool showResetEmailError = false;
        private bool waitingAuth = false;

        public LoginViewViewModel()
        {
            // Prefills the last saved account; a null setting becomes an empty string.
            Email = Settings.Default.Account ?? "";
            // Paired with the Unregister in Dispose; until then Receive gets every
            // LoginWindowAction sent, including the ones this class sends itself.
            WeakReferenceMessenger.Default.Register<LoginWindowViewModel.LoginWindowAction>(this);
        }

        public void Receive(LoginWindowViewModel.LoginWindowAction obj)
        {
            switch (obj.Type)
            {
                case LoginWindowViewModel.LoginWindowActionType.DoLogin:
                // Both login kinds fall through to the same DoLogin; every other action type is
                // ignored here.
                case LoginWindowViewModel.LoginWindowActionType.DoOPLogin:
                    DoLogin();
                    break;
            }
        }

        /// <summary>
        /// Every result reaches the window this way; param carries the extra value, such as the
        /// busy flag or a status code.
        /// </summary>
        private static void Send(LoginWindowViewModel.LoginWindowActionType type, object param = null)
        {
            WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = type, Param = param });
        }

        /// <summary>
        /// The password is never sent as typed: its bytes in SecureUtil's default encoding go
        /// through SHA-384, and the resulting string is lowercased.
        /// </summary>
        private static string HashPassword(string text)
        {
            return SecureUtil.ByteToSHA384(Encoding.GetEncoding(SecureUtil.DEFUALT_STRING_ENCODING).GetBytes(text)).ToLower();
        }

        private static string GetDeviceId()
        {
            // Created on the first login and saved at once, so later logins on this machine send
            // the same id.
            if (string.IsNullOrEmpty(Settings.Default.DeviceID))
            {
                Settings.Default.DeviceID = Guid.NewGuid().ToString();
                Settings.Default.Save();
            }
            return Settings.Default.DeviceID;
        }

        private void DoLogin()
        {
            // LoginEnabled doubles as the in-flight guard: it is false from the request until a
            // failure callback, so a second DoLogin while waiting does nothing; after a success it
            // stays false.
            if (!LoginEnabled)
            {
                return;
            }
            string mail = (Email ?? "").Trim();
            // A bad address shows a dialog and puts the focus back in the mail box; no request is
            // made.
            if (!CommonUtil.CheckEmail(mail))
            {
                Send(LoginWindowViewModel.LoginWindowActionType.DialogInvalidEmail);
                Send(LoginWindowViewModel.LoginWindowActionType.FocusEmailText);
                return;
            }
            if (string.IsNullOrEmpty(Password))
            {
                Send(LoginWindowViewModel.LoginWindowActionType.FocusPasswordText);
                return;
            }
            // Lock the form and show the busy state before the request, because both callbacks
            // undo them.
            LoginEnabled = false;
            Send(LoginWindowViewModel.LoginWindowActionType.Busy, true);
            string deviceId = GetDeviceId();
            AccountManager.GetInstance().OPLogin(data =>
            {
                Send(LoginWindowViewModel.LoginWindowActionType.Busy, false);
                LoginData login = data as LoginData;
                // Only a LoginData reply with SUCCESS status counts; a null or other reply goes to
                // the failure branch.
                if (login != null && login.status == (int)AccountStatus.SUCCESS)
                {
                    // a database still open from the last session belongs to that account
                    DBManager.CloseDB();
                    DataManager.GetInstance().SetAccount(login.user_name);
                    DataManager.GetInstance().SetAccountId(login.user_id);
                    DataManager.GetInstance().SetEmail(mail);
                    DataManager.GetInstance().SetSetting(SettingKeys.Token, login.token);
                    DataManager.GetInstance().SetSetting(SettingKeys.UUID, deviceId);
                    // An empty Auth setting means no code step, so the main window opens directly.
                    if (string.IsNullOrEmpty(DataManager.GetInstance().GetSetting(SettingKeys.Auth)))
                    {
                        Send(LoginWindowViewModel.LoginWindowActionType.ShowMainWindow, 0);
                    }
                    else
                    {
                        // CheckAuth accepts a code only while this flag is set.
                        waitingAuth = true;
                        ShowAuthError = false;
                        ShowVerifyDialog = true;
                    }
                }
                else
                {
                    LoginEnabled = true;
                    // A missing reply maps to -1, which no case matches, so it is reported as a
                    // service error with status -1.
                    switch (login == null ? -1 : login.status)
                    {
                        case (int)AccountStatus.INCORRECT_PASSWORD:
                            Send(LoginWindowViewModel.LoginWindowActionType.DialogPasswordFail);
                            break;
                        case (int)AccountStatus.UNKNOWN_USER:
                            Send(LoginWindowViewModel.LoginWindowActionType.DialogUnknownUser);
                            break;
                        case (int)AccountStatus.MAC_FAIL:
                            Send(LoginWindowViewModel.LoginWindowActionType.DialogMacFail);
                            break;
                        case (int)AccountStatus.PERMISSION_DENY:
                            Send(LoginWindowViewModel.LoginWindowActionType.DialogPermissionDeny);
                            break;
                        case (int)AccountStatus.CHANGE_PASSWORD:
                            // ChangePasswordWindow sends the change for the mail under AccountData.CURRENT_USER_ID
                            Send(LoginWindowViewModel.LoginWindowActionType.ShowForceChangePassword,
                                new Dictionary<string, object> { [AccountData.CURRENT_USER_ID] = mail });
                            break;
                        default:
                            Send(LoginWindowViewModel.LoginWindowActionType.DialogServiceError, login == null ? -1 : login.status);
                            break;
                    }
                }
            }, e =>
            {
                // A thrown or network error is treated like a null reply: logged, form unlocked,
                // busy cleared, service error -1.
                LogUtil.GetInstance().Debug(typeof(LoginViewViewModel), "login error : " + e.Message);
                LoginEnabled = true;
                Send(LoginWindowViewModel.LoginWindowActionType.Busy, false);
                Send(LoginWindowViewModel.LoginWindowActionType.DialogServiceError, -1);
            }, mail, HashPassword(Password), Environment.MachineName, deviceId, 0, NetworkUtil.GeEthernetMacAddress(), deviceId);
        }

        /// <summary>
        /// The code the account's Auth setting holds must be typed before the main window opens.
        /// </summary>
        public void CheckAuth(string code)
        {
            // Busy is cleared whatever the outcome; for example, with Auth "1234" and waitingAuth
            // set, typing "1234" closes the dialog and opens the main window, while any other code
            // shows the error and enables resending.
            Send(LoginWindowViewModel.LoginWindowActionType.Busy, false);
            if (waitingAuth && code == DataManager.GetInstance().GetSetting(SettingKeys.Auth))
            {
                waitingAuth = false;
                ShowVerifyDialog = false;
                Send(LoginWindowViewModel.LoginWindowActionType.ShowMainWindow, 0);
            }
            else
            {
                ShowAuthError = true;
                EnableSendAuth = true;
            }
        }

        /// <summary>
        /// Same path as the DoLogin message, guards included.
        /// </summary>
        public void DesktopLogin()
        {
            DoLogin();
        }

        public void ResetPassword(string mail)
        {
            // This method does not set busy itself, but both callbacks clear it; success closes
            // the reset dialog and announces the mail, any other reply, null included, is shown as
            // an unregistered mail.
            AccountManager.GetInstance().ResetPassword(data =>
            {
                Send(LoginWindowViewModel.LoginWindowActionType.Busy, false);
                DefaultData result = data as DefaultData;
                if (result != null && result.status == (int)AccountStatus.SUCCESS)
                {
                    ShowResetPasswordDialog = false;
                    Send(LoginWindowViewModel.LoginWindowActionType.ShowSendResetMailDialog);
                }
                else
                {
                    Send(LoginWindowViewModel.LoginWindowActionType.ShowMailNotRegistDialog);
                }
            }, e =>
            {
                Send(LoginWindowViewModel.LoginWindowActionType.Busy, false);
                Send(LoginWindowViewModel.LoginWindowActionType.DialogServiceError, -1);
            }, mail);
        }

        public void Dispose()
        {
            // Without this call the instance keeps receiving window actions.
            WeakReferenceMessenger.Default.Unregister<LoginWindowViewModel.LoginWindowAction>(this);
        }

        public string Email { get => email; set => SetProperty(ref email, value); }

        public string Password { get => password; set => SetProperty(ref password, value); }

        public bool AutoStart { get => autoStart; set => SetProperty(ref autoStart, value); }

        public bool LoginEnabled { get => loginEnabled; set => SetProperty(ref loginEnabled, value); }

        public bool ShowPassword { get => showPassword; set => SetProperty(ref showPassword, value); }

        public bool ShowVerifyDialog { get => showVerifyDialog; set => SetProperty(ref showVerifyDialog, value); }

        public bool ShowAuthError { get => showAuthError; set => SetProperty(ref showAuthError, value); }

        public bool EnableSendAuth { get => enableSendAuth; set => SetProperty(ref enableSendAuth, value); }

        public bool ShowResetPasswordDialog { get => showResetPasswordDialog; set => SetProperty(ref showResetPasswordDialog, value); }

        public bool ShowResetEmailError { get => showResetEmailError; set => SetProperty(ref showResetEmailError, value); }
    }
}
