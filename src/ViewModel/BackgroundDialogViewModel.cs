/*
 * Holds bindable state for a wallpaper-selection dialog: a fixed app icon path, the offered
 * default wallpapers, the chosen one, a title and two flags. Setters raise PropertyChanged only on
 * a real change, except DefaultWallpaper, which raises on every assignment.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    class BackgroundDialogViewModel : BindableBase
    {
        public BackgroundDialogViewModel()
        {
            // AppIcon is an auto-property without change notification, so its value has to be in
            // place before the view binds.
            AppIcon = "/Resources/TalleraLogo_new.png";
        }

        private ObservableCollection<string> defaultWallpaper;

        public string AppIcon { get; set; }

        public ObservableCollection<string> DefaultWallpaper
        {
            get
            {
                return defaultWallpaper;
            }
            set
            {
                // No equality check, so reassigning the same collection still notifies and makes
                // bindings re-read it.
                this.defaultWallpaper = value;
                OnPropertyChanged("DefaultWallpaper");
            }
        }

        /// <summary>
        /// Compared by string value, so setting an equal path raises no notification.
        /// </summary>
        private string currentDefaultWallpaper;
        public string CurrentDefaultWallpaper
        {
            get
            {
                return this.currentDefaultWallpaper;
            }
            set
            {
                if (this.currentDefaultWallpaper != value)
                {
                    this.currentDefaultWallpaper = value;
                    OnPropertyChanged("CurrentDefaultWallpaper");
                }
            }
        }

        private string titleText;
        public string TitleText
        {
            get
            {
                return this.titleText;
            }
            set
            {
                if (this.titleText != value)
                {
                    this.titleText = value;
                    OnPropertyChanged("TitleText");
                }
            }
        }

        /// <summary>
        /// Both flags start false and notify only when flipped.
        /// </summary>
        private bool defaultBG = false;
        public bool DefaultBG
        {
            get
            {
                return this.defaultBG;
            }
            set
            {
                if (this.defaultBG != value)
                {
                    this.defaultBG = value;
                    OnPropertyChanged("DefaultBG");
                }
            }
        }

        private bool defaultBGVisibility = false;
        public bool DefaultBGVisibility
        {
            get
            {
                return this.defaultBGVisibility;
            }
            set
            {
                if (this.defaultBGVisibility != value)
                {
                    this.defaultBGVisibility = value;
                    OnPropertyChanged("DefaultBGVisibility");
                }
            }
        }
    }
}
