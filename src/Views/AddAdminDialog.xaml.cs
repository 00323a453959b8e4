/*
 * A contact-picker dialog fills a list owned by the caller with the contacts the user chose.
 * Selection state lives on the Contact objects in the view model's ContactList: row clicks flip it
 * through ToggleAddMember, OK copies the flagged contacts into SelectList, and close or cancel
 * leaves SelectList empty. Window_Closed runs after either button and clears every IsSelected
 * flag, so the same Contact objects start unselected next time.
 */
using GiphyDotNet.Model;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace LorraRex.Views {
    public partial class AddAdminDialog : Window {
        private AddAdminDialogViewModel viewModel;
        /// <summary>
        /// Caller-owned output list, filled in place rather than returned, so the caller reads the
        /// result after the dialog closes.
        /// </summary>
        private List<Contact> SelectList;

        public AddAdminDialog(Dictionary<string, int> adminList, List<Contact> selectList, GroupInfo groupInfo, string ownerAccount = "") {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            SelectList = selectList;
            viewModel = new AddAdminDialogViewModel(adminList, groupInfo, ownerAccount);
            this.DataContext = viewModel;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            // Cancelling empties the list, so the caller sees no selection.
            SelectList.Clear();
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            // The list is rebuilt from scratch, so stale entries from an earlier use never
            // survive.
            SelectList.Clear();
            foreach (Contact contact in viewModel.ContactList) {
                if (contact.IsSelected) {
                    SelectList.Add(contact);
                }
            }
            this.Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            Contact contact = (sender as Grid).DataContext as Contact;
            viewModel.ToggleAddMember(contact);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                IInputElement obj = FocusManager.GetFocusedElement(this);
                // Enter in a focused, non-empty text box only clears the search, while Enter
                // anywhere else closes the dialog like the close button.
                if (obj != null && obj.IsKeyboardFocused && obj is TextBox textBox && textBox.Text != "") {
                    viewModel.SearchText = "";
                } else {
                    this.btnClose_Click(sender, e);
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e) {
            // DragMove throws when the left button is not actually down, and that exception is
            // swallowed here.
            try {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            } catch (Exception) {
            }
        }

        private void SearchText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            viewModel.SearchText = "";
        }

        private void Window_Closed(object sender, EventArgs e) {
            foreach (Contact c in viewModel.ContactList) {
                c.IsSelected = false;
            }
        }
    }
}
