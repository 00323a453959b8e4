using System.Windows.Controls;
using LorraRex.ViewModel;
using LorraRex.Util;
namespace LorraRex.Views
{
    /// <summary>
    /// SettingSideMenu.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingSideMenu : UserControl
    {
        /// <summary>
        /// Loads the language resources, builds the settings side menu and binds it to a new
        /// SettingSideMenuViewModel.
        /// </summary>
        public SettingSideMenu()
        {
            // 言語情報を取得してリソース情報に設定
            LanguageUtil.SetLanguage();
            InitializeComponent();
            DataContext = new SettingSideMenuViewModel();
        }
    }
}
