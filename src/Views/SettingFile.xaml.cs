/*
 * Code-behind for the download-folder setting: the constructor loads the stored path from
 * DataManager into the view model. Change_Click lets the user choose a new location, stores it
 * under SettingKeys.DownloadPath and then updates the view model.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Views;

/// <summary>
/// SettingFile.xaml の相互作用ロジック
/// </summary>
public partial class SettingFile : UserControl
{
    private SettingFileViewModel viewModel;

    public SettingFile()
    {
        InitializeComponent();
        viewModel = new SettingFileViewModel();
        DataContext = viewModel;

        viewModel.DownloadPath = DataManager.GetInstance().GetDownloadPath();
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        // A WinForms SaveFileDialog serves as a folder picker. Only the directory of the accepted
        // name is kept, so C:\Videos\x.jpg becomes C:\Videos.
        using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
        {
            dlg.FileName = Application.Current.Resources["file_filter_folder"].ToString();
            dlg.Filter = Application.Current.Resources["file_filter_folder"] + "|*.jpg";

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var path = Path.GetDirectoryName(dlg.FileName);
                // The setting is saved first, and then the bound view model is updated to show the
                // same path.
                DataManager.GetInstance().SetSetting(SettingKeys.DownloadPath, path);
                viewModel.DownloadPath = path;
            }
        }
    }
}
