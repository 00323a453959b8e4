/*
 * Runs the logged-in session's main window. The constructor makes it the application's main
 * window, creates the menu view model and subscribes to messenger messages and MqttEvent events.
 * It then sets up the account's own key before the message connection starts, and checks the
 * version. Messages and events that open windows are queued through DispatcherUtil.BeginInvoke
 * before they touch a window. Logout comes either from the menu's dialog or from a server logout,
 * timeout or permission-denied event, and goes through DoLogout: it sets isLogout, shuts the
 * session down, opens LoginWindow and closes this window. OnClosed then unsubscribes and ends the
 * application only when isLogout is false.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using LorraRex.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace LorraRex
{
    /// <summary>
    /// The main window LoginWindow opens after login: the main menu (MainMenuControl) and the chat (MainChat).
    /// </summary>
    public partial class MainWindow : Window, IRecipient<MainWindow.MainWindowAction>, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// Width added to or taken from the window when the post field opens or closes. From 900,
        /// opening gives 1129 and closing returns to 900.
        /// </summary>
        private const double POST_FIELD_WIDTH = 229;

        private MainMenuViewModel menuViewModel;
        private int checkKeyStatus = 0;
        /// <summary>
        /// Set once by DoLogout and never cleared. A later logout event is ignored, and OnClosed
        /// leaves the application running for the LoginWindow that DoLogout opened.
        /// </summary>
        private bool isLogout = false;

        /// <summary>
        /// Forwards 0 as the key status.
        /// </summary>
        public MainWindow() : this(0)
        {
        }

        public MainWindow(int checkKeyStatus)
        {
            // Runs before InitializeComponent, so the language is set before the XAML is built.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.checkKeyStatus = checkKeyStatus;
            // From here on, code that asks the application for its main window gets this window
            // instead of the login window.
            Application.Current.MainWindow = this;
            // Caps the height at the primary screen's maximized height, so a maximized window is
            // no taller than that.
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            // Disposed in OnClosed, like mainChat.
            menuViewModel = new MainMenuViewModel();
            MainMenuControl.DataContext = menuViewModel;

            SystemTrayUtil.SetNotifyWindow(this);
            // The messenger holds the window weakly. OnClosed calls UnregisterAll, so a closed
            // window gets no more Receive calls.
            WeakReferenceMessenger.Default.Register<MainWindowAction>(this);
            WeakReferenceMessenger.Default.Register<MainMenuAction>(this);
            WeakReferenceMessenger.Default.Register<MainChatViewModel.MainChatAction>(this);
            // The MqttEvent singleton keeps these handlers until UnregisterEvent removes the same
            // ones in OnClosed.
            RegisterEvent();
            // the session starts once the account's own key pair is in the settings (chat keys sent to it need it)
            DataManager.GetInstance().SetUpOwnKey(() => DispatcherUtil.Invoke(() => GetMessageManager.GetInstance().StartConnection()));
            // The result arrives in a callback, so the window goes on opening while the check
            // runs.
            CheckVersion();
        }

        /// <summary>A newer version: the menus' badge (HasNewLastVer) and UpgradeDialog, which can't be put off below the lowest version.</summary>
        private void CheckVersion()
        {
            // A failed check is only logged: there is no badge and no dialog.
            AccountManager.GetInstance().CheckVersionV4(data =>
            {
                // For example, 504 leads to ShowUpgradeDialog(false), a dialog that can't be
                // cancelled, and 505 leads to one that can. Every other status returns at once.
                int status = CommonUtil.GetCurrentVersionStatus(data.ToString());
                // GetCurrentVersionStatus: 504 below the lowest version, 505 a newer one
                if (status != 504 && status != 505)
                {
                    return;
                }
                // The flag is set before DipatchHasNewLastVer, so listeners that read
                // HasNewLastVer in response already see true.
                DataManager.GetInstance().HasNewLastVer = true;
                MqttEvent.GetInstance().DipatchHasNewLastVer();
                // Queued rather than shown inside the version callback; status 505 is the only
                // case that shows the cancel button.
                DispatcherUtil.BeginInvoke(() => { ShowUpgradeDialog(status == 505); });
            }, e => { LogUtil.GetInstance().Debug(typeof(MainWindow), "CheckVersion fail:" + e?.Message); });
        }

        private void ShowUpgradeDialog(bool cancelable)
        {
            UpgradeDialog upgradeDialog = new UpgradeDialog
            {
                Text = Application.Current.Resources[ResourceKeys.NEW_VERSION].ToString(),
                CancelVisibility = cancelable
            };
            // ShowContentDialog blocks until the dialog closes.
            ShowContentDialog(upgradeDialog);
        }

        // A dialog control (UpgradeDialog, LogoutDialog) in a plain window over this one.
        private void ShowContentDialog(object content)
        {
            // The control becomes the whole content of a borderless, fixed-size window that takes
            // its size from the control.
            ShowOwnedDialog(new Window
            {
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize
            });
        }

        private void ShowOwnedDialog(Window window)
        {
            // Owner is set before ShowDialog, so CenterOwner can center on this window. ShowDialog
            // makes it modal and returns when it closes.
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Owner = this;
            window.ShowDialog();
        }

        /// <summary>
        /// All three server events go to OnServerLogout, so each of them logs out with the data
        /// kept.
        /// </summary>
        private void RegisterEvent()
        {
            MqttEvent.GetInstance().OnShowMe += OnShowMe;
            MqttEvent.GetInstance().OnShowMoment += OnShowMoment;
            MqttEvent.GetInstance().OnShowKanban += OnShowKanban;
            MqttEvent.GetInstance().OnLogout += OnServerLogout;
            MqttEvent.GetInstance().OnTimeout += OnServerLogout;
            MqttEvent.GetInstance().OnPermissionDeny += OnServerLogout;
        }

        /// <summary>
        /// Must remove exactly the handlers RegisterEvent added. A missing one would leave the
        /// MqttEvent singleton holding a closed window.
        /// </summary>
        private void UnregisterEvent()
        {
            MqttEvent.GetInstance().OnShowMe -= OnShowMe;
            MqttEvent.GetInstance().OnShowMoment -= OnShowMoment;
            MqttEvent.GetInstance().OnShowKanban -= OnShowKanban;
            MqttEvent.GetInstance().OnLogout -= OnServerLogout;
            MqttEvent.GetInstance().OnTimeout -= OnServerLogout;
            MqttEvent.GetInstance().OnPermissionDeny -= OnServerLogout;
        }

        public void Receive(MainWindowAction action)
        {
            // For OpenPostField, Param must be a boxed bool: true widens the window, false narrows
            // it. Other types do nothing here.
            switch (action.Type)
            {
                case MainWindowActionType.ShowTurnOnSyncDialog:
                    DispatcherUtil.BeginInvoke(() => { ShowTurnOnSyncDialog(); });
                    break;
                case MainWindowActionType.OpenPostField:
                    DispatcherUtil.BeginInvoke(() => { OpenPostField((bool)action.Param); });
                    break;
            }
        }

        /// <summary>The main menu actions that open a window or a dialog (the view models receive the others).</summary>
        public void Receive(MainMenuAction action)
        {
            switch (action.Type)
            {
                // A modal error dialog centered on and owned by this window.
                case MainMenuActionType.ServiceError:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        Window dialog = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
                        dialog.ShowDialog();
                    });
                    break;
                case MainMenuActionType.ShowContactCard:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Param must be a Contact. Param3 is an optional string that becomes ""
                        // when absent, and Param4 an optional GroupInfo. The shared
                        // EditContactWindow is shown only when SetContact returns true.
                        if (action.Param is Contact contact)
                        {
                            EditContactWindow window = EditContactWindow.GetInstance();
                            if (window.SetContact(contact, action.Param3 as string ?? "", false, action.Param4 as GroupInfo))
                            {
                                window.ShowWindow();
                            }
                        }
                    });
                    break;
                case MainMenuActionType.ShowGroupCardWithoutMe:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (action.Param is GroupInfo group)
                        {
                            // Every card detail comes from the GroupInfo itself. A null
                            // Introduction is passed as "", and the remaining arguments are fixed
                            // at "" and 0.
                            GroupCardWindow window = GroupCardWindow.GetInstance(group, group.ID, group.GroupName, group.Introduction ?? "",
                                group.MemberCount, group.PhotoKey, "", 0, group.IsOfficial);
                            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            window.Owner = this;
                            window.ShowWindow();
                        }
                    });
                    break;
                // Both call types share one path: the action type only chooses the "video" or
                // "audio" media string for an outgoing call to the Contact in Param.
                case MainMenuActionType.Call:
                case MainMenuActionType.VideoCall:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        RtcCallWindowNew window = new RtcCallWindowNew(action.Param as Contact, (int)RtcCallWindow.CallDirectionConstants.OUTGOING,
                            action.Type == MainMenuActionType.VideoCall ? "video" : "audio", null);
                        // A call window that isn't ready is never shown; the "Call_Unavailable"
                        // notice appears instead.
                        if (window.IsReadyToShow)
                        {
                            window.Show();
                        }
                        else
                        {
                            CallDialogs.ShowInfo(this, "Call_Unavailable");
                        }
                    });
                    break;
                case MainMenuActionType.GroupCall:
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // A group call needs DataManager.CefInialized to be true and a GroupInfo
                        // in Param. Without either, only the "Call_Unavailable" notice appears.
                        if (DataManager.CefInialized && action.Param is GroupInfo groupInfo)
                        {
                            new GroupCallWindow(groupInfo.ID).Show();
                        }
                        else
                        {
                            CallDialogs.ShowInfo(this, "Call_Unavailable");
                        }
                    });
                    break;
            }
        }

        /// <summary>A message arrived in a room that asks for notice: the taskbar button flashes while the window is in the background;
        /// a new message or a missed call of a room not on screen shows a toast (with the message's text when the balloon setting lets it),
        /// unless the mute setting (Settings, basic) is on.</summary>
        public void Receive(MainChatViewModel.MainChatAction action)
        {
            // The taskbar flashes only when Param is true and this window is not the active one.
            if (action.Type == MainChatViewModel.MainChatActionType.FlashIcon && action.Param is bool flash && flash && !IsActive)
            {
                FlashWindowHelper.Flash(new WindowInteropHelper(this).Handle);
            }
            else if (action.Type == MainChatViewModel.MainChatActionType.ShowBollon && DataManager.GetInstance().GetMutePush() != "1" && action.Param is object[] param && param.Length == 2 && param[1] is BaseMessage message)
            {
                // The title is the group's display title for a group, the contact's display name
                // for a contact, and null for anything else.
                string title = param[0] is GroupInfo group ? group.DisplayGroupTitle : (param[0] as Contact)?.GetDisplayName();
                // With BalloonDisplayText "1" the toast shows the message's own text. Any other
                // value shows a fixed resource string instead of the content.
                string text = DataManager.GetInstance().GetSetting(SettingKeys.BalloonDisplayText) == "1" ? message.Msg
                    : Application.Current.Resources[Const.StringKeys.Balloon_Send_Message_Direct] + "";
                SystemTrayUtil.ShowBolloon(500, title, text, param[0], message.ID, false);
            }
            else if (action.Type == MainChatViewModel.MainChatActionType.ShowMissCallBollon && DataManager.GetInstance().GetMutePush() != "1" && action.Param is Contact caller)
            {
                // A missed call toast passes the caller as the target and 0 in place of a message
                // ID.
                SystemTrayUtil.ShowBolloon(500, caller.GetDisplayName(), Application.Current.Resources["Call_Title"] + "", caller, 0, false);
            }
        }

        /// <summary>
        /// Modal, owned by this window and centered on it.
        /// </summary>
        private void ShowTurnOnSyncDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["String_Dialog_Title_TurnOnSync"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["String_Dialog_Content_TurnOnSync"].ToString()
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void OpenPostField(bool open)
        {
            // A maximized or minimized window keeps its width, so the post field only resizes a
            // normal window.
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            // With MinWidth 800 and Width 1000, closing gives Math.Max(800, 771) = 800, so the
            // window never shrinks below its minimum.
            Width = open ? Width + POST_FIELD_WIDTH : Math.Max(MinWidth, Width - POST_FIELD_WIDTH);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // a second start of the program asks this one to show itself (App.OnStartup), as LoginWindow does
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Show brings back a hidden window, and a minimized one is restored before Activate.
            // Returning IntPtr.Zero without setting handled lets every message, this one included,
            // go on to the default handling.
            if (msg == NativeMethods.WM_SHOWME)
            {
                Show();
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Activate();
            }
            return IntPtr.Zero;
        }

        private void OnShowMe()
        {
            // GetInstance may return null; then nothing is shown.
            DispatcherUtil.BeginInvoke(() => { MeWindow.GetInstance()?.ShowMe(); });
        }

        private void OnShowMoment(object contactObj)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Opens a new window on each call. A null contactObj, as sent by BtnMoment_Click
                // and F2, or any non-Contact, gives the window a null contact.
                MomentWindow window = new MomentWindow(contactObj as Contact);
                window.Show();
            });
        }

        private void OnShowKanban()
        {
            DispatcherUtil.BeginInvoke(() => { mainChat.HotKeyOpenKanban(); });
        }

        private void OnServerLogout()
        {
            // Server-driven logouts keep the account's data (needDelete false).
            DispatcherUtil.BeginInvoke(() => { DoLogout(false); });
        }

        private void DoLogout(bool needDelete)
        {
            // Several server events may arrive together; only the first one logs out.
            if (isLogout)
            {
                return;
            }
            isLogout = true;
            LogUtil.GetInstance().Debug(typeof(MainWindow), "DoLogout needDelete=" + needDelete);
            // Listeners hear of the logout before the connection and the database shut down.
            MqttEvent.GetInstance().DispatchDoLogout();
            GetMessageManager.GetInstance().StopConnection();
            KeepManager.GetInstance().Reset();
            // The logout request runs without waiting for its result. Account, token and UUID are
            // read now, before CloseDB below.
            AccountManager.GetInstance().Logout(
                data => { },
                error => { LogUtil.GetInstance().Debug(typeof(MainWindow), "Logout fail:" + error?.Message); },
                DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                DataManager.GetInstance().GetSetting(SettingKeys.UUID));
            // Closed before the folder delete below, which removes the database's files.
            DBManager.CloseDB();
            if (needDelete)
            {
                // "log out and delete data" (LogoutDialog): the account's folder holds its database and files
                try
                {
                    // A failed delete is only logged. The login window still opens.
                    System.IO.Directory.Delete(DataManager.GetInstance().GetFolder(), true);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MainWindow), "delete data fail:" + e.Message);
                }
            }

            // LoginWindow opens before Close. Because isLogout is already true, OnClosed won't end
            // the application.
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show();
            Close();
        }

        private void BtnMe_Click(object sender, RoutedEventArgs e)
        {
            // Goes through MqttEvent, so the button, F3 and any other sender reach the same
            // OnShowMe handler.
            MqttEvent.GetInstance().DispatchShowMe();
        }

        private void BtnMoment_Click(object sender, RoutedEventArgs e)
        {
            // Null means no contact, the same as F2.
            MqttEvent.GetInstance().DispatchShowMoment(null);
        }

        private void BtnNotification_Click(object sender, RoutedEventArgs e)
        {
            // The shared notification window; its owner is set again on each open.
            NotificationWindow window = NotificationWindow.GetInstance();
            window.Owner = this;
            window.ShowNotification();
        }

        private void BtnAddContact_Click(object sender, RoutedEventArgs e)
        {
            // The following three buttons open modal dialogs owned by this window.
            ShowOwnedDialog(new AddContactWindow());
        }

        private void BtnCreateGroup_Click(object sender, RoutedEventArgs e)
        {
            ShowOwnedDialog(new CreateAllTypeGroupWindow(ConstantUtil.GROUP_TYPE.Common));
        }

        private void BtnSetting_Click(object sender, RoutedEventArgs e)
        {
            ShowOwnedDialog(new SettingWindow());
        }

        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            LogoutDialog logoutDialog = new LogoutDialog();
            // The dialog's choice reaches DoLogout as needDelete.
            logoutDialog.DoLogout += DoLogout;
            ShowContentDialog(logoutDialog);
        }

        private void BtnMinmun_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaxmum_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between normal and maximized; a minimized window becomes normal.
            WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only a single left click drags, which leaves double clicks to
                // Border_MouseLeftButtonDown. Any exception from DragMove is caught and logged.
                if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
                    DragMove();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainWindow), ex.StackTrace);
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // Passes null arguments, which BtnMaxmum_Click doesn't read.
                BtnMaxmum_Click(sender, null);
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Activation and deactivation are passed on to the chat.
            mainChat.Activated(sender);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            mainChat.Deactivated(sender);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape reaches this handler only when no control has already handled it.
                mainChat.ColseHtmlMode();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Preview keys reach the window before the focused control, so these shortcuts work
            // even while typing. Handled keeps the key from the control. Ctrl+Shift+F is left
            // alone, and Ctrl with any other key passes through.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.E)
                {
                    e.Handled = true;
                    mainChat.HotkeyOpenSticker();
                }
                else if (e.Key == Key.O)
                {
                    e.Handled = true;
                    mainChat.HotkeySendFile();
                }
                else if (e.Key == Key.P)
                {
                    e.Handled = true;
                    mainChat.HotkeyScreenShot();
                }
                else if (e.Key == Key.F && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    e.Handled = true;
                    mainChat.HotKeySearchHistory();
                }
                else if (e.Key == Key.K)
                {
                    e.Handled = true;
                    mainChat.HotKeyOpenKanban();
                }
                else if (e.Key == Key.S)
                {
                    e.Handled = true;
                    mainChat.HotKeyOpenSetting();
                }
            }
            else if (e.Key == Key.F1)
            {
                e.Handled = true;
                // F1 opens the hot-key panel, as in every other window
                ShowOwnedDialog(new SettingWindow(12));
            }
            else if (e.Key == Key.F2)
            {
                e.Handled = true;
                // F2 and F3 follow the same MqttEvent path as the moment and me buttons.
                MqttEvent.GetInstance().DispatchShowMoment(null);
            }
            else if (e.Key == Key.F3)
            {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowMe();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The draft input is saved before the chat closes. This runs both for a logout and for
            // an exit.
            mainChat.SaveInputText();
            mainChat.CloseChat();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing comes first, so no message or event reaches a window that is being
            // torn down.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            UnregisterEvent();
            mainChat.Dispose();
            menuViewModel.Dispose();
            base.OnClosed(e);
            // After a logout, DoLogout has already stopped the connection and closed the database,
            // and LoginWindow keeps running. Otherwise this shuts them down and ends the
            // application.
            if (!isLogout)
            {
                GetMessageManager.GetInstance().StopConnection();
                DBManager.CloseDB();
                App.CloseApp();
            }
        }

        /// <summary>
        /// Sent through the messenger to the window. Param is unused for ShowTurnOnSyncDialog and
        /// is a bool for OpenPostField.
        /// </summary>
        public class MainWindowAction
        {
            public MainWindowActionType Type { get; set; }
            public object Param { get; set; }
        }

        public enum MainWindowActionType
        {
            ShowTurnOnSyncDialog,
            OpenPostField,
        }
    }
}
