/*
 * Backs the send-contact dialog: lists the saved contacts that are not deleted, filters them by
 * search text, and tracks which ones are selected for sending. Contacts load on a thread pool
 * thread, and the collection and its view filter are installed on the UI thread. Toggling a
 * contact recounts the selection, which sets whether the send button is enabled and what its label
 * says.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.ViewModel
{
    internal class SendContactDialogViewModel : BindableBase
    {
        private ObservableCollection<Contact> contactList;
        private string searchText = "";
        private string btnSendText = "";
        private bool enabledSend = false;
        /// <summary>
        /// SetBtnSendText runs before the background load finishes, so the button starts as the
        /// plain "Send" text while ContactList is still null.
        /// </summary>
        public SendContactDialogViewModel()
        {
            LoadContact();
            SetBtnSendText(0);
        }

        public ObservableCollection<Contact> ContactList
        {
            get { return contactList; }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    OnPropertyChanged("ContactList");
                }
            }
        }

        /// <summary>
        /// Each change refreshes the default collection view, which runs SearchFilter again over
        /// every contact.
        /// </summary>
        public string SearchText
        {
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged("SearchText");
                    SearchTextChange();
                }
            }
        }

        public string BtnSendText
        {
            get { return btnSendText; }
            set
            {
                if (btnSendText != value)
                {
                    btnSendText = value;
                    OnPropertyChanged();
                }
            }
        }


        private void SearchTextChange()
        {
            System.Windows.Data.CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        /// <summary>
        /// Flips IsSelected on every contact with the given account name and counts all selected
        /// contacts in the same pass. For example, two selected plus one toggled on gives 3,
        /// enables sending, and sets the label to the "Send" text followed by " 3 ".
        /// </summary>
        public void ToggleAddMember(Contact param)
        {
            int selectedCount = 0;
            foreach (var item in ContactList)
            {
                if (item.AccountName == param.AccountName)
                {
                    item.IsSelected = !item.IsSelected;
                }

                if (item.IsSelected)
                {
                    selectedCount++;
                }
            }

            if (selectedCount > 0)
            {
                EnabledSend = true;
            }
            else
            {
                EnabledSend = false;
            }

            SetBtnSendText(selectedCount);
        }

        private void SetBtnSendText(int count)
        {
            BtnSendText = Application.Current.Resources["Send"].ToString() + (count == 0 ? "" : " " + count.ToString() + " ");
        }

        /// <summary>
        /// The contact list is built off the UI thread. Deleted contacts are skipped, although
        /// their thumbnails have already been set, and every kept contact starts unselected. The
        /// finished collection is assigned through the dispatcher because ContactList is bound to
        /// the view.
        /// </summary>
        private void LoadContact()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                var contactList = new ObservableCollection<Contact>();
                ObservableCollection<Contact> dbContactList = DBManager.GetInstance().GetAllContacts(true);
                foreach (Contact contact in dbContactList)
                {
                    // 연락처 삭제헤도 목록에서 보임. 제외시킴.
                    CommonUtil.SetThumbBmp(contact);
                    if (contact.IsDelete) continue;
                    contact.IsSelected = false;
                    contactList.Add(contact);
                }

                DispatcherUtil.BeginInvoke(() =>
                {
                    ContactList = contactList;
                    // The filter must be attached after ContactList is assigned, because the
                    // default view belongs to the specific collection instance.
                    SetContactDescriptions();
                });
            });
        }

        private void SetContactDescriptions()
        {
            ((CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ContactList)).Filter = SearchFilter;
        }

        /// <summary>
        /// An empty search shows everything. Otherwise a Contact matches when its DisplayName,
        /// EditDisplayName or AccountName contains the text, ignoring case. Items that are not
        /// Contacts are hidden.
        /// </summary>
        private bool SearchFilter(object item)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                return true;
            }
            else
            {
                if (item is Contact)
                {
                    return ((item as Contact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item as Contact).EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (item as Contact).AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
            }
            return false;
        }

        public bool EnabledSend
        {
            get { return enabledSend; }
            set
            {
                if (enabledSend != value)
                {
                    enabledSend = value;
                    OnPropertyChanged();
                }
            }
        }


    }
}
