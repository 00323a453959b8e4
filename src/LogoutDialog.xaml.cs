/*
 * Shows a logout prompt inside a host window, with the user's nickname in its title. Cancel only
 * closes the host, while the two logout buttons close it and then raise DoLogout, with needDelete
 * false or true to say whether local data should also be deleted.
 */
using System.Windows;
using System.Windows.Controls;
using LorraRex.Util;
using LorraRex.Data;
using System.Data.SQLite;
using LorraRex.DB;
using LorraRex.Views;

namespace LorraRex
{
    /// <summary>
    /// LogoutDialog.xaml 的互動邏輯
    /// </summary>
    public partial class LogoutDialog : UserControl
    {
        public delegate void LogoutHandler(bool needDelete);

        /// <summary>
        /// The owner must subscribe before a logout button is pressed; the handler gets true only
        /// from the logout-and-delete button.
        /// </summary>
        public event LogoutHandler DoLogout;

        public LogoutDialog()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            DataContext = this;
            // The localized format string takes the saved nickname as its {0} argument.
            titleLogout.Text = string.Format(Application.Current.Resources["String_Logout_MS"].ToString(), DataManager.GetInstance().GetSetting(SettingKeys.Nickname));
            LogoImg = "/Resources/logo.png";
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        // 登出
        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            // The host window is closed before the event is raised, so the handler runs after the
            // prompt is gone.
            Window.GetWindow(this).Close();
            DoLogout.Invoke(false);
        }

        // 登出並且刪除資料
        private void btnLogoutAndDelete_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
            DoLogout.Invoke(true);                
        }

        public string LogoImg { get; set; }
    }
}
