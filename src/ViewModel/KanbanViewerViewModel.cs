/*
 * Builds the two contact lists for a kanban viewer picker. KanbanViewerList holds the current
 * viewers with their edit rights, and ContactList holds the remaining contacts that can be chosen,
 * narrowed by search text. The constructor queues the load on the thread pool, so both lists stay
 * null until the dispatcher callback assigns them and attaches the search filter. ToggleAddMember
 * flips IsSelected on ContactList entries as the user picks members.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Data;

namespace LorraRex.ViewModel
{
	internal class KanbanViewerViewModel : BindableBase
	{
		private ObservableCollection<Contact> contactList;

		private ObservableCollection<Contact> kanbanViewerList;

		private bool editAuth; // true=>수정 가능
		private string searchText = ""; // AccountName, DisplayName, EditDisplayName
		private bool showCancelSearch = false;
        /// <summary>
        /// viewerList and editAuthList are parallel by index, and an edit value of 1 grants edit
        /// rights. Accounts in allList are left out of both lists.
        /// </summary>
        public KanbanViewerViewModel(List<string> viewerList, List<string> allList, List<int> editAuthList)
        {
            LoadViewerList(viewerList, allList, editAuthList);
        }


		public ObservableCollection<Contact> ContactList
		{
			get => contactList;
			set
			{
				if(contactList != value)
				{
					contactList = value;
					OnPropertyChanged();
				}
			}
		}

		public ObservableCollection<Contact> KanbanViewerList
		{
			get { return kanbanViewerList; }
			set {
				if(kanbanViewerList != value)
				{
					kanbanViewerList = value;
					OnPropertyChanged();
				}
			}
		}

		public string SearchText
		{
			get => searchText;
			set
			{
				if (searchText != value)
				{
					searchText = value;
					OnPropertyChanged();
					ShowCancelSearch = searchText.Length > 0 ? true : false;
					SearchTextChange();
				}
			}
		}

		/// <summary>
		/// Only re-runs the filter; the filter itself is attached once, after loading, in
		/// SetContactDescriptions.
		/// </summary>
		private void SearchTextChange()
		{
			System.Windows.Data.CollectionViewSource.GetDefaultView(contactList).Refresh();
		}
		/// <summary>
		/// Matches on AccountName, and every matching entry is toggled, not just the first.
		/// </summary>
		public void ToggleAddMember(Contact param)
		{
			foreach (Contact target in this.ContactList)
			{
				if (target.AccountName == param.AccountName)
				{
					target.IsSelected = !target.IsSelected;
				}
			}
		}

		private void LoadViewerList(List<string> viewerList, List<string> allList, List<int> editAuthList)
		{
			ThreadPool.QueueUserWorkItem((o) =>
			{
				// The copies are shrunk as viewers are matched, so the caller's lists are left
				// untouched and only unmatched viewers remain afterwards.
				List<string> copyViewerList = new List<string>(viewerList);
				List<int> copyEditAuthList = new List<int>(editAuthList);

				ObservableCollection<Contact> temp = DBManager.GetInstance().GetAllContacts(true);
				ObservableCollection<Contact> temp2 = new ObservableCollection<Contact>();
				// The loop walks backwards so that RemoveAt(i) never shifts an entry that has not
				// yet been visited. Bots, deleted contacts and allList accounts are dropped, and
				// any other non-viewer has its selection cleared.
				for (int i = temp.Count - 1; i >= 0; i--)
				{
					if (temp[i].IsBotAccount() || temp[i].IsDelete)
					{
						temp.RemoveAt(i);
					}
					else
					{
						string accountName = temp[i].AccountName;
						if (allList.Contains(accountName))
						{
							temp.RemoveAt(i);
						}
						else
						{
							bool findContact = false;
							for (int j = 0; j < copyViewerList.Count; j++)
							{
								if (copyViewerList[j].Equals(accountName))
								{
									Contact contact = temp[i];
									contact.EditAuth = copyEditAuthList[j] == 1 ? true : false;
									temp2.Add(contact);
									temp.RemoveAt(i);
									// Removing the same index from both copies keeps them aligned,
									// e.g. viewers [a,b,c] with rights [1,0,1] become [a,c] and
									// [1,1] after b is found.
									copyViewerList.RemoveAt(j);
									copyEditAuthList.RemoveAt(j);
									findContact = true;
									break;
								}
							}
							if (!findContact)
							{
								temp[i].IsSelected = false;
							}
						}
					}
				}

				// Viewers with no remaining contact entry are looked up again and kept only if
				// found with a positive UserId. These include viewers dropped above as bots,
				// deleted or in allList.
				for (int i = 0; i < copyViewerList.Count; i++)
				{
					Contact contact = DataManager.GetInstance().GetContact(copyViewerList[i], false);
					if (contact != null && contact.UserId > 0)
					{
						temp2.Add(contact);
						contact.EditAuth = copyEditAuthList[i] == 1 ? true : false;
					}
				}

				// Both lists are assigned on the UI thread because views and bindings observe
				// them.
				DispatcherUtil.BeginInvoke(() =>
				{
					KanbanViewerList = temp2;
					ContactList = temp;
					// The filter is attached after ContactList is replaced, so it lands on the
					// default view of the new collection.
					SetContactDescriptions();
				});
			});
		}


		private void SetContactDescriptions()
		{
			((CollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(ContactList)).Filter = SearchFilter;
		}

		/// <summary>
		/// Passes a contact whose DisplayName, EditDisplayName or AccountName contains the search
		/// text, ignoring case.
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
				else
				{
					return false;
				}
			}
		}

		public bool EditAuth
		{
			get => editAuth;
			set
			{
				if (editAuth != value)
				{
					editAuth = value;
					OnPropertyChanged();
				}
			}
		}

		public bool ShowCancelSearch
		{
			get => showCancelSearch;
			set
			{
				if (showCancelSearch != value)
				{
					showCancelSearch = value;
					OnPropertyChanged();
				}
			}
		}
	}
}
