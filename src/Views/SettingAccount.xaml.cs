/*
 * Serves as the account panel and as the dialog service its view model calls back into: the
 * constructor hands itself to SettingAccountViewModel with the account and token from DataManager.
 * The view model then opens the file picker, the change password window or the server error dialog
 * through the three public methods. The auto login flag is read from and saved to the app settings
 * (AL) here, beside the view model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views;

/// <summary>
/// The account panel of the settings window: photo, name, status message, password and auto login.
/// </summary>
public partial class SettingAccount : UserControl, SettingAccountViewModel.IDialogService
{
    private SettingAccountViewModel viewModel;

    public SettingAccount()
    {
        LanguageUtil.SetLanguage();
        InitializeComponent();
        // The panel is passed as the view model's IDialogService, so the public methods below are
        // how the view model opens windows.
        viewModel = new SettingAccountViewModel(this, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        // the auto login the login view keeps
        viewModel.AutoLogin = Properties.Settings.Default.AL;
        DataContext = viewModel;
    }

    public void ShowFileWindow()
    {
        // The filter offers one type at a time, and JPEG, the first entry, is the default.
        OpenFileDialog dialog = new OpenFileDialog()
        {
            Filter = "JPEG(*.jpg)|*.jpg|PNG(*.png)|*.png|GIF(*.gif)|*.gif"
        };
        if (dialog.ShowDialog() == true)
        {
            // The picked file goes to the crop window as a personal portrait. Show is modeless, so
            // this method returns before the cropping is done.
            CropImageWindow w = new CropImageWindow(dialog.FileName)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                PortraitType = CropImageWindow.ImageType.PersonalPortrait
            };
            w.Owner = DialogUtil.FindOwnerWindow(this);
            w.Show();
        }
    }

    public void ShowChangePassword(Dictionary<string, object> param)
    {
        ChangePasswordWindow changePasswordWindow = new ChangePasswordWindow(param, false);
        changePasswordWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        changePasswordWindow.Owner = DialogUtil.FindOwnerWindow(this);
        // ShowDialog blocks until the password window closes.
        changePasswordWindow.ShowDialog();
    }

    public void ShowServiceError(int? status)
    {
        DispatcherUtil.BeginInvoke(() =>
        {
            // A status of 500 gives the line "(500)"; a null status leaves it empty.
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = status == null ? "" : "(" + status + ")"
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        });
    }

    private void AutoLogin_Click(object sender, RoutedEventArgs e)
    {
        // Copies the view model's flag into the app settings and saves them at once, so the choice
        // holds at the next start.
        Properties.Settings.Default.AL = viewModel.AutoLogin;
        Properties.Settings.Default.Save();
    }
}
