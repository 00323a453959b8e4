/*
 * Sets the UI language before loading the XAML, then binds the control to a new basic settings
 * view model as its data context.
 */
using CommunityToolkit.Mvvm.Input;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.Views
{
    /// <summary>
    /// SettingBasic.xaml 的交互逻辑
    /// </summary>
    public partial class SettingBasic : UserControl
    {
        public SettingBasic()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.DataContext = new ViewModel.SettingBasicViewModel();
        }

    }
}
