using System.ComponentModel;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// One entry of the language setting list: made from the language's English name ("Korean", ...); LanguageStr
    /// is the code the setting keeps (LanguageSetting, "Ko"/"En"/"Ja"/"Cn" as LanguageUtil reads it) and
    /// LanguageName the name shown in the list.
    /// </summary>
    public class LanguageData : INotifyPropertyChanged
    {
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public LanguageData(string language)
        {
            switch (language)
            {
                case "Korean":
                    LanguageStr = "Ko";
                    LanguageName = "한국어";
                    break;
                case "Japanese":
                    LanguageStr = "Ja";
                    LanguageName = "日本語";
                    break;
                case "Chinese":
                    LanguageStr = "Cn";
                    LanguageName = "中文";
                    break;
                default:
                    LanguageStr = "En";
                    LanguageName = "English";
                    break;
            }
        }

        public string LanguageStr { get; }

        public string LanguageName { get; }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
    }
}
