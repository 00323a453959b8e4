/*
 * Code-behind for the login panel. It wires keyboard, mouse, paste and visibility events to a
 * LoginViewViewModel and to LoginWindowAction messages on WeakReferenceMessenger.Default. The
 * constructor sets the language and hint text, removes a registry value named after the running
 * assembly, and then creates the view model and registers for messages. Login, busy and
 * one-time-login requests are sent out as messages, while focus requests come back in through
 * Receive. Dispose must run to release the view model and stop message delivery.
 */
using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using LorraRex.Component;
using LorraRex.Model;
using LorraRex.Util;
using LorraRex.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using log4net;
using System.Reflection;
using NReco.VideoInfo;
using System.Security.AccessControl;
using System.Security.Principal;

namespace LorraRex.Views
{
	/// <summary>
	/// LoginView.xaml の相互作用ロジック
	/// </summary>
	public partial class LoginView : UserControl, IDisposable, IRecipient<LoginWindowViewModel.LoginWindowAction>
	{
        private LoginViewViewModel viewModel;
        /// <summary>
        /// The subkey is opened writable because the constructor deletes a value from it.
        /// </summary>
        private RegistryKey key = Registry.CurrentUser.OpenSubKey(LorraRex.Properties.Resources.TAG01, true);
        private readonly Assembly curAssembly = Assembly.GetExecutingAssembly();
        public LoginView()
		{
            LanguageUtil.SetLanguage();
            // The hint is built by formatting the application resource keyed by TAG01 with TAG02
            // as its argument; it needs Application.Current, so it runs before
            // InitializeComponent.
            ConstantUtil.LoginHint = string.Format(Application.Current.Resources[LorraRex.Properties.Resources.TAG01].ToString(), LorraRex.Properties.Resources.TAG02);
            this.InitializeComponent();
            try
            {
                // DeleteValue throws when the value is absent or the key could not be opened; the
                // empty catch lets construction continue either way.
                key.DeleteValue(curAssembly.GetName().Name);
            }
            catch (Exception e)
            {
            }
            textMail.KeyDown += textMail_KeyDown;
            // Focusing the mail box is queued through DispatcherUtil.BeginInvoke instead of being
            // done inline, so it runs after this call returns.
            DispatcherUtil.BeginInvoke(() => { textMail.Focus(); Keyboard.Focus(textMail); }, 0);

            // The view model is assigned only after InitializeComponent, so event handlers that
            // fire during XAML loading can see a null viewModel.
            this.viewModel = new LoginViewViewModel();
            this.DataContext = this.viewModel;
            this.viewModel.AutoStart = Properties.Settings.Default.AL;
            // From here on Receive gets LoginWindowAction messages; Dispose undoes this
            // registration.
            this.RegisterMessenger();
        }
        private void RegisterMessenger()
        {
            WeakReferenceMessenger.Default.Register<LoginWindowViewModel.LoginWindowAction>(this);
        }
        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<LoginWindowViewModel.LoginWindowAction>(this);
        }

        /// <summary>
        /// Handles only the focus-related action types; every other type, such as DoLogin or Busy,
        /// falls through the switch untouched.
        /// </summary>
        public void Receive(LoginWindowViewModel.LoginWindowAction obj)
        {
            switch (obj.Type)
            {
                case LoginWindowViewModel.LoginWindowActionType.FocusEmailText:
                case LoginWindowViewModel.LoginWindowActionType.ShowLogin:
                    DispatcherUtil.BeginInvoke(() => { textMail.Focus(); Keyboard.Focus(textMail); }, 0);
                    break;
                case LoginWindowViewModel.LoginWindowActionType.FocusPasswordText:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // The password can sit in either the plain text box or the PasswordBox,
                        // and ShowPassword decides which one takes focus.
                        if (viewModel.ShowPassword)
                            Keyboard.Focus(textPasswordShow);
                        else
                            Keyboard.Focus(textPassword);
                    }, 0);
                    break;
            }
        }

        private void checkAutoStart_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void textMail_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the mail box sends the same DoLogin message as the login button, so
                // whichever recipient handles DoLogin does the work.
                WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.DoLogin });
            }
        }

        private void btnLogin_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.DoLogin });
        }
        public void Dispose()
        {
            // The view model is disposed first and the messenger registration is removed second,
            // so no further message reaches this view.
            this.viewModel.Dispose();
            this.UnregisterMessenger();
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.viewModel.DesktopLogin();

        }
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.ShowOPLogin });

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing the verify dialog turns login back on, so the user can submit again.
            this.viewModel.ShowVerifyDialog = false;
            this.viewModel.LoginEnabled = true;
        }

        private void btnAuth_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // EnableSendAuth is the guard against double submission. It is cleared before
            // CheckAuth and set again only when the code text changes.
            if (!this.viewModel.EnableSendAuth) return;
            this.viewModel.ShowAuthError = false;
            this.viewModel.EnableSendAuth = false;
            // The Busy message with Param true goes out before the check starts.
            WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.Busy, Param = true });
            this.viewModel.CheckAuth(this.textAuth.Text);
        }

        private void textAuth_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter reuses the button handler, so the same guard and busy signal apply.
                this.btnAuth_MouseLeftButtonDown(sender, e);
            }
        }

        private void textAuth_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Sending is enabled only at exactly six characters: "12345" gives false and "123456"
            // gives true. Because the paste and input handlers accept digits only, the box holds a
            // digit code.
            this.viewModel.EnableSendAuth = textAuth.Text.Length == 6;

        }

        private void textAuth_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste is allowed only when it carries string data that passes
            // CommonUtil.IsOnlyNumberText; anything else is cancelled.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                String text = (String)e.DataObject.GetData(typeof(string));
                if (!CommonUtil.IsOnlyNumberText(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void textAuth_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !CommonUtil.IsOnlyNumberText(e.Text);
        }

        private void syncKeyGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves only when the grid becomes visible, not when it hides.
            if (e.NewValue is Boolean && (Boolean)e.NewValue)
            {
                DispatcherUtil.BeginInvoke(() => { textAuth.Focus(); }, 0);
            }
        }

        private void showPwd_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.viewModel.ShowPassword = !this.viewModel.ShowPassword;
            // The view model flag flips at once, but focus and caret work is queued through
            // DispatcherUtil.BeginInvoke.
            DispatcherUtil.BeginInvoke(() =>
            {
                if (this.viewModel.ShowPassword)
                {
                    this.textPasswordShow.Focus();
                    // Placing the selection at Password.Length with length 0 puts the caret after
                    // the last character.
                    this.textPasswordShow.Select(this.viewModel.Password.Length, 0);
                }
                else
                {
                    // PasswordBox.Password is not copied from the view model automatically here,
                    // so it is set by hand before the box is shown again.
                    this.textPassword.Password = this.viewModel.Password;
                    this.textPassword.Focus();
                    // Invokes a non-public PasswordBox instance method, named by a resource, with
                    // the same (length, 0) arguments as the Select call above.
                    typeof(PasswordBox).GetMethod(LorraRex.Properties.Resources.TAG04, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this.textPassword, new object[] { this.viewModel.Password.Length, 0 });

                }
            }, 0);

        }

        private void textPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.viewModel != null && this.viewModel.Password != this.textPassword.Password)
            {
                this.viewModel.Password = this.textPassword.Password;
            }
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The reset field is cleared on every open, so an earlier address does not carry over.
            this.textResetMail.Text = "";
            this.viewModel.ShowResetPasswordDialog = true;
        }

        private void resetPasswordGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is Boolean && (Boolean)e.NewValue)
            {
                DispatcherUtil.BeginInvoke(() => { textResetMail.Focus(); }, 0);
            }
        }

        private void btnCloseReset_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.ShowResetPasswordDialog = false;
        }

        private void btnRestPwd_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // The trimmed address must pass CommonUtil.CheckEmail; if it fails, only the error
            // flag is set and no request or busy message goes out.
            if (!CommonUtil.CheckEmail(this.textResetMail.Text.Trim()))
            {
                this.viewModel.ShowResetEmailError = true;
                return;
            }
            this.viewModel.ShowResetEmailError = false;
            WeakReferenceMessenger.Default.Send(new LoginWindowViewModel.LoginWindowAction() { Type = LoginWindowViewModel.LoginWindowActionType.Busy, Param = true });
            // The same trimmed text that was checked is the one sent to ResetPassword.
            this.viewModel.ResetPassword(this.textResetMail.Text.Trim());
        }

        private void textReset_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.btnRestPwd_MouseLeftButtonDown(sender, e);
            }
        }

        private void AutoStartClick(object sender, MouseButtonEventArgs e)
        {
            // The toggle is saved to the AL setting at once, which is the value the constructor
            // reads back on the next start.
            this.viewModel.AutoStart = !this.viewModel.AutoStart;
            Properties.Settings.Default.AL = this.viewModel.AutoStart;
            Properties.Settings.Default.Save();
        }

        private void SetDomain_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ShowSetDomainDialog();
        }

        private bool ShowSetDomainDialog()
        {
            bool ret = false;
            // The dialog opens with the saved Domain as its input text and is owned by the main
            // window.
            CustomDialog customDialog = new CustomDialog()
            {
                DialogMessage = LorraRex.Properties.Resources.TAG03,
                UseInputBox = true,
                Button1Label = Application.Current.Resources[LorraRex.Properties.Resources.TAG02].ToString(),
                Button2Label = Application.Current.Resources[LorraRex.Properties.Resources.TAG04].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                InputText = Properties.Settings.Default.Domain,
                Owner = Application.Current.MainWindow
            };
            // Only the second button persists the input. It saves the Domain setting and then
            // calls ServerConstant.SetDeveloperDomain, so the new value is stored before that call
            // runs.
            customDialog.Button2Click = (obj, e) =>
            {
                Properties.Settings.Default.Domain = customDialog.InputText;
                Properties.Settings.Default.Save();
                ServerConstant.SetDeveloperDomain();
                return;
            };
            // ShowDialog blocks until the dialog closes.
            customDialog.ShowDialog();
            return ret;
        }
    }
}
