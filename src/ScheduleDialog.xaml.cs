/*
 * Runs a dialog where the user picks a start date, an hour and minute, a repeat mode (none, daily,
 * weekly, monthly) and, for repeats, an end date. The constructor fills the combo boxes, sets a
 * default time and limits both calendars through SetCalendarLimit. Each selection handler updates
 * the OK button through SetBtnOKEnabled and rebuilds the summary text through RefreshSetInfo.
 * BtnOk_Click turns the choices into a Schedule with Unix-epoch millisecond times and gives it to
 * the main view model, which must be supplied through SetMainViewModel beforehand. The dialog then
 * closes.
 */
using LorraRex.Const;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static LorraRex.DB.Data.Schedule;
using Application = System.Windows.Application;

namespace LorraRex
{
    public partial class ScheduleDialog : Window
    {
        /// <summary>
        /// Receives the finished Schedule when OK is clicked. It stays null unless SetMainViewModel
        /// is called, and in that case OK only closes the window.
        /// </summary>
        private MainChatViewModel mainViewModel;
        /// <summary>
        /// Bound as DataContext, so the combo lists, the selected hour and minute strings, the
        /// layout flags and the summary text set on it reach the XAML.
        /// </summary>
        private ScheduleDialogViewModel viewModel;
        public ScheduleDialog()
        {
            InitializeComponent();
            viewModel = new ScheduleDialogViewModel();
            DataContext = viewModel;
            // Only the hour and minute are taken from this default, not the date. For example, at
            // 14:55 the hour becomes "15" and the minute "05".
            DateTime calendarSetting = DateTime.Now.AddMinutes(10);
            //입력 시간 세팅
            for (int i = 0; i < 24; i++)
            {
                // Items are "00" to "23", so int.Parse on SelectedValue gives the hour back, and
                // the text matches the "HH" string set on the view model.
                ComboHour.Items.Add(i.ToString().PadLeft(2, '0'));
            }
            for (int i = 0; i < 60; i++)
            {
                ComboMinute.Items.Add(i.ToString().PadLeft(2, '0'));
            }
            // The "mm" and "HH" formats already give two digits, so these strings match combo
            // items such as "05".
            viewModel.ScheduleM = calendarSetting.ToString("mm").PadLeft(2, '0');
            viewModel.ScheduleH = calendarSetting.ToString("HH").PadLeft(2, '0');
            //반복 설정 세팅
            viewModel.RepeatComboBox = new ObservableCollection<string>() { Application.Current.Resources[StringKey.Dialog_Schedule_RepeatNoRepeat].ToString(), Application.Current.Resources[StringKey.Dialog_Schedule_RepeatEveryDay].ToString(), Application.Current.Resources[StringKey.Dialog_Schedule_RepeatEveryWeek].ToString(), Application.Current.Resources[StringKey.Dialog_Schedule_RepeatEveryMonth].ToString() };
            // This can raise ComboRepeat_SelectionChanged while no start date is chosen yet. That
            // handler's catch absorbs a failure from RefreshSetInfo or SetBtnOKEnabled reading a
            // null date.
            ComboRepeat.SelectedIndex = 0;
            //매주, 매월 설정 세팅
            viewModel.EveryComboBox = new ObservableCollection<string>() { Application.Current.Resources[StringKey.Dialog_Schedule_RepeatEveryWeek].ToString(), Application.Current.Resources[StringKey.Dialog_Schedule_RepeatEveryMonth].ToString() };
            //종료일자 세팅
            viewModel.EndRepeatComboBox = new ObservableCollection<string>() { Application.Current.Resources[StringKey.Dialog_Schedule_EndDateMonth].ToString(), Application.Current.Resources[StringKey.Dialog_Schedule_EndDateYear].ToString() };
            // Both pickers get the same window of selectable dates from the ConstantUtil strings.
            SetCalendarLimit(StartDate, LorraRex.Util.ConstantUtil.SCHEDULE_BOOKING_START, LorraRex.Util.ConstantUtil.SCHEDULE_BOOKING_END);
            SetCalendarLimit(EndRepeatDate, LorraRex.Util.ConstantUtil.SCHEDULE_BOOKING_START, LorraRex.Util.ConstantUtil.SCHEDULE_BOOKING_END);

        }

        /// <summary>
        /// 달력의 선택 가능 범위를 지정함
        /// </summary>
        /// <param name="picker"></param>
        /// <param name="startArg">9일/2달/1년</param>
        /// <param name="endArg">9일/2달/1년</param>
        private void SetCalendarLimit(DatePicker picker, string startArg, string endArg)
        {
            // A count that isn't a number, such as an argument that is only a unit character,
            // makes int.Parse throw, and the catch then uses the fallback range.
            try
            {
                int start = 0;
                string startPoint = "";
                // An empty argument leaves count 0 and unit "", so no case matches and the start
                // stays at now.
                if (startArg != "")
                {
                    // The last character is the unit and the rest is the count, as in the format
                    // shown above: "9일" gives unit 일 and count 9.
                    startPoint = startArg.Substring(startArg.Length - 1, 1);
                    start = int.Parse(startArg.Substring(0, startArg.Length - 1));
                }
                DateTime startDate = DateTime.Now;
                switch (startPoint)
                {
                    case "일":
                        startDate = DateTime.Now.AddDays(start);
                        break;
                    case "달":
                        startDate = DateTime.Now.AddMonths(start);
                        break;
                    case "년":
                        startDate = DateTime.Now.AddYears(start);
                        break;
                }
                // The display starts on the first of the start month, and the days before the
                // start day in that month are blacked out. For example, a start on the 12th blacks
                // out the 1st to the 11th. A start on the 1st adds no range.
                picker.DisplayDateStart = new DateTime(startDate.Year, startDate.Month, 1);
                if (startDate.Day != 1)
                    picker.BlackoutDates.Add(new CalendarDateRange(new DateTime(startDate.Year, startDate.Month, 1), new DateTime(startDate.Year, startDate.Month, startDate.Day - 1)));

                int end = 0;
                string endPoint = "";
                if (endArg != "")
                {
                    endPoint = endArg.Substring(endArg.Length - 1, 1);
                    end = int.Parse(endArg.Substring(0, endArg.Length - 1));
                }
                // Unlike the start, an empty or unknown end unit falls to the default case, one
                // year from now.
                DateTime endDate = DateTime.Now;
                switch (endPoint)
                {
                    case "일":
                        endDate = DateTime.Now.AddDays(end);
                        break;
                    case "달":
                        endDate = DateTime.Now.AddMonths(end);
                        break;
                    case "년":
                        endDate = DateTime.Now.AddYears(end);
                        break;
                    default:
                        endDate = DateTime.Now.AddYears(1);
                        break;
                }
                // The display runs to the last day of the end month, and the days after the end
                // date are blacked out. For example, an end on the 20th of a 30-day month blacks
                // out the 21st to the 30th.
                int day = DateTime.DaysInMonth(endDate.Year, endDate.Month);
                DateTime last = new DateTime(endDate.Year, endDate.Month, day);
                picker.DisplayDateEnd = last;
                if (endDate.Day != day)
                    picker.BlackoutDates.Add(new CalendarDateRange(endDate.AddDays(1), last));

            }
            catch (Exception)
            {
                // Any blackout range added before the exception stays in place. Only the display
                // bounds are reset, to now through one year ahead.
                picker.DisplayDateStart = DateTime.Now;
                picker.DisplayDateEnd = DateTime.Now.AddYears(1);
            }
        }

        /// <summary>
        /// Must be called before the user clicks OK for the result to reach the main view model.
        /// </summary>
        internal void SetMainViewModel(MainChatViewModel viewModel)
        {
            this.mainViewModel = viewModel;
        }
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Schedule schedule = new Schedule();

            // The cast needs a start date to be selected. The hour and minute come from the combos
            // because the picker's date carries no time of day.
            DateTime selectedDateTime = (DateTime)StartDate.SelectedDate;
            selectedDateTime = new DateTime(selectedDateTime.Year, selectedDateTime.Month, selectedDateTime.Day, 
                int.Parse(ComboHour.SelectedValue.ToString()), int.Parse(ComboMinute.SelectedValue.ToString()), 0);
            // The local time is converted to UTC, then stored as milliseconds since 1970-01-01
            // UTC. For example, in UTC+9, 09:00 local counts as 00:00 UTC of the same day.
            schedule.StartDate = (long)selectedDateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            schedule.Hour = selectedDateTime.Hour.ToString();
            schedule.Minutes = selectedDateTime.Minute.ToString();

            // Every return in these cases leaves the dialog open with no message and does not
            // update the main view model.
            switch (ComboRepeat.SelectedIndex)
            {
                //반복 없음
                case 0:
                    schedule.IsRepeat = false;
                    if (StartDate.SelectedDate != null)
                    {
                        // A one-off schedule gets an end time exactly one day after its start.
                        DateTime endTime = selectedDateTime.AddDays(1);
                        schedule.EndDate = (long)endTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                        schedule.Month = selectedDateTime.Month.ToString();
                        schedule.Date = selectedDateTime.Day.ToString();
                        // Same five-minute threshold that SetBtnOKEnabled uses to disable the
                        // button. For example, at 15:00 a start of 15:04 is refused.
                        if (selectedDateTime < DateTime.Now.AddMinutes(5))
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                    break;
                //매일 반복
                case 1:
                    if (ComboHour.SelectedItem == null || ComboMinute.SelectedItem == null)
                    {
                        return;
                    }
                    schedule.RepeatType = EnumRepeat.EveryDay;
                    break;
                //매주 반복
                case 2:
                    // The check is skipped when either date is null. An end date earlier than the
                    // start date aborts.
                    if (EndRepeatDate.SelectedDate != null && StartDate.SelectedDate != null && EndRepeatDate.SelectedDate < StartDate.SelectedDate)
                    {
                        return;
                    }
                    // Maps the system DayOfWeek number (Sunday = 0) onto EnumDayOfWeek by value
                    // and stores the name of that member.
                    schedule.DayOfWeek = ((EnumDayOfWeek)selectedDateTime.DayOfWeek).ToString();
                    schedule.RepeatType = EnumRepeat.EveryWeek;
                    break;
                //매달 반복
                case 3:
                    if (EndRepeatDate.SelectedDate != null && StartDate.SelectedDate != null && EndRepeatDate.SelectedDate < StartDate.SelectedDate)
                    {
                        return;
                    }
                    schedule.Date = selectedDateTime.Day.ToString();
                    schedule.RepeatType = EnumRepeat.EveryMonth;
                    break;
            }

            // For any repeat, the end is the last second, 23:59:59, of the chosen end date, so the
            // schedule can still fire on that day. The cast needs an end date to be selected.
            if (ComboRepeat.SelectedIndex != 0)
            {
                schedule.IsRepeat = true;
                schedule.StartDate = (long)selectedDateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                DateTime endDateTime = (DateTime)EndRepeatDate.SelectedDate;
                DateTime lastDateTime = new DateTime(endDateTime.Year, endDateTime.Month, endDateTime.Day, 23, 59, 59);
                schedule.EndDate = (long)lastDateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            }

            // SetScheduleTime gets only the start in milliseconds, and ScheduleDetail gets the
            // whole Schedule.
            if (mainViewModel != null)
            {
                mainViewModel.SetScheduleTime(schedule.StartDate);
                mainViewModel.ScheduleDetail = schedule;
            }


            // Closes the window that contains this control, which is this dialog.
            Window.GetWindow(this).Close();

        }
        private void ShowInvalidTimeDialog()
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources[StringKey.DialogTitle_Warning].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[StringKey.Dialog_Schedule_ValidTimeAlert].ToString()
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }
        private bool CheckScheduleTimeValid(long taskTime)
        {
            bool pbValidInput = true;
            long llTimeNow = TimeUtil.GetCurrentMilliseconds();

            if (taskTime < llTimeNow + 480000L ||
                taskTime > llTimeNow + 2592000000L)
            {
                pbValidInput = false;
            }
            return pbValidInput;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching mainViewModel, so nothing from the dialog is kept.
            Window.GetWindow(this).Close();
        }
        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // Like cancel, closes without passing any Schedule on.
            Window.GetWindow(this).Close();
        }
        /**
 * @brief     다이얼로그 타이틀 영역 마우스 클릭 이벤트 처리
 * @param sender - sender
 * @param e - MouseButtonEventArgs
 */
        private void gridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user drag the borderless window by its header. It throws when the
            // left button isn't actually pressed, and the catch ignores that.
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 시작 일자가 바뀌면 유효성 검사하고 문장 새로 세팅함
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // These controls can still be null when the event fires while InitializeComponent is
            // building the window.
            if (ComboRepeat == null || EndRepeatDate == null)
                return;
            // For repeats, only the calendar dates are compared here, with no five-minute check on
            // the start time.
            if (ComboRepeat.SelectedIndex > 0)
            {
                //이거 먼저
                if (EndRepeatDate.SelectedDate != null && StartDate.SelectedDate != null && EndRepeatDate.SelectedDate < StartDate.SelectedDate)
                {
                    BtnOk.IsEnabled = false;
                }
                else
                {
                    BtnOk.IsEnabled = true;
                }
            }
            else
            {
                SetBtnOKEnabled();
            }
            RefreshSetInfo();
        }


        private void ComboHour_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // For repeat modes, changing the hour doesn't touch the OK button, since only the
            // dates decide it there.
            if (ComboRepeat.SelectedIndex == 0 && StartDate.SelectedDate != null)
            {
                SetBtnOKEnabled();
            }
            RefreshSetInfo();
        }

        /// <summary>
        /// 확인 버튼 활성화 세팅
        /// </summary>
        private void SetBtnOKEnabled()
        {
            // With no hour or minute selected, the button keeps whatever state it had.
            if (ComboHour.SelectedItem == null || ComboMinute.SelectedItem == null)
                return;

            if (ComboRepeat.SelectedIndex > 0)
            {
                // .Value throws when no date is selected. Callers check for null first or run
                // inside ComboRepeat_SelectionChanged's catch.
                DateTime startTime = StartDate.SelectedDate.Value;
                startTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, int.Parse(ComboHour.SelectedValue.ToString()), int.Parse(ComboMinute.SelectedValue.ToString()), 0);
                DateTime endTime = EndRepeatDate.SelectedDate.Value;
                endTime = new DateTime(endTime.Year, endTime.Month, endTime.Day, 23, 59, 59);
                // Because the end is set to 23:59:59, a start on the same day as the end always
                // passes. For example, a start at 18:00 on the end date is allowed.
                if (startTime.Date != endTime.Date && startTime > endTime)
                {
                    BtnOk.IsEnabled = false;
                }
                else
                {
                    BtnOk.IsEnabled = true;
                }
            }
            else
            {
                DateTime startTime = StartDate.SelectedDate.Value;
                startTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, int.Parse(ComboHour.SelectedValue.ToString()), int.Parse(ComboMinute.SelectedValue.ToString()), 0);
                // A one-off start less than five minutes ahead disables OK, matching the check in
                // BtnOk_Click.
                if (startTime < DateTime.Now.AddMinutes(5))
                {
                    BtnOk.IsEnabled = false;
                }
                else
                {
                    BtnOk.IsEnabled = true;
                }
            }

        }

        private void ComboRepeat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;
                switch (comboBox.SelectedIndex)
                {
                    //반복 없음
                    case 0:
                        viewModel.Custom = false;
                        // The repeat combo takes the full 368 width when the end-date picker is
                        // hidden, and 180 when that picker is shown beside it.
                        viewModel.RepeatWidth = 368;
                        viewModel.EndRepeatVisible = false;
                        if (StartDate.SelectedDate != null)
                        {
                            SetBtnOKEnabled();
                        }
                        break;
                    //매일 반복
                    case 1:
                        viewModel.Custom = false;
                        viewModel.RepeatWidth = 180;
                        viewModel.EndRepeatVisible = true;
                        SetBtnOKEnabled();
                        break;
                    //매주, 매월 반복
                    case 2:
                    case 3:
                        // Custom turns on for weekly and monthly repeats.
                        viewModel.Custom = true;
                        viewModel.RepeatWidth = 180;
                        viewModel.EndRepeatVisible = true;
                        SetBtnOKEnabled();
                        break;
                }

                RefreshSetInfo();

            }
            catch (Exception)
            {
            }
        }

        private void EndRepeatDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ComboRepeat == null || EndRepeatDate == null)
                return;

            // A change to the end date only affects the OK button for repeat modes. A one-off
            // schedule ignores the end picker.
            if (ComboRepeat.SelectedIndex > 0)
            {
                //이거 먼저
                SetBtnOKEnabled();
            }
            RefreshSetInfo();
        }

        /// <summary>
        /// 저장할 정보 텍스트 갱신
        /// </summary>
        private void RefreshSetInfo()
        {
            // Builds text such as "15시 05". A missing selection leaves only its part empty instead
            // of throwing.
            string time = this.ComboHour.SelectedValue?.ToString() + "시 " + this.ComboMinute.SelectedValue?.ToString();
            switch (this.ComboRepeat.SelectedIndex)
            {
                case 0:
                    // The resource strings are format templates. The no-repeat text takes a single
                    // argument, the start date and time. The null-forgiving ! doesn't stop .Value
                    // from throwing when no date is set.
                    this.viewModel.ScheduleSetInfo = string.Format(Application.Current.Resources[StringKey.Dialog_Schedule_Desc1].ToString(), (this.StartDate.SelectedDate!.Value.ToString("yyyy년 MM월 dd일") + " " + time));
                    break;
                case 1:
                    // The daily text takes the time and the end date.
                    this.viewModel.ScheduleSetInfo = string.Format(Application.Current.Resources[StringKey.Dialog_Schedule_Desc2].ToString(), (object)time, (object)this.EndRepeatDate.SelectedDate!.Value.ToString("yyyy년 MM월 dd일"));
                    break;
                case 2:
                    // Passes the numeric day of week, with Sunday as 0, to get the weekday text
                    // shown in the weekly summary.
                    string str = CommonUtil.GetDayOfWeek((int)this.StartDate.SelectedDate!.Value.DayOfWeek);
                    // The weekly text takes the weekday, the time and the end date.
                    this.viewModel.ScheduleSetInfo = string.Format(Application.Current.Resources[StringKey.Dialog_Schedule_Desc3].ToString(), (object)str, (object)time, (object)this.EndRepeatDate.SelectedDate!.Value.ToString("yyyy년 MM월 dd일"));
                    break;
                case 3:
                    // The monthly text uses the day-of-month number of the start date, then the
                    // time and the end date.
                    this.viewModel.ScheduleSetInfo = string.Format(Application.Current.Resources[StringKey.Dialog_Schedule_Desc4].ToString(), (object)this.StartDate.SelectedDate!.Value.Day, (object)time, (object)this.EndRepeatDate.SelectedDate!.Value.ToString("yyyy년 MM월 dd일"));
                    break;
            }
        }

    }
}
