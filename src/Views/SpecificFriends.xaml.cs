/*
 * Lets the user pick contacts in a window and hands the choice back through the list the caller
 * passed in. The constructor gives the view model a copy of that list as the earlier selection and
 * then empties the caller's list, so closing without Create leaves it empty. Clicking a plain
 * contact toggles it in SelectedContactList. Clicking a tag contact opens a popup whose members
 * can be toggled one by one or all at once. On OK those members are merged into
 * SelectedContactList; on cancel their flags are restored from OriTagData. Create writes a leading
 * 0 and the selected user IDs into the list before closing.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;

namespace LorraRex.Views
{
    /// <summary>
    /// SpecificFriends.xaml 的互動邏輯
    /// </summary>
    public partial class SpecificFriends : Window
    {
        /// <summary>
        /// Holds the contact lists and selection state that every handler reads and changes.
        /// </summary>
        SpecificFriendsViewModel viewModel;
        /// <summary>
        /// This is the same list object the caller passed to the constructor, so anything added
        /// here is visible to the caller after the window closes.
        /// </summary>
        List<long> ResultList = new List<long>();

        PropertyGroupDescription contactDescription = new PropertyGroupDescription("IsChecked");

        //操作限制
        bool DoSelectTag = false;
        /// <summary>
        /// Guards SelectAll_MouseLeftButtonDown against re-entry while it is updating tag members.
        /// </summary>
        bool IsBusy = false;
        public SpecificFriends(List<long> resultList)
        {
            InitializeComponent();
            // The copy is needed because the caller's list is cleared just below, and the view
            // model must keep the earlier selection intact.
            viewModel = new SpecificFriendsViewModel(new List<long>(resultList));
            DataContext = viewModel;
            viewModel.BtnText = Application.Current.Resources["text_OK"].ToString();
            this.ResultList = resultList;
            // The list is cleared so it holds only this window's result; if the window closes
            // through btnClose or Escape it stays empty.
            this.ResultList.Clear();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            //0表示群組
            ResultList.Add(0);
            // Entries follow the order of SelectedContactList; for example, selecting users 12 and
            // then 40 leaves the caller with [0, 12, 40].
            foreach (TagContactData data in viewModel.SelectedContactList)
            {
                ResultList.Add(data.UserId);
            }
            this.Close();
        }

        public void Dispose()
        {
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape takes the same path as the close button, so no result is written.
                btnClose_Click(sender, e);
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks usually land on an element inside the item template, so walk up the visual
            // tree to the ListViewItem that holds it; if there is none, the click is ignored.
            DependencyObject src = (DependencyObject)e.OriginalSource;
            while (src != null && !(src is ListViewItem))
                src = VisualTreeHelper.GetParent(src);
            if (src == null) return;

            // ItemFromContainer maps the container back to its data item, and anything that is not
            // a TagContactData is left alone; a match is deselected and dropped from
            // SelectedContactList.
            if (listTagContact.ItemContainerGenerator.ItemFromContainer(src) is TagContactData)
            {
                var data = listTagContact.ItemContainerGenerator.ItemFromContainer(src) as TagContactData;
                data.IsSelected = false;
                viewModel.SelectedContactList.Remove(data);
            }
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            var data = (sender as Button).DataContext as TagContactData;
            // TAG部分功能
            if (data.ContactType == 3)
            {
                // 不能含有自己
                if (viewModel.SetTagContactList(data))
                {
                    // The popup opens only when SetTagContactList returns true; otherwise the
                    // click has no effect.
                    PopupOpenTag.IsOpen = true;
                }
            }
            else
            {
                // Keeps SelectedContactList in step with the flag: the contact is added when it
                // becomes selected and removed when it is cleared.
                data.IsSelected = !data.IsSelected;
                if (data.IsSelected)
                {
                    viewModel.SelectedContactList.Add(data);
                }
                else
                    viewModel.SelectedContactList.Remove(data);
            }
        }

        /// <summary>
        /// 關閉popup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            PopupOpenTag.IsOpen = false;
        }

        /// <summary>
        /// popup關閉事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Popup_Closed(object sender, System.EventArgs e)
        {
            // 點選OK時會先關閉popup，並執行Closed事件，DoSelectTag會設定為TRUE，所以這邊可以判斷出是否點選是OK才關閉或是按下關閉按鈕後執行
            if (!DoSelectTag)
            {
                // 按下取消後，要將TAG裡面選取的資料重置
                ResetTagContactSelect();
            }
            else
            {
                DoSelectTag = false;
            }
        }

        /// <summary>
        /// 重置TAG裡面的選項
        /// </summary>
        private void ResetTagContactSelect()
        {
            // 如果打開裡面沒有資料的話就不執行動作(如同個TAG上面沒有顯示IsSelect)
            if (viewModel.NowTagContactList != null)
            {
                // Each OriTagData pair holds a UserName and the IsSelected value to restore, and
                // it is applied to the first ContactList entry with that name; a pair ("A", false)
                // clears the flag on the contact named A.
                foreach (var pair in viewModel.OriTagData)
                {
                    foreach (var data in viewModel.ContactList)
                    {
                        if (pair.Key.Equals(data.UserName))
                        {
                            data.IsSelected = pair.Value;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// TAG OK
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TagSelectOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Members are matched to SelectedContactList by UserName. A listed member that is
                // now unselected is removed, and an unlisted member that is selected is added. A
                // listed member that is still selected is left as it is.
                foreach (var tagContactData in viewModel.NowTagContactList)
                {
                    var isExist = false;
                    for (int i = 0; i <= viewModel.SelectedContactList.Count - 1; i++)
                    {
                        if (tagContactData.UserName.Equals(viewModel.SelectedContactList[i].UserName))
                        {
                            if (!tagContactData.IsSelected)
                            {
                                viewModel.SelectedContactList.Remove(tagContactData);
                            }
                            isExist = true;
                            break;
                        }
                    }
                    if (!isExist && tagContactData.IsSelected)
                    {
                        viewModel.SelectedContactList.Add(tagContactData);
                    }
                }
                // This must be set before the popup closes, because closing raises Popup_Closed,
                // which reads the flag to skip the reset.
                DoSelectTag = true;
                PopupOpenTag.IsOpen = false;
            }
            catch (System.Exception ex)
            {
                // Any failure during the merge is only logged; DoSelectTag stays false and the
                // popup is not closed here.
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(SpecificFriends), "Error: " + ex.Message);
            }

        }
        /// <summary>
        /// 選下單一TAG成員
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TagContact_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var data = (sender as Grid).DataContext as TagContactData;
            // Select-all is turned on only when this click selected the member and every member in
            // NowTagContactList is now selected; deselecting any member turns it off.
            data.IsSelected = !data.IsSelected;

            // 如果全部有選到，則SELECTALL按鈕就會變成咖啡色
            if (data.IsSelected && viewModel.NowTagContactList.Where(x => x.IsSelected).Count() == viewModel.NowTagContactList.Count)
            {
                viewModel.IsSelectAll = true;
            }
            else
            {
                viewModel.IsSelectAll = false;
            }
        }

        /// <summary>
        /// 選取所有的TAG選項
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectAll_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (IsBusy)
                {
                    return;
                }
                IsBusy = true;
                // The flag is toggled before the null check, so with no tag list it still flips
                // but no member changes.
                viewModel.IsSelectAll = !viewModel.IsSelectAll;
                if (viewModel.NowTagContactList == null)
                {
                    return;
                }
                // Every member ends up with the new IsSelectAll value.
                if (!viewModel.IsSelectAll)
                {
                    foreach (var data in viewModel.NowTagContactList)
                    {
                        data.IsSelected = false;
                    }
                }
                else
                {
                    foreach (var data in viewModel.NowTagContactList)
                    {
                        data.IsSelected = true;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including both early returns, so the guard is never left
                // set.
                IsBusy = false;
            }
        }

    }
}
