/*
 * Decides which of three login-window panels is visible: the normal login view, the verify view,
 * or the OP password view. The three flags are exposed as properties that raise change
 * notifications. The constructor applies the language, builds the version text, picks the starting
 * panel from the LoginType setting and subscribes to LoginWindowAction messages. Receive then
 * switches panels as messages arrive. Dispose ends the subscription. Every branch that sets the
 * flags leaves exactly one of them true.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Api.Account;
using LorraRex.Model;
using LorraRex.Properties;
using LorraRex.Util;
using log4net;
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;



namespace LorraRex.ViewModel
{
    public class LoginWindowViewModel : BindableBase, IRecipient<LoginWindowViewModel.LoginWindowAction>
    {
        /// <summary>
        /// 驗證畫面是否應顯示
        /// </summary>
        bool showVerifyView = false;
        /// <summary>
        /// 登入畫面是否應顯示
        /// </summary>
        bool showLoginView = true;

        /// <summary>
        /// 原廠登入畫面是否應顯示
        /// </summary>
        bool showOPPassword = false;

        /// <summary>
        /// 視窗的範本版與正式版文字
        /// </summary>
        string appVersion = "";

        /// <summary>
        /// 登入視窗logo
        /// </summary>
        string imageLogo = "";

        /// <summary>
        /// 建構子
        /// </summary>
        public LoginWindowViewModel()
        {

            // Runs before the version text is read from the application resources on the next
            // line.
            LanguageUtil.SetLanguage();
            // The resource text and the client version are joined with no separator. If the
            // resource key is missing, the indexer yields null and ToString throws.
            AppVersion =  Application.Current.Resources["LBL_APP_VERSION"].ToString() + AccountManager.getClient_ver();
            // Only a LoginType of 0 opens on the normal login view. Any other value, such as 1 or
            // -1, opens on the OP password view.
            if (Settings.Default.LoginType == 0)
            {
                ShowLoginView = true;
                ShowVerifyView = false;
                ShowOPPassword = false;
            }
            else
            {
                ShowLoginView = false;
                ShowVerifyView = false;
                ShowOPPassword = true;
            }

            // The default WeakReferenceMessenger holds this recipient weakly. Until Dispose
            // unregisters it, any LoginWindowAction sent on that messenger reaches Receive.
            WeakReferenceMessenger.Default.Register<LoginWindowAction>(this);

            ImageLogo = "church_login_bg.png";
            ShowFeedback = true;
        }
        public void Receive(LoginWindowAction obj)
        {

            // Only three action types change the panels. All others, such as Busy or DoLogin,
            // match no case and leave the flags as they are.
            switch (obj.Type)
            {
                  
                // After a successful login, the verify view replaces the login view.
                case LoginWindowActionType.LoginSuccess:
                    {
                        ShowLoginView = false;
                        ShowVerifyView = true;
                        ShowOPPassword = false;
                    }
                    break;
                case LoginWindowActionType.ShowLogin:
                    {
                        ShowLoginView = true;
                        ShowVerifyView = false;
                        ShowOPPassword = false;
                    }
                    break;
                case LoginWindowActionType.ShowOPPassword:
                    {
                        ShowLoginView = false;
                        ShowVerifyView = false;
                        ShowOPPassword = true;
                    }
                    break;
            }
        }
        /// <summary>
        /// 是否該顯示驗證畫面
        /// </summary>
        public bool ShowVerifyView
        {
            get
            {
                return showVerifyView;
            }
            set
            {
                // The event is raised only when the value actually changes. Sending ShowLogin
                // while the login view is already shown raises no notification for that flag.
                if (showVerifyView != value)
                {
                    showVerifyView = value;
                    OnPropertyChanged(nameof(ShowVerifyView));
                }
            }
        }

        /// <summary>
        /// 是否該顯示原廠登入驗證畫面
        /// </summary>
        public bool ShowOPPassword
        {
            get
            {
                return showOPPassword;
            }
            set
            {
                if (showOPPassword != value)
                {
                    showOPPassword = value;
                    OnPropertyChanged(nameof(ShowOPPassword));
                }
            }
        }


        /// <summary>
        /// 是否該顯示登入畫面
        /// </summary>
        public bool ShowLoginView
        {
            get
            {
                return showLoginView;
            }
            set
            {
                if (showLoginView != value)
                {
                    showLoginView = value;
                    OnPropertyChanged(nameof(ShowLoginView));
                }
            }
        }

        /// <summary>
        /// version
        /// </summary>
        public string AppVersion
        {
            get
            {
                return appVersion;
            }
            set
            {
                if (appVersion != value)
                {
                    appVersion = value;
                    OnPropertyChanged(nameof(AppVersion));
                }
            }
        }

        /// <summary>
        /// ImageLogo
        /// </summary>
        public string ImageLogo
        {
            get
            {
                return imageLogo;
            }
            set
            {
                if (imageLogo != value)
                {
                    imageLogo = value;
                    OnPropertyChanged(nameof(imageLogo));
                }
            }
        }

        /// <summary>
        /// This plain auto-property raises no change notification, so assigning it after a view has
        /// read it does not update that view.
        /// </summary>
        public bool ShowFeedback { get; set; }

        public void Dispose()
        {
            // Removes only the LoginWindowAction registration made in the constructor. After this
            // call, Receive is no longer invoked by the messenger.
            WeakReferenceMessenger.Default.Unregister<LoginWindowAction>(this);
        }
        /// <summary>
        /// Message carried through the messenger. Receive here reads only Type and ignores Param.
        /// </summary>
        public class LoginWindowAction
        {
            public LoginWindowAction()
            {
            }
            public LoginWindowActionType Type { get; set; }
            public object Param { get; set; }
        }
        /// <summary>
        /// Values are numbered from 0 in declaration order: DoLogin is 0 and LoginSuccess is 15.
        /// Inserting a member in the middle shifts every later number. Most values are not handled
        /// by Receive in this class.
        /// </summary>
        public enum LoginWindowActionType
        {
            DoLogin,
            DoOPLogin,
            DoChangePassword,
            DoCloseTallera,
            DialogMacFail,
            DialogPasswordFail,
            DialogPermissionDeny,
            DialogUnknownUser,
            DialogInvalidEmail,
            DialogServiceError,
            DialogRelogin,
            DialogChangePasswordSuccess,
            FocusEmailText,
            FocusPasswordText,
            Busy,
            LoginSuccess,
            ShowLogin,
            ShowMainWindow,
            ShowOPPassword,
            ShowForceChangePassword,
            DialogOPPermissionDeny,
            ShowOPLogin,

            ShowSendResetMailDialog,
            ShowMailNotRegistDialog,

        }
        
    }
}
