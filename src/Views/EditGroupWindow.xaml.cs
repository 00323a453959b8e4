/*
 * Window for viewing and editing a group, whose view model drives it by sending
 * EditGroupWindowAction messages through WeakReferenceMessenger. The constructor registers the
 * window for those messages and for EditContactWindowAction messages, and OnClosed unregisters it
 * and disposes the child controls and the view model. Most actions are deferred through
 * DispatcherUtil.BeginInvoke and then open a dialog, a file picker or the contact window, or close
 * this window. The NeedClose flag links the two message types: a contact-window GoChat sets it,
 * and ShowEditContactWindow checks it after showing the contact window.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorraRex.Data;
using Res = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// EditGroupWindow.xaml 的交互逻辑
    /// </summary>
    public partial class EditGroupWindow : Window, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>, IRecipient<EditContactWindowViewModel.EditContactWindowAction>
    {
        private EditGroupWindowViewModel viewModel;
        private GroupInfo groupInfo;
        /// <summary>
        /// Set to true only by a GoChat message from the contact window; ShowEditContactWindow
        /// clears it before showing that window and closes this one if it is true afterwards.
        /// </summary>
        private bool NeedClose = false;

        public EditGroupWindow(GroupInfo groupInfo, bool toBeConfirm = false)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.groupInfo = groupInfo;
            viewModel = new EditGroupWindowViewModel(groupInfo, toBeConfirm);
            DataContext = viewModel;
            // RegisterAll subscribes this window to both IRecipient interfaces it implements;
            // OnClosed removes the subscription.
            WeakReferenceMessenger.Default.RegisterAll(this);
            // Runs after InitializeComponent so that it clamps the Height the XAML set.
            CheckScreenHeight();

        }

        private void CheckScreenHeight()
        {
            double height = GetScreenHeight();
            //禁止窗口大小超过屏幕高度
            if (Height > height)
            {
                Height = height;
            }
        }

        /// <summary>
        /// On the primary screen the height comes from SystemParameters.WorkArea; on any other
        /// screen it comes from the WorkingArea of the screen that WpfScreen.GetScreenFrom reports
        /// for this window, so the clamp follows the monitor the window is on.
        /// </summary>
        private double GetScreenHeight()
        {
            WpfScreen assistant1ScreenBound = WpfScreen.GetScreenFrom(this);
            return assistant1ScreenBound.IsPrimary ? SystemParameters.WorkArea.Height :
            assistant1ScreenBound.WorkingArea.Height;
        }


        public void Receive(EditGroupWindowViewModel.EditGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditGroupWindowViewModel.EditGroupWindowActionType.ShowFileWindow:
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowFileWindow(obj.Param as GroupInfo);
                        }));
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.ShowAddMemberWindow:
                    {
                        // Time-limited groups break out here before anything is queued, so no
                        // add-member window opens for them.
                        if (groupInfo != null && groupInfo.GroupType == (int)GroupInfo.GroupTypes.GROUP_WITH_TIME_LIMIT)
                        {
                            break;
                        }

                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowAddMemberWindow(obj.Param as GroupInfo);
                        }));
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.GoChat:
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Close();
                        }));
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.ServiceError:
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowServiceErrorDialog();
                        }));
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.ShowContactCard:
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            // Param2 is unboxed to Point inside the try, so a message whose Param2
                            // is not a Point, or an exception from the contact window, ends in the
                            // catch with nothing shown.
                            try
                            {
                                ShowEditContactWindow(obj.Param as Contact, (Point)obj.Param2);
                            }
                            catch
                            {

                            }
                        }));
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.ShowNoPermission:
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowNoPermissionDialog();
                        }));
                    }
                    break;
                case EditGroupWindowViewModel.EditGroupWindowActionType.CloseWindow:
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            Close();
                        }));
                    }
                    break;
            }
        }

        /// <summary>
        /// Only GoChat is acted on; it marks this window to close once ShowEditContactWindow
        /// reaches its NeedClose check.
        /// </summary>
        public void Receive(EditContactWindowViewModel.EditContactWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditContactWindowViewModel.EditContactWindowActionType.GoChat:
                    NeedClose = true;
                    break;
            }
        }

        /// <summary>
        /// 显示编辑联系人窗口
        /// </summary>
        /// <param name="position"></param>
        /// <param name="contact"></param>
        private void ShowEditContactWindow(Contact contact, Point position)
        {
            // The contact window opens only when the group is not time-limited, the contact is not
            // the account that DataManager.GetAccount returns, and IsSecretBase is false; in every
            // other case nothing happens.
            if (groupInfo.GroupType == (int)GroupInfo.GroupTypes.GROUP_WITH_TIME_LIMIT
                    || contact.AccountName == DataManager.GetInstance().GetAccount()
                    || contact.IsSecretBase()
                    )
            {

            }
            else
            {
                NeedClose = false;
                EditContactWindow editWindow = EditContactWindow.GetInstance();
                editWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                // position is treated as device pixels and divided by the TransformToDevice scale
                // factors to get device-independent units for Left and Top; at 150% scaling M11 is
                // 1.5, so an X of 300 gives a Left of 200.
                var source = PresentationSource.FromVisual(this);
                var dpiX = source.CompositionTarget.TransformToDevice.M11;
                var dpiY = source.CompositionTarget.TransformToDevice.M22;
                editWindow.Left = position.X / dpiX;
                editWindow.Top = position.Y / dpiY;
                // When SetContact returns false, the shared instance from GetInstance is closed
                // through CloseInstance instead of being shown.
                if (editWindow.SetContact(contact, Res.SEARCH_CONTACT, false))
                {
                    editWindow.ShowWindow();
                }
                else
                {
                    EditContactWindow.CloseInstance();
                }
                // Checked after ShowWindow returns, so this window closes only if a GoChat message
                // from the contact window has set NeedClose by then.
                if (NeedClose)
                {
                    Close();
                }
            }
        }

        private void ShowNoPermissionDialog()
        {
            Window dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Res.TITLE_TIP].ToString(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[Res.RENAME_NO_PERMISSION].ToString(),
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowServiceErrorDialog()
        {
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowAddMemberWindow(GroupInfo groupInfo)
        {
            var dialog = new AddGroupMemberWindow(groupInfo);
            dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            // The add-member window is owned by this window and shown modally, so the deferred
            // call from Receive does not finish until the add-member window closes.
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void ShowFileWindow(GroupInfo groupInfo)
        {

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Multiselect = true;
            dlg.Filter = "图片文件 (jpg|png|bmp|gif)|*.png;*.jpg;*.*;*.bmp;*.gif"; // Filter files by extension

            // ShowDialog returns null or false when the user cancels, so only a confirmed
            // selection goes on to cropping.
            bool? ret = dlg.ShowDialog();
            // Process open file dialog box results
            if (ret == true)
            {
                // With Multiselect on, FileName holds the first selected file, so only that image
                // reaches the crop window, which opens modeless.
                CropImageWindow editWindow = new CropImageWindow(dlg.FileName, groupInfo);
                editWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                editWindow.PortraitType = CropImageWindow.ImageType.GroupPortrait;
                editWindow.Owner = this;
                editWindow.Show();
            }
        }
        /// <summary>
        /// 关闭事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            // Unregistering comes first so that no message reaches the window while its parts are
            // disposed; editGroup and memberLists are disposed before the view model.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            editGroup.Dispose();
            memberLists.Dispose();
            viewModel.Dispose();
            base.OnClosed(e);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape goes through the same handler as the close button.
            if (e.Key == Key.Escape)
            {
                btnClose_Click(sender, e);
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove is called only for the left button, because WPF's DragMove requires the
                // left mouse button to be pressed.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            {
                
            }
        }
    }
}
