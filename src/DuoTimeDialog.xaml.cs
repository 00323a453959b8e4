/*
 * A WPF dialog lets the user pick a date, an hour and a five-minute step, and writes that moment
 * back into a caller-supplied list as milliseconds since 1970-01-01 UTC. The constructor fills the
 * hour and minute combo boxes. If the list already holds a value, it converts the first entry to
 * local time to preselect the controls. OK replaces the list's contents with the single new value.
 * Cancel, the close button, Escape and Ctrl+W empty the list instead.
 */
namespace LorraRex
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Windows.Input;
    using System.Windows;
    using System.Windows.Controls;

    public partial class DuoTimeDialog : Window, IDisposable
    {
        /// <summary>
        /// The caller's own list, changed in place: its first entry seeds the controls, and the
        /// buttons replace or clear its contents.
        /// </summary>
        List<long> SetTimeList;

        public DuoTimeDialog(List<long> setTimeList)
        {
            InitializeComponent();
            SetTimeList = setTimeList;
            AppIcon = App.AppIcon;

            ObservableCollection<string> hours = new ObservableCollection<string>();
            for (int i = 0; i < 24; i++)
            {
                hours.Add(i.ToString().PadLeft(2, '0')); // 시 설정
            }
            CustomHour.ItemsSource = hours;
            ObservableCollection<string> minutes = new ObservableCollection<string>();
            // Minutes step by five, giving twelve entries from 00 to 55, so a stored minute such
            // as 07 has no entry.
            for (int i = 0; i < 60; i += 5)
            {
                minutes.Add(i.ToString().PadLeft(2, '0')); // 분 설정
            }
            CustomMinute.ItemsSource = minutes;

            if (setTimeList.Count > 0)
            {
#pragma warning disable CA1416
                // Adds the stored milliseconds to 1970-01-01, marks the result UTC and converts it
                // to local time; for example, 0 becomes 09:00 on a UTC+9 machine.
                DateTime setDate = TimeZoneInfo
                    .ConvertTimeFromUtc(
                    DateTime.SpecifyKind(new DateTime(1970, 1, 1).AddMilliseconds((double)setTimeList[0]), DateTimeKind.Utc),
                    TimeZoneInfo.Local);
#pragma warning restore CA1416
                CustomHour.SelectedValue = setDate.Hour.ToString().PadLeft(2, '0');
                if (setDate.Minute % 5 == 0)
                {
                    CustomMinute.SelectedValue = setDate.Minute.ToString().PadLeft(2, '0');
                }
                else
                {
                    // Falls back to 00 rather than leaving the minute unselected, which would make
                    // OK do nothing.
                    CustomMinute.SelectedIndex = 0;
                }
                DatePick.SelectedDate = setDate.Date;
            }
            else
            {
                // 기본값 설정
                CustomHour.SelectedIndex = 0;
                CustomMinute.SelectedIndex = 0;
            }
        }
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // If any control has no selection, OK returns without closing and the list stays
            // unchanged.
            if (CustomHour.SelectedItem == null || CustomMinute.SelectedItem == null || DatePick.SelectedDate == null)
            {
                return;
            }
            // The date is built with Kind Unspecified, so ToUniversalTime below treats it as local
            // time.
            DateTime setDate = new DateTime(DatePick.SelectedDate.Value.Year, DatePick.SelectedDate.Value.Month,
                DatePick.SelectedDate.Value.Day, int.Parse(CustomHour.SelectedValue.ToString()), int.Parse(CustomMinute.SelectedValue.ToString()), 0);

            // Subtracting the UTC epoch reverses the constructor's conversion; for example, 09:00
            // local at UTC+9 on 1970-01-01 yields 0.
            long epoch = (Int64)setDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0,
                    DateTimeKind.Utc)).TotalMilliseconds; //밀리세컨드/JavaScript 타임으로 환산

            // Clearing first leaves exactly one entry in the list.
            SetTimeList.Clear();
            SetTimeList.Add(epoch);

            this.Close();

        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            SetTimeList.Clear();
            this.Close();
        }

        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            SetTimeList.Clear();
            this.Close();
        }
        public void Dispose()
        {
        }
        public string AppIcon { get; set; }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape and Ctrl+W reuse the cancel path, and the null arguments are fine because
                // that handler ignores them.
                btnCancel_Click(null, null);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    e.Handled = true;
                    btnCancel_Click(null, null);
                }
            }
        }

        private void NotifyMemberSwitch_Click(object sender, MouseButtonEventArgs e)
        {
            NotifyMemberSwitch.IsChecked = !NotifyMemberSwitch.IsChecked;
        }
    }
}
