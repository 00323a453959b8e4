/*
 * Lets the user schedule a reminder for the given Topic and GlobalId, either once (a preset delay
 * or a custom date and time) or repeating (a total period split by a frequency). The constructor
 * preselects the repeating combos from stored settings. The selection handlers turn on the view
 * model's EnabledDone flag once the current mode has enough input. Done_Click works out a delay
 * and repeat count and sends them through AccountManager.PostReminder with the stored account and
 * token. On RESULT 1 it records the GlobalId through DBManager, shows a confirmation on the
 * dispatcher and closes; other results go to ShowErrDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json.Nodes;
using LorraRex.ViewModel;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.DB;

namespace LorraRex
{
    /// <summary>
    /// RemindWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class RemindWindow : Window
    {
        private RemindWindowViewModel viewModel;
        public long GlobalId = 0;
        public string Topic = "";
        /// <summary>
        /// Set to true right after InitializeComponent, so the date and hour handlers ignore
        /// selection events raised while the XAML is loading, before viewModel exists.
        /// </summary>
        private bool ini = false;
        public RemindWindow(bool type, string topic, long globalId)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            ini = true;
            viewModel = new RemindWindowViewModel(type);
            DataContext = viewModel;
            Topic = topic;
            GlobalId = globalId;

            long periodT = 60L * 60000L, timeT = 150 * 60000L;
            // Restores the period and frequency chosen for the last successful repeating reminder,
            // which Done_Click saves as setting strings; a missing or unparsable setting leaves
            // the combo as the XAML set it.
            if (long.TryParse(DataManager.GetInstance().GetSetting(SettingKeys.ReminderOtherPeriod), out periodT))
            {
                ComboPeriod.SelectedValue = periodT;
            }
            if (long.TryParse(DataManager.GetInstance().GetSetting(SettingKeys.ReminderOtherTime), out timeT))
            {
                ComboFrequenncy.SelectedValue = timeT;
            }

            CommonUtil.SetCalendarLimit(DatePick, "2024-05-10", "2024-05-11");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            // An exception thrown while reading the selections or starting a request ends in the
            // empty catch below, so the window stays open and nothing is shown.
            try
            {
                if (viewModel.RemindType)
                {
                    if (viewModel.CustomTime)
                    {
                        // Builds a local DateTime from the picked day and the hour and minute
                        // combos, with seconds fixed at zero.
                        DateTime selectDateTime = new DateTime(DatePick.SelectedDate.Value.Year, DatePick.SelectedDate.Value.Month, DatePick.SelectedDate.Value.Day, int.Parse(CustomHour.SelectedValue.ToString()), int.Parse(CustomMinute.SelectedValue.ToString()), 0);
                        // Converts the chosen moment to Unix epoch milliseconds in UTC and
                        // subtracts TimeUtil.GetCurrentMilliseconds(); for example, a choice ten
                        // minutes ahead gives about 600000.
                        long time = (long)selectDateTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds - TimeUtil.GetCurrentMilliseconds();
                        // Any target less than 300000 ms (five minutes) away returns with no
                        // request and no message, and the window stays open.
                        if (time < 300000)
                        {
                            return;
                        }
                        // Arguments after the two callbacks are account, token, Topic, GlobalId, a
                        // repeat count of 1, the delay in milliseconds and the reminder type.
                        AccountManager.GetInstance().PostReminder(delegate (object data)
                        {
                            JsonObject result = data as JsonObject;
                            int res = int.Parse(result["RESULT"].ToString());
                            if (res == 1)
                            {
                                // The reminder is recorded locally only after the server returns
                                // 1, and before the UI work is queued.
                                DBManager.GetInstance().SaveReminderMsg(GlobalId);
                                // The dialog and Close are queued through
                                // DispatcherUtil.BeginInvoke so that the window and its controls
                                // are used on the dispatcher.
                                DispatcherUtil.BeginInvoke(delegate
                                {
                                    Window sd = new SingleCustomDialog()
                                    {
                                        Title = "",
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                        Text = string.Format(Application.Current.Resources["RemindSetMessageFormat"].ToString(), selectDateTime.ToString("yyyy.MM.dd. HH:mm"))
                                    };
                                    // The confirmation is modal and owned by this window, so Close
                                    // runs only after the user dismisses it.
                                    sd.Owner = this;
                                    sd.ShowDialog();
                                    Close();
                                });
                            }
                            else if (res == 31)
                            {
                                // When RESULT is 31, the title comes from the UpdateNeededTitle
                                // resource; because the title is not empty, ShowErrDialog also
                                // closes this window.
                                ShowErrDialog(Application.Current.Resources["UpdateNeededTitle"].ToString(), "");
                            }
                            else
                            {
                                // Any other RESULT shows the generic server error dialog and
                                // leaves this window open, so the user can retry.
                                ShowErrDialog();
                            }
                        }, delegate (Exception error)
                        {
                            ShowErrDialog();
                        }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), Topic, GlobalId, 1, time, viewModel.RemindType);
                    }
                    else
                    {
                        // Preset mode: the ComboMeTime value is itself the delay in milliseconds
                        // and is sent with a repeat count of 1.
                        AccountManager.GetInstance().PostReminder(delegate (object data)
                        {
                            JsonObject result = data as JsonObject;
                            int res = int.Parse(result["RESULT"].ToString());
                            if (res == 1)
                            {
                                DBManager.GetInstance().SaveReminderMsg(GlobalId);
                                DispatcherUtil.BeginInvoke(delegate
                                {
                                    // The time shown is computed when the response is handled, by
                                    // adding the same delay to the current local time.
                                    DateTime currentTime = DateTime.Now.AddMilliseconds((long)ComboMeTime.SelectedValue);
                                    Window sd = new SingleCustomDialog()
                                    {
                                        Title = "",
                                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                        Text = string.Format(Application.Current.Resources["RemindSetMessageFormat"].ToString(), currentTime.ToString("yyyy.MM.dd. HH:mm"))
                                    };
                                    sd.Owner = this;
                                    sd.ShowDialog();
                                    Close();
                                });
                            }
                            else if (res == 31)
                            {
                                ShowErrDialog(Application.Current.Resources["UpdateNeededTitle"].ToString(), "");
                            }
                            else
                            {
                                ShowErrDialog();
                            }
                        }, delegate (Exception error)
                        {
                            ShowErrDialog();
                        }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), Topic, GlobalId, 1, (long)ComboMeTime.SelectedValue, viewModel.RemindType);
                    }

                }
                else
                {
                    // minute holds the frequency in milliseconds, not minutes; it is divided by
                    // 60000 only for the confirmation text.
                    long minute = (long)ComboFrequenncy.SelectedValue;
                    // The repeat count is the period divided by the frequency with integer
                    // division; for example, a period of 3600000 and a frequency of 900000 give 4,
                    // and 3600000 over 1400000 gives 2.
                    AccountManager.GetInstance().PostReminder(delegate (object data)
                    {
                        JsonObject result = data as JsonObject;
                        int res = int.Parse(result["RESULT"].ToString());
                        if (res == 1)
                        {
                            DBManager.GetInstance().SaveReminderMsg(GlobalId);
                            DispatcherUtil.BeginInvoke(delegate
                            {
                                // The repeating choices are saved only after a successful request,
                                // and the constructor reads them back next time.
                                DataManager.GetInstance().SetSetting(SettingKeys.ReminderOtherPeriod, ComboPeriod.SelectedValue.ToString());
                                DataManager.GetInstance().SetSetting(SettingKeys.ReminderOtherTime, ComboFrequenncy.SelectedValue.ToString());

                                Window sd = new SingleCustomDialog()
                                {
                                    Title = "",
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Text = string.Format(Application.Current.Resources["RemindPeriodSetMessageFormat"].ToString(), (int)(minute / 60000))
                                };
                                sd.Owner = this;
                                sd.ShowDialog();
                                Close();
                            });
                        }
                        else if (res == 31)
                        {
                            ShowErrDialog(Application.Current.Resources["UpdateNeededTitle"].ToString(), "");
                        }
                        else
                        {
                            ShowErrDialog();
                        }
                    }, delegate (Exception error)
                    {
                        ShowErrDialog();
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), Topic, GlobalId, (int)((long)ComboPeriod.SelectedValue / minute), minute, viewModel.RemindType);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Escape and Ctrl+W both close the window without sending anything.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.W)
            {
                Close();
            }
        }

        /// <summary>
        /// In repeating mode Done is enabled once both the period and the frequency have a
        /// selection; this handler never disables it.
        /// </summary>
        private void PeriodComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!viewModel.RemindType && ComboPeriod.SelectedItem != null && ComboFrequenncy.SelectedItem != null)
            {
                viewModel.EnabledDone = true;
            }
        }

        /// <summary>
        /// A value of -1 switches to custom date and time entry without enabling Done, which is
        /// left to the date and hour handlers; any other value is a ready delay, so Done is enabled
        /// at once.
        /// </summary>
        private void MeDefaultComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((long)(sender as ComboBox).SelectedValue == -1)
            {
                viewModel.CustomTime = true;
            }
            else
            {
                viewModel.CustomTime = false;
                viewModel.EnabledDone = true;
            }
        }

        /// <summary>
        /// Called with no arguments, it shows ServerErrorDialog and keeps this window open; with a
        /// title or text, it shows SingleCustomDialog and then closes this window. Both paths are
        /// queued on the dispatcher, with the owner resolved by DialogUtil.FindOwnerWindow.
        /// </summary>
        private void ShowErrDialog(string title = "", string text = "")
        {
            DispatcherUtil.BeginInvoke(delegate
            {
                if (title == "" && text == "")
                {
                    Window sd = new ServerErrorDialog(true)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    sd.Owner = DialogUtil.FindOwnerWindow(this);
                    sd.ShowDialog();
                }
                else
                {
                    Window sd = new SingleCustomDialog()
                    {
                        Title = title,
                        Text = text,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };
                    sd.Owner = DialogUtil.FindOwnerWindow(this);
                    sd.ShowDialog();

                    Close();
                }
               
            });
            return;
        }

        private void DatePick_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ini) return;
            // Done is enabled only when a date and both the hour and minute are selected; clearing
            // the date disables it, while a date with an incomplete time leaves the flag as it
            // was.
            if ((sender as DatePicker).SelectedDate.HasValue && CustomHour != null && CustomMinute != null)
            {
                if (CustomHour.SelectedItem != null && CustomMinute.SelectedItem != null)
                {
                    viewModel.EnabledDone = true;
                }
            }
            else
            {
                viewModel.EnabledDone = false;
            }
        }

        /// <summary>
        /// Applies the same rule as the date handler from the hour side, so Done follows whichever
        /// part of the custom time the user sets last.
        /// </summary>
        private void CustomHour_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ini) return;
            if (DatePick.SelectedDate.HasValue && CustomHour != null && CustomMinute != null)
            {
                if (CustomHour.SelectedItem != null && CustomMinute.SelectedItem != null)
                {
                    viewModel.EnabledDone = true;
                }
            }
            else
            {
                viewModel.EnabledDone = false;
            }
        }
    }
}
