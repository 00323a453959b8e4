/*
 * Code-behind that applies the language setting and then loads the XAML, with no DataContext or
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Views;

/// <summary>
/// SettingInvitation.xaml の相互作用ロジック
/// </summary>
public partial class SettingInvitation : UserControl
{
    public SettingInvitation()
    {
        LanguageUtil.SetLanguage();
        InitializeComponent();
    }
}
