/*
 * Backs a dialog that lists groups and narrows them with a search box. Assigning GroupList
 * installs a case-insensitive substring filter on DisplayName and an ascending DisplayName sort on
 * that collection's default view. Changing SearchText then flips ShowCancelSearch and refreshes
 * that view so the filter runs again. The collection created by the field initializer gets neither
 * the filter nor the sort until a different collection is assigned through the property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Input;

namespace LorraRex.ViewModel
{
    class JointGroupDialogViewModel : BindableBase, IDisposable
    {
        private string searchText = "";
        public List<Object> favoritePointer = new List<Object>();
        public String AccountName = "";
        private SortDescription sortDescription = new SortDescription("DisplayName", ListSortDirection.Ascending);
        private ObservableCollection<JointGroupListItem> groupList = new ObservableCollection<JointGroupListItem>();
        private bool showCancelSearch = false;
        private bool empty = false;
        public JointGroupDialogViewModel(string accountName)
        {
            this.AccountName = accountName;
        }
        public void Dispose()
        {

        }
        public ObservableCollection<JointGroupListItem> GroupList
        {
            get => groupList;
            set
            {
                if (groupList != value)
                {
                    groupList = value;
                    // Runs before the change notification, so anything reading the new
                    // collection's default view on that notification already sees its filter and
                    // sort.
                    SetContactDescriptions();
                    OnPropertyChanged("GroupList");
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
                    OnPropertyChanged("SearchText");
                    // True for any non-empty text and false once it is cleared to an empty string;
                    // assigning null would throw here on Length.
                    ShowCancelSearch = searchText.Length > 0 ? true : false;
                    SearchTextChange();
                }
            }
        }
        private void SearchTextChange()
        {
            // With no items there is nothing to re-filter, so the refresh is skipped.
            if (GroupList.Count > 0)
            {
                CollectionViewSource.GetDefaultView(GroupList).Refresh();
            }
        }
        private void SetContactDescriptions()
        {
            ((CollectionView)CollectionViewSource.GetDefaultView(GroupList)).Filter = SearchFilter;
            // Each call adds one more sort entry to this collection's view; the setter only calls
            // it for a collection different from the current one.
            CollectionViewSource.GetDefaultView(GroupList).SortDescriptions.Add(sortDescription);
        }
        private bool SearchFilter(object item)
        {
            // An empty or null search shows every item.
            if (String.IsNullOrEmpty(SearchText))
            {
                return (true);
            }
            else
            {
                if (item is JointGroupListItem)
                {
                    // Example: the search "ab" matches DisplayName "Lab Group", because the
                    // comparison ignores case and matches anywhere in the name.
                    return ((item as JointGroupListItem).DisplayName.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                else
                {
                    // Items of any other type are hidden while a search is active.
                    return (false);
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
                    OnPropertyChanged(nameof(ShowCancelSearch));
                }
            }
        }

        public bool Empty
        {
            get { return empty; }
            set
            {
                if (empty != value)
                {
                    empty = value;
                    OnPropertyChanged(nameof(Empty));
                }
            }
        }
    }
}
