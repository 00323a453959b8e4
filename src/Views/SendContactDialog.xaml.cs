/*
 * Dialog for choosing contacts to send into a chat. Clicking a row passes that contact to the view
 * model's ToggleAddMember, and OK sends one contact message for each selected contact through the
 * MainChatViewModel given by SetMainChatViewModel. All close paths (close button, Escape, a click
 * outside, or OK) end in Window_Closed, which clears IsSelected on every listed contact.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LorraRex.ViewModel;
using System;
using System.Windows.Controls;
using LorraRex.Util;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.Views
{
    /// <summary>
    /// SendContactDialog.xaml의 상호 작용 논리
    /// </summary>
    public partial class SendContactDialog : Window
    {
        private SendContactDialogViewModel scviewmodel;
        private MainChatViewModel mainChatViewModel;

        public SendContactDialog()
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            scviewmodel = new SendContactDialogViewModel();
            this.DataContext = scviewmodel;
        }

        /// <summary>
        /// Must be called before OK is used; without it OK sends nothing and only closes the
        /// dialog.
        /// </summary>
        internal void SetMainChatViewModel(MainChatViewModel viewModel)
        {
            this.mainChatViewModel = viewModel;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Outside_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // While the chat blocks sending, OK does nothing and the dialog stays open.
            if (mainChatViewModel != null && mainChatViewModel.BlockSendMessage)
            {
                return;
            }

            // Selection is read from each contact's IsSelected, so messages go out in list order,
            // one for each selected contact: three selected contacts give three messages, each
            // sent by account name.
            foreach(LorraRex.DB.Data.Contact contact in scviewmodel.ContactList)
            {
                if(contact.IsSelected)
                {
                    if (mainChatViewModel != null)
                    {
                        mainChatViewModel.SendContactMessage(contact.AccountName);
                    }
                }
            }
            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 맨 먼저 클릭한 요소에서 시작
            DependencyObject el = (DependencyObject)e.OriginalSource;

            // 항목을 찾아서 위로 올린다..
            while (el != null && !(el is ListViewItem))
                el = VisualTreeHelper.GetParent(el);

            // 찾은 요소가 null이 아니면 (ListBox 항목이 클릭된 것이면)
            if (el == null) return;
            // 예외처리, 타입에 맞지 않게 값을 변경하려는 경우
            if (listContact.ItemContainerGenerator.ItemFromContainer(el) is DB.Data.Contact)
            {
                // ItemFromContainer maps the found ListViewItem back to the data item it shows.
                DB.Data.Contact member = listContact.ItemContainerGenerator.ItemFromContainer(el) as DB.Data.Contact;
                scviewmodel.ToggleAddMember(member);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape uses the same path as the close button.
                btnClose_Click(sender, e);
            }

        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove lets the window be dragged by this grid; it throws when the left button
                // is no longer pressed, and the empty catch absorbs that.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Runs however the window was closed, so contacts that were selected but never sent are
        /// cleared as well.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            foreach (LorraRex.DB.Data.Contact contact in scviewmodel.ContactList)
            {
                contact.IsSelected = false;
            }
        }
    }
}
