/*
 * Handles the schedule and reminder panels of the window: two calendars pick a day, and the code
 * fetches that day's entries from AccountManager using the stored account and token, then updates
 * the view model and the Today buttons. Server callbacks do their UI work inside
 * DispatcherUtil.BeginInvoke. Each fetch sets a wait cursor first and clears it in every outcome,
 * and Window_MouseDown marks mouse presses handled while that cursor shows. MakeScheduleByApi
 * turns a schedule response into rows grouped by chat room, with header, tail and colour flags for
 * the list. The calendarRefresh, displayScheduleChange and displayReminderChange fields decide
 * which DisplayDateChanged events reload data and which are skipped.
 */
using log4net.Util;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net.Repository.Hierarchy;
using GiphyDotNet.Model.Parameters;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for MeWindow.xaml
    /// </summary>
    public partial class MeWindow : Window
    {
        private void ContactInfo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The clicked Border's DataContext is the bound Reminder, and its OriMsg JSON
                // carries the account of the person who sent it. Any exception here, such as a
                // null reminder, is swallowed, so the click then does nothing.
                Reminder reminder = ((Border)sender).DataContext as Reminder;
                var jsonObject = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
                var sender_id = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Mqtt.MessageKeyConstant.ACCOUNT);
                // An empty account means there is nobody to show, so no contact card is requested.
                if (sender_id == string.Empty)
                {
                    return;
                }
                var contact = LorraRex.Data.DataManager.GetInstance().GetContact(sender_id, false);
                if (contact == null)
                {
                    return;
                }

                // Broadcasts a ShowContactCard action to whatever is registered for
                // MainMenuAction. PointToScreen turns the window-relative mouse position into
                // screen coordinates for placing the card, and "ReminderList" tags where the
                // request came from.
                WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction()
                {
                    Type = MainMenuActionType.ShowContactCard,
                    Param = contact,
                    Param2 = this.PointToScreen(Mouse.GetPosition(this)),
                    Param3 = "ReminderList"
                });
            }
            catch (Exception){ }
        }

        private void ReminderDeleteAllDueDate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Asks the server to delete every due-date reminder. Only status 1 triggers a rebuild
            // of the list: MineReminder is emptied and LoadReminder refills it. Any other status,
            // and the error callback, change nothing on screen.
            AccountManager.GetInstance().DeleteAllDueDateReminder((data) =>
            {
                JsonObject jsonObject = data as JsonObject;
                int status = int.Parse(jsonObject[LorraRex.Util.Constants.STATUS].ToString());
                if (status == 1)
                {
                    // The list is bound to the UI, so clearing and reloading are queued through
                    // DispatcherUtil rather than run inside the server callback.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        this.viewModel.MineReminder.Clear();
                        this.LoadReminder();
                    }), 0);
                }
            }
            , (error) =>
            {

            }
            , DataManager.GetInstance().GetAccount()
            , DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// Three cases. If calendarRefresh is set, this one event is consumed, the flag is cleared
        /// and nothing reloads. Otherwise displayScheduleChange alternates: when it is false, the
        /// schedule dates reload and the flag becomes true; the next event only resets it to false.
        /// For example, with both flags false, a month change reloads, and a second change right
        /// after it is skipped.
        /// </summary>
        private void Schedule_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            if (calendarRefresh)
            {
                calendarRefresh = false;
            }
            else
            {
                if (!displayScheduleChange)
                {
                    // The wait cursor stays until something sets Mouse.OverrideCursor back to
                    // null; until then Window_MouseDown marks mouse presses handled.
                    Mouse.OverrideCursor = Cursors.Wait;
                    RefreshDateOfSchedule();

                    // Today is enabled whenever the shown month is not the current month. For the
                    // current month, it is enabled only if the selected day is not today. When no
                    // day is selected, SelectedDate.Value throws InvalidOperationException, and
                    // the catch enables the button.
                    if (CalSchedule.DisplayDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_MONTH) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_MONTH))
                    {
                        BtnScheduleToday.IsEnabled = true;
                    }
                    else
                    {
                        try
                        {
                            if (CalSchedule.SelectedDate.Value.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
                            {
                                BtnScheduleToday.IsEnabled = true;
                            }
                            else
                            {
                                BtnScheduleToday.IsEnabled = false;
                            }
                        }
                        catch (Exception)
                        {
                            BtnScheduleToday.IsEnabled = true;
                        }
                    }
                    // Set after a reload, so the next DisplayDateChanged event takes the skip
                    // branch.
                    displayScheduleChange = true;
                }
                else
                {
                    displayScheduleChange = false;
                }
            }
        }

        /// <summary>
        /// Same flag logic as Schedule_DisplayDateChanged, applied to the reminder calendar and its
        /// own displayReminderChange flag. It shares the single calendarRefresh flag with the
        /// schedule calendar.
        /// </summary>
        private void Reminder_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            if (calendarRefresh)
            {
                calendarRefresh = false;
            }
            else
            {
                if (!displayReminderChange)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    RefreshDateOfReminder();
                    if (CalReminder.DisplayDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_MONTH) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_MONTH))
                    {
                        BtnReminderToday.IsEnabled = true;
                    }
                    else
                    {
                        try
                        {
                            if (CalReminder.SelectedDate.Value.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
                            {
                                BtnReminderToday.IsEnabled = true;
                            }
                            else
                            {
                                BtnReminderToday.IsEnabled = false;
                            }
                        }
                        catch (Exception)
                        {
                            BtnReminderToday.IsEnabled = true;
                        }
                    }
                    displayReminderChange = true;
                }
                else
                {
                    displayReminderChange = false;
                }
            }
        }

        /// <summary>
        /// Sends ReminderId as a string. GlobalId is sent only for due-date items, and -1 for the
        /// rest. On status 1 the display area is reset before the item leaves MineSchedule. The
        /// room's stored copy is deleted only when NeedRefreshRoomSchedule returns false for its
        /// topic. A non-1 status shows the error dialog with the status appended and logs it. A
        /// transport error logs error.Message instead.
        /// </summary>
        private void DeleteSingleSchedule(Reminder item)
        {
            AccountManager.GetInstance().DeleteSingleSchedule((data) =>
            {
                JsonObject jsonObject = data as JsonObject;
                var status = int.Parse(jsonObject[LorraRex.Util.Constants.STATUS].ToString());
                if (status == 1)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        this.viewModel.ResetDisplayArea(item);

                        this.viewModel.MineSchedule.Remove(item);
                        if (!DataManager.GetInstance().NeedRefreshRoomSchedule(item.Topic))
                        {
                            DataManager.GetInstance().DeleteRoomSchedule(item.Topic, item.ReminderId);
                        }
                    }), 0);
                }
                else
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        this.ShowServiceErrorDialog(LorraRex.Util.ResourceKeys.FAIL_2_ERROR + status.ToString());
                        LogUtil.GetInstance().Error(typeof(MeWindow), string.Format("Delete Schedule failed, error={0}, reminder_id={1}, global_id={2}", status.ToString(), item.ReminderId, item.GlobalId));
                    }), 0);
                }
            }
            , (error) =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    this.ShowServiceErrorDialog(LorraRex.Util.ResourceKeys.FAIL_2_ERROR);
                    LogUtil.GetInstance().Error(typeof(MeWindow), string.Format("Delete Schedule failed, error={0}, reminder_id={1}, global_id={2}", error.Message, item.ReminderId, item.GlobalId));
                }), 0);
            }
            , DataManager.GetInstance().GetAccount()
            , DataManager.GetInstance().GetSetting(SettingKeys.Token), item.ReminderId.ToString(), item.DueDate ? item.GlobalId : -1);
        }

        private void Schedule_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            this.RefreshSelectedDateSchedule();
        }
        /// <summary>
        /// Reloads the schedule list for the calendar's selected day. Any synchronous failure,
        /// including a null SelectedDate, goes to the catch, which clears the wait cursor and shows
        /// the error dialog.
        /// </summary>
        private void RefreshSelectedDateSchedule()
        {
            try
            {
                var selectedDate = CalSchedule.SelectedDate.Value;
                // Converts the selected local midnight into epoch milliseconds. ToUniversalTime
                // treats the calendar's unspecified-kind date as local time, so in a UTC+9 zone it
                // becomes 15:00 UTC of the previous day. Floor then drops any fractional
                // millisecond before the cast to long.
                var timestamp = Math.Floor(selectedDate
                                .ToUniversalTime()
                                .Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                                .TotalMilliseconds); //miliseconds

                Mouse.OverrideCursor = Cursors.Wait;
                AccountManager.GetInstance().GetOneDayScheduleMsg((data) =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    int status = int.Parse(jsonObject[LorraRex.Util.Constants.STATUS].ToString());
                    if (status == 1)
                    {
                        // The rows are built in the callback, before being posted to the
                        // dispatcher. selectedDate is the value captured when the request was
                        // sent, not the calendar's current one.
                        var scheduleList = MakeScheduleByApi((JsonArray)jsonObject[LorraRex.Util.ResKey.LIST], selectedDate);

                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            // Clear empties the collection instance that is still bound; the
                            // property is then pointed at the new instance.
                            this.viewModel.MineSchedule.Clear();
                            this.viewModel.ScheduleTitleDate = selectedDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_NO_YEAR_WEEK);
                            this.viewModel.MineSchedule = scheduleList;
                            this.viewModel.IsScheduleEmpty = (scheduleList.Count == 0);

                            // Comparing formatted strings rather than dates means Today is
                            // disabled exactly when the selected day formats the same as now.
                            if (this.viewModel.ScheduleTitleDate == DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_NO_YEAR_WEEK))
                            {
                                BtnScheduleToday.IsEnabled = false;
                            }
                            else
                            {
                                BtnScheduleToday.IsEnabled = true;
                            }

                            // The cursor is cleared only if it is still the wait cursor, so a
                            // different override set meanwhile is left alone.
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                        }), 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            this.ShowServiceErrorDialog();
                        }), 0);
                    }
                }, (error) =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        this.ShowServiceErrorDialog();
                    }), 0);
                }, LorraRex.Data.DataManager.GetInstance().GetAccount(), LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.Token), (long)timestamp);
            }
            catch (Exception)
            {
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
                this.ShowServiceErrorDialog();
            }
        }

        /// <summary>
        /// Turns a schedule response into display rows. Each JSON item goes through
        /// Reminder.MakeSchedule, and items it rejects (returns false) are dropped. Rows are then
        /// grouped into runs by ChatroomId: the first row of a run is a header with a thumbnail,
        /// and the last row is a tail. When a run starts with due-date rows followed by a non-due
        /// row, those leading rows get the tile colours. Finally, whole runs are ordered by
        /// descending EndTime of each run's last row.
        /// </summary>
        public ObservableCollection<Reminder> MakeScheduleByApi(JsonArray reminders, DateTime date)
        {
            List<Reminder> sourceList = new();
            Reminder re;
            foreach (JsonNode item in reminders)
            {
                re = new Reminder();
                if (re.MakeSchedule(item as JsonObject, date, true, false))
                {
                    sourceList.Add(re);
                }
            }

            // OrderBy is stable, so rows of one room stay contiguous and keep their response
            // order. That order decides which row is last and so supplies the run's sort key.
            sourceList = sourceList.OrderBy(x => x.ChatroomId).ToList();

            // needOne is true while the current run has only seen due-date rows since it began,
            // and remindOnlyList holds those rows. dic maps a room to its finished run, and
            // dicOrder maps it to that run's sort key.
            bool needOne = false;
            List<Reminder> duelist = new List<Reminder>();
            List<Reminder> remindOnlyList = new List<Reminder>();
            Dictionary<long, object> dic = new Dictionary<long, object>();
            Dictionary<long, long> dicOrder = new Dictionary<long, long>();

            int chatCount = 0;

            // An empty response skips grouping and returns an empty collection.
            if (sourceList.Count > 0)
            {
                long groupID = -1;
                for (int i = 0; i < sourceList.Count; ++i)
                {
                    if (sourceList[i].ChatroomId != groupID)
                    {
                        if (dic.ContainsKey(sourceList[i].ChatroomId))
                        {
                            List<Reminder> localList = dic[sourceList[i].ChatroomId] as List<Reminder>;
                            localList[localList.Count - 1].Tail = false;
                            if (localList[localList.Count - 1].DueDate == true && sourceList[i].DueDate == false)
                            {
                                foreach (var j in localList)
                                {
                                    j.BKColor = (Brush)Application.Current.Resources["Reminder_TileBackground"];
                                    j.ReminderBorder = (Brush)Application.Current.Resources["Reminder_ImageBorder"];
                                    j.Reminder_Background = (Brush)Application.Current.Resources["Reminder_TileBackground"];
                                    j.ChatroomFontBrush = (Brush)Application.Current.Resources["GrayDeep_Orange"];
                                }
                            }
                            sourceList[i - 1].Tail = true;
                            sourceList[i].Header = sourceList[i].Tail = false;
                            localList.Add(sourceList[i]);
                            dicOrder[sourceList[i].ChatroomId] = sourceList[i].EndTime;
                        }
                        else
                        {
                            // On the first row, duelist is still empty, so nothing is stored for
                            // the initial groupID of -1. Later, the run just finished is copied
                            // into dic with its last row's EndTime, and the same list is reused
                            // for the new run.
                            if (duelist.Count > 0)
                            {
                                dic.Add(groupID, duelist.ToList());
                                dicOrder.Add(groupID, duelist[duelist.Count - 1].EndTime);
                                chatCount++;
                            }
                            duelist.Clear();
                            duelist.Add(sourceList[i]);
                            needOne = false;
                            groupID = sourceList[i].ChatroomId;
                            // Marks the first row of a new room run as its header and sets its
                            // thumbnail.
                            sourceList[i].Header = true;

                            sourceList[i].SetThumb();

                            // A room change means the previous row closed its run, so it becomes a
                            // tail.
                            if (i > 0)
                            {
                                sourceList[i - 1].Tail = true;
                            }

                            // A run that opens with a due-date row starts tracking leading
                            // due-date rows.
                            remindOnlyList.Clear();
                            if (sourceList[i].DueDate == true)
                            {
                                needOne = true;
                                remindOnlyList.Add(sourceList[i]);
                            }
                        }
                    }
                    else
                    {
                        duelist.Add(sourceList[i]);
                        // Within a run, the first non-due row after the leading due-date rows
                        // recolours all of them and ends tracking, so later due-date rows keep
                        // their colours. For example, rows A1 (due) and A2 (not due) in room A
                        // leave A1 with the tile background and A2 unchanged.
                        if (needOne == true)
                        {
                            if (sourceList[i].DueDate == false)
                            {
                                foreach (var j in remindOnlyList)
                                {
                                    j.BKColor = (Brush)Application.Current.Resources["Reminder_TileBackground"];
                                    j.ReminderBorder = (Brush)Application.Current.Resources["Reminder_ImageBorder"];
                                    j.Reminder_Background = (Brush)Application.Current.Resources["Reminder_TileBackground"];
                                    j.ChatroomFontBrush = (Brush)Application.Current.Resources["GrayDeep_Orange"];
                                }
                                remindOnlyList.Clear();
                                needOne = false;
                            }
                            else
                            {
                                remindOnlyList.Add(sourceList[i]);
                            }
                        }
                    }
                }

                // The loop only closes a run when the next room starts, so the final row is marked
                // as a tail here.
                sourceList[sourceList.Count - 1].Tail = true;

                // Stores the last run, which the loop never reached a room change for.
                if (duelist.Count > 0)
                {
                    dic.Add(groupID, duelist.ToList());
                    dicOrder.Add(groupID, duelist[duelist.Count - 1].EndTime);
                }
                sourceList.Clear();
                // Rebuilds the list run by run, with the latest-ending run first. If runs A and B
                // end at 10:00 and 12:00, B's rows come before A's. Runs with equal keys keep
                // their ascending ChatroomId order, because the sort is stable.
                foreach (var i in dicOrder.OrderByDescending(i => i.Value))
                {
                    foreach (var j in dic[i.Key] as List<Reminder>)
                    {
                        sourceList.Add(j);
                    }
                }
            }
            ObservableCollection<Reminder> returnlist = new ObservableCollection<Reminder>(sourceList);

            return returnlist;
        }

        /// <summary>
        /// Reloads the reminder list for the selected day. The wait cursor is cleared before the
        /// status is checked, so it is cleared for both success and failure. The view model's
        /// MakeReminderByApi fills the list from the CONTENT array.
        /// </summary>
        private void RefreshSelectedDateReminder()
        {
            try
            {
                var selectedDate = CalReminder.SelectedDate.Value;
                var timestamp = Math.Floor(selectedDate
                                .ToUniversalTime()
                                .Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                                .TotalMilliseconds); //miliseconds
                Mouse.OverrideCursor = Cursors.Wait;
                AccountManager.GetInstance().GetOneDayReminderMsg((data) =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    int status = int.Parse(jsonObject[LorraRex.Util.Constants.STATUS].ToString());
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        if (status == 1)
                        {
                            this.viewModel.MineReminder.Clear();
                            this.viewModel.ReminderTitleDate = selectedDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_NO_YEAR_WEEK);
                            // Here the calendar's SelectedDate is read again on the UI thread, so
                            // a selection made while the request was in flight is what gets
                            // passed.
                            this.viewModel.MakeReminderByApi((JsonArray)jsonObject[LorraRex.Util.MessageKey.CONTENT], CalReminder.SelectedDate.Value);
                            if (this.viewModel.ReminderTitleDate == DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_NO_YEAR_WEEK))
                            {
                                BtnReminderToday.IsEnabled = false;
                            }
                            else
                            {
                                BtnReminderToday.IsEnabled = true;
                            }
                        }
                        else
                        {
                            this.ShowServiceErrorDialog();
                        }
                    }), 0);
                }, (error) =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        this.ShowServiceErrorDialog();
                    }), 0);
                }, LorraRex.Data.DataManager.GetInstance().GetAccount(), LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.Token), (long)timestamp);
            }
            catch (Exception)
            {
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
                this.ShowServiceErrorDialog();
            }
        }

        /// <summary>
        /// While the wait cursor shows, mouse presses reaching the window are marked handled.
        /// Handlers that run later and respect Handled then ignore them.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
            }
        }

        private void Reminder_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            this.RefreshSelectedDateReminder();
        }

        /// <summary>
        /// Setting Handled does not end this method; the refresh below runs in either case.
        /// </summary>
        private void ScheduleRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
            }
            // With the flag set, the next DisplayDateChanged event takes the skip branch. That
            // leaves reloading to the two refresh calls below.
            this.displayScheduleChange = true;
            RefreshDateOfSchedule();
            RefreshSelectedDateSchedule();
        }

        /// <summary>
        /// Moves the calendar only where it differs from now: the shown month first, then the
        /// selected day. Changing the selection raises SelectedDatesChanged, which reloads the list
        /// through RefreshSelectedDateSchedule. Changing the month raises DisplayDateChanged, which
        /// is handled above.
        /// </summary>
        private void ScheduleToday_Click(object sender, RoutedEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
            }
            if (CalSchedule.DisplayDate.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_MONTH) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_MONTH))
            {
                CalSchedule.DisplayDate = DateTime.Now;
            }
            if (CalSchedule.SelectedDate.Value.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY) != DateTime.Now.ToString(LorraRex.Util.TimeUtil.FORMAT_DATE_DAY))
            {
                CalSchedule.SelectedDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Mirror of ScheduleRefresh_Click for the reminder calendar. It sets
        /// displayReminderChange, then reloads the dates and the selected day's reminders.
        /// </summary>
        private void ReminderRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (Mouse.OverrideCursor == Cursors.Wait)
            {
                e.Handled = true;
            }
            this.displayReminderChange = true;
            RefreshDateOfReminder();
            RefreshSelectedDateReminder();
        }
    }
}
