/*
 * Drives the settings side menu. The click command carries an item index that becomes
 * CurrentFunction, and index 3 also turns on ShowAbout. Menu state lives in a
 * SettingSideMenuModel. Basic-settings visibility, the new-version badge, the app icon and the
 * about caption are read once at construction.
 */
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Model;
using LorraRex.Util;
using TalleraServiceUtil = LorraRex.Util.ResourceKeys;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.ViewModel
{
    class SettingSideMenuViewModel : BindableBase
    {
        private SettingSideMenuModel settingSideMenuModel;

        public SettingSideMenuViewModel()
        {
            LanguageUtil.SetLanguage();
            settingSideMenuModel = new SettingSideMenuModel();
            ItemClickCommand = new SimpleCommand(OnItemClick, CanClick);

            // Basic settings are hidden only when IsOPVersion is exactly "1", and any other value
            // keeps them shown.
            showBasicSetting = DataManager.GetInstance().GetSetting(SettingKeys.IsOPVersion) != "1";

            AppIcon = AppUtil.GetAppIconName();
            // The PLATFORM_NAME resource is used as a format string, with the app name as its only
            // argument.
            SettingAbout = string.Format(Application.Current.Resources[TalleraServiceUtil.PLATFORM_NAME].ToString(), ConstantUtil.AppName);
            // The badge reflects HasNewLastVer at construction time only.
            ShowNewLastVer = DataManager.GetInstance().HasNewLastVer;
        }

        private bool showBasicSetting = true;
        public bool ShowBasicSetting {
            get => showBasicSetting;
            set
            {
                if (showBasicSetting != value)
                {
                    showBasicSetting = value;
                    OnPropertyChanged(nameof(ShowBasicSetting));
                }
            }
        }

        public ICommand ItemClickCommand { get; set; }

        /// <summary>
        /// The parameter must parse as an integer, otherwise int.Parse throws. ShowAbout is set
        /// before CurrentFunction, so it is already updated when CurrentFunction notifies. Example:
        /// "3" → ShowAbout true and CurrentFunction 3, while "1" → ShowAbout false and
        /// CurrentFunction 1.
        /// </summary>
        private void OnItemClick(object value)
        {
            int nIndex = int.Parse(value.ToString());

            ShowAbout = nIndex == 3;
            CurrentFunction = nIndex;
         
        }

        /// <summary>
        /// Every item is always clickable.
        /// </summary>
        private bool CanClick(object value)
        {
            return true;
        }

        public bool ShowAbout
        {
            get { return settingSideMenuModel.ShowAbout; }
            set
            {
                if (settingSideMenuModel.ShowAbout != value)
                {
                    settingSideMenuModel.ShowAbout = value;
                    OnPropertyChanged(nameof(ShowAbout));
                }
            }
        }

        public int CurrentFunction
        {
            get { return settingSideMenuModel.CurrentFunction; }
            set
            {
                if (settingSideMenuModel.CurrentFunction != value)
                {
                    settingSideMenuModel.CurrentFunction = value;
                    OnPropertyChanged(nameof(CurrentFunction));
                }
            }
        }

        private bool showNewLastVer;
        public bool ShowNewLastVer
        {
            get { return showNewLastVer; }
            set
            {
                if (showNewLastVer != value)
                {
                    showNewLastVer = value;
                    OnPropertyChanged(nameof(ShowNewLastVer));
                }
            }
        }

        public string AppIcon { get; set; }

        public string SettingAbout { get; set; }
        
    }
}
