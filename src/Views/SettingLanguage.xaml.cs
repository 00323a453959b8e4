/*
 * Lets the user pick the UI language from radio buttons bound to the view model's LanguageList,
 * and asks for confirmation before applying it. A new choice is recorded in viewModel.selectedLang
 * at once, and a modal dialog opens. The first button rolls the radio buttons and selectedLang
 * back to the previous language. The second button calls viewModel.SetLanguage(null). The
 * IsReseting flag keeps the rollback from re-entering the Checked handler.
 */
using System.Windows;
using System.Windows.Controls;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using LorraRex.Util;
namespace LorraRex.Views
{
    /// <summary>
    /// SettingLanguage.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingLanguage : UserControl
    {
        private SettingLanguageViewModel viewModel;
        /// <summary>
        /// True only while the rollback loop runs, so Checked events raised by setting IsSelected
        /// are ignored instead of reopening the dialog.
        /// </summary>
        private bool IsReseting = false;
        public SettingLanguage()
        {
            // 言語情報を取得してリソース情報に設定
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new SettingLanguageViewModel();
            DataContext = viewModel;
        }
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (IsReseting)
            {
                return;
            }
            else
            {
                var item = (sender as RadioButton).DataContext as LanguageData;
                // Reacts only when the bound item reports itself selected and differs from the
                // current language, so re-checking the active language does nothing.
                if (item.IsSelected && item.LanguageStr != viewModel.selectedLang)
                {
                    // The previous value is captured before selectedLang is overwritten, so the
                    // dialog's rollback can restore both the radio buttons and selectedLang.
                    string oldSelectLang = viewModel.selectedLang;
                    viewModel.selectedLang = item.LanguageStr;
                    ShowChangeLanguageDialog(oldSelectLang);
                }
            }
        }
        /// <summary>
        /// 言語変更確認ダイアログを開く
        /// </summary>
        private void ShowChangeLanguageDialog(string oldSelectLang)
        {
            var customDialog = new CustomDialog()
            {
                DialogMessage = string.Format(Application.Current.Resources["SettingLanguage_ChangeLangDialog_Content"].ToString(), LanguageUtil.getLanguageStr()),
                Button1Label = Application.Current.Resources["SettingLanguage_ChangeLangDialog_Btn1"].ToString(),
                Button2Label = Application.Current.Resources["OK"].ToString(),
                WindowTitle = Application.Current.Resources["SettingLanguage_ChangeLangDialog_Title"].ToString(),
                Button1Click = (object obj, RoutedEventArgs e1) =>
                {
                    // The flag must be set before the loop, because each IsSelected change can
                    // fire RadioButton_Checked.
                    IsReseting = true;
                    foreach (var item in viewModel.LanguageList)
                    {
                        // Only entries whose LanguageStr equals the old language end up selected;
                        // if none match, every entry is cleared.
                        item.IsSelected = item.LanguageStr.Equals(oldSelectLang);
                    }
                    IsReseting = false;
                    // Restored after the loop, so later Checked events compare against the old
                    // language again.
                    viewModel.selectedLang = oldSelectLang;
                },
                Button2Click = (object obj, RoutedEventArgs e1) =>
                {
                    // 言語情報の登録/DB更新/メイン画面起動
                    viewModel.SetLanguage(null);
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            // The owner is looked up from this control, so WindowStartupLocation.CenterOwner
            // centres the dialog over it; ShowDialog blocks until the dialog closes.
            customDialog.Owner = DialogUtil.FindOwnerWindow(this);
            customDialog.ShowDialog();
        }
    }
}
