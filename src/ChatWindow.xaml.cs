/*
 * Shows one chat room in its own window and passes the contact or group to the embedded mainChat
 * control. The startup width comes from the saved post-field setting. Most handlers forward
 * activation, keys and window-state changes to that control, while F-keys go out through the
 * MqttEvent singleton. Closing takes one of two paths. The close button saves input and closes the
 * chat itself, then flags this so OnClosed skips it. Any other close leaves that work to OnClosed.
 * Both paths then dispose the view model and the control.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Path = System.Windows.Shapes.Path;

namespace LorraRex
{
    public partial class ChatWindow : Window
    {
        ChatWindowViewModel viewModel;
        /// <summary>
        /// Set by BtnClose_Click after it has already saved and closed the chat, so OnClosed does
        /// not repeat that work.
        /// </summary>
        bool RemindMainChatClose = false;
        /// <summary>
        /// Captured only while the window was not maximized, so restoring from maximized can tell
        /// whether the post field was opened during maximization.
        /// </summary>
        bool OldChatPostField = false; //이전에 쪽지가 열려있었는지 확인

        public ChatWindow(Contact contact, GroupInfo groupInfo, int type, long searchId = 0)
        {
            InitializeComponent();
            viewModel = new ChatWindowViewModel();
            this.DataContext = viewModel;
            gridMain.MouseDown += Grid_MouseDown;
            btnClose.Click += BtnClose_Click;
            btnMinmun.Click += BtnMinmun_Click;
            // The contact is checked before the group for the title; if both are null the title
            // keeps its XAML value.
            mainChat.SetSingleWindow(contact, groupInfo, type, searchId);

            if (contact != null)
            {
                Title = contact.GetDisplayName();
            }
            else if (groupInfo != null)
            {
                Title = groupInfo.GroupName;
            }

            // MinWidth is pinned to this starting width, so the window cannot be shrunk below the
            // layout it opened with.
            Width = LorraRex.Properties.Settings.Default.ShowPostField ? 729 : 500;
            MinWidth = Width;
        }

        ~ChatWindow()
        {
            gridMain.MouseDown -= Grid_MouseDown;
            btnClose.Click -= BtnClose_Click;
            btnMaxmum.Click -= BtnMaxmum_Click;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (!RemindMainChatClose)
            {
                mainChat.SaveInputText();
                mainChat.CloseChat(); //내부에서 멤버 null처리를 하고있어 방을 닫기전에 저장함
            }

            viewModel.Dispose();
            mainChat.Dispose();
            // Collect, wait for finalizers, then collect again so objects released by finalizers
            // are reclaimed too; the work is queued through DispatcherUtil rather than run inline.
            DispatcherUtil.BeginInvoke(() => {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            });
            base.OnClosed(e);
        }

        public void ScorllToSearch(long searchId)
        {
            mainChat.ScorllToSearch(searchId);
        }

        /// <summary>
        /// Also called by the Ctrl+W hotkey. The flag must be set before Close(), because Close()
        /// raises OnClosed, which would otherwise save and close the chat a second time.
        /// </summary>
        public void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            mainChat.SaveInputText();
            mainChat.CloseChat(); //내부에서 멤버 null처리를 하고있어 방을 닫기전에 저장함
            RemindMainChatClose = true;
            Close();
        }

        private void BtnMinmun_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnMaxmum_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is no longer down; that exception is logged
                // and swallowed.
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainWindow), ex.StackTrace);
            }
        }

        private void window_Activated(object sender, EventArgs e)
        {
            mainChat.Activated(sender);
        }

        private void window_Deactivated(object sender, EventArgs e)
        {
            mainChat.Deactivated(sender);
        }

        internal bool IsSameRoom(long id, bool isGroup)
        {
            return mainChat.IsSameRoom(id, isGroup);
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // A double-click on the border toggles maximize; passing null arguments works
                // because BtnMaxmum_Click never reads them.
                this.BtnMaxmum_Click(sender, null);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                mainChat.ColseHtmlMode();
            }
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // IsMaximized still holds the state before this change. Example: maximized at 500
            // wide, the user opens the post field, then restores. OldChatPostField is false and
            // the field is open, so Width becomes 727 and MinWidth 527.
            if (viewModel.IsMaximized)
            {
                if (WindowState == WindowState.Normal && mainChat.GetPostFieldState() && !OldChatPostField)
                {
                    Width += 227;
                    MinWidth = 527;
                }
            }
            else
            {
                OldChatPostField = mainChat.GetPostFieldState();
            }
            // Updated last so the check above compares against the previous state.
            viewModel.IsMaximized = (WindowState == WindowState.Maximized);
        }

        public string TopLogo { get; set; }
        public string AppIcon { get; set; }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the image dismisses the no-network notice.
            viewModel.HideNoNetwork = true;
            viewModel.IsNetworkError = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Each matched shortcut sets Handled so the focused control does not also receive the
            // key; unmatched keys pass through.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if(e.Key == Key.E)
                {
                    e.Handled = true;
                    mainChat.HotkeyOpenSticker();
                }
                else if(e.Key == Key.O)
                {
                    e.Handled = true;
                    mainChat.HotkeySendFile();
                }
                else if(e.Key == Key.P)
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
                else if (e.Key == Key.W)
                {
                    e.Handled= true;
                    BtnClose_Click(sender, e);
                }
            }
            else
            {
                if (e.Key == Key.F1)
                {
                    e.Handled = true;
                    // F1 opens SettingWindow modally, centered on the owner that DialogUtil finds;
                    // ShowDialog blocks until it closes.
                    var dialog = new SettingWindow(12);
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dialog.Owner = DialogUtil.FindOwnerWindow(this);
                    dialog.ShowDialog();
                }
                else if(e.Key == Key.F2)
                {
                    e.Handled = true;
                    // F2 to F5 are not acted on here but dispatched through the MqttEvent
                    // singleton to whichever listener handles them.
                    MqttEvent.GetInstance().DispatchShowMoment(null);
                }
                else if (e.Key == Key.F3)
                {
                    e.Handled = true;
                    MqttEvent.GetInstance().DispatchShowMe();
                }
                else if (e.Key == Key.F4)
                {
                    e.Handled = true;
                    MqttEvent.GetInstance().DispatchShowSaveBox();
                }
                else if (e.Key == Key.F5)
                {
                    e.Handled = true;
                    MqttEvent.GetInstance().DispatchShowKanban();
                }
            }
        }
    }
}
