/*
 * Shows and stores the balloon-text notification setting as a checkbox-style boolean. The
 * constructor reads the stored string through the DataManager singleton, and the click handler
 * writes the view model's current value back as "1" or "0".
 */
using System.Windows;
using System.Windows.Controls;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// SettingNotifications.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingNotifications : UserControl
    {
        private SettingNotificationsViewModel viewModel;
        public SettingNotifications()
        {
            InitializeComponent();
            viewModel = new SettingNotificationsViewModel();
            DataContext = viewModel;
            
            string BalloonDisplayText = LorraRex.Data.DataManager.GetInstance().GetSetting(LorraRex.DB.SettingKeys.BalloonDisplayText);
            // Only the exact string "1" gives true; "0", null or any other value gives false.
            viewModel.BalloonDisplayText = BalloonDisplayText == "1";
        }
        private void BalloonDisplayText_Click(object sender, RoutedEventArgs e)
        {
            // Stores the flag as "1" or "0", the same form the constructor reads back.
            LorraRex.Data.DataManager.GetInstance().SetSetting(LorraRex.DB.SettingKeys.BalloonDisplayText, viewModel.BalloonDisplayText ? "1" : "0");
        }
    }
}
