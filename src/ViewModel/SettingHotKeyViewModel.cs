/*
 * Hotkey settings view model that only applies the current language on creation.
 */
using LorraRex.Model;

namespace LorraRex.ViewModel
{
    class SettingHotKeyViewModel : BindableBase
    {
        public SettingHotKeyViewModel()
        {
            LanguageUtil.SetLanguage();
        }
    }

}
