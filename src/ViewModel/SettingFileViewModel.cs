/*
 * Exposes the download folder path for the file settings view, applying the current language on
 * creation and notifying the view only when the path actually changes.
 */
using LorraRex.Command;

namespace LorraRex.ViewModel
{
    class SettingFileViewModel : BindableBase
    {
        public SettingFileViewModel()
        {
            LanguageUtil.SetLanguage();
        }

        private string downloadPath = "";
        public string DownloadPath
        {
            get => downloadPath;
            set
            {
                if (downloadPath != value)
                {
                    downloadPath = value;
                    OnPropertyChanged(nameof(DownloadPath));
                }
            }
        }
    }
}
