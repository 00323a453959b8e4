/*
 * Shows the privacy policy panel: it applies the language resources, loads the XAML, then binds a
 * new SettingPrivacyPolicyViewModel as its DataContext.
 */
using System.Windows.Controls;
using LorraRex.ViewModel;
using LorraRex.Util;
namespace LorraRex.Views
{
    /// <summary>
    /// SettingPrivacyPolicy.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingPrivacyPolicy : UserControl
    {
        private SettingPrivacyPolicyViewModel viewModel;
        public SettingPrivacyPolicy()
        {
            // 言語情報を取得してリソース情報に設定
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new SettingPrivacyPolicyViewModel();
            DataContext = viewModel;
        }
    }
}
