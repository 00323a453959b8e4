/*
 * Code-behind for a single shared window that shows the user's reminders and schedules on
 * calendars and opens the images and videos attached to reminders. GetInstance creates the window
 * on demand, and OnClosed clears it so the next call builds a fresh one. The constructor and
 * ShowMe load reminder and schedule data through AccountManager; each async callback posts its UI
 * work to the dispatcher, and SetCalendar turns the returned day timestamps into a 31-slot per-day
 * flag array on the view model. Events from MqttEvent are subscribed in the constructor and
 * unsubscribed in OnClosed.
 */
using CommunityToolkit.Mvvm.Input;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using NReco.VideoConverter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LorraRex.Views
{
    public partial class MeWindow : System.Windows.Window
    {
        /// <summary>
        /// Single shared window. It stays null until GetInstance builds one and is reset to null in
        /// OnClosed.
        /// </summary>
        private static MeWindow instance = null;
        /// <summary>
        /// Bound as DataContext in the constructor. SetCalendar and DeleteReminder write their
        /// results into it.
        /// </summary>
        private MeWindowViewModel viewModel = null;

        private System.Windows.Window progressDialog = null;

        private Dictionary<string, bool> ExpandMap = new Dictionary<string, bool>();
        private MediaPlayer SoundPlayer;
        /// <summary>
        /// One-second timer created with the window. Nothing here starts it.
        /// </summary>
        private DispatcherTimer VoiceTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        private Reminder CurrReminder = null;

        private bool calendarRefresh = false;
        private bool displayScheduleChange = false;
        private bool displayReminderChange = false;
        private bool displaySummaryChange = false;
        private readonly List<int> MenuSchedule = new List<int> { 16, 17, 21, 18, 19 };

        private List<int> MenuReminder = new List<int> { 16, 21 };

        private List<int> MenuSummary = new List<int> { 8, 16, 2, 3, 12, 21 };

        private int Tab_Index = 0;
        private int TextLineLimit = 6;

        /// <summary>
        /// The order matters: controls exist only after InitializeComponent, and the view model is
        /// bound before LoadReminder so its callbacks write into the bound instance. The reminder
        /// and schedule calendars pass a limit of 1 with the default type "M", while the summary
        /// calendar passes 0 with type "Y".
        /// </summary>
        public MeWindow()
        {
            InitializeComponent();
            viewModel = new MeWindowViewModel();
            DataContext = viewModel;
            LoadReminder();
            SetCalendarEndLimit(CalReminder, 1);
            SetCalendarEndLimit(CalSchedule, 1);
            SetCalendarEndLimit(CalSummary, 0, "Y");
            RegisterEvent();
        }

        /// <summary>
        /// Creates the window lazily. If the constructor throws, the error is logged and null is
        /// returned, so callers must handle null. The next call tries to create the window again.
        /// </summary>
        public static MeWindow GetInstance()
        {
            if (instance == null)
            {
                try
                {
                    instance = new MeWindow();
                }
                catch (Exception err)
                {
                    LogUtil.GetInstance().Debug(typeof(MeWindow), "StackTrace:" + err.StackTrace + "Source:" + err.Message);
                }
            }

            return instance;
        }

        /// <summary>
        /// Topmost is set first to raise the window above others, then cleared in a queued
        /// dispatcher action so it does not stay pinned. A hidden window reloads reminders and
        /// schedules before it is shown, while a visible one is only activated.
        /// </summary>
        public void ShowMe()
        {
            Topmost = true;

            if (this.Visibility != Visibility.Visible)
            {
                LoadReminder();
                LoadSchedule();
                Show();
            }
            else
            {
                Activate();
            }

            // This runs after the show or activate has been processed. It restores a minimized
            // window and then focuses it.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Topmost = false;
                Focus();
            }));
        }

        /// <summary>
        /// Subscribes to events on the shared MqttEvent instance. Each handler must be removed in
        /// UnregisterEvent, or the event source keeps calling into a closed window.
        /// </summary>
        private void RegisterEvent()
        {
            MqttEvent.GetInstance().OnChangeLanguage += MeWindow_OnChangeLanguage;
            MqttEvent.GetInstance().OnRefreshScheduleCount += RefreshScheduleCount;
            MqttEvent.GetInstance().OnDoLogout += OnLogout;
        }

        private void UnregisterEvent()
        {
            MqttEvent.GetInstance().OnDoLogout -= OnLogout;
            MqttEvent.GetInstance().OnChangeLanguage -= MeWindow_OnChangeLanguage;
            MqttEvent.GetInstance().OnRefreshScheduleCount -= RefreshScheduleCount;
        }

        /// <summary>
        /// Unsubscribes and clears the shared instance before base handling, so a later GetInstance
        /// call creates a new window. It then forces a full collection and waits for pending
        /// finalizers.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            UnregisterEvent();
            instance = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();
            base.OnClosed(e);
        }

        /// <summary>
        /// Caps the calendar at the end of the month of the date returned by TimeUtil.SetDateLimit.
        /// Days after that date within its month are blacked out. For example, if the limit date is
        /// day 15 of a 31-day month, days 16 to 31 become blackout dates and DisplayDateEnd is day
        /// 31.
        /// </summary>
        private void SetCalendarEndLimit(Calendar calendar, int limit, string limitType = "M")
        {
            DateTime limitedDate = TimeUtil.SetDateLimit(limit, limitType);
            int daysInMonth = DateTime.DaysInMonth(limitedDate.Year, limitedDate.Month);
            DateTime lastDayInMonth = new DateTime(limitedDate.Year, limitedDate.Month, daysInMonth);
            // When the limit date is already the last day of its month, no days follow it in that
            // month, so no blackout range is added.
            if (limitedDate.Day != daysInMonth)
            {
                calendar.BlackoutDates.Add(new CalendarDateRange(limitedDate.AddDays(1), lastDayInMonth));
            }
            calendar.DisplayDateEnd = lastDayInMonth;
        }

        /// <summary>
        /// Limits the calendar to whole months from now shifted by StartMonth to now shifted by
        /// EndMonth, blacking out the days outside that window. For example, if the shifted start
        /// date is day 10, days 1 to 9 of that month are blacked out and DisplayDateStart is day 1.
        /// The end month is handled the same way as in SetCalendarEndLimit.
        /// </summary>
        private void SetCalendarLimit(Calendar calendar, int StartMonth, int EndMonth)
        {
            DateTime date = DateTime.Now.AddMonths(StartMonth);
            if (date.Day != 1)
            {
                calendar.BlackoutDates.Add(new CalendarDateRange(new DateTime(date.Year, date.Month, 1), new DateTime(date.Year, date.Month, date.Day - 1)));
            }
            calendar.DisplayDateStart = new DateTime(date.Year, date.Month, 1);

            var date2 = DateTime.Now.AddMonths(EndMonth);
            var daysInMonth = DateTime.DaysInMonth(date2.Year, date2.Month);
            var dNew = new DateTime(date2.Year, date2.Month, daysInMonth);
            if (date2.Day != daysInMonth)
            {
                calendar.BlackoutDates.Add(new CalendarDateRange(date2.AddDays(1), dNew));
            }
            calendar.DisplayDateEnd = dNew;
        }

        private void BtnMaxmum_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// DragMove is called only for the left button. An InvalidOperationException from DragMove,
        /// which it throws when the left button is not actually down, is logged instead of
        /// propagated.
        /// </summary>
        private void gridMain_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left) { DragMove(); }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MeWindow), "StackTrace:" + ex.StackTrace + "Source:" + ex.Message);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Asks the server to delete the reminder for the current account and token. Only a
        /// ReturnCode of 1 updates the UI. ResetDisplayArea runs before the item is removed from
        /// MineReminder, and both run on the dispatcher.
        /// </summary>
        private void DeleteReminder(Reminder item)
        {
            AccountManager.GetInstance().DeleteReminder(
                (data) =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    int returnCode = int.Parse(jsonObject["ReturnCode"].ToString());
                    if (returnCode == 1)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            viewModel.ResetDisplayArea(item);
                            viewModel.MineReminder.Remove(item);
                        }));
                    }
                },
                (error) =>
                {
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), item.ReminderId);
        }

        /// <summary>
        /// Requests which days in the schedule calendar's displayed month have entries. The
        /// displayed date is sent as floored milliseconds since the Unix epoch in UTC; for example,
        /// one day after the epoch in UTC is 86400000.
        /// </summary>
        private void RefreshDateOfSchedule()
        {
            AccountManager.GetInstance().GetScheduleOverview(
                (data) =>
                {
                    JsonObject response = data as JsonObject;
                    int returnCode = int.Parse(response["ReturnCode"].ToString());

                    if (returnCode == 1)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            SetCalendar(response["Data"].ToString(), (int)TabType.Schedule);
                        }));
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            ShowServiceErrorDialog();
                        }));
                    }
                },
                (error) =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                        ShowServiceErrorDialog();
                    }));
                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                Math.Floor(CalSchedule.DisplayDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds));
        }

        /// <summary>
        /// Same request-and-response flow as RefreshDateOfSchedule, but it uses the reminder
        /// overview call and the reminder calendar's displayed date.
        /// </summary>
        private void RefreshDateOfReminder()
        {
            AccountManager.GetInstance().GetReminderOverview(
                (data) =>
                {
                    JsonObject response = data as JsonObject;
                    int returnCode = int.Parse(response["ReturnCode"].ToString());

                    if (returnCode == 1)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            SetCalendar(response["Data"].ToString(), (int)TabType.Reminder);
                        }));
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (Mouse.OverrideCursor == Cursors.Wait)
                            {
                                Mouse.OverrideCursor = null;
                            }
                            ShowServiceErrorDialog();
                        }));
                    }
                },
                   (error) =>
                   {
                       DispatcherUtil.BeginInvoke(new Action(() =>
                       {
                           if (Mouse.OverrideCursor == Cursors.Wait)
                           {
                               Mouse.OverrideCursor = null;
                           }
                           ShowServiceErrorDialog();
                       }));
                   },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                Math.Floor(CalReminder.DisplayDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds));
        }

        /// <summary>
        /// Builds one flag per day of the month, at index day minus one, with "N" for days that
        /// have entries and "Y" for all other days. The result is stored for the given tab, and
        /// that tab's calendar is refreshed.
        /// </summary>
        private void SetCalendar(string data, int tabIndex)
        {
            string[] arrBlackList = new string[31];
            try
            {
                JsonArray jsonArray = JsonNode.Parse(data) as JsonArray;

                if (jsonArray != null && jsonArray.Count > 0)
                {
                    // The server sends epoch-millisecond timestamps. They are sorted ascending so
                    // that the last element is always the latest remaining day.
                    var milliseconds = jsonArray.Select(n => n.GetValue<long>()).OrderBy(ms => ms).ToList();

                    DateTime dt = new DateTime();
                    dt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(new DateTime(1970, 1, 1).AddMilliseconds(long.Parse(milliseconds.Last().ToString())),
                        DateTimeKind.Utc), TimeZoneInfo.Local);

                    // Walks the slots from day 31 down to day 1. When the slot matches the local
                    // day of the latest unconsumed timestamp, it marks that slot and consumes the
                    // timestamp. For example, timestamps on local days 17 and 3 mark slot 16, then
                    // slot 2, and every other slot gets "Y".
                    for (int i = arrBlackList.Length - 1; i >= 0; i--)
                    {
                        if (i == dt.Day - 1)
                        {
                            if (dt.Date < DateTime.Now.Date)
                            {
                                arrBlackList[i] = "N";
                            }
                            else
                            {
                                arrBlackList[i] = "N";
                            }

                            milliseconds.Remove(milliseconds.Last());
                            // Once every timestamp is consumed, dt keeps the last value. Because
                            // the loop only moves to lower slots, it cannot match that day again,
                            // so all remaining slots get "Y".
                            if (milliseconds.Count > 0)
                            {
                                dt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(new DateTime(1970, 1, 1).AddMilliseconds(long.Parse(milliseconds.Last().ToString())),
                                    DateTimeKind.Utc), TimeZoneInfo.Local);
                            }
                        }
                        else
                        {
                            arrBlackList[i] = "Y";
                        }
                    }
                }
                else
                {
                    for (int i = arrBlackList.Length - 1; i >= 0; i--)
                    {
                        arrBlackList[i] = "Y";
                    }
                }

                // Raised before the calendar refresh. The error path also raises it, after the
                // refresh.
                calendarRefresh = true;
                switch (tabIndex)
                {
                    case (int)TabType.Reminder:
                        viewModel.DatesOfReminder = arrBlackList;
                        CalReminder.Refresh();
                        break;
                    case (int)TabType.Schedule:
                        viewModel.DatesOfSchedule = arrBlackList;
                        CalSchedule.Refresh();
                        break;
                }

                // The wait cursor is cleared here because this is where a successful overview load
                // ends.
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                for (int i = arrBlackList.Length - 1; i >= 0; i--)
                {
                    arrBlackList[i] = "Y";
                }
                switch (tabIndex)
                {
                    case (int)TabType.Reminder:
                        viewModel.DatesOfReminder = arrBlackList;
                        CalReminder.Refresh();
                        break;
                    case (int)TabType.Schedule:
                        viewModel.DatesOfSchedule = arrBlackList;
                        CalSchedule.Refresh();
                        break;
                }
                calendarRefresh = true;
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Marks a schedule display change, then requests the month overview. If no date is
        /// selected yet, it selects today; otherwise it reloads the entries for the current
        /// selection.
        /// </summary>
        private void LoadSchedule()
        {
            displayScheduleChange = true;
            RefreshDateOfSchedule();
            if (!CalSchedule.SelectedDate.HasValue)
            {
                CalSchedule.SelectedDate = DateTime.Now;
            }
            else
            {
                RefreshSelectedDateSchedule();
            }
        }

        /// <summary>
        /// Same flow as LoadSchedule for the reminder calendar. If any step throws, the
        /// display-change flag is cleared again.
        /// </summary>
        private void LoadReminder()
        {
            try
            {
                displayReminderChange = true;
                RefreshDateOfReminder();
                if (!CalReminder.SelectedDate.HasValue)
                {
                    CalReminder.SelectedDate = DateTime.Now;
                }
                else
                {
                    RefreshSelectedDateReminder();
                }
            }
            catch (Exception ex)
            {
                displayReminderChange = false;
            }
        }

        #region viewer

        /// <summary>
        /// MsgType 7 is ignored. For DataType 1, a non-empty UserId, with "~" removed, means the
        /// attachment is a photo found under PhotoPath; otherwise the folder comes from OriUserId
        /// and the file from FilePath. A local file that exists is opened directly. A missing file
        /// is downloaded and opened, unless the reminder has expired. Any exception, including a
        /// sender that is not a Border, is ignored.
        /// </summary>
        private void MsgImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Reminder reminder = (sender as Border).DataContext as Reminder;
                if (reminder.MsgType == 7)
                {
                    return;
                }
                if (reminder.DataType == 1)
                {
                    JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
                    string userId = CommonUtil.GetStringFromJson(jsonObject, JsonKeys.UserId);
                    string path = userId.Replace("~", "");
                    bool isPhoto = path.Length > 0;
                    if (!isPhoto)
                    {
                        path = CommonUtil.GetStringFromJson(jsonObject, JsonKeys.OriUserId).Replace("~", "");
                    }
                    string filePath = CommonUtil.GetStringFromJson(jsonObject, isPhoto ? JsonKeys.PhotoPath : JsonKeys.FilePath);

                    if (File.Exists(filePath))
                    {
                        OpenFileUtil.OpenFile(filePath);
                    }
                    else
                    {
                        if (reminder.IsExpired) { return; }
                        string scheduleFilePath = DataManager.GetInstance().GetScheduleFilePath(path, reminder.ReminderId);
                        DownloadScheduleImageAndOpen(reminder, scheduleFilePath, path, isPhoto);
                    }
                }
                else
                {
                    string filePath = reminder.MsgImgPath;
                    if (File.Exists(filePath))
                    {
                        OpenFileUtil.OpenFile(filePath);
                    }
                    else
                    {
                        if (reminder.IsExpired) { return; }
                        DownloadImageAndOpen(reminder);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Opens the local video if it exists. Otherwise it downloads it, into the schedule file
        /// path built from OriUserId and the reminder id for DataType 1, or through
        /// DownloadVideoAndOpen for other data types.
        /// </summary>
        private void Video_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Reminder reminder = (sender as Border).DataContext as Reminder;
                string filePath = GetVideoPath(((sender as Border).DataContext as Reminder)!);
                if (File.Exists(filePath))
                {
                    OpenFileUtil.OpenFile(filePath);
                }
                else
                {
                    if (reminder.DataType == 1)
                    {
                        JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
                        string path = CommonUtil.GetStringFromJson(jsonObject, JsonKeys.OriUserId).Replace("~", "");
                        string scheduleFilePath = DataManager.GetInstance().GetScheduleFilePath(path, reminder.ReminderId);
                        DownloadScheduleVideoAndOpen(reminder, scheduleFilePath, path);
                    }
                    else
                    {
                        DownloadVideoAndOpen(reminder);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Reads FilePath from the reminder's OriMsg JSON. It returns an empty string if parsing
        /// throws, and File.Exists then reports false, so the caller starts a download.
        /// </summary>
        private string GetVideoPath(Reminder reminder)
        {
            string fileName = "";
            try
            {
                JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
                fileName = CommonUtil.GetStringFromJson(jsonObject, JsonKeys.FilePath);
            }
            catch (Exception ex)
            {
            }
            return fileName;
        }

        /// <summary>
        /// Marking the event handled stops the click from bubbling to parent handlers. A new
        /// context menu is built for the clicked reminder on every click and opened at once.
        /// </summary>
        private void More_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Reminder item = (sender as FrameworkElement).DataContext as Reminder;
            (sender as FrameworkElement).ContextMenu = BuildMenu(item);
            (sender as FrameworkElement).ContextMenu.IsOpen = true;
        }
        #endregion
    }
}
