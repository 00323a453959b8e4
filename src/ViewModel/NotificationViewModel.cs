/*
 * Loads notification messages from DBManager on a thread-pool thread and exposes them as an
 * observable collection for binding. EmptyNoti stays in step with the item count, both when the
 * collection is replaced and when items are added, removed or reset. Edit mode tracks how many
 * items are selected, enables a delete button and appends the count to its localized label;
 * closing edit mode unchecks every item. MemberSort orders the default collection view by
 * StartDate, newest first.
 */
using LorraRex.DB.Data;
using LorraRex.DB;
using System;
using System.ComponentModel;
using System.Linq;
using LorraRex.Util;
using ResourceString = LorraRex.Util.ResourceKeys;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Threading;

namespace LorraRex.ViewModel
{
    class NotificationViewModel : BindableBase, IDisposable
    {
        private ObservableCollection<NotificationMsgData> notificationList = new ObservableCollection<NotificationMsgData>();
        /// <summary>
        /// Starts true so the empty state shows until the background load assigns a list.
        /// </summary>
        private bool emptyNoti = true;
        private bool serverTimeChange = false;

        /// <summary>
        /// Sorts on the items' StartDate property, newest first, and is applied only when
        /// MemberSort is called.
        /// </summary>
        SortDescription SortDescription1 = new SortDescription("StartDate", ListSortDirection.Descending);

        public NotificationViewModel()
        {
            // Field initializers such as deleteBtnStr run before this call, so they read the
            // resource before the language is set.
            LanguageUtil.SetLanguage();
            LoadData();
        }

        public void LoadData()
        {
            // The database query runs off the calling thread, and only the resulting list is
            // handed to DispatcherUtil.BeginInvoke. The setter therefore runs through
            // DispatcherUtil rather than directly on the pool thread.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                var tempList = DBManager.GetInstance().GetNotificationMessageList();
                DispatcherUtil.BeginInvoke(new Action(delegate { NotificationList = tempList; }), 0);
            });
        }

        public void Dispose()
        {
        }

        public bool EmptyNoti
        {
            get { return emptyNoti; }
            set
            {
                if (emptyNoti != value)
                {
                    emptyNoti = value;
                    OnPropertyChanged(nameof(EmptyNoti));
                }
            }
        }

        public ObservableCollection<NotificationMsgData> NotificationList
        {
            get => notificationList;
            set
            {
                if (notificationList != value)
                {
                    // Moving the CollectionChanged handler from the old collection to the new one
                    // stops the old list, if it is still referenced elsewhere, from updating
                    // EmptyNoti.
                    if (notificationList != null)
                        notificationList.CollectionChanged -= OnNotificationListChanged;
                    notificationList = value;
                    if (notificationList != null)
                        notificationList.CollectionChanged += OnNotificationListChanged;
                    // With a null list the lifted comparison null <= 0 is false, so EmptyNoti
                    // becomes false; a list of 0 items gives true, and a list of 3 items gives
                    // false.
                    EmptyNoti = notificationList?.Count <= 0;
                    OnPropertyChanged(nameof(NotificationList));
                }
            }
        }

        private void OnNotificationListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                // Only actions that can change the count are handled; Replace and Move keep it the
                // same.
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    EmptyNoti = NotificationList.Count <= 0;
                    break;
            }
        }

        public string AppIcon { get; set; }

        public bool ServerTimeChange
        {
            get { return serverTimeChange; }
            set
            {
                if (serverTimeChange != value)
                {
                    serverTimeChange = value;
                    OnPropertyChanged(nameof(ServerTimeChange));
                }
            }
        }

        private bool editMode = false;

        public bool EditMode
        {
            get { return editMode; }
            set
            {
                if (editMode != value)
                {
                    editMode = value;
                    OnPropertyChanged(nameof(EditMode));
                }
            }
        }

        private bool btnDeleteEnabled = false;
        public bool BtnDeleteEnabled
        {
            get { return btnDeleteEnabled; }
            set
            {
                if (btnDeleteEnabled != value)
                {
                    btnDeleteEnabled = value;
                    OnPropertyChanged(nameof(BtnDeleteEnabled));
                }
            }
        }

        private int selectedCount = 0;
        public int SelectedCount
        {
            get { return selectedCount; }
            set
            {
                if (selectedCount != value)
                {
                    selectedCount = value;
                    OnPropertyChanged(nameof(SelectedCount));
                    if (selectedCount > 0)
                    {
                        // With SelectedCount 3 the label is the localized delete text followed by
                        // " (3)"; at 0 the plain text is restored.
                        DeleteBtnStr = string.Format($"{Application.Current.Resources[ResourceString.BTN_NAME_DELETE].ToString()} ({SelectedCount})");
                    }
                    else
                    {
                        DeleteBtnStr = Application.Current.Resources[ResourceString.BTN_NAME_DELETE].ToString();
                    }
                }
            }
        }

        private string deleteBtnStr = Application.Current.Resources[ResourceString.BTN_NAME_DELETE].ToString();

        public string DeleteBtnStr
        {
            get { return deleteBtnStr; }
            set
            {
                if (deleteBtnStr != value)
                {
                    deleteBtnStr = value;
                    OnPropertyChanged(nameof(DeleteBtnStr));
                }
            }
        }

        public void SetEditMode(bool open)
        {
            // Both opening and closing start from zero selected items and a disabled delete
            // button; only closing clears each item's IsChecked flag.
            EditMode = open;
            SelectedCount = 0;
            BtnDeleteEnabled = false;
            if (EditMode == false)
            {
                foreach (var it in NotificationList)
                {
                    it.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Pairs an EditScheduleActionType with an arbitrary Object parameter.
        /// </summary>
        public class EditScheduleAction
        {
            public EditScheduleActionType Type { get; set; }

            public Object Param { get; set; }
        }

        public enum EditScheduleActionType
        {
            ServiceError,
            DeleteScheduleFail
        }

        public void MemberSort()
        {
            // Each call appends another SortDescription to the default view of the current list. A
            // list assigned later gets its own default view, which does not have the sort.
            CollectionViewSource.GetDefaultView(NotificationList).SortDescriptions.Add(SortDescription1);
        }
    }
}
