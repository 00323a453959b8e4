/*
 * Lets the user pick a duration as a day count (0 to 29), an hour and a minute from three combo
 * boxes, and hands it back in milliseconds. The constructor fills the boxes, preselects the
 * caller's values and only then sets ini, so the selection handler ignores the events raised while
 * filling. Done turns the three selections into milliseconds and rejects anything below the
 * optional limit. Otherwise it writes the result into the first element of the caller's list and
 * closes with DialogResult true.
 */
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TrWord = LorraRex.Util.ResourceKeys;

namespace LorraRex
{
  /// <summary>
  /// TimeDialog.xaml 的互動邏輯
  /// </summary>
  public partial class TimeDialog : Window
  {
    private TimeDialogViewModel viewModel = null;
    /// <summary>
    /// Result slot shared with the caller, who reads element 0 after the dialog closes; it must
    /// already hold at least one element.
    /// </summary>
    private List<long> CustomTime;
    private bool ini = false;
    /// <summary>
    /// Minimum duration in milliseconds; zero or less turns the check off.
    /// </summary>
    private long TimeLimit = 0;
    public TimeDialog(List<long> customTime, int day = 0, int hour = 0, int minute = 0, long limit = 0)
    {
      LanguageUtil.SetLanguage();
      this.InitializeComponent();
      this.viewModel = new TimeDialogViewModel();
      this.DataContext = this.viewModel;

      TimeLimit = limit;
      CustomTime = customTime;
      for (int a = 0; a < 30; a++)
      {
        CustomDay.Items.Add(a.ToString());
      }
      // A day above 29 matches no item, so only 1 to 29 preselect anything.
      if (day > 0)
      {
        CustomDay.SelectedValue = day.ToString();
      }
      else
      {
        CustomDay.SelectedIndex = 0;
      }

      for (int a = 0; a < 24; a++)
      {
        CustomHour.Items.Add(a.ToString().PadLeft(2, '0'));
      }
      if (hour > 0)
      {
        // Padded the same way as the items ("07"), because SelectedValue must equal an item string
        // to select it.
        CustomHour.SelectedValue = hour.ToString().PadLeft(2, '0');
      }
      else
      {
        CustomHour.SelectedIndex = 0;
      }

      for (int a = 0; a < 60; a++)
      {
        CustomMinute.Items.Add(a.ToString().PadLeft(2, '0'));
      }
      if (minute > 0)
      {
        CustomMinute.SelectedValue = minute.ToString().PadLeft(2, '0');
      }
      else
      {
        CustomMinute.SelectedIndex = 0;
      }
      // Set last so every SelectionChanged event raised above is ignored.
      this.ini = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Example: day "1", hour "02", minute "30" gives 86,400,000 + 7,200,000 + 1,800,000 =
        // 95,400,000 ms.
        long p_time = long.Parse(CustomDay.SelectedValue.ToString()) * 24 * 60 * 60 * 1000 + long.Parse(CustomHour.SelectedValue.ToString()) * 60 * 60 * 1000 + long.Parse(CustomMinute.SelectedValue.ToString()) * 60 * 1000;
        if (TimeLimit > 0 && p_time < TimeLimit)
        {
          ShowInfoDialog("", System.Windows.Application.Current.Resources[TrWord.SecurityPeriodWrongAndSetLimitMinutes].ToString());
          return;
        }
        // An exception here or in the parsing above is swallowed by the empty catch, and the
        // dialog stays open with no result.
        CustomTime[0] = p_time;
        this.DialogResult = true;
      }
      catch (Exception)
      {
      }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        Close();
      }
    }

    private void ShowInfoDialog(string title = "", string text = "")
    {
      // With no title and no text, the generic warning and invalid-input texts are shown instead.
      if (title == "" && text == "")
      {
        title = System.Windows.Application.Current.Resources[TrWord.Warning].ToString();
        text = System.Windows.Application.Current.Resources[TrWord.InvalidInput].ToString();
      }

      DispatcherUtil.BeginInvoke(() =>
      {
        Window win = new SingleCustomDialog
        {
          Title = title,
          Text = text,
          WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        win.Owner = DialogUtil.FindOwnerWindow(this);
        win.ShowDialog();
      });
    }

    private void CustomHour_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (ini == false)
        return;
      if (this.CustomDay != null && CustomHour != null && CustomMinute != null)
      {
        // The Done button is enabled as soon as any box is off its first item, for example 0 days,
        // 00 hours, 05 minutes.
        if (CustomDay.SelectedIndex > 0 || CustomHour.SelectedIndex > 0 || CustomMinute.SelectedIndex > 0)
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
