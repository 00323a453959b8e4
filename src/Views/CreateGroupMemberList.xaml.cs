/*
 * Shows and edits the member list of a group being created, bound to its own
 * CreateGroupMemberListViewModel. The control listens on the default messenger for that view
 * model's actions and only turns ShowServiceErrorDialog into a modal error dialog. Clicking a
 * member's image sends a RemoveMember action, carrying that Contact, to CreateGroupWindowViewModel
 * listeners. The display-name box rejects input past DisplayNameLimit, and a settings dialog is
 * built once and then reused. The owner must call Dispose, which releases the view model, closes
 * the settings dialog and unregisters from the messenger.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorraRex.ViewModel;
using LorraRex.DB.Data;
using System.ComponentModel;
using GalaSoft.MvvmLight.Messaging;
using LorraRex.Util;

namespace LorraRex.Views
{
    /// <summary>
    /// CreateGroupMemberList.xaml 的互動邏輯
    /// </summary>
    public partial class CreateGroupMemberList : UserControl, IDisposable
    {
        private CreateGroupMemberListViewModel viewModel;
        /// <summary>
        /// Settings dialog, created on the first click and kept for later clicks; Dispose closes it
        /// if it was ever created.
        /// </summary>
        private CreateGroupSetting GroupSetting;
        public CreateGroupMemberList()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new CreateGroupMemberListViewModel();
            this.DataContext = viewModel;
            // Registered with this control as recipient; the matching Unregister is in Dispose.
            Messenger.Default.Register<CreateGroupMemberListViewModel.CreateGroupMemberListAction>(this, HandleCreateGroupMemberListAction);
        }

        private void HandleCreateGroupMemberListAction(CreateGroupMemberListViewModel.CreateGroupMemberListAction obj)
        {
            // Only ShowServiceErrorDialog is handled; any other action type is ignored here.
            switch (obj.Type)
            {
                case CreateGroupMemberListViewModel.CreateGroupMemberListActionType.ShowServiceErrorDialog:
                    // The dialog runs through DispatcherUtil.BeginInvoke rather than inside the
                    // messenger callback, so the sender's Send call is not held up by the modal
                    // dialog.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog();
                    }));
                    break;
            }
        }

        private void ShowServiceErrorDialog()
        {
            Window w = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            w.Owner = DialogUtil.FindOwnerWindow(this);
            w.ShowDialog();
        }

        public void Dispose()
        {
            viewModel.Dispose();
            if (GroupSetting != null)
            {
                GroupSetting.Close();
            }
            Messenger.Default.Unregister<CreateGroupMemberListViewModel.CreateGroupMemberListAction>(this, HandleCreateGroupMemberListAction);
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click usually lands on an element inside the item template, so the loop walks up
            // the visual tree until it reaches the ListViewItem container. A click outside any
            // item reaches null and is ignored.
            DependencyObject s = (DependencyObject)e.OriginalSource;
            while (s != null && !(s is ListViewItem))
            {
                s = VisualTreeHelper.GetParent(s);
            }
            if (s == null) return;
            // The container is mapped back to its data item, and only a Contact item sends the
            // remove request.
            if (listContact.ItemContainerGenerator.ItemFromContainer(s) is Contact)
            {
                Contact c = listContact.ItemContainerGenerator.ItemFromContainer(s) as Contact;
                Messenger.Default.Send(new CreateGroupWindowViewModel.CreateGroupWindowAction() { Type = CreateGroupWindowViewModel.CreateGroupWindowActionType.RemoveMember, Param = c });
            }
        }

        private void CancelSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.DisplayName = "";
        }

        private void editDisplayNameBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput runs before the typed text is applied, so Length is the text before
            // this keystroke. Input is refused only once the box already holds more than
            // DisplayNameLimit characters; for a limit of 10, a box with 11 characters rejects the
            // next key.
            if ((sender as TextBox).Text.Length > viewModel.DisplayNameLimit)
            {
                e.Handled = true;
                viewModel.AlertMsg = Application.Current.Resources["UserProfileAlert"].ToString();
                ((Storyboard)this.FindResource("ControlAlterStoryboard")).Begin();
                // The text is reset to the view model's DisplayName. The caret is then put one
                // place before where it was, and never below 0.
                int iCursorPos = (sender as TextBox).SelectionStart;
                (sender as TextBox).Text = viewModel.DisplayName;
                (sender as TextBox).SelectionStart = (iCursorPos > 0) ? iCursorPos - 1 : 0;
            }
        }

        private void GroupSetting_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any exception from building or showing the dialog is swallowed, so the click then
            // does nothing.
            try
            {
                if (GroupSetting == null)
                {
                    GroupSetting = new CreateGroupSetting(viewModel) { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = DialogUtil.FindOwnerWindow(this) };
                }
                GroupSetting.ShowDialog();
            }
            catch
            {
            }
        }
    }
}
