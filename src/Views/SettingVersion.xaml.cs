/*
 * Shows the version panel bound to a new SettingVersionViewModel, after applying language
 * resources. Its button opens an update-check window.
 */
using System.Windows;
using System.Windows.Controls;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// SettingVersion.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingVersion : UserControl
    {
        public SettingVersion()
        {
            // 言語情報を取得してリソース情報に設定
            LanguageUtil.SetLanguage();
            InitializeComponent();
            DataContext = new SettingVersionViewModel();
        }
        /// <summary>
        /// アップデート確認画面表示
        /// </summary>
        /// <param name="sender">イベント引数</param>
        /// <param name="e">ボタンクリックイベント</param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // アップデート確認画面
            UpdateProgressWindow updateProgressWindow = new UpdateProgressWindow();
            // The window is centred on the screen because it is not given an owner.
            updateProgressWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Show is non-modal, so the handler returns at once and every click opens another
            // window.
            updateProgressWindow.Show();
        }
    }
}
