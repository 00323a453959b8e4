/*
 * Exposes the mute-push setting to the settings view. IsMutePush reads and writes it through the
 * DataManager singleton as the strings "1" and "0", and raises a change notification after each
 * write.
 */
using System.Windows.Input;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    internal class SettingBasicViewModel : BindableBase
    {
        public SettingBasicViewModel()
        {
            LanguageUtil.SetLanguage();

            CheckCommand = new SimpleCommand(OnCheckBoxCheck, CanCheck);
        }

        /// <summary>
        /// Always returns true, so CheckCommand is always enabled.
        /// </summary>
        private bool CanCheck(object parameter)
        {
            return true;
        }

        private void OnCheckBoxCheck(object parameter)
        {
           
        }

        public ICommand CheckCommand { get; set; }

        public bool IsMutePush
        {
            get
            {
                // Any stored value other than "1", including null, reads as false.
                return DataManager.GetInstance().GetMutePush() == "1";
            }
            set
            {
                if (value)
                    DataManager.GetInstance().SetMutePush("1");
                else
                    DataManager.GetInstance().SetMutePush("0");
                OnPropertyChanged("IsMutePush");
            }
        }
    }
}
