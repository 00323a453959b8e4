/*
 * Builds a selectable list of chat participants for picking delegates, and filters that list by
 * search text. The constructor sets the button label, then loads contacts on a thread-pool worker.
 * The worker reads contacts either from a hyphen-joined room id or from a group's member JSON,
 * puts the current account first, and passes the list back to the UI thread. There the list is
 * published, the default collection view gets its filter, and the label shows how many delegates
 * were passed in. Toggling a contact recounts the selected entries for the label, and changing
 * SearchText refreshes the view so SearchFilter runs again.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Data;

namespace LorraRex.ViewModel
{
    class SetDelegateViewModel : BindableBase
    {
        private ObservableCollection<Contact> contactList;
        private string searchText = "";
        private string btnOkText = "";
        private bool showCancelSearch = false;

        /// <summary>
        /// delegateList holds the account names already chosen; contacts whose AccountName appears
        /// in it start out selected.
        /// </summary>
        public SetDelegateViewModel(List<string> delegateList, string roomId)
        {
            SetBtnOkText(0);
            LoadDelegateList(delegateList, roomId);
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
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    // The cancel-search flag is recomputed on every change, so clearing the text
                    // to "" hides it again.
                    ShowCancelSearch = searchText.Length > 0;
                    OnPropertyChanged("SearchText");
                    SearchTextChange();
                }
            }
        }

        public string BtnOkText
        {
            get { return btnOkText; }
            set
            {
                if (btnOkText != value)
                {
                    btnOkText = value;
                    OnPropertyChanged("BtnOkText");
                }
            }
        }

        /// <summary>
        /// Re-runs SearchFilter over the default view of contactList; the filter reads the
        /// searchText field, which the SearchText setter has already updated when it calls this.
        /// </summary>
        private void SearchTextChange()
        {
            CollectionViewSource.GetDefaultView(contactList).Refresh();
        }

        /// <summary>
        /// The label is the resource text plus the count in parentheses: a count of 3 appends "
        /// (3)", while 0 appends nothing.
        /// </summary>
        private void SetBtnOkText(int count)
        {
            BtnOkText = System.Windows.Application.Current.Resources["ParticipateGroupChat"].ToString()
                + (count == 0 ? "" : " (" + count.ToString() + ")");
        }

        /// <summary>
        /// In a single pass this flips IsSelected on each entry whose AccountName matches and
        /// counts every selected entry, so the count already includes the flip. For example, with
        /// two entries selected, toggling an unselected one gives 3.
        /// </summary>
        public void ToggleAddMember(Contact param)
        {
            int count = 0;
            foreach (var data in ContactList)
            {
                if (data.AccountName == param.AccountName)
                {
                    data.IsSelected = !data.IsSelected;
                }
                if (data.IsSelected)
                {
                    count++;
                }
            }

            SetBtnOkText(count);
        }

        /// <summary>
        /// The lookups run on a worker thread, and only the finished collection is handed to the
        /// dispatcher, so the bound ContactList is assigned on the UI thread.
        /// </summary>
        private void LoadDelegateList(List<string> delegateList, string roomId)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                ObservableCollection<Contact> temp = new ObservableCollection<Contact>();

                long accountId = DataManager.GetInstance().GetAccountId();
                string portraitKey = DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
                Contact me = new Contact(0,
                    DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.CustomId), DataManager.GetInstance().GetSetting(SettingKeys.Nickname), "", false, false, "", "", false, "", DataManager.GetInstance().GetSetting(SettingKeys.Nickname), portraitKey, 0, false, false, false, 0, 0, false, "", 0, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetTextBubbleColor(), false, "", 0, -1, 0, 0, 0, 0);
                // The current account is built from stored settings instead of being looked up as
                // a contact, and is marked selected if its name is in delegateList.
                me.IsSelected = delegateList.Contains(me.AccountName);

                // A hyphenated room id is read as user ids, so "12-34" yields 12 and 34. Each part
                // must parse as a long, the caller's own id is skipped, and ids with no stored
                // contact are left out.
                if (roomId.Contains("-"))
                {
                    string[] members = roomId.Split('-');
                    foreach (string id in members)
                    {
                        long userId = long.Parse(id);
                        if (accountId != userId)
                        {
                            Contact contact = DBManager.GetInstance().GetContactByUserId(userId, false);
                            if (contact != null)
                            {
                                contact.IsSelected = delegateList.Contains(contact.AccountName);
                                temp.Add(contact);
                            }
                        }
                    }
                }
                else
                {
                    // Without a hyphen, the whole room id is read as a group id; when no group
                    // info is found, the list holds only the current account.
                    GroupInfo info = DataManager.GetInstance().GetGroupInfo(long.Parse(roomId));
                    if (info != null)
                    {
                        AddGroupMembers(temp, info.MemberList, delegateList);
                    }
                }

                // Inserting after the loop keeps the current account at index 0, whichever branch
                // ran.
                temp.Insert(0, me);
                DispatcherUtil.BeginInvoke(() =>
                {
                    ContactList = temp;
                    SetContactDescriptions();
                    // The initial count is the size of delegateList, not a recount of the selected
                    // contacts.
                    SetBtnOkText(delegateList.Count);

                }, 0);
            });
        }

        /// <summary>
        /// Walks the member JSON array and skips the current account. It uses the known contact
        /// when one exists; otherwise it builds a contact from the JSON, with DisplayName falling
        /// back to the account name and UpdateDT to 0.
        /// </summary>
        private void AddGroupMembers(ObservableCollection<Contact> temp, string memberList, List<string> delegateList)
        {
            JsonArray jsonArr = CommonUtil.GetJArray(memberList);
            for (int i = 0; i < jsonArr.Count; i++)
            {
                JsonObject jsonObj = jsonArr[i] as JsonObject;
                string accountName = jsonObj["AccountName"].ToString();
                if (!accountName.Equals(DataManager.GetInstance().GetAccount()))
                {
                    Contact contact = DataManager.GetInstance().GetContact(accountName, false);
                    if (contact == null)
                    {
                        string displayName = jsonObj["DisplayName"] == null ? accountName : CommonUtil.GetStringFromJson(jsonObj, "DisplayName", "");
                        string customId = jsonObj["AccountName"] == null ? "" : jsonObj["AccountName"].ToString();
                        long update_dt = jsonObj["UpdateDT"] == null ? 0 : (long)jsonObj["UpdateDT"];
                        string nickName = CommonUtil.GetStringFromJson(jsonObj, "AccountName", "");
                        contact = new Contact(0, accountName, nickName, displayName, "", false, false, "", "", false, "", "", customId, 0, false, false, true, 0, 0, false, "", 0, update_dt, 0, false, "", 0, -1, 0, 0, 0, 0);
                    }

                    contact.IsSelected = delegateList.Contains(contact.AccountName);
                    temp.Add(contact);
                }
            }
        }

        /// <summary>
        /// The default view belongs to the collection instance, so the filter has to be attached
        /// again whenever ContactList is replaced.
        /// </summary>
        private void SetContactDescriptions()
        {
            (CollectionViewSource.GetDefaultView(ContactList) as CollectionView).Filter = SearchFilter;
        }

        /// <summary>
        /// An empty search passes every item. Otherwise a Contact passes if DisplayName,
        /// EditDisplayName or AccountName contains the text, ignoring case, so "an" matches "Dan".
        /// Any other item fails.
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
                    return ((item as Contact).DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0
                            || (item as Contact).EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0
                            || (item as Contact).AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else
                {
                    return false;
                }
            }
        }

        public bool ShowCancelSearch
        {
            get { return showCancelSearch; }
            set
            {
                if (showCancelSearch != value)
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }
            }
        }
    }
}
