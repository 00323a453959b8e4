/*
 * Connects the keyboard, mouse, tab and calendar events of the window's reminder, schedule and
 * summary tabs to view refreshes and a set of timers. Date changes on a calendar stop some of the
 * timers and restart one, so a refresh is deferred until a run of changes settles. The refresh and
 * today buttons act at once instead. CalReminder, CalSchedule and CalSummary each follow the same
 * pattern of selected-date, display-date, mouse-press, refresh and today handlers. All handlers
 * share the timers and the three SetView methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.API;
using LorraRex.Common;
using LorraRex.Data.Model;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModels;
using TalleraSDK.Api.Contact.Impl;
using TalleraSDK.Enums;
using TalleraSDK.Model;
using LetsDotNetNotification;
using log4net;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Application = System.Windows.Application;
using ss = System.Diagnostics.Stopwatch;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LetsControls;
using LetsDotNetNotification.Util;


namespace LorraRex.Views
{
    /// <summary>
    /// MeWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MeWindow : Window
    {
        /// <summary>
        /// InitializeComponent builds the XAML-declared controls, such as the calendars and
        /// MainTab, that every handler below reads, so it must run before any of them.
        /// </summary>
        public MeWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// Any mouse press in the window first rebuilds all three views. The side buttons then step
        /// the reminder calendar by one month, whichever tab is selected.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            MeSummarySetView();
            MeScheduleSetView();
            MeReminderSetView();

            // XButton1 moves back one month and XButton2 moves forward one month. When DisplayDate
            // equals SelectedDate the display is shifted too. A null SelectedDate stays null
            // through the ?. operator.
            if (e.ChangedButton == MouseButton.XButton1) {
                if (CalReminder.DisplayDate == CalReminder.SelectedDate) {
                    CalReminder.DisplayDate = CalReminder.DisplayDate.AddMonths(-1);
                }
                CalReminder.SelectedDate = CalReminder.SelectedDate?.AddMonths(-1);
            }
            else if (e.ChangedButton == MouseButton.XButton2) {
                if (CalReminder.DisplayDate == CalReminder.SelectedDate) {
                    CalReminder.DisplayDate = CalReminder.DisplayDate.AddMonths(1);
                }
                CalReminder.SelectedDate = CalReminder.SelectedDate?.AddMonths(1);
            }
        }

        /// <summary>
        /// Escape closes the window. Left and Right move the current tab's calendar selection by
        /// one day, with the tab found by comparing MainTab.SelectedIndex to TabState values. A
        /// null selection stays null.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape) {
                Close();
            }
            else if (e.Key == Key.Left && MainTab.SelectedIndex == (int)TabState.Reminder) {
                CalReminder.SelectedDate = CalReminder.SelectedDate?.AddDays(-1);
            }
            else if (e.Key == Key.Right && MainTab.SelectedIndex == (int)TabState.Reminder) {
                CalReminder.SelectedDate = CalReminder.SelectedDate?.AddDays(1);
            }
            else if (e.Key == Key.Left && MainTab.SelectedIndex == (int)TabState.Schedule) {
                CalSchedule.SelectedDate = CalSchedule.SelectedDate?.AddDays(-1);
            }
            else if (e.Key == Key.Right && MainTab.SelectedIndex == (int)TabState.Schedule) {
                CalSchedule.SelectedDate = CalSchedule.SelectedDate?.AddDays(1);
            }
            else if (e.Key == Key.Left && MainTab.SelectedIndex == (int)TabState.Summary) {
                CalSummary.SelectedDate = CalSummary.SelectedDate?.AddDays(-1);
            }
            else if (e.Key == Key.Right && MainTab.SelectedIndex == (int)TabState.Summary) {
                CalSummary.SelectedDate = CalSummary.SelectedDate?.AddDays(1);
            }
        }

        private void gridMain_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, which this check ensures; the call
            // goes to clsUICommon._Telepathy, not to this window.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                clsUICommon._Telepathy.DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region Summary 리마인더 점 리스트뷰 세팅 하는 부분


        /// <summary>
        /// Only the newly selected tab's view is rebuilt, and indices outside the three TabState
        /// values are ignored. The as cast yields null for a sender that is not a TabControl, which
        /// would then throw on SelectedIndex.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            TabControl control = sender as TabControl;

            if (control.SelectedIndex == (int) TabState.Reminder) {
                MeReminderSetView();
            }
            else if (control.SelectedIndex == (int)TabState.Schedule) {
                MeScheduleSetView();
            }
            else if (control.SelectedIndex == (int) TabState.Summary) {
                MeSummarySetView();
            }
        }
        #endregion

        private void Reminder_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised before the calendar is initialized and events where the
            // selection was cleared.
            if(CalReminder.IsInitialized == false) { return; }
            if(CalReminder.SelectedDate == null) { return; }

            // Stops the memo, summary and scheduler timers and restarts timerCalMemo, so each
            // selection change begins the wait again and a quick run of clicks leaves only the
            // last restart pending.
            timerCalMemo.Stop();
            timerCalSummary.Stop();
            timerCalScheduler.Stop();
            timerCalMemo.Stop();
            timerCalMemo.Start();

            Calendar calendar = sender as Calendar;
            if (calendar.SelectedDate == null) { return; }
            // Only Month is compared, so picking a grey day of a neighbouring month moves the
            // display there. For example, choosing day 1 of month 6 while month 5 is shown sets
            // DisplayDate to that day. The same month in another year does not trigger the move.
            if (calendar.SelectedDate.Value.Month != calendar.DisplayDate.Month) {
                CalReminder.DisplayDate = calendar.SelectedDate.Value;
            }
        }

        /// <summary>
        /// Uses the same guards as the selection handler, but here timerCalReminder is the timer
        /// restarted, and timerCalSummary is left running.
        /// </summary>
        private void Reminder_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e) {
            if(CalReminder.IsInitialized == false) { return; }
            if(CalReminder.SelectedDate == null) { return; }

            timerCalMemo.Stop();
            timerCalScheduler.Stop();
            timerCalReminder.Stop();
            timerCalReminder.Start();
        }

        private void Reminder_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            // When the display date equals the selection, DisplayDate is first set to day 1 of the
            // month parsed from TBoxYearMonth, whose text is a year, a dash and a month number.
            // This makes the next assignment a real change unless the selection is that day 1.
            // Non-numeric text makes Convert.ToInt32 throw.
            if (CalReminder.DisplayDate == CalReminder.SelectedDate) {
                int year = Convert.ToInt32(CalReminder.TBoxYearMonth.Text.Split('-')[0]);
                int month = Convert.ToInt32(CalReminder.TBoxYearMonth.Text.Split('-')[1]);

                CalReminder.DisplayDate = new DateTime(year, month, 1);
            }

            // SelectedDate.Value is read unconditionally, so a press with no selection throws
            // InvalidOperationException.
            CalReminder.DisplayDate = CalReminder.SelectedDate.Value;

            // timerCalReminder is stopped before Start so its wait begins again from the press.
            timerCalScheduler.Stop();
            timerCalSummary.Stop();
            timerCalReminder.Stop();
            timerCalReminder.Start();
        }

        /// <summary>
        /// Halts the memo, scheduler and summary timers and rebuilds the reminder view at once
        /// instead of waiting for a tick.
        /// </summary>
        private void ReminderRefresh_Click(object sender, RoutedEventArgs e)
        {
            timerCalMemo.Stop();
            timerCalScheduler.Stop();
            timerCalSummary.Stop();
            MeReminderSetView();
        }

        private void ReminderToday_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment is made only when the value differs, so a click while already on
            // today raises no date-change events. Setting SelectedDate can itself move DisplayDate
            // through Reminder_SelectedDatesChanged when the month differs, and the second check
            // then finds the two equal.
            if (CalReminder.SelectedDate != DateTime.Now.Date) {
                CalReminder.SelectedDate = DateTime.Now.Date;
            }

            if (CalReminder.DisplayDate != CalReminder.SelectedDate) {
                CalReminder.DisplayDate = DateTime.Now.Date;
            }
        }

        #region Summary 스케쥴러 점 리스트뷰 세팅하는 부분
        /// <summary>
        /// Mirrors the reminder handler for CalSchedule: it stops the memo and reminder timers and
        /// restarts timerCalScheduler, while timerCalSummary keeps running.
        /// </summary>
        private void Schedule_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if(CalSchedule.IsInitialized == false) { return; }
            if(CalSchedule.SelectedDate == null) { return; }

            timerCalMemo.Stop();
            timerCalReminder.Stop();
            timerCalScheduler.Stop();
            timerCalScheduler.Start();

            Calendar calendar = sender as Calendar;
            if (calendar.SelectedDate == null) { return; }
            // As with the reminder calendar, a selection in another month, compared by Month only,
            // moves the display to it.
            if (calendar.SelectedDate.Value.Month != calendar.DisplayDate.Month) {
                CalSchedule.DisplayDate = calendar.SelectedDate.Value;
            }
        }
        /// <summary>
        /// Display changes restart the same scheduler timer as selection changes, so both kinds of
        /// change share one pending refresh.
        /// </summary>
        private void Schedule_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            if(CalSchedule.IsInitialized == false) { return; }
            if(CalSchedule.SelectedDate == null) { return; }

            timerCalMemo.Stop();
            timerCalReminder.Stop();
            timerCalScheduler.Stop();
            timerCalScheduler.Start();
        }
        /// <summary>
        /// Uses the same two-step DisplayDate reset as Reminder_PreviewMouseDown, with the same
        /// parse and selection preconditions. It then stops all four timers and restarts only the
        /// scheduler one.
        /// </summary>
        private void Schedule_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            if (CalSchedule.DisplayDate == CalSchedule.SelectedDate) {
                int year = Convert.ToInt32(CalSchedule.TBoxYearMonth.Text.Split('-')[0]);
                int month = Convert.ToInt32(CalSchedule.TBoxYearMonth.Text.Split('-')[1]);

                CalSchedule.DisplayDate = new DateTime(year, month, 1);
            }

            CalSchedule.DisplayDate = CalSchedule.SelectedDate.Value;

            timerCalMemo.Stop();
            timerCalReminder.Stop();
            timerCalSummary.Stop();
            timerCalScheduler.Stop();
            timerCalScheduler.Start();
        }

        /// <summary>
        /// Unlike the reminder refresh, this also stops timerCalScheduler, so no deferred schedule
        /// refresh follows the immediate MeScheduleSetView. timerCalMemo keeps running.
        /// </summary>
        private void ScheduleRefresh_Click(object sender, RoutedEventArgs e)
        {
            timerCalReminder.Stop();
            timerCalScheduler.Stop();
            timerCalSummary.Stop();
            MeScheduleSetView();
        }

        private void ScheduleToday_Click(object sender, RoutedEventArgs e) {
            // Moves the schedule calendar to today, assigning only values that differ to avoid
            // redundant change events.
            if (CalSchedule.SelectedDate != DateTime.Now.Date) {
                CalSchedule.SelectedDate = DateTime.Now.Date;
            }

            if (CalSchedule.DisplayDate != CalSchedule.SelectedDate) {
                CalSchedule.DisplayDate = DateTime.Now.Date;
            }
        }

        #endregion

        #region Summary 서머리 세팅...
        /// <summary>
        /// Summary counterpart: stops all four timers, restarts timerCalSummary, then brings the
        /// display to a selection made in another month.
        /// </summary>
        private void Summary_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if(CalSummary.IsInitialized == false) { return; }
            if(CalSummary.SelectedDate == null) { return; }

            timerCalMemo.Stop();
            timerCalReminder.Stop();
            timerCalScheduler.Stop();
            timerCalSummary.Stop();
            timerCalSummary.Start();

            Calendar calendar = sender as Calendar;
            if(calendar.SelectedDate == null) { return; }
            if (calendar.SelectedDate.Value.Month != calendar.DisplayDate.Month) {
                CalSummary.DisplayDate = calendar.SelectedDate.Value;
            }
        }

        /// <summary>
        /// Display-date changes restart the summary timer the same way, so they share one pending
        /// refresh with selection changes.
        /// </summary>
        private void Summary_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            if(CalSummary.IsInitialized == false) { return; }
            if(CalSummary.SelectedDate == null) { return; }

            timerCalMemo.Stop();
            timerCalReminder.Stop();
            timerCalScheduler.Stop();
            timerCalSummary.Stop();
            timerCalSummary.Start();
        }

        /// <summary>
        /// Uses the same two-step display reset and preconditions as the other calendars. All four
        /// timers stop and timerCalSummary starts again.
        /// </summary>
        private void Summary_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            if (CalSummary.DisplayDate == CalSummary.SelectedDate) {
                int year = Convert.ToInt32(CalSummary.TBoxYearMonth.Text.Split('-')[0]);
                int month = Convert.ToInt32(CalSummary.TBoxYearMonth.Text.Split('-')[1]);

                CalSummary.DisplayDate = new DateTime(year, month, 1);
            }

            CalSummary.DisplayDate = CalSummary.SelectedDate.Value;

            timerCalMemo.Stop();
            timerCalReminder.Stop();
            timerCalScheduler.Stop();
            timerCalSummary.Stop();
            timerCalSummary.Start();
        }

        /// <summary>
        /// Cancels pending memo, scheduler and reminder ticks and rebuilds the summary now;
        /// timerCalSummary itself is not stopped.
        /// </summary>
        private void SummaryRefresh_Click(object sender, RoutedEventArgs e)
        {
            timerCalMemo.Stop();
            timerCalScheduler.Stop();
            timerCalReminder.Stop();
            MeSummarySetView();
        }

        /// <summary>
        /// Moves the summary calendar to today, assigning only values that differ.
        /// </summary>
        private void SummaryToday_Click(object sender, RoutedEventArgs e) {
            if (CalSummary.SelectedDate != DateTime.Now.Date) {
                CalSummary.SelectedDate = DateTime.Now.Date;
            }

            if (CalSummary.DisplayDate != CalSummary.SelectedDate) {
                CalSummary.DisplayDate = DateTime.Now.Date;
            }
        }
        #endregion

        /// <summary>
        /// GetType is compared exactly, so only a plain Thumb as source lets the button-up event
        /// keep routing. Any other source, including a subclass of Thumb, is marked handled and
        /// stops here.
        /// </summary>
        private void Thumb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (e.Source.GetType() != typeof(Thumb)) {
                e.Handled = true;
            }
        }
    }
}
