/*
 * Backs a WPF window that lists chat rooms for picking, with search filtering, sorting, a running
 * selection count and matching button labels. The constructor's type argument sets WorkType, and
 * that value decides whether the OK button is labelled with the "OK" or the "AddTarget" resource.
 * ChatList must be assigned before SetDescriptions, SetSort, a SearchText change or a read of
 * SelectAllHint, because each of these reads ChatList. SetDescriptions installs SearchFilter on
 * the collection's default view, and every SearchText change refreshes that view. SelectCount
 * drives BtnOKEnabled, TextBtnOK and SelectAllHint together, so the view only needs to push the
 * count.
 */
using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace LorraRex.ViewModel
{
    class ModiChatListWindowViewModel : BindableBase
    {
        private ObservableCollection<CompoundChatRoom> chatList = null;
        private string searchText = "";
        /// <summary>
        /// Primary sort key: rooms are ordered by IsGroup ascending, so a lower IsGroup value comes
        /// first; SetSort applies this key.
        /// </summary>
        private SortDescription SortDesc1 = new SortDescription("IsGroup", ListSortDirection.Ascending);
        /// <summary>
        /// Secondary sort key: within the same IsGroup value, rooms are ordered by SortField,
        /// largest first.
        /// </summary>
        private SortDescription SortDesc2 = new SortDescription("SortField", ListSortDirection.Descending);
        /// <summary>
        /// 0 gives the plain "OK" label; any other value gives the "AddTarget" label, both here and
        /// whenever SelectCount changes.
        /// </summary>
        public int WorkType = 0;
        private string winTitle = Application.Current.Resources["집합"].ToString();
        private bool showCancelSearch = false;
        private bool btnOKEnabled = false;
        private int selectCount = 0;
        private string textBtnOK = Application.Current.Resources["OK"].ToString();

        /// <summary>
        /// Type 0 and type 1 use the same title resource and differ only in the button label. Any
        /// other type keeps the field initialisers but still counts as non-zero in SelectCount.
        /// </summary>
        public ModiChatListWindowViewModel(int type)
        {
            switch (type)
            {
                case 0:
                    WinTitle = Application.Current.Resources["그룹채팅_추가"].ToString();
                    TextBtnOK = Application.Current.Resources["OK"].ToString();
                    break;

                case 1:
                    WinTitle = Application.Current.Resources["그룹채팅_추가"].ToString();
                    TextBtnOK = Application.Current.Resources["AddTarget"].ToString();
                    break;
            }

            WorkType = type;
        }

        public string SearchText
        {
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    // The clear-search control is shown only while the text is non-empty, and it
                    // is updated before the view is refiltered.
                    ShowCancelSearch = SearchText.Length > 0;
                    OnPropertyChanged("SearchText");
                    // This refilter runs only when the text actually changed, so repeated equal
                    // assignments do not rebuild the view.
                    SearchTextChange();
                }
            }
        }

        public string WinTitle
        {
            get { return winTitle; }

            set
            {
                if (winTitle != value)
                {
                    winTitle = value;
                    OnPropertyChanged("WinTitle");
                }
            }
        }

        private void SearchTextChange()
        {
            // Refresh re-runs SearchFilter over every item of the default view, which is shared by
            // every binding to the same ChatList instance.
            CollectionViewSource.GetDefaultView(ChatList).Refresh();
        }

        public void SetDescriptions()
        {
            // The filter is attached to the view of the current ChatList only, so this call must
            // be repeated if ChatList is replaced.
            CollectionViewSource.GetDefaultView(ChatList).Filter = SearchFilter;
        }

        /// <summary>
        /// An empty search keeps every item. Otherwise the item is kept only by a case-insensitive
        /// substring match, chosen by IsGroup: 0 matches the display name, the edited display name
        /// or the account name; 1 matches the group name; 2 matches the display name or the edited
        /// name.
        /// </summary>
        private bool SearchFilter(object item)
        {
            try
            {
                if (!String.IsNullOrEmpty(searchText))
                {
                    if (item is CompoundChatRoom)
                    {
                        CompoundChatRoom ccr = item as CompoundChatRoom;
                        switch (ccr.IsGroup)
                        {
                            case 0:

                                if (ccr.ChatRoom != null && ccr.ChatRoom.Contact != null)
                                {
                                    // For example, searching "ki" keeps a contact whose
                                    // AccountName contains "KI" even when neither display name
                                    // contains it.
                                    return (!(ccr.ChatRoom.Contact.DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0 && ccr.ChatRoom.Contact.EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                                            || !(ccr.ChatRoom.Contact.AccountName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0));
                                }
                                break;

                            case 1:
                                if (ccr.GroupInfo != null)
                                {
                                    return ccr.GroupInfo.GroupName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                                }
                                break;

                            case 2:
                                if (ccr.ChatRoom != null && ccr.ChatRoom.Contact != null)
                                {
                                    return ccr.ChatRoom.Contact.DisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0
                                            || !(ccr.ChatRoom.Contact.EditDisplayName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0);
                                }
                                break;
                        }
                    }

                    // Reached for objects that are not a CompoundChatRoom, for IsGroup values
                    // other than 0–2, and for rooms missing the contact or group info the case
                    // needs.
                    return false;
                }

                return true;
            }
            catch
            {
                // Any exception while matching, such as a null name string, hides the item instead
                // of breaking the view refresh.
                return false;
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

        public bool BtnOKEnabled
        {
            get { return btnOKEnabled; }

            set
            {
                if (btnOKEnabled != value)
                {
                    btnOKEnabled = value;
                    OnPropertyChanged("BtnOKEnabled");
                }
            }
        }

        public int SelectCount
        {
            get { return selectCount; }

            set
            {
                if (selectCount != value)
                {
                    selectCount = value;

                    // For example, with WorkType 0 and a count of 3, the label becomes the "OK"
                    // resource followed by "(3)", and the button is enabled. A count of 0 or less
                    // restores the bare label and disables it.
                    if (selectCount > 0)
                    {
                        if (WorkType == 0)
                        {
                            TextBtnOK = String.Format("{0}({1})", Application.Current.Resources["OK"].ToString(), SelectCount);
                        }
                        else
                        {
                            TextBtnOK = String.Format("{0}({1})", Application.Current.Resources["AddTarget"].ToString(), SelectCount);
                        }

                        BtnOKEnabled = true;
                    }
                    else
                    {
                        if (WorkType == 0)
                        {
                            TextBtnOK = Application.Current.Resources["OK"].ToString();
                        }
                        else
                        {
                            TextBtnOK = Application.Current.Resources["AddTarget"].ToString();
                        }

                        BtnOKEnabled = false;
                    }

                    // The hint depends on the count, so it is re-announced each time the count
                    // changes.
                    OnPropertyChanged("SelectAllHint");
                }
            }
        }

        public string SelectAllHint
        {
            get
            {
                // The label switches to "deselect all" only when the selected count equals the
                // full collection count, not the filtered count.
                return SelectCount == ChatList.Count ? Application.Current.Resources["FileDeSelectAll"].ToString() : Application.Current.Resources["FileSelectAll"].ToString();
            }

            set
            {
                // The assigned value is discarded; assigning anything only forces bindings to
                // re-read the computed getter.
                OnPropertyChanged("SelectAllHint");
            }
        }

        public string TextBtnOK
        {
            get { return textBtnOK; }
            set
            {
                if (textBtnOK != value)
                {
                    textBtnOK = value;
                    OnPropertyChanged("TextBtnOK");
                }
            }
        }

        public ObservableCollection<CompoundChatRoom> ChatList
        {
            get { return chatList; }
            set
            {
                if (chatList != value)
                {
                    chatList = value;
                    OnPropertyChanged("WinTitle");
                }
            }
        }

        /// <summary>
        /// The existing sort descriptions are cleared first, so calling this again does not stack
        /// duplicate keys.
        /// </summary>
        public void SetSort()
        {
            CollectionViewSource.GetDefaultView(ChatList).SortDescriptions.Clear();
            CollectionViewSource.GetDefaultView(ChatList).SortDescriptions.Add(SortDesc1);
            CollectionViewSource.GetDefaultView(ChatList).SortDescriptions.Add(SortDesc2);
        }
    }
}
