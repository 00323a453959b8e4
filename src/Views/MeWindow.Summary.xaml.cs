/*
 * Drives the summary tab of the window, plus some shared handlers for tabs, keyboard shortcuts,
 * dialogs and reminder text display. The summary tab works in two steps: a month's date list from
 * DBManager is turned into a 31-slot marker array on the view model, then the selected day's
 * entries are rebuilt through viewModel.MakeSummaryByDBData. The flags displaySummaryChange and
 * calendarRefresh tell the DisplayDateChanged handler whether a month change came from code that
 * already loaded data. While Mouse.OverrideCursor is the wait cursor, many handlers treat the
 * window as busy and either swallow input or skip work.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// MeWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MeWindow : Window
    {
        /// <summary>
        /// Moves the reminder calendar to the current month and selects today. Each property is
        /// only assigned when its day string differs from today, so no change event fires if it is
        /// already on today.
        /// </summary>
        private void ReminderToday_Click(object sender, RoutedEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
            }
            if (CalReminder.DisplayDate.ToString("yyyy-MM-dd") != DateTime.Now.ToString("yyyy-MM-dd"))
            {
                CalReminder.DisplayDate = DateTime.Now;
            }
            // SelectedDate.Value needs a selected date, so this line expects the reminder calendar
            // to already have one.
            if (CalReminder.SelectedDate.Value.ToString("yyyy-MM-dd") != DateTime.Now.ToString("yyyy-MM-dd"))
            {
                CalReminder.SelectedDate = DateTime.Now;
            }
        }

        private void ShowServiceErrorDialog(string errorMsg)
        {
            // An empty message stays empty, and any other message is wrapped in double quotes, so
            // "timeout" becomes "\"timeout\"" as the dialog's second line.
            String msg = errorMsg == "" ? "" : ("\"" + errorMsg + "\"");
            Window ErrorWindow = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = msg,
            };
            // The owner comes from DialogUtil rather than this, and CenterOwner positions the
            // modal dialog against that window.
            ErrorWindow.Owner = DialogUtil.FindOwnerWindow(this);
            ErrorWindow.ShowDialog();
        }

        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab_Index holds the last tab that was loaded. Selecting the same tab again, or any
            // change while the wait cursor is shown, does no reload.
            if (Tab_Index == (sender as TabControl).SelectedIndex || Mouse.OverrideCursor == Cursors.Wait)
            {
                return;
            }
            // Each known tab index loads its data before it is recorded in Tab_Index. Any other
            // index leaves Tab_Index unchanged.
            switch ((sender as TabControl).SelectedIndex)
            {
                case 0:
                    LoadReminder();
                    Tab_Index = 0;
                    break;
                case 1:
                    LoadSchedule();
                    Tab_Index = 1;
                    break;
                case 2:
                    LoadSummary();
                    Tab_Index = 2;
                    break;
                default:
                    break;
            }
        }

        // bug fix for WPF Datepicker to lose mouse capture
        protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseUp(e);
            // A Calendar or CalendarItem can keep mouse capture after a click. Releasing it on
            // every mouse-up lets the next click reach other controls instead of the calendar.
            if ((Mouse.Captured is System.Windows.Controls.Calendar) || (Mouse.Captured is CalendarItem))
            {
                Mouse.Capture(null);
            }
        }

        /// <summary>
        /// Blocks mouse input to the reminder area while a load shows the wait cursor.
        /// </summary>
        private void Reminder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Blocks mouse input to the schedule area while a load shows the wait cursor.
        /// </summary>
        private void Schedule_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }
        }

        #region Summary功能
        /// <summary>
        /// Loads the markers for the month currently shown in CalSummary and then shows the day's
        /// entries. If nothing is selected, today is selected, and that selection change refreshes
        /// the list through Summary_SelectedDatesChanged.
        /// </summary>
        private void LoadSummary()
        {
            // Marks the next display-date change as already handled, so Summary_DisplayDateChanged
            // does not load the same month again.
            this.displaySummaryChange = true;
            DateTime target = CalSummary.DisplayDate;
            JsonArray result = DBManager.GetInstance().GetSummaryCalendar(target);
            SetSummaryCalendar(result.ToString());
            if (CalSummary.SelectedDate == null)
            {
                CalSummary.SelectedDate = DateTime.Now;
            }
            else
            {
                RefreshSelectedDateSummary();
            }

        }

        /// <summary>
        /// Rebuilds the entry list for the new selection and scrolls back to its first item.
        /// Scrolling is skipped when the day has no entries.
        /// </summary>
        private void Summary_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshSelectedDateSummary();
            if (viewModel.MineSummary.Count > 0)
            {
                ListSummary.ScrollIntoView(viewModel.MineSummary[0]);
            }
        }

        /// <summary>
        /// Reloads the month markers when the user pages the calendar to another month, and updates
        /// whether the Today button is enabled.
        /// </summary>
        private void Summary_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            // calendarRefresh is set by SetSummaryCalendar. The first display-date change after
            // that is consumed here and clears the flag.
            if (calendarRefresh)
            {
                calendarRefresh = false;
                return;
            }
            // displaySummaryChange alternates. A change while it is false loads data and sets it,
            // and a change while it is true only clears it.
            if (!displaySummaryChange)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                this.displaySummaryChange = true;
                DateTime target = CalSummary.DisplayDate;
                JsonArray result = DBManager.GetInstance().GetSummaryCalendar(target);

                SetSummaryCalendar(result.ToString());

                // The Today button is enabled whenever the shown month date or the selected date
                // differs from today.
                if (CalSummary.DisplayDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
                {
                    BtnSummaryToday.IsEnabled = true;
                }
                else
                {
                    // This try block covers the case where no date is selected, in which case the
                    // button stays enabled.
                    try
                    {
                        if (CalSummary.SelectedDate.Value.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
                        {
                            BtnSummaryToday.IsEnabled = true;
                        }
                        else
                        {
                            BtnSummaryToday.IsEnabled = false;
                        }
                    }
                    catch (Exception)
                    {
                        BtnSummaryToday.IsEnabled = true;
                    }

                }


            }
            else
            {
                // The month was already loaded by the code that set the flag, so this change only
                // resets it.
                displaySummaryChange = false;
            }

        }

        /// <summary>
        /// Blocks mouse input to the summary area while a load shows the wait cursor.
        /// </summary>
        private void Summary_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Clears the summary list, sets the header text for the selected date, and asks the view
        /// model to fill the list from the database for that date. It then updates the Today button
        /// and restores the cursor.
        /// </summary>
        private void RefreshSelectedDateSummary()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                DateTime date_selected_date = CalSummary.SelectedDate.Value;
                Mouse.OverrideCursor = Cursors.Wait;
                // Clearing first means no entries from the previous day stay visible if the
                // rebuild throws.
                viewModel.MineSummary.Clear();
                viewModel.SummaryTitleDate = date_selected_date.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_NO_YEAR_WEEK);
                viewModel.MakeSummaryByDBData(CalSummary.SelectedDate.Value);
                // The comparison uses the header format, so the Today button is disabled exactly
                // when the header text equals today's header text.
                if (viewModel.SummaryTitleDate == DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_NO_YEAR_WEEK))
                {
                    this.BtnSummaryToday.IsEnabled = false;
                }
                else
                {
                    this.BtnSummaryToday.IsEnabled = true;
                }
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception e2)
            {
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
                ShowServiceErrorDialog();
                return;
            }
        }

        /// <summary>
        /// Reloads the shown month's markers and the selected day's entries.
        /// </summary>
        private void SummaryRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
            }
            // Set before the reload so that any display-date change this causes is not treated as
            // a user month change.
            displaySummaryChange = true;
            JsonArray result = DBManager.GetInstance().GetSummaryCalendar(CalSummary.DisplayDate);
            // A null result leaves the calendar and the list unchanged.
            if (result != null)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                SetSummaryCalendar(result.ToString());
                RefreshSelectedDateSummary();
            }

        }
        /// <summary>
        /// Brings the summary calendar to today's month and selects today. The selection change
        /// then rebuilds the list through Summary_SelectedDatesChanged.
        /// </summary>
        private void SummaryToday_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    e.Handled = true;
                }
                // Assignments happen only when the value differs, so clicking while already on
                // today fires no events. Any exception is swallowed.
                if (CalSummary.DisplayDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
                {
                    CalSummary.DisplayDate = DateTime.Now;
                }
                if (CalSummary.SelectedDate == null)
                {
                    CalSummary.SelectedDate = DateTime.Now;
                }
                else if (CalSummary.SelectedDate.Value.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
                {
                    CalSummary.SelectedDate = DateTime.Now;
                }

            }
            catch { }
        }
        /// <summary>
        /// Turns a JSON array of date strings into the 31-entry marker array used by the summary
        /// calendar. A slot holds "●" when that day of the month has data and "" otherwise.
        /// </summary>
        private void SetSummaryCalendar(string data)
        {
            // Index i stands for day i + 1 of the month, so index 0 is day 1 and index 30 is day
            // 31.
            string[] datesOfSummary = new string[31];
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // A parse failure or a non-array value ends up in the catch block, which clears
                // all markers.
                List<JsonNode> listDate = (JsonNode.Parse(data) as JsonArray).ToList();
                if (listDate.Count > 0)
                {
                    // After an ascending string sort, the last item is the latest date, which the
                    // downward loop below needs.
                    listDate.Sort(delegate (JsonNode a, JsonNode b)
                    {
                        return string.Compare(a.ToString(), b.ToString());
                    });
                    // The day number is read from the characters at index 6 onward of each date
                    // string.
                    int day = int.Parse(listDate.Last().ToString().Substring(6));
                    // Walks from slot 30 down to slot 0 and matches the latest remaining date each
                    // time. For example, with days 3 and 15, slot 14 is marked and 15 is popped,
                    // then slot 2 is marked and 3 is popped.
                    for (int i = datesOfSummary.Length - 1; i >= 0; i--)
                    {
                        if (i == day - 1)
                        {
                            datesOfSummary[i] = "●";
                            // Removing the matched date makes the next latest date the one the
                            // loop looks for.
                            listDate.Remove(listDate.Last());
                            if (listDate.Count > 0)
                            {
                                day = int.Parse(listDate.Last().ToString().Substring(6));
                            }
                        }
                        else
                        {
                            datesOfSummary[i] = "";
                        }
                    }
                }
                else
                {
                    for (int i = datesOfSummary.Length - 1; i >= 0; i--)
                    {
                        datesOfSummary[i] = "";
                    }
                }
                // Set before the view model and calendar are updated, so the display-date change
                // that may follow is ignored by Summary_DisplayDateChanged.
                this.calendarRefresh = true;
                viewModel.DatesOfSummary = datesOfSummary;
                CalSummary.Refresh();


                // Only clears the cursor if it is still the wait cursor, so a different override
                // set elsewhere is left alone.
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception e2)
            {
                // On any failure the calendar shows no markers. The view model still gets the
                // blank array, but CalSummary.Refresh is not called here.
                for (int i = datesOfSummary.Length - 1; i >= 0; i--)
                {
                    datesOfSummary[i] = "";
                }
                viewModel.DatesOfSummary = datesOfSummary;
                this.calendarRefresh = true;
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }



        /// <summary>
        /// Opens a modal detail window listing all summary entries for the clicked entry's
        /// chatroom. If the chatroom is not in SourceSummary, or any step throws, the error dialog
        /// is shown instead.
        /// </summary>
        private void SummaryWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The chatroom id comes from the Reminder bound to the clicked TextBlock.
                long chatroomId = ((sender as TextBlock).DataContext as Reminder).ChatroomId;
                if (viewModel.SourceSummary.ContainsKey(chatroomId))
                {
                    // ToList makes a separate list, so the dialog gets a collection built from a
                    // copy and not the view model's own list.
                    List<Reminder> reminders = (viewModel.SourceSummary[chatroomId] as List<Reminder>).ToList();
                    ObservableCollection<Reminder> SummaryData = new ObservableCollection<Reminder>(reminders);
                    MeDetailSummary meWindow = new MeDetailSummary(SummaryData);
                    meWindow.Owner = this;
                    // After a delete in the detail window, the selected day's summary is rebuilt.
                    // If that fails, for example with no selected date, this window is closed.
                    meWindow.DeleteHandler += delegate (object s, EventArgs ee) {
                        try
                        {
                            viewModel.MakeSummaryByDBData(CalSummary.SelectedDate.Value);
                        }
                        catch (Exception)
                        {
                            this.Close();
                        }
                    };
                    meWindow.ShowDialog();
                    // Runs after the modal dialog returns and empties only the copied list.
                    reminders.Clear();
                }
                else
                {
                    ShowServiceErrorDialog();
                }
            }
            catch (Exception e2)
            {
                ShowServiceErrorDialog();
            }

        }
        #endregion
        /// <summary>
        /// Shows a modal success message whose text comes from the TXT_SUCCESS_SAVE_MSG application
        /// resource.
        /// </summary>
        private void ShowSaveSuccessDialog()
        {
            Window SuccessWindow = new SingleCustomDialog()
            {
                Title = "",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["TXT_SUCCESS_SAVE_MSG"].ToString()
            };
            SuccessWindow.Owner = DialogUtil.FindOwnerWindow(this);
            SuccessWindow.ShowDialog();
        }
        /// <summary>
        /// A language change closes the window through the same path as the close button.
        /// </summary>
        private void MeWindow_OnChangeLanguage()
        {
            btnClose_Click(null, null);
        }
        #region 鍵盤事件
        /// <summary>
        /// Escape always closes through the close-button handler. Ctrl+W closes directly, and F1,
        /// F2 and F4 open other features.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                btnClose_Click(null, null);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // While progressDialog is set, Ctrl shortcuts are ignored but the key is not
                // marked handled.
                if (progressDialog != null) return;
                switch (e.Key)
                {
                    case Key.W:
                        Close();
                        break;
                }
            }
            else
            {
                // While progressDialog is set, every plain key press is swallowed so no function
                // keys act during the operation.
                if (progressDialog != null)
                {
                    e.Handled = true;
                    return;
                }
                switch (e.Key)
                {
                    case Key.F1:
                        e.Handled = true;
                        Window dlg = new SettingWindow(12)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };
                        dlg.Owner = DialogUtil.FindOwnerWindow(this);
                        dlg.ShowDialog();
                        break;
                    case Key.F2:
                        e.Handled = true;
                        MqttEvent.GetInstance().DispatchShowMoment(null);
                        break;
                    case Key.F4:
                        e.Handled = true;
                        MqttEvent.GetInstance().DispatchShowSaveBox();
                        break;
                }
            }
        }
        #endregion
        /// <summary>
        /// Only the reminder's id is used here. The first schedule entry with the same ReminderId
        /// is removed through DeleteSingleSchedule, and room and count are not read.
        /// </summary>
        private void RefreshScheduleCount(CompoundChatRoom room, int count, Reminder reminder)
        {
            for (int i = 0; i < viewModel.MineSchedule.Count; i++)
            {
                if (viewModel.MineSchedule[i].ReminderId == reminder.ReminderId)
                {
                    DeleteSingleSchedule(viewModel.MineSchedule[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Opens the schedule editor for the chat that the clicked reminder belongs to. Reminders
        /// whose DataType is not 1 are ignored.
        /// </summary>
        private void Thumb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Reminder reminder = (sender as Border).DataContext as Reminder;
            if (reminder.DataType == 1)
            {
                CompoundChatRoom room = null;
                // Group reminders build the room from group info found by ChatroomId. Other
                // reminders build it from a contact and that contact's chat room.
                if (reminder.IsGroup)
                {
                    GroupInfo group = DataManager.GetInstance().GetGroupInfo(reminder.ChatroomId);
                    room = new CompoundChatRoom(1, (ChatRoom)null, group);
                }
                else
                {
                    // The contact key is the second '/'-separated segment of the reminder's Topic.
                    Contact target = DataManager.GetInstance().GetContact(reminder.Topic.Split('/')[1],false);
                    room = new CompoundChatRoom(0, DataManager.GetInstance().GetOrCreateChatRoom(target.AccountName), (GroupInfo)null);
                }
                EditScheduleWindow meWindow = new EditScheduleWindow(room, false);
                meWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                meWindow.Owner = DialogUtil.FindOwnerWindow(this);
                meWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Closes the window that instance refers to, if there is one.
        /// </summary>
        private void OnLogout()
        {
            if(instance!=null)
            instance.Close();
        }


        /// <summary>
        /// Shows the reminder's full message text in a SafeBoxTextEditor opened as a modal child of
        /// this window.
        /// </summary>
        private void Expand_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Reminder msg = (sender as Image).DataContext as Reminder;
            Window dlg = new SafeBoxTextEditor(true, msg.MsgText)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dlg.Owner = this;
            // When the editor closes, this window is activated and focused again.
            dlg.Closed += delegate (object s, EventArgs ee)
            {
                Activate();
                Focus();
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// When a message box has more than TextLineLimit lines, it keeps only that many lines,
        /// ends the last one with "...", and sets ShowMore on the bound Reminder. Shorter texts
        /// clear ShowMore.
        /// </summary>
        private void MsgText_Loaded(object sender, RoutedEventArgs e)
        {
            if ((sender as TextBox).LineCount > TextLineLimit)
            {
                ((sender as TextBox).DataContext as Reminder).ShowMore = true;
                (sender as TextBox).MaxLines = TextLineLimit;
                string s = "";
                for (int i = 0; i < TextLineLimit; i++)
                {
                    // Only the last kept line gets the ellipsis. Earlier lines are copied
                    // unchanged, with their line breaks.
                    if (i == TextLineLimit - 1)
                    {
                        string ln = (sender as TextBox).GetLineText(i);
                        // Line breaks are removed from the last kept line so the "..." stays on
                        // that line.
                        if (ln.EndsWith(Environment.NewLine) || ln.EndsWith("\r") || ln.EndsWith(LorraRex.Util.Constants.EXTENDED_NEW_LINE) || ln.EndsWith(LorraRex.Util.Constants.EXTENDED_NEW_LINE))
                        {
                            ln = ln.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace(LorraRex.Util.Constants.EXTENDED_NEW_LINE, string.Empty);
                        }
                        // The TextBlock is used only to measure the line against the 357-unit
                        // width limit.
                        TextBlock tb = new TextBlock();
                        tb.Text = ln + "...";
                        // An over-wide line is first cut to 50 characters plus "..." and then
                        // shortened further by ResizeMsgText. Lines that fit only get "..." added.
                        if (tb.ActualWidth > 357)
                        {
                            try
                            {
                                tb.Text = ln.Substring(0, 50) + "...";
                            }
                            catch { }
                            ln = ResizeMsgText(tb);
                        }
                        else
                        {
                            ln = ln + "...";
                        }
                        s += ln;
                    }
                    else
                    {
                        s += (sender as TextBox).GetLineText(i);
                    }
                }
                (sender as TextBox).Text = s;
            }
            else
            {
                ((sender as TextBox).DataContext as Reminder).ShowMore = false;
            }
        }

        /// <summary>
        /// Recursively shortens tb.Text while its ActualWidth is over 357 and returns the first
        /// text that is not over the limit.
        /// </summary>
        private string ResizeMsgText(TextBlock tb)
        {
            string backup = tb.Text;
            if (tb.ActualWidth > 357)
            {
                // Each step drops the last 10 characters, which include the old "...", and adds
                // "..." again. For example, 53 characters become 43 plus "...", which is 46.
                tb.Text = tb.Text.Substring(0, tb.Text.Length - 10) + "...";
                return ResizeMsgText(tb);
            }
            else
            {
                return backup;
            }
        }
    }
}
