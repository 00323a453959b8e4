/*
 * Code-behind for the SettingHotKey view that applies the language setting, loads the XAML and
 * binds a new SettingHotKeyViewModel as DataContext.
 */
using LorraRex.ViewModel;
using LorraRex.Util;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Views;

/// <summary>
/// SettingHotKey.xaml の相互作用ロジック
/// </summary>
public partial class SettingHotKey : UserControl
{
    private SettingHotKeyViewModel viewModel;

    public SettingHotKey()
    {
        LanguageUtil.SetLanguage();
        InitializeComponent();

        viewModel = new SettingHotKeyViewModel();
        DataContext = viewModel;
    }
}
