/*
 * Runs the login window: it loads the language, binds a LoginWindowViewModel, and takes the view
 * model's requests through the WeakReferenceMessenger. Receive turns each LoginWindowAction into a
 * dialog, a busy cursor, a change of password, a move to MainWindow or an app shutdown, and sends
 * most of them to the dispatcher with BeginInvoke. When it is built, the window also decides
 * whether to send or resend logs from saved settings. A native message hook can bring the window
 * back into view, and OnClosed undoes the messenger registration, the view model and the handlers.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.ViewModel;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using LorraRex.Util;
using System.Windows.Controls;
using LorraRex.Views;
using LorraRex.Properties;
using LorraRex.DB;

namespace LorraRex
{
    /// <summary>
    /// LoginWindow.xaml 的互動邏輯
    /// </summary>
    public partial class LoginWindow : Window, IRecipient<LoginWindowViewModel.LoginWindowAction>
    {
        private DispatcherTimer CheckTick = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        private LoginWindowViewModel viewModel;
        private Cursor defaultCursor;
        private Stopwatch stopWatch = new Stopwatch();

        /// <summary>
        /// When true, the next activation opens a fresh MainWindow instead of the normal activation
        /// handling.
        /// </summary>
        public bool NeedReopen = false;

        public LoginWindow()
        {
            // Called before InitializeComponent, so the language is chosen before the XAML loads
            // and its resource strings are looked up.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new LoginWindowViewModel();
            DataContext = viewModel;

            // Limits the window to the primary screen's height when maximized.
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            btnClose.Click += BtnClose_Click;
            btnMinmun.Click += BtnMinmun_Click;
            btnFeedback.Click += BtnFeedback_Click;
            SystemTrayUtil.SetNotifyWindow(this);
            // From here on the view model's LoginWindowAction messages reach Receive; OnClosed
            // removes the registration.
            WeakReferenceMessenger.Default.Register<LoginWindowViewModel.LoginWindowAction>(this);
            // Runs once for each window that is built.
            CheckSendLogs();
            AppIcon = "/Resources/app_icon.png";
        }

        private void CheckSendLogs()
        {
            if (Settings.Default.SendLogs)
            {
                // The flag is cleared and saved before any send, so a later start does not act on
                // it a second time whatever the outcome.
                Settings.Default.SendLogs = false;
                Settings.Default.Save();
                long lastTime = Settings.Default.SendLogTime;
                //超過30分鐘 才重送一次
                if (lastTime + (30 * 60 * 1000) < TimeUtil.GetCurrentMilliseconds())
                {
                    // The new time is stored before the send starts, so the next 30-minute check
                    // counts from this attempt.
                    Settings.Default.SendLogTime = TimeUtil.GetCurrentMilliseconds();
                    Settings.Default.Save();
                    SendLogUtil.SendLog(Settings.Default.Account, false);
                }
                else
                {
                    SendLogUtil.CheckResendLogs();
                }
            }
            else
            {
                SendLogUtil.CheckResendLogs();
            }
        }

        /// <summary>
        /// Every case except DoCloseTallera moves its work onto the dispatcher with BeginInvoke,
        /// because the message may arrive off the UI thread; action types that are not listed are
        /// ignored.
        /// </summary>
        public void Receive(LoginWindowViewModel.LoginWindowAction action)
        {
            switch (action.Type)
            {
                case LoginWindowViewModel.LoginWindowActionType.DialogPasswordFail:
                    DispatcherUtil.BeginInvoke(() => { ShowPasswordFailDialog(); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.DialogMacFail:
                    DispatcherUtil.BeginInvoke(() => { ShowMacFailDialog(); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.DialogUnknownUser:
                    DispatcherUtil.BeginInvoke(() => { ShowUnknownUserDialog(); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.DialogPermissionDeny:
                    DispatcherUtil.BeginInvoke(() => { ShowPermissionDenyDialog(); });
                    break;
                case LoginWindowViewModel.LoginWindowActionType.DialogOPPermissionDeny:
                    DispatcherUtil.BeginInvoke(() => { ShowOPPermissionDenyDialog(); });
                    break;
                case LoginWindowViewModel.LoginWindowActionType.DialogInvalidEmail:
                    DispatcherUtil.BeginInvoke(() => { ShowInvalidEmailDialog(); });
                    break;
                case LoginWindowViewModel.LoginWindowActionType.DialogServiceError:
                    // If no Param is given, the code stays -1, and the dialog shows "(-1)".
                    int errorCode = -1;
                    if (action.Param != null)
                    {
                        // Param must be a boxed int here; any other type throws
                        // InvalidCastException on the receiving thread.
                        errorCode = (int)action.Param;
                    }
                    // errorCode is read before BeginInvoke, so the queued lambda captures the
                    // final value of the local.
                    DispatcherUtil.BeginInvoke(() => { ShowServiceErrorDialog(errorCode); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.Busy:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Param must be a boxed bool: true starts a busy period, and false ends
                        // it.
                        bool isStart = (bool)action.Param;
                        if (isStart)
                        {
                            stopWatch.Start();
                            Mouse.OverrideCursor = Cursors.Wait;
                        }
                        else
                        {
                            // If the busy period has already lasted more than 2,000 ms on the
                            // stopwatch, the cursor comes back at once. Otherwise the UI thread
                            // waits 1,000 ms first, so a short wait cursor is still seen.
                            if (stopWatch.ElapsedMilliseconds > 2000)
                            {
                                stopWatch.Stop();
                                Mouse.OverrideCursor = defaultCursor;
                            }
                            else
                            {
                                stopWatch.Stop();
                                Thread.Sleep(1000);
                                Mouse.OverrideCursor = defaultCursor;
                            }
                        }
                    }
                    );

                    break;

                case LoginWindowViewModel.LoginWindowActionType.ShowMainWindow:
                    DispatcherUtil.BeginInvoke(() => { ShowMainWindow((int)action.Param); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.ShowForceChangePassword:
                    DispatcherUtil.BeginInvoke(() => { ShowForceChangePassword(action.Param); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.DoCloseTallera:
                    // This case runs at once on the receiving thread: the database is closed
                    // before the app shuts down, in the same order as BtnClose_Click.
                    DBManager.CloseDB();
                    App.CloseApp();
                    break;

                case LoginWindowViewModel.LoginWindowActionType.ShowSendResetMailDialog:
                    DispatcherUtil.BeginInvoke(() => { ShowSendResetMailDialog(); });
                    break;

                case LoginWindowViewModel.LoginWindowActionType.ShowMailNotRegistDialog:
                    DispatcherUtil.BeginInvoke(() => { ShowMailNotRegistDialog(); });
                    break;
            }
        }

        private void ShowForceChangePassword(object param)
        {
            // The true argument and the login data in param go straight to ChangePasswordWindow,
            // which is shown modally over this window.
            ChangePasswordWindow changePasswordWindow = new ChangePasswordWindow(param, true);
            changePasswordWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            changePasswordWindow.Owner = DialogUtil.FindOwnerWindow(this);
            changePasswordWindow.ShowDialog();
        }

        private void ShowMainWindow(int checkKeyStatus)
        {
            MainWindow win = new MainWindow(checkKeyStatus);
            // The new window takes over this window's state (for example, maximized) before it is
            // shown. It opens before this window closes, so one window stays open at every step.
            win.WindowState = WindowState;
            win.Show();
            this.Close();
        }

        private void ShowMainWindow()
        {
            // Used by the NeedReopen path in OnActivated; it opens MainWindow without a key-status
            // argument.
            MainWindow win = new MainWindow();
            win.WindowState = WindowState;
            win.Show();
            this.Close();
        }
        
        private void ShowPermissionDenyDialog()
        {
            // The error dialogs below follow one pattern: a SingleCustomDialog with title and text
            // from localized application resources, centred on the owner that DialogUtil finds,
            // and shown modally. A missing resource key throws on ToString.
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Permission_Deny"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_Permission_Deny"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowOPPermissionDenyDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Permission_Deny"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_OP_Permission_Deny"].ToString(),
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowServiceErrorDialog(int errorCode = -1)
        {
            // Only the error code is given, formatted in parentheses as Sub2; e.g. 503 shows as
            // "(503)".
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = "(" + errorCode.ToString() + ")"
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowUnknownUserDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Info_Fail"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_Fail_Unknown_User"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowPasswordFailDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Info_Fail"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_Fail_Password"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowMacFailDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Info_Fail"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_Mac_Invalid"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowInvalidEmailDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Info_Fail"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_Invalid_Email"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowSendResetMailDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = "",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_SendPwdReset"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowMailNotRegistDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_Info_Fail"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_MailNotRegist"].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        protected override void OnActivated(EventArgs e)
        {
            // The base handler is skipped when NeedReopen is set, so Activated is not raised for
            // that activation.
            if (NeedReopen)
            {
                DispatcherUtil.BeginInvoke(() => { ShowMainWindow(); });
            }
            else
            {
                base.OnActivated(e);
            }
        }

        private void BtnMinmun_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            // The hook runs after the native window handle exists, so that WndProc can see raw
            // window messages.
            hwndSource.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {

            // NativeMethods.WM_SHOWME shows the window again. handled is left false and zero is
            // returned, so WPF still processes every message.
            if (msg == NativeMethods.WM_SHOWME)
            {
                Show();
            }
            // 處理雙開視窗問題
            return IntPtr.Zero;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The database is closed before the app shuts down.
            DBManager.CloseDB();
            App.CloseApp();
        }
        private void BtnFeedback_Click(object sender, RoutedEventArgs e)
        {
            SendLogUtil.SendLog(Settings.Default.Account, false);
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove only starts a drag with the left button. It throws
                // InvalidOperationException if the button is no longer pressed, so that case is
                // caught and only its stack trace is logged.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(GetType(), ex.StackTrace);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering first stops messages from reaching a window that is being torn down.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            viewModel.Dispose();
            base.OnClosed(e);

            if (stopWatch != null)
            {
                stopWatch.Stop();
            }
            // remove event
            btnClose.Click -= BtnClose_Click;
            btnMinmun.Click -= BtnMinmun_Click;
            loginView.Dispose();
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Logs are sent first, then the fixed link opens in the default browser through shell
            // execute; any failure to open it is ignored.
            SendLogUtil.SendLog(Settings.Default.Account, false);

            try
            {
                Uri link = new Uri(@"https://0day.live");
                Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        public string AppIcon { get; set; }
    }
}
