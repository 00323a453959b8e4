/*
 * Code-behind for the chat view that runs four features: a delete confirmation dialog for selected
 * messages, syncing of the multi-select list, drag-and-drop forwarding, and in-chat history
 * search. The search flow works like this. SearchHistory_Click opens search. A member filter or a
 * date filter can then be picked through the member click handler or the calendar. Enter in
 * txtSearchHistory queries DBManager and fills ListSearchHistory, and clicking a result or
 * Previous/Next scrolls the chat to that message. All handlers share state through viewModel.
 * SearchCurrentIndex is a 1-based position counted from the end of ListSearchHistory, so the list
 * slot is Count - SearchCurrentIndex, and HistoryResult shows it as "position/total".
 */
using CommunityToolkit.Mvvm.Messaging;
using log4net;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Window = System.Windows.Window;

namespace LorraRex.Views
{
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        #region DeleteDialog
        /// <summary>
        /// Builds a modal delete dialog. "Delete for everyone" starts selected whenever it is
        /// allowed, and the actual deletion runs in the Button2Click handler.
        /// </summary>
        private void ShowDeleteConfirmDialog(List<BaseMessage> forwardList, bool enableDeleteForEveryone, bool enableAdminDelete)
        {
            DeleteConfirmDialog deleteConfirmDialog = new DeleteConfirmDialog
            {
                Title = Application.Current.Resources["DeleteConfirm"].ToString(),
                DialogMessage = Application.Current.Resources["MSG_CHAT_DELETE_HASMEDIA_ALERT"].ToString(),
                Button1Label = Application.Current.Resources["No"].ToString(),
                Button2Label = Application.Current.Resources["DeleteConfirm"].ToString(),
                EnableDeleteForMe = true,
                EnableDeleteForEveryone = enableDeleteForEveryone,
                EnableAdminDelete = enableAdminDelete,
                IsDeleteForEveryone = enableDeleteForEveryone,
                DeleteForEveryoneContent = GetDeleteForEveryoneContent(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            // An owner window is required for CenterOwner to place the dialog over the chat.
            deleteConfirmDialog.Owner = DialogUtil.FindOwnerWindow(this);
            deleteConfirmDialog.Button2Click = (o, e) =>
            {
                // SelectedType 1 means delete for me, and 2 means delete for me and for everyone.
                // With 0, both flags stay false, yet the loop below still calls MenuDelete with
                // them.
                bool deleteForMe = deleteConfirmDialog.SelectedType >= 1;
                bool deleteForEveryone = deleteConfirmDialog.SelectedType == 2;

                // While sending is blocked, a delete-for-me request only plays the alert animation
                // and nothing is deleted.
                if (deleteForMe && viewModel.BlockSendMessage)
                {
                    viewModel.AlertMsg = Application.Current.Resources["SendMessage_CannotExecute2"].ToString();
                    ((Storyboard)FindResource("AlertAnimation")).Begin();
                }
                else
                {
                    // Null entries in the selection are skipped rather than passed to MenuDelete.
                    foreach (var item in forwardList)
                    {
                        if (item == null)
                            continue;

                        // Group call messages are never deleted for everyone, even when that
                        // option was chosen.
                        viewModel.MenuDelete(item, deleteForMe, item.MsgType != (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_CALL && deleteForEveryone);
                    }
                }
            };

            // ShowDialog blocks until the dialog closes, and Button2Click fires while it is still
            // open.
            deleteConfirmDialog.ShowDialog();
        }

        /// <summary>
        /// Inserts the localized member-list label into the {0} slot of the delete-for-everyone
        /// message format.
        /// </summary>
        private string GetDeleteForEveryoneContent()
        {
            string memberList = Application.Current.Resources["Member_List"].ToString();
            return string.Format(Application.Current.Resources["MSG_DELETE_EVERYONE_LIST"].ToString(), memberList);
        }
        #endregion

        /// <summary>
        /// Accepts either a BaseMessage, which replaces the entry with the same ID and marks it
        /// checked, or a long ID, which removes that entry. It does nothing outside check mode or
        /// for other parameter types. Only the first matching entry is touched, and exceptions are
        /// swallowed.
        /// </summary>
        private void HandleInSelectedList(object param)
        {
            if (!viewModel.ShowCheck)
                return;

            try
            {
                if (param is not null && param is BaseMessage)
                {
                    var message = param as BaseMessage;
                    for (int i = 0; i < viewModel.SelectedList.Count; i++)
                    {
                        if (viewModel.SelectedList[i].ID == message.ID)
                        {
                            message.IsChecked = true;
                            // Swaps in the passed instance so the selection holds the object
                            // currently shown, with IsChecked already set.
                            viewModel.SelectedList[i] = message;
                            break;
                        }
                    }
                }
                else if (param is not null && param is long)
                {
                    var id = (long)param;

                    for (int i = 0; i < viewModel.SelectedList.Count; i++)
                    {
                        if (viewModel.SelectedList[i].ID == id)
                        {
                            viewModel.SelectedList.RemoveAt(i);
                            // The multi-select button title depends on the selection count, so it
                            // is refreshed after each removal.
                            SetMultiBtnTitle();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        #region File Select
        private void textBoxChatRoom_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Accepting the drag in the preview phase lets drops land on the text box. Handled
            // stops the text box's own drag handling from overriding the effect.
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void textBoxChatRoom_PreviewDrop(object sender, DragEventArgs e)
        {
            // The whole DragEventArgs is handed to the view model command, which reads the dropped
            // data itself.
            viewModel.DropCommand.Execute(e);
        }
        #endregion

        #region 대화내용 검색 관련

        /// <summary>
        /// Only the first open, from step None, moves to the Mode step and collapses the pin panel.
        /// Later clicks keep the current step and just show and focus the box.
        /// </summary>
        private void SearchHistory_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.SearchStep == MainChatViewModel.EnumSearchStep.None)
            {
                viewModel.IsPinExpand = false;
                viewModel.SearchStep = MainChatViewModel.EnumSearchStep.Mode;
            }

            if (txtSearchHistory.Visibility == Visibility.Collapsed)
            {
                txtSearchHistory.Visibility = Visibility.Visible;
            }

            // if in secret mode, can't search by member
            viewModel.EnabledSearchMember = !viewModel.IsSecretBase;
            txtSearchHistory.Focus();
        }

        private void Close_SearchHistory(object sender, RoutedEventArgs e)
        {
            viewModel.CloseSearchMode();
        }

        /// <summary>
        /// Escape closes search only when no member or date filter is set. Empty text is ignored
        /// only in that same case, so with a filter active, Enter on empty text still searches by
        /// the filter alone.
        /// </summary>
        private void txtSearchHistory_KeyDown(object sender, KeyEventArgs e)
        {
            string sText = (sender as TextBox).Text;

            if (e.Key == Key.Escape && viewModel.SearchMode == MainChatViewModel.EnumSearchMode.None)
            {
                viewModel.CloseSearchMode();
                e.Handled = true;
                return;
            }
            if (sText == "" && viewModel.SearchMode == MainChatViewModel.EnumSearchMode.None)
            {
                return;
            }
            if (e.Key == Key.Enter)
            {
                // With no current room, Enter does nothing.
                var room = viewModel.GetLastroom();
                if (room != null)
                {
                    string member = "";
                    if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Member)
                    {
                        member = viewModel.SearchMember;
                    }
                    // A date of 0 and an empty member are passed when those filters are not
                    // active.
                    long date = 0;
                    if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Date)
                    {
                        date = viewModel.SearchDate;
                    }

                    // Group rooms search by the group ID and one-to-one rooms by the chat room ID.
                    // If neither is set, ListSearchHistory keeps its previous contents.
                    if (room.GroupInfo != null)
                    {
                        viewModel.ListSearchHistory = DBManager.GetInstance().SearchMessage((room.IsGroup == 1) ? true : false, room.GroupInfo.ID, member, sText, date);
                    }
                    else if (room.ChatRoom.Contact != null)
                    {
                        viewModel.ListSearchHistory = DBManager.GetInstance().SearchMessage((room.IsGroup == 1) ? true : false, room.ChatRoom.ID, member, sText, date);
                    }

                    viewModel.SearchTextForHighlight = sText;
                    // Resets the position before results are shown, so navigation starts fresh for
                    // each query.
                    viewModel.SearchCurrentIndex = 0;

                    if (viewModel.ListSearchHistory.Count > 0)
                    {
                        viewModel.SearchStep = MainChatViewModel.EnumSearchStep.SearchText;
                        viewModel.ShowHistory = true;
                        viewModel.SearchTotalCount = viewModel.ListSearchHistory.Count;
                        // The counter starts at the total. For example, 5 hits shows "5/5".
                        viewModel.HistoryResult = string.Format("{0}/{1}", viewModel.SearchTotalCount, viewModel.SearchTotalCount);
                    }
                    else
                    {
                        viewModel.ShowHistory = false;
                        viewModel.SearchTotalCount = 0;
                        viewModel.HistoryResult = "";
                        viewModel.NextChat_Enable = false;
                        viewModel.PreviousChat_Enable = false;
                        viewModel.AlertMsg = Application.Current.Resources["NoResult"].ToString();
                        ((Storyboard)FindResource("AlertAnimation")).Begin();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the current results. Without a filter, it returns to the mode-selection step so a
        /// filter can be chosen again.
        /// </summary>
        private void ShowCancelSearchHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.ClearSearchResult();
            if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.None)
            {
                viewModel.SearchStep = MainChatViewModel.EnumSearchStep.Mode;
            }
        }

        /// <summary>
        /// Maps the clicked row to a 1-based position from the end. With 5 results, row 0 becomes
        /// position 5 and row 4 becomes position 1.
        /// </summary>
        private void ChatHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var data = (sender as Grid).DataContext as BaseMessage;
                int index = viewModel.ListSearchHistory.IndexOf(data);
                viewModel.CurrentHistoryItem = data;
                viewModel.SearchCurrentIndex = viewModel.ListSearchHistory.Count - index;
                // Album entries are located in the chat by the GlobalID of their first media item.
                if (data.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM)
                {
                    ScrollToHistoryMsg(data.AlbumMedias[0].GlobalID);
                }
                else
                {
                    ScrollToHistoryMsg(data.GlobalID);
                }

                // Returns focus to the search box with the caret at the end so the user can keep
                // typing.
                txtSearchHistory.Focus();
                txtSearchHistory.SelectionStart = txtSearchHistory.Text.Length;
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Sets Next off at the last position (equal to Count) and Previous off at position 1. It
        /// then scrolls, closes the result list and updates the "position/total" text.
        /// </summary>
        private void ScrollToHistoryMsg(long globalId)
        {
            if (viewModel.SearchCurrentIndex == viewModel.ListSearchHistory.Count)
            {
                viewModel.NextChat_Enable = false;
            }
            else
            {
                viewModel.NextChat_Enable = true;
            }

            if (viewModel.SearchCurrentIndex == 1)
            {
                viewModel.PreviousChat_Enable = false;
            }
            else
            {
                viewModel.PreviousChat_Enable = true;
            }

            bool isGroup = (viewModel.GetLastroom().IsGroup == 1) ? true : false;
            viewModel.ScrollToMessage(globalId, isGroup, false);
            viewModel.ShowHistory = false;
            viewModel.HistoryResult = string.Format("{0}/{1}", viewModel.SearchCurrentIndex, viewModel.SearchTotalCount);
        }

        /// <summary>
        /// Moves one position down, stopping at 1. With 5 results, going from position 3 to 2 reads
        /// list slot 5 - 2 = 3.
        /// </summary>
        private void PreviousSearchHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                viewModel.ShowHistory = false;
                if (viewModel.SearchCurrentIndex > 1)
                {
                    viewModel.SearchCurrentIndex--;
                    SetPreviousNextEnabled();
                    bool isGroup = (viewModel.GetLastroom().IsGroup == 1) ? true : false;
                    // Converts the 1-based position from the end into a list index.
                    var item = viewModel.ListSearchHistory[viewModel.ListSearchHistory.Count - viewModel.SearchCurrentIndex];
                    if (item.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM)
                    {
                        viewModel.ScrollToMessage(item.AlbumMedias[0].GlobalID, isGroup, false);
                    }
                    else
                    {
                        viewModel.ScrollToMessage(item.GlobalID, isGroup, false);
                    }
                    viewModel.HistoryResult = string.Format("{0}/{1}", viewModel.SearchCurrentIndex, viewModel.SearchTotalCount);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Moves one position up, stopping at Count. With 5 results, going to position 5 reads list
        /// slot 0.
        /// </summary>
        private void NextSearchHistory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                viewModel.ShowHistory = false;
                if (viewModel.SearchCurrentIndex < viewModel.ListSearchHistory.Count)
                {
                    viewModel.SearchCurrentIndex++;
                    SetPreviousNextEnabled();
                    bool isGroup = (viewModel.GetLastroom().IsGroup == 1) ? true : false;
                    // Uses the same end-relative index conversion as the Previous handler.
                    var item = viewModel.ListSearchHistory[viewModel.ListSearchHistory.Count - viewModel.SearchCurrentIndex];
                    if (item.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM)
                    {
                        viewModel.ScrollToMessage(item.AlbumMedias[0].GlobalID, isGroup, false);
                    }
                    else
                    {
                        viewModel.ScrollToMessage(item.GlobalID, isGroup, false);
                    }
                    viewModel.HistoryResult = string.Format("{0}/{1}", viewModel.SearchCurrentIndex, viewModel.SearchTotalCount);
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Recomputes both arrow states from the current position. With a single result, position 1
        /// equals Count, so both arrows are disabled.
        /// </summary>
        private void SetPreviousNextEnabled()
        {
            viewModel.NextChat_Enable = true;
            viewModel.PreviousChat_Enable = true;

            if (viewModel.SearchCurrentIndex == 1)
            {
                viewModel.PreviousChat_Enable = false;
            }
            else
            {
                viewModel.PreviousChat_Enable = true;
            }

            if (viewModel.SearchCurrentIndex == viewModel.ListSearchHistory.Count)
            {
                viewModel.NextChat_Enable = false;
            }
            else
            {
                viewModel.NextChat_Enable = true;
            }
        }

        #endregion

        #region Search Member
        /// <summary>
        /// In member mode, reopens the member text entry unless the member list is already showing
        /// or the room is secret. In date mode, it opens the calendar popup. In every mode, the
        /// result list is hidden.
        /// </summary>
        private void txtSearchMember_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch (viewModel.SearchMode)
            {
                case MainChatViewModel.EnumSearchMode.Member:
                    if (viewModel.ShowMember || viewModel.IsSecretBase)
                    {
                        return;
                    }
                    txtSearchHistory.Visibility = Visibility.Collapsed;
                    viewModel.SearchTextEnabled = false;
                    txtSearchMember.Focus();
                    txtSearchMember.IsEnabled = true;
                    txtSearchMember.SelectionStart = 0;
                    break;

                case MainChatViewModel.EnumSearchMode.Date:
                    txtSearchMember.SelectionStart = 0;
                    PopupCalendar.IsOpen = true;
                    PopupCalendar.Focus();
                    break;
            }
            viewModel.ShowHistory = false;
        }

        /// <summary>
        /// Switches search to member mode. It first clears earlier results, then asks the member
        /// list to load for this room, and finally moves focus to the member box.
        /// </summary>
        private void SearchMember_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (viewModel.ShowMember && viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Member)
                {
                    return;
                }
                // Secret rooms cannot be searched by member, which matches EnabledSearchMember in
                // SearchHistory_Click.
                if (viewModel.IsSecretBase)
                {
                    return;
                }

                // search mode가 변경된 경우 수정
                if (viewModel.ShowHistory || viewModel.SearchText != "")
                {
                    viewModel.ShowHistory = false;
                    viewModel.HistoryResult = "";
                    viewModel.ListSearchHistory.Clear();
                }

                var lastroom = viewModel.GetLastroom();
                object param = null;
                // Group rooms pass their GroupInfo and one-to-one rooms pass their ChatRoom as the
                // load parameter.
                if (lastroom.IsGroup == 1)
                {
                    txtSearchMember.IsReadOnly = false;
                    param = lastroom.GroupInfo;
                }
                else
                {
                    txtSearchMember.IsReadOnly = true;
                    param = lastroom.ChatRoom;
                }

                viewModel.SearchMode = MainChatViewModel.EnumSearchMode.Member;
                viewModel.ShowMember = true;

                // Broadcasts a LoadData request to every recipient registered with the default
                // messenger, tagged with the current room ID.
                WeakReferenceMessenger.Default.Send(new Util.NewMvvmAction.SearchMemberAction()
                {
                    Type = Util.NewMvvmAction.SearchMemberActionType.LoadData,
                    Param = param,
                    ChatroomId = viewModel.GetCurrentRoomId(false)
                });

                txtSearchHistory.Visibility = Visibility.Collapsed;
                viewModel.SearchTextEnabled = false;
                txtSearchMember.Focus();
                txtSearchMember.IsEnabled = true;
                txtSearchMember.SelectionStart = 0;
                txtSearchMember.IsReadOnly = false;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Handled keeps the click from reaching parent handlers. The calendar is prepared before
        /// the popup opens.
        /// </summary>
        private void SearchDate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;
                SetSearchCalendar();
                PopupCalendar.IsOpen = true;
                CalSearchDate.Focus();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Applies the picked date as the search filter and moves straight to the text step.
        /// </summary>
        private void SearchDate_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the calendar selection fires this event too, and it is ignored.
            if (!CalSearchDate.SelectedDate.HasValue)
            {
                return;
            }
            // Switching from member mode to date mode drops the member filter so the two never
            // combine.
            if (viewModel.SearchMode != MainChatViewModel.EnumSearchMode.Date)
            {
                viewModel.SearchMember = "";
                viewModel.SearchMemberDisplay = "";
            }
            if (viewModel.ShowHistory)
            {
                viewModel.ShowHistory = false;
                viewModel.HistoryResult = "";
                viewModel.ListSearchHistory.Clear();
            }

            viewModel.SearchMode = MainChatViewModel.EnumSearchMode.Date;
            txtSearchMember.IsEnabled = true;
            txtSearchMember.SelectionStart = 0;
            // The selected date is local midnight. Converting it to UTC and subtracting the Unix
            // epoch gives milliseconds, so in UTC+9 the value falls 9 hours before UTC midnight of
            // that day.
            viewModel.SearchDate = (long)CalSearchDate.SelectedDate.Value.ToUniversalTime()
                .Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            // The chosen date is shown in the member field as yyyy.MM.dd.
            viewModel.SearchMemberDisplay = CalSearchDate.SelectedDate.Value.ToString("yyyy.MM.dd");
            viewModel.SearchMode = MainChatViewModel.EnumSearchMode.Date;
            PopupCalendar.IsOpen = false;
            viewModel.SearchTextEnabled = true;
            txtSearchHistory.Visibility = Visibility.Visible;
            txtSearchHistory.Focus();
            txtSearchMember.IsReadOnly = true;
            viewModel.SearchStep = MainChatViewModel.EnumSearchStep.SearchText;
        }
        #endregion
    }
}
