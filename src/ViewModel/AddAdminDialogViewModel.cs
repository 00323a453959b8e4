/*
 * Builds the member picker for a group dialog, in one of two modes: a multi-select list that caps
 * non-owner admins at 10, or a single-select list used when an owner account is passed in. The
 * constructor derives the owner and the current admin count from the admin map, then starts a
 * background load. That load parses the group's member list, drops excluded accounts, and swaps
 * the result into ContactList on the dispatcher, where the search filter is attached. Clicks go
 * through ToggleAddMember, and SelectCount keeps BtnOKEnabled in step with the selection.
 */
using System;
using System.Collections.Generic;
using LorraRex.DB.Data;
using System.Collections.ObjectModel;
using LorraRex.Data;
using LorraRex.Util;
using ResourcesString = LorraRex.Util.ResourceKeys;
using System.Windows;
using System.ComponentModel;
using System.Windows.Data;
using System.Linq;
using System.Threading;
using System.Text.Json.Nodes;

namespace LorraRex.ViewModel
{
    class AddAdminDialogViewModel : BindableBase
    {
        private ObservableCollection<Contact> contactList;
        /// <summary>
        /// Maps account name to position; the entry whose value equals the owner position marks the
        /// chatroom owner, and every other entry counts toward AdminCount.
        /// </summary>
        private Dictionary<string, int> AdminList;
        private string searchText = "";
        /// <summary>
        /// True only when a non-empty owner account was given; it switches clicks to one-at-a-time
        /// selection and changes which accounts are excluded from the list.
        /// </summary>
        private bool SingleOption = false;
        private int AdminCount = 0;
        private string ChatroomOwner = "";

        public AddAdminDialogViewModel(Dictionary<string, int> adminList, GroupInfo groupInfo, string ownerAccount = "")
        {
            this.AdminList = adminList;
            // An empty ownerAccount, the default, selects the multi-select admin mode.
            SingleOption = ownerAccount != "";
            if (SingleOption)
            {
                // Field initializers run before this body, so winTitle already holds the
                // add-member title and is replaced here only in single mode.
                WinTitle = Application.Current.Resources[ResourcesString.WindowTitle_MemberList].ToString();
            }

            if (adminList != null)
            {
                foreach (var admin in adminList)
                {
                    if (admin.Value != ConstantUtil.GROUP_OWNER_POS)
                    {
                        AdminCount++;
                    }
                    else
                    {
                        ChatroomOwner = admin.Key;
                    }
                }
            }
            else
            {
                // Without an admin map, the owner comes from the argument instead.
                ChatroomOwner = ownerAccount;
            }
            LoadCanAddList(adminList, groupInfo);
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

        public string SearchText
        {
            get
            {
                return searchText;
            }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    // The cancel button shows for any non-empty text and is set before the filter
                    // refresh.
                    ShowCancelSearch = SearchText.Length > 0;
                    OnPropertyChanged("SearchText");
                    SearchTextChange();
                }
            }
        }


        string winTitle = Application.Current.Resources[ResourcesString.WindowTitle_AddGroupMemberList].ToString();
        public string WinTitle
        {
            get
            {
                return winTitle;
            }
            set
            {
                if (winTitle != value)
                {
                    winTitle = value;
                    OnPropertyChanged("WinTitle");
                }
            }
        }

        #region Define Functions

        private void SearchTextChange()
        {
            // Re-runs SearchFilter over the default view, which is the same view
            // SetContactDescriptions put the filter on.
            CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        public void ToggleAddMember(Contact param)
        {
            if (SingleOption)
            {
                SelectMember(param);
                return;
            }

            // The loop does not break on a match, so every contact with the same AccountName is
            // toggled.
            foreach (Contact contact in ContactList)
            {
                if (contact.AccountName == param.AccountName)
                {
                    if (!contact.IsSelected)
                    {
                        // The cap is checked only when selecting, so deselecting always succeeds
                        // even when the list is at the limit.
                        if (CheckAdminOverMaxCount())
                        {
                            return;
                        }
                    }

                    contact.IsSelected = !contact.IsSelected;
                    if (contact.IsSelected)
                    {
                        // SelectCount has to follow IsSelected exactly, because its setter is what
                        // enables or disables the OK button.
                        SelectCount++;
                    }
                    else
                    {
                        SelectCount--;
                    }
                }
            }

        }

        public void SelectMember(Contact param)
        {
            // Counts changes, not selections. At most one contact is selected in this mode, so one
            // click makes at most two changes: clear the old pick and set the new one.
            int selectCount = 0;
            foreach (Contact contact in ContactList)
            {
                if (contact.IsSelected)
                {
                    contact.IsSelected = false;
                    // Clicking the contact that is already selected only clears it, which leaves
                    // nothing selected.
                    if (contact.AccountName == param.AccountName)
                    {
                        SelectCount--;
                        break;
                    }
                    SelectCount--;
                    selectCount++;
                }
                else if (contact.AccountName == param.AccountName)
                {
                    contact.IsSelected = true;
                    SelectCount++;
                    selectCount++;
                }

                // Example: with A selected, clicking B clears A (count 1, SelectCount 0) and then
                // selects B (count 2, SelectCount 1), so the loop can stop there.
                if (selectCount == 2)
                {
                    break;
                }
            }
        }

        private bool CheckAdminOverMaxCount()
        {
            // Existing non-owner admins plus the current picks. For example, 8 admins with 2
            // picked gives 10, so a third pick is refused.
            int currentAdminCount = AdminCount;
            foreach (Contact contact in ContactList)
            {
                if (contact.IsSelected)
                {
                    currentAdminCount++;
                }
            }

            if (currentAdminCount >= 10)
            {
                return true;
            }

            return false;
        }

        private void LoadCanAddList(Dictionary<string, int> adminList, GroupInfo groupInfo)
        {
            // Parsing and contact lookup run on a pool thread. ContactList stays null until the
            // dispatcher callback assigns the finished collection.
            ThreadPool.QueueUserWorkItem(o =>
            {
                ObservableCollection<Contact> temp = new ObservableCollection<Contact>();
                AddGroupMembers(temp, groupInfo, adminList);

                DispatcherUtil.BeginInvoke(() =>
                {
                    ContactList = temp;
                    // The filter is attached only after the new collection is assigned, because
                    // the default view belongs to that specific collection.
                    SetContactDescriptions();
                });
            });
        }

        private void AddGroupMembers(ObservableCollection<Contact> temp, GroupInfo groupInfo, Dictionary<string, int> adminList)
        {
            JsonArray jlistArray = CommonUtil.GetJArray(groupInfo.MemberList);
            for (int i = 0; i < jlistArray.Count; ++i)
            {
                JsonObject userInfo = jlistArray[i] as JsonObject;
                string account = userInfo[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();

                // Single mode hides only the owner. Admin mode hides every account in the admin
                // map, the owner included.
                if (SingleOption)
                {
                    if (ChatroomOwner.Equals(account))
                    {
                        continue;
                    }
                }
                else
                {
                    if (adminList.Keys.Contains(account))
                    {
                        continue;
                    }
                }

                // Contacts that the lookup returns as null are left out of the list.
                Contact contact = DataManager.GetInstance().GetAnonymousContact(groupInfo, account);
                if (contact != null)
                {
                    temp.Add(contact);
                }
            }
        }

        private void SetContactDescriptions()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(ContactList);
            view.Filter = SearchFilter;
        }

        private bool SearchFilter(object item)
        {
            // Null or empty search text shows every item.
            if (String.IsNullOrEmpty(searchText))
                return true;
            else
            {
                if (item is Contact)
                {
                    // A case-insensitive substring match on display name, edited display name or
                    // account name; for example, "ann" matches "Joanna".
                    return ((item as Contact).DisplayName.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) >= 0 || (item as Contact).EditDisplayName.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) >= 0) || (item as Contact).AccountName.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else
                    return false;
            }
        }

        #endregion

        #region Define Property
        private bool showCancelSearch = false;
        public bool ShowCancelSearch
        {
            get
            {
                return showCancelSearch;
            }
            set
            {
                if (showCancelSearch != value)
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }
            }
        }

        private bool btnOKEnabled = false;
        public bool BtnOKEnabled
        {
            get
            {
                return btnOKEnabled;
            }
            set
            {
                if (btnOKEnabled != value)
                {
                    btnOKEnabled = value;
                    OnPropertyChanged("BtnOKEnabled");
                }
            }
        }

        private int selectCount = 0;
        /// <summary>
        /// The setter raises no change notification of its own and only toggles BtnOKEnabled, which
        /// is on for any count above zero.
        /// </summary>
        public int SelectCount
        {
            get
            {
                return selectCount;
            }
            set
            {
                if (selectCount != value)
                {
                    selectCount = value;

                    if (selectCount > 0)
                    {
                        BtnOKEnabled = true;
                    }
                    else
                    {
                        BtnOKEnabled = false;
                    }
                }
            }
        }
        #endregion

    }
}
