/*
 * Lets the user pick delegates for a room from a contact list, writing the result back into the
 * two lists the caller passed in. The constructor keeps references to those lists and builds the
 * view model from the name list and room id. Clicking a contact row toggles its selection in the
 * view model. On OK both lists are cleared and refilled in step from the selected contacts. Close,
 * an outside click, Escape and Ctrl+W instead clear only the id list and end with a false result.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.Views
{
    /// <summary>
    /// SetDelegateDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SetDelegateDialog : Window
    {
        /// <summary>
        /// Shares the contact list and selection state with the XAML bindings through DataContext.
        /// </summary>
        SetDelegateViewModel viewModel;
        /// <summary>
        /// Caller-owned lists, mutated in place, so the caller reads the outcome from its own
        /// references after the dialog closes.
        /// </summary>
        List<string> DelegateList;
        List<long> DelegateIdList;

        public SetDelegateDialog(List<string> delegateList, List<long> delegateIdList, string roomId)
        {
            // Set the language
            LanguageUtil.SetLanguage();

            InitializeComponent();
            DelegateList = delegateList;
            DelegateIdList = delegateIdList;
            viewModel = new SetDelegateViewModel(DelegateList, roomId);
            DataContext = viewModel;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The id list is emptied on cancel while the name list is left as it was.
            DelegateIdList.Clear();
            // Setting DialogResult throws in WPF when the window was not opened with ShowDialog,
            // so the failure is swallowed and Close still runs.
            try {
                DialogResult = false;
            }
            catch (Exception) { }
            Close();
        }

        private void Outside_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            DelegateIdList.Clear();
            try {
                DialogResult = false;
            }
            catch (Exception) { }
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Both lists are rebuilt together, so index i in each refers to the same selected
            // contact.
            DelegateList.Clear();
            DelegateIdList.Clear();
            foreach (Contact contact in viewModel.ContactList) {
                if (contact.IsSelected) {
                    DelegateList.Add(contact.AccountName);
                    DelegateIdList.Add(contact.UserId);
                }
            }

            try {
                DialogResult = true;
            }
            catch (Exception) { }
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click may land on any element inside a row, so the visual tree is walked upward
            // until the enclosing ListViewItem is found. If there is none, the click is ignored.
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            while ((dep != null) && !(dep is ListViewItem)) {
                dep = System.Windows.Media.VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
                return;

            if (listContact.ItemContainerGenerator.ItemFromContainer(dep) is Contact) {
                Contact peer = listContact.ItemContainerGenerator.ItemFromContainer(dep) as Contact;
                viewModel.ToggleAddMember(peer);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) {
                btnClose_Click(sender, e);
            }

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W) {
                    btnClose_Click(sender, e);
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the button check and the
            // catch.
            try {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception) { }
        }

        private void SearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var viewModel = DataContext as SetDelegateViewModel;
            // Clicking the search box clears the filter text.
            viewModel.SearchText = "";
        }
    }
}
