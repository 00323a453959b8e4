/*
 * A window for inviting contacts into an existing group, talking to its view model through
 * WeakReferenceMessenger instead of direct calls. On construction it sends InitMemberCount with
 * the group and registers for AddGroupMemberWindowAction. Image clicks send ToggleAddMember for
 * the clicked contact, and the create button sends Invite. Receive turns InviteSuccess,
 * ServiceError, ShowNoPermission and OverLimit into a close or an error dialog, each queued
 * through DispatcherUtil.BeginInvoke. OnClosed disposes the view model and addMemberList and
 * unregisters, so a closed window stops receiving messages.
 */
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.Views {
    public partial class AddGroupMemberWindow : Window, IRecipient<AddGroupMemberWindowViewModel.AddGroupMemberWindowAction> {
        private GroupInfo groupInfo;
        private AddGroupMemberWindowViewModel viewModel;
        public AddGroupMemberWindow(GroupInfo groupInfo) {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.groupInfo = groupInfo;
            viewModel = new AddGroupMemberWindowViewModel(groupInfo);
            this.DataContext = viewModel;
            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() { Type = CreateGroupWindowActionType.InitMemberCount, Param = groupInfo });
            WeakReferenceMessenger.Default.Register<AddGroupMemberWindowViewModel.AddGroupMemberWindowAction>(this);
        }

        /// <summary>
        /// Each handled case queues its window work through DispatcherUtil.BeginInvoke rather than
        /// running it inside the messenger callback.
        /// </summary>
        public void Receive(AddGroupMemberWindowViewModel.AddGroupMemberWindowAction obj) {
            switch (obj.Type) {
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.InviteSuccess:
                    DispatcherUtil.BeginInvoke(() => {
                        // Selection flags are cleared before closing so the shared Contact objects
                        // do not stay marked for the next window.
                        foreach (Contact item in viewModel.ContactList) {
                            if (item.IsSelected) {
                                item.IsSelected = false;
                            }
                        }
                        this.Close();
                    }, 0);
                    break;
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.ServiceError:
                    DispatcherUtil.BeginInvoke(() => {
                        ShowServiceErrorDialog();
                    }, 0);
                    break;
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.ShowNoPermission:
                    DispatcherUtil.BeginInvoke(() => {
                        ShowNoPermissionDialog();
                    }, 0);
                    break;
                case AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.OverLimit:
                    DispatcherUtil.BeginInvoke(() => {
                        // OverLimit reuses the server error dialog, passing the Share.Fail
                        // resource text as the extra message.
                        ShowServiceErrorDialog(Application.Current.Resources["Share.Fail"].ToString());
                    }, 0);
                    break;
                // This window also receives its own Invite message, since it is registered for the
                // same type, and that message ends here unhandled.
                default:
                    break;
            }
        }

        private void ShowNoPermissionDialog() {
            Window window = new SingleCustomDialog() { Title = Application.Current.Resources["Info"].ToString(), WindowStartupLocation = WindowStartupLocation.CenterOwner, Text = Application.Current.Resources["Dialog.InviteGroupMemberPermissionsError"].ToString() };
            // DialogUtil picks the owner so CenterOwner places the dialog over it.
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// 显示服务器错误弹框
        /// </summary>
        private void ShowServiceErrorDialog(string msg = "") {
            // A non-empty message is wrapped in brackets, for example "Fail" becomes "[Fail]", and
            // an empty one leaves Sub2 empty.
            Window window = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner, Sub2 = msg != "" ? "[" + msg + "]" : "" };
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DependencyObject dependencyObject = (DependencyObject)e.OriginalSource;

            // The click usually starts on an element inside the row template, so the walk climbs
            // the visual tree to the ListViewItem container.
            while (dependencyObject != null && !(dependencyObject is ListViewItem)) {
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            }
            // Clicks outside any list item reach the root and are ignored.
            if (dependencyObject == null) return;

            // 找到对应的ListViewItem，获取状态数据
            if (listContact.ItemContainerGenerator.ItemFromContainer(dependencyObject) is Contact contact) {
                // The toggle goes out as a message carrying the clicked contact, and this window
                // does not change the selection itself.
                WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction() {
                    Type = CreateGroupWindowActionType.ToggleAddMember,
                    Param = listContact.ItemContainerGenerator.ItemFromContainer(dependencyObject) as Contact
                });
            }
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e) {
            WeakReferenceMessenger.Default.Send(new AddGroupMemberWindowViewModel.AddGroupMemberWindowAction() { Type = AddGroupMemberWindowViewModel.AddGroupMemberWindowActionType.Invite });
        }

        protected override void OnClosed(EventArgs e) {
            // The view model is disposed first, then the base close runs, then the window
            // unregisters and disposes addMemberList.
            viewModel.Dispose();
            base.OnClosed(e);
            WeakReferenceMessenger.Default.Unregister<AddGroupMemberWindowViewModel.AddGroupMemberWindowAction>(this);
            addMemberList.Dispose();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            // Both Enter and Ctrl+B close the window, and neither one sends an invite.
            if (e.Key == Key.Enter) {
                this.btnClose_Click(sender, e);
            } else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) {
                if (e.Key == Key.B) {
                    btnClose_Click(null, null);
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e) {
            // DragMove throws when the left button is not down, and that exception is swallowed.
            try {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            } catch (Exception) {
            }
        }
    }
}
