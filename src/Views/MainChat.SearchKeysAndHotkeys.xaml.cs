/*
 * Drives the search bar of the main chat control and the hotkeys that open chat tools. Typing goes
 * into a history-search box, and a second box takes either a member filter or a date picked from a
 * calendar popup. The handlers read and rewrite search state kept on the view model: SearchMode,
 * SearchStep, SearchCurrentIndex, CurrentHistoryItem, ShowHistory and ShowMember. Member lists are
 * not driven directly: each filter or selection change goes out as a SearchMemberAction through
 * WeakReferenceMessenger. The fields validInput, calendarRefresh and displayScheduleChange carry
 * state from one event handler to the next.
 */
using System;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Drawing.Imaging;
using System.Timers;
using System.Collections.Generic;
using CefSharp;
using CefSharp.Wpf;
using QRCoder;
using NReco.VideoConverter;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for MainChat.xaml
    /// </summary>
    public partial class MainChat : System.Windows.Controls.UserControl, IDisposable, CommunityToolkit.Mvvm.Messaging.IRecipient<LorraRex.ViewModel.MainChatViewModel.MainChatAction>
    {
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the first test fires on Backspace in an empty
        /// box in any mode, on Escape or Ctrl+2 in member mode, or on Escape in date mode. In each
        /// of these cases focus leaves the history box for the box that belongs to the current
        /// mode.
        /// </summary>
        private void txtSearchHistory_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back && ((TextBox)sender).Text == "" ||
                (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Member && (e.Key == Key.Escape ||
                 e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.D2)) ||
                viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Date && e.Key == Key.Escape)
            {
                // Result navigation and the results list are reset before the mode switch, so that
                // returning to the history box later starts from an unselected state.
                CompoundChatRoom lastRoom = viewModel.GetLastroom();
                viewModel.SearchCurrentIndex = 0;
                viewModel.CurrentHistoryItem = null;
                viewModel.ClearSearchResult();

                switch (viewModel.SearchMode)
                {
                    case MainChatViewModel.EnumSearchMode.Member:
                        // In a group room the member box is reopened only when it already holds
                        // text, and the list is reloaded filtered by that text. With empty text,
                        // e.Handled stays false and the key reaches the TextBox. In a non-group
                        // room the member text is cleared and the member-search click handler is
                        // run again with null arguments.
                        if (lastRoom.IsGroup == 1)
                        {
                            if (txtSearchMember.Text != "")
                            {
                                txtSearchMember.SelectionStart = txtSearchMember.Text.Length;
                                viewModel.SearchTextEnabled = false;
                                txtSearchMember.Focus();
                                viewModel.ShowMember = true;
                                txtSearchHistory.Visibility = Visibility.Collapsed;
                                WeakReferenceMessenger.Default.Send(new SearchMemberAction
                                {
                                    Type = SearchMemberActionType.LoadWithFilter,
                                    Param = lastRoom.GroupInfo,
                                    Text = txtSearchMember.Text,
                                    ChatroomId = viewModel.GetCurrentRoomId(false),
                                });
                                // The key is swallowed only after focus has moved, so the
                                // Backspace or Escape does not also act on the member box.
                                e.Handled = true;
                            }
                        }
                        else
                        {
                            txtSearchMember.Text = "";
                            SearchMember_MouseLeftButtonDown(null, null);
                            e.Handled = true;
                        }
                        break;
                    // The member box is made read-only because in date mode its text comes from
                    // the calendar. SelectedDate is cleared before the popup opens, so any day
                    // picked next counts as a new selection.
                    case MainChatViewModel.EnumSearchMode.Date:
                        txtSearchMember.SelectionStart = txtSearchMember.Text.Length;
                        viewModel.SearchTextEnabled = false;
                        txtSearchHistory.Visibility = Visibility.Collapsed;
                        txtSearchMember.Focus();
                        txtSearchMember.IsReadOnly = true;
                        e.Handled = true;
                        CalSearchDate.SelectedDate = null;
                        PopupCalendar.IsOpen = true;
                        PopupCalendar.Focus();
                        break;
                    // With no sub-mode active, the key leaves search entirely.
                    case MainChatViewModel.EnumSearchMode.None:
                        viewModel.CloseSearchMode();
                        break;
                }
            }
            else if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.D2)
            {
                SearchMember_MouseLeftButtonDown(null, null);
            }
            else if (e.Key == Key.Escape)
            {
                // The first Escape after a plain-text search that shows results goes back to the
                // Mode step and clears the results. A second Escape, with the list now empty,
                // closes search.
                if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.None && viewModel.ListSearchHistory.Count > 0 && viewModel.ShowHistory)
                {
                    viewModel.SearchStep = MainChatViewModel.EnumSearchStep.Mode;
                    viewModel.ClearSearchResult();
                }
                else
                {
                    viewModel.CloseSearchMode();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                // PreviewKeyDown runs before the TextBox deletes anything. A caret at position 1
                // therefore means this Backspace removes the first character, and the step returns
                // to Mode. Every Backspace also clears the selection, so the next Down starts
                // navigation again.
                if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.None && viewModel.SearchStep == MainChatViewModel.EnumSearchStep.SearchText && txtSearchHistory.SelectionStart == 1)
                {
                    viewModel.ClearSearchResult();
                    viewModel.SearchStep = MainChatViewModel.EnumSearchStep.Mode;
                }
                viewModel.CurrentHistoryItem = null;
                viewModel.SearchCurrentIndex = 0;
            }
            else if (e.Key == Key.Down || e.Key == Key.Up || e.Key == Key.Enter)
            {
                // SearchCurrentIndex counts from the end of ListSearchHistory: index n selects
                // element Count - n, and 0 means nothing is selected. Example with Count 5: index
                // 5 selects element 0 and index 1 selects element 4. Up raises the index, which
                // moves toward element 0.
                if (viewModel.ShowHistory)
                {
                    if (viewModel.SearchCurrentIndex > 0)
                    {
                        if (e.Key == Key.Up)
                        {
                            // Up stops at index Count, which is element 0. The label is rebuilt
                            // from the localized "LeftNavigationText" format with the index and
                            // SearchTotalCount.
                            if (viewModel.SearchCurrentIndex < viewModel.ListSearchHistory.Count)
                            {
                                viewModel.SearchCurrentIndex++;
                                viewModel.HistoryResult = string.Format(LanguageUtil.GetString("LeftNavigationText", "Left Navigation Text"), viewModel.SearchCurrentIndex, viewModel.SearchTotalCount);
                                viewModel.CurrentHistoryItem = viewModel.ListSearchHistory[viewModel.ListSearchHistory.Count - viewModel.SearchCurrentIndex];

                                // ScrollIntoView followed by UpdateLayout brings the newly
                                // selected item into view in the history list right away.
                                HistoryList.ScrollIntoView(viewModel.CurrentHistoryItem);
                                HistoryList.UpdateLayout();
                            }
                        }
                        else if (e.Key == Key.Down)
                        {
                            // Down stops at index 1, the last element. Example with Count 5: index
                            // 3 selects element 2, and Down moves to index 2, element 3.
                            if (viewModel.SearchCurrentIndex > 1)
                            {
                                viewModel.SearchCurrentIndex--;
                                viewModel.HistoryResult = string.Format(LanguageUtil.GetString("LeftNavigationText", "Left Navigation Text"), viewModel.SearchCurrentIndex, viewModel.SearchTotalCount);
                                viewModel.CurrentHistoryItem = viewModel.ListSearchHistory[viewModel.ListSearchHistory.Count - viewModel.SearchCurrentIndex];

                                HistoryList.ScrollIntoView(viewModel.CurrentHistoryItem);
                                HistoryList.UpdateLayout();
                            }
                        }
                        else if (e.Key == Key.Enter)
                        {
                            // Enter hides the result list and scrolls the chat to the selected
                            // message by its GlobalID. Enter with nothing selected is left for the
                            // TextBox.
                            if (viewModel.SearchCurrentIndex != 0)
                            {
                                viewModel.ShowHistory = false;
                                ScrollToHistoryMsg(viewModel.CurrentHistoryItem.GlobalID);
                                e.Handled = true;
                            }
                        }
                    }
                    else
                    {
                        // With nothing selected, only Down acts: it sets the index to Count, which
                        // selects element 0, the top of the list.
                        if (e.Key == Key.Down)
                        {
                            viewModel.SearchCurrentIndex = viewModel.ListSearchHistory.Count;
                            viewModel.HistoryResult = string.Format(LanguageUtil.GetString("LeftNavigationText", "Left Navigation Text"), viewModel.SearchCurrentIndex, viewModel.SearchTotalCount);
                            viewModel.CurrentHistoryItem = viewModel.ListSearchHistory[viewModel.ListSearchHistory.Count - viewModel.SearchCurrentIndex];

                            HistoryList.ScrollIntoView(viewModel.CurrentHistoryItem);
                            HistoryList.UpdateLayout();
                        }
                    }
                }
                else
                {
                    // Once the result list is hidden, for example after Enter, arrows step through
                    // matches in the chat itself. Up goes to the previous match, and Down or Enter
                    // go to the next. This only happens while a match is current and one direction
                    // is enabled.
                    if (viewModel.SearchCurrentIndex > 0 && viewModel.CurrentHistoryItem != null && (viewModel.NextChat_Enable || viewModel.PreviousChat_Enable))
                    {
                        if (e.Key == Key.Up)
                        {
                            PreviousSearchHistory_Click(null, null);
                        }
                        else
                        {
                            NextSearchHistory_Click(null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A click on the history box reopens the hidden result list when there is text and there
        /// are results. Selection is cleared and Previous/Next are disabled until a row is chosen
        /// again.
        /// </summary>
        private void txtSearchHistory_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!viewModel.ShowHistory && ((TextBox)sender).Text.Trim() != "" && viewModel.ListSearchHistory.Count > 0)
            {
                viewModel.ShowHistory = true;
                viewModel.NextChat_Enable = false;
                viewModel.PreviousChat_Enable = false;
                viewModel.SearchCurrentIndex = 0;
                viewModel.CurrentHistoryItem = null;
                // SearchTotalCount is passed for both format arguments, so the label reads as
                // positioned at the total.
                viewModel.HistoryResult = string.Format(LanguageUtil.GetString("LeftNavigationText", "Left Navigation Text"), viewModel.SearchTotalCount, viewModel.SearchTotalCount);
            }
        }

        /// <summary>
        /// PreviewTextInput fires only for input that produces text, not for arrows or Backspace.
        /// The flag set here tells the following KeyUp that the text really changed.
        /// </summary>
        private void txtSearchMember_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                this.validInput = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The member list is refiltered only when typed text preceded this KeyUp. The flag is
        /// cleared after every KeyUp, including one that throws, so navigation keys never trigger a
        /// reload.
        /// </summary>
        private void txtSearchMember_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                var validInput = this.validInput;
                if (validInput)
                {
                    CompoundChatRoom lastRoom = viewModel.GetLastroom();
                    string filterText = ((TextBox)sender).Text;
                    // Only group rooms carry GroupInfo. In other rooms typing sends nothing.
                    if (lastRoom.GroupInfo != null)
                    {
                        WeakReferenceMessenger.Default.Send(new SearchMemberAction
                        {
                            Type = SearchMemberActionType.LoadWithFilter,
                            Param = lastRoom.GroupInfo,
                            Text = filterText,
                            ChatroomId = lastRoom.GroupInfo.ID.ToString(),
                        });
                    }
                }
                this.validInput = false;
            }
            catch (Exception)
            {
                this.validInput = false;
            }
        }

        /// <summary>
        /// Up, Down and an Enter with a member selected go to the member list as selection
        /// messages. They are then swallowed, so the caret does not move. Any other Enter falls
        /// through to the mode handling below.
        /// </summary>
        private void txtSearchMember_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                switch (e.Key)
                {
                    case Key.Up:
                        try
                        {
                            WeakReferenceMessenger.Default.Send(new SearchMemberAction
                            {
                                Type = SearchMemberActionType.SelectionUp,
                                ChatroomId = viewModel.GetCurrentRoomId(false),
                            });
                            e.Handled = true;
                            return;
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case Key.Down:
                        try
                        {
                            WeakReferenceMessenger.Default.Send(new SearchMemberAction
                            {
                                Type = SearchMemberActionType.SelectionDown,
                                ChatroomId = viewModel.GetCurrentRoomId(false),
                            });
                            e.Handled = true;
                            return;
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case Key.Enter:
                        try
                        {
                            if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Member)
                            {
                                if (SearchMemberList.HasSelection())
                                {
                                    WeakReferenceMessenger.Default.Send(new SearchMemberAction
                                    {
                                        Type = SearchMemberActionType.SelectionEnter,
                                        ChatroomId = viewModel.GetCurrentRoomId(false),
                                    });
                                    e.Handled = true;
                                    return;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    // Escape closes whichever sub-mode is open and returns to the history box at
                    // the Mode step, with the caret at the start.
                    case Key.Escape:
                        switch (viewModel.SearchMode)
                        {
                            case MainChatViewModel.EnumSearchMode.Member:
                                viewModel.CloseSearchMember();
                                break;
                            case MainChatViewModel.EnumSearchMode.Date:
                                viewModel.CloseSearchDate();
                                txtSearchMember.IsReadOnly = false;
                                PopupCalendar.IsOpen = false;
                                break;
                        }
                        txtSearchHistory.Visibility = Visibility.Visible;
                        txtSearchHistory.Focus();
                        txtSearchHistory.SelectionStart = 0;
                        viewModel.SearchStep = MainChatViewModel.EnumSearchStep.Mode;
                        e.Handled = true;
                        return;
                }

                // The text after the deletion is computed here because PreviewKeyDown runs before
                // the TextBox applies the key. Example: text "anna" with the caret at 4 gives
                // "ann", which is sent as the new filter.
                if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Member)
                {
                    string tempText = ((TextBox)sender).Text;
                    CompoundChatRoom lastRoom = viewModel.GetLastroom();

                    if (lastRoom.IsGroup == 1)
                    {
                        if (e.Key == Key.Back)
                        {
                            int searchSelectionStart = ((TextBox)sender).SelectionStart;
                            // With the caret at 0 there is nothing to delete, so Backspace leaves
                            // member search and returns to the history box.
                            if (searchSelectionStart == 0)
                            {
                                viewModel.CloseSearchMember();
                                txtSearchHistory.Visibility = Visibility.Visible;
                                txtSearchHistory.Focus();
                                txtSearchHistory.SelectionStart = 0;
                                e.Handled = true;
                                return;
                            }
                            tempText = tempText.Substring(0, searchSelectionStart - 1) + tempText.Substring(searchSelectionStart);
                            if (tempText == "" && searchSelectionStart == 0)
                            {
                                viewModel.CloseSearchMember();
                                txtSearchHistory.Visibility = Visibility.Visible;
                                txtSearchHistory.Focus();
                                txtSearchHistory.SelectionStart = 0;
                                e.Handled = true;
                                return;
                            }
                            // When the selection length equals the computed remaining length, an
                            // empty filter is sent. Example: text "a" with the caret at 1 and no
                            // selection gives "", so both lengths are 0 and the full member list
                            // is loaded.
                            if (((TextBox)sender).SelectionLength == tempText.Length)
                            {
                                WeakReferenceMessenger.Default.Send(new SearchMemberAction
                                {
                                    Type = SearchMemberActionType.LoadWithFilter,
                                    Param = lastRoom.GroupInfo,
                                    Text = "",
                                    ChatroomId = lastRoom.GroupInfo.ID.ToString(),
                                });
                            }
                            else if (tempText.Length >= 1)
                            {
                                WeakReferenceMessenger.Default.Send(new SearchMemberAction
                                {
                                    Type = SearchMemberActionType.LoadWithFilter,
                                    Param = lastRoom.GroupInfo,
                                    Text = tempText,
                                    ChatroomId = lastRoom.GroupInfo.ID.ToString(),
                                });
                            }
                        }
                    }
                    else
                    {
                        // In a non-group room any Backspace leaves member search at once.
                        if (e.Key == Key.Back)
                        {
                            viewModel.CloseSearchMember();
                            txtSearchHistory.Visibility = Visibility.Visible;
                            txtSearchHistory.Focus();
                            txtSearchHistory.SelectionStart = 0;
                            e.Handled = true;
                        }
                    }
                }
                else if (viewModel.SearchMode == MainChatViewModel.EnumSearchMode.Date)
                {
                    // In date mode every key that reaches this point is swallowed, which keeps the
                    // date text from being edited by hand. Backspace also closes date search and
                    // the calendar.
                    e.Handled = true;
                    if (e.Key == Key.Back)
                    {
                        viewModel.CloseSearchDate();
                        txtSearchMember.IsReadOnly = false;
                        txtSearchHistory.Visibility = Visibility.Visible;
                        txtSearchHistory.Focus();
                        txtSearchHistory.SelectionStart = 0;
                        PopupCalendar.IsOpen = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void txtSearchMember_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox)
            {
                switch (viewModel.SearchMode)
                {
                    case MainChatViewModel.EnumSearchMode.Member:
                        // A click reopens the member list only when it is hidden, the member box
                        // is active and the box holds text. Group rooms pass their GroupInfo and
                        // other rooms pass their ChatRoom.
                        if (!viewModel.ShowMember && viewModel.SearchTextEnabled)
                        {
                            if (((TextBox)sender).Text != "")
                            {
                                CompoundChatRoom lastRoom = viewModel.GetLastroom();
                                object param = null;
                                if (lastRoom.IsGroup == 1)
                                {
                                    param = lastRoom.GroupInfo;
                                }
                                else
                                {
                                    param = lastRoom.ChatRoom;
                                }
                                viewModel.ShowMember = true;
                                // Open history results are hidden and cleared, so the two lists
                                // never show at the same time.
                                if (viewModel.ShowHistory)
                                {
                                    viewModel.ShowHistory = false;
                                    viewModel.HistoryResult = "";
                                    viewModel.ListSearchHistory.Clear();
                                }
                                WeakReferenceMessenger.Default.Send(new SearchMemberAction
                                {
                                    Type = SearchMemberActionType.LoadData,
                                    Param = param,
                                    ChatroomId = viewModel.GetCurrentRoomId(false),
                                });
                            }
                        }
                        break;
                    case MainChatViewModel.EnumSearchMode.Date:
                        // In date mode a click opens the calendar and moves focus to it. The click
                        // is swallowed, so the read-only text box does not keep the caret.
                        e.Handled = true;
                        txtSearchMember.SelectionStart = 0;
                        PopupCalendar.IsOpen = true;
                        CalSearchDate.Focus();
                        break;
                }
            }
        }

        private void CalSearchDate_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape in the calendar undoes date mode fully. The popup closes, the member box
            // becomes editable again, and focus returns to the history box at the Mode step.
            if (e.Key == Key.Escape)
            {
                PopupCalendar.IsOpen = false;
                viewModel.CloseSearchDate();
                txtSearchMember.IsReadOnly = false;
                txtSearchHistory.Visibility = Visibility.Visible;
                txtSearchHistory.Focus();
                txtSearchHistory.SelectionStart = 0;

                viewModel.SearchStep = MainChatViewModel.EnumSearchStep.Mode;
                e.Handled = true;
            }
        }

        private void PopupCalendar_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The popup forwards Escape to the calendar handler, so Escape works whichever of
                // the two has focus.
                CalSearchDate_PreviewKeyDown(null, e);
            }
        }
        /// <summary>
        /// Fills a 31-slot array, one slot per day of the month, and hands it to the view model as
        /// DatesOfSearch for the calendar to show. The room ID comes from the group when there is
        /// one, otherwise from the one-to-one room, and stays 0 if neither exists.
        /// </summary>
        private void SetSearchCalendar()
        {
            string[] listDate = new string[31];
            try
            {
                long chatroomId = 0;
                bool isGroup = false;
                CompoundChatRoom lastRoom = viewModel.GetLastroom();
                if (lastRoom.GroupInfo != null)
                {
                    isGroup = true;
                    chatroomId = lastRoom.GroupInfo.ID;
                }
                else if (lastRoom.ChatRoom != null)
                {
                    chatroomId = lastRoom.ChatRoom.ID;
                }
                List<string> dateList;
                // A display date in year 2000 or earlier falls back to the current date for the
                // database query.
                if (CalSearchDate.DisplayDate.Year > 2000)
                {
                    dateList = DBManager.GetInstance().GetChatDatesByChatroomId(isGroup, chatroomId, CalSearchDate.DisplayDate);
                }
                else
                {
                    dateList = DBManager.GetInstance().GetChatDatesByChatroomId(isGroup, chatroomId, DateTime.Now);
                }

                if (dateList.Count > 0)
                {
                    dateList.Sort();
                    // The text from position 6 onward of each date is parsed as a day number.
                    // After sorting, the largest comes last. The loop walks slots 30 down to 0,
                    // and when slot i equals day - 1 it drops that date and reads the next
                    // largest. Example: days 15 and 3 are consumed at slots 14 and 2. Every slot
                    // is given the localized "Hover" string.
                    int biggestValue = int.Parse(dateList.Last().ToString().Substring(6));
                    for (int i = listDate.Length - 1; i >= 0; i--)
                    {
                        if (i == (biggestValue - 1))
                        {
                            listDate[i] = LanguageUtil.GetString("Hover");
                            dateList.Remove(dateList.Last());
                            if (dateList.Count > 0)
                            {
                                biggestValue = int.Parse(dateList.Last().ToString().Substring(6));
                            }
                        }
                        else
                        {
                            listDate[i] = LanguageUtil.GetString("Hover");
                        }
                    }
                }
                else
                {
                    for (int i = 30; i >= 0; i--)
                    {
                        listDate[i] = LanguageUtil.GetString("Hover");
                    }
                }
                // The results are applied on the UI thread. calendarRefresh is set so that the
                // next DisplayDateChanged is skipped rather than starting another query.
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.DatesOfSearch = listDate;
                    calendarRefresh = true;
                    CalSearchDate.Refresh();
                });
            }
            catch (Exception)
            {
                // On failure, every slot is filled and the calendar is refreshed directly. The
                // wait cursor is cleared only if it is currently shown.
                for (int i = 30; i >= 0; i--)
                {
                    listDate[i] = LanguageUtil.GetString("Hover");
                }
                viewModel.DatesOfSearch = listDate;
                calendarRefresh = true;
                CalSearchDate.Refresh();

                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        private void CalSearchDate_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            // A change caused by SetSearchCalendar's own refresh is consumed here. Other changes
            // alternate through displayScheduleChange: one change queries the dates, and the next
            // only resets the flag. Example: two month changes in a row give one query.
            if (calendarRefresh)
            {
                calendarRefresh = false;
            }
            else
            {
                if (!displayScheduleChange)
                {
                    displayScheduleChange = true;
                    SetSearchCalendar();
                }
                else
                {
                    displayScheduleChange = false;
                }
            }
        }

        private void SchedulePanel_Click(object sender, RoutedEventArgs e)
        {
            // Opens the schedule editor for the room that is currently shown.
            CompoundChatRoom chatRoom = viewModel.GetLastroom();
            ShowEditScheduleWindow(chatRoom);
        }

        private void DuedatePanel_Click(object sender, RoutedEventArgs e)
        {
            // Deferred to the dispatcher. A one-to-one room with a contact opens room settings
            // with argument 1. A group the user is a member of opens the group editor. When
            // SetByAdmin is set, only admins may open it with true, and everyone else gets the
            // no-permission dialog.
            DispatcherUtil.BeginInvoke(() =>
            {
                CompoundChatRoom chatRoom = viewModel.GetLastroom();
                if (chatRoom != null && chatRoom.ChatRoom != null && chatRoom.ChatRoom.Contact != null)
                {
                    //個人房間
                    if (chatRoom.ChatRoom.Contact != null)
                    {
                        ShowChatRoomSettingWindow(chatRoom.ChatRoom, 1);
                    }
                }
                else if (chatRoom != null && chatRoom.GroupInfo != null && chatRoom.GroupInfo.Relation == (sbyte)ConstantUtil.GroupRelation.Member)
                {
                    //群組房間
                    GroupInfo selectedGoup = chatRoom.GroupInfo;
                    if (viewModel.SetByAdmin)
                    {
                        //主旨設定者為管理者
                        if (DataManager.GetInstance().CheckIsSelfAdmin(selectedGoup))
                        {
                            //是管理者
                            ShowEditGroupWindow(selectedGoup, true, 1);
                        }
                        else
                        {
                            ShowNoPermissionDialog();
                        }
                    }
                    else
                    {
                        ShowEditGroupWindow(selectedGoup, false, 1);
                    }
                }
            });
        }

        private void DisbandPanel_Click(object sender, RoutedEventArgs e)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                CompoundChatRoom chatRoom = viewModel.GetLastroom();
                // Only group members who pass the admin check reach the group editor. Other
                // members get the no-permission dialog, and rooms that are not groups do nothing.
                if (chatRoom != null && chatRoom.GroupInfo != null && chatRoom.GroupInfo.Relation == (sbyte)ConstantUtil.GroupRelation.Member)
                {
                    GroupInfo selectedGoup = chatRoom.GroupInfo;
                    if (DataManager.GetInstance().CheckIsSelfAdmin(selectedGoup))
                    {
                        ShowEditGroupWindow(selectedGoup, true, 1);
                    }
                    else
                    {
                        ShowNoPermissionDialog();
                    }
                }
            });
        }

        public void HotkeyOpenSticker()
        {
            // Each hotkey does nothing when no room is open, so the tool it opens always has a
            // target room.
            if (viewModel.GetLastroom() != null)
            {
                viewModel.SendSticker(null);
            }
        }

        public void HotkeySendFile()
        {
            if (viewModel.GetLastroom() != null)
            {
                viewModel.SendFile(null);
            }
        }

        public void HotkeyScreenShot()
        {
            if (viewModel.GetLastroom() != null)
            {
                this.ScreenShot_Click(null, null);
            }
        }

        public void HotKeySearchHistory()
        {
            if (viewModel.GetLastroom() != null)
            {
                this.SearchHistory_Click(null, null);
            }
        }

        public void HotKeyOpenKanban()
        {
            CompoundChatRoom current = viewModel.GetLastroom();
            // Kanban also needs CanKanban to be true. The window opens on the dispatcher with the
            // room ID from GetCurrentRoomId(true), the room's display text and -1.
            if (current != null && viewModel.CanKanban == true)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowKanbanBoardWindow(viewModel.GetCurrentRoomId(true), viewModel.RoomDisplayText, -1);
                });
            }
        }

        public void HotKeyOpenSetting()
        {
            // Unlike the other hotkeys this one skips the room check and runs the title-click
            // handler directly.
            this.ChatroomTitle_MouseDown(null, null);
        }
    }
}
