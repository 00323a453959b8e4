/*
 * Holds one selectable theme-colour choice for binding. The constructor maps a numeric id to a
 * colour constant, and IsSelected tracks whether the choice is picked. Each setter raises
 * PropertyChanged only when its value changes.
 */
using System;
using System.ComponentModel;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    class AppColorData : INotifyPropertyChanged
    {
        /// <summary>
        /// Ids 1 to 19 each map to one theme-colour constant. Any other id, including 0 or a
        /// negative, matches no case, so BackgroundColor keeps its initial empty string.
        /// </summary>
        public AppColorData(int colorId)
        {
            // Field initializers run before this body, so colorId is 0 here. A nonzero id
            // therefore raises a notification, but no handler can be attached yet during
            // construction.
            this.ColorId = colorId;
            switch (this.ColorId)
            {
                case 1:
                    this.BackgroundColor = Constants.APP_THEME_GREEN_COLOR;
                    break;
                case 2:
                    this.BackgroundColor = Constants.APP_THEME_BLUE_COLOR;
                    break;
                case 3:
                    this.BackgroundColor = Constants.APP_THEME_L_BLUE_COLOR;
                    break;
                case 4:
                    this.BackgroundColor = Constants.APP_THEME_L_GREEN_COLOR;
                    break;
                case 5:
                    this.BackgroundColor = Constants.APP_THEME_PINK_COLOR;
                    break;
                case 6:
                    this.BackgroundColor = Constants.APP_THEME_RED_COLOR;
                    break;
                case 7:
                    this.BackgroundColor = Constants.APP_THEME_PURPLE_COLOR;
                    break;
                case 8:
                    this.BackgroundColor = Constants.APP_THEME_DARK_PINK_COLOR;
                    break;
                case 9:
                    this.BackgroundColor = Constants.APP_THEME_BROWN_COLOR;
                    break;
                case 10:
                    this.BackgroundColor = Constants.APP_THEME_DARK_BLUE_COLOR;
                    break;
                case 11:
                    this.BackgroundColor = Constants.APP_THEME_NAVY_COLOR;
                    break;
                case 12:
                    this.BackgroundColor = Constants.APP_THEME_BLACK_COLOR;
                    break;
                case 13:
                    this.BackgroundColor = Constants.APP_THEME_ORANGE_COLOR;
                    break;
                case 14:
                    this.BackgroundColor = Constants.APP_THEME_DARK_GREEN_COLOR;
                    break;
                case 15:
                    this.BackgroundColor = Constants.APP_THEME_DARK_RED_COLOR;
                    break;
                case 16:
                    this.BackgroundColor = Constants.APP_THEME_DARK_L_BLUE_COLOR;
                    break;
                case 17:
                    this.BackgroundColor = Constants.APP_THEME_BLOOD_ORANGE_COLOR;
                    break;
                case 18:
                    this.BackgroundColor = Constants.APP_THEME_GRADIENT_DARK_COLOR;
                    break;
                case 19:
                    this.BackgroundColor = Constants.APP_THEME_GRADIENT_COLOR;
                    break;

            }
        }

        private string backgroundColor = "";
        /// <summary>
        /// Nothing in this class sets IsSelected after construction, so it starts false until a
        /// caller changes it.
        /// </summary>
        private bool isSelected = false;
        private int colorId = 0;

        public string BackgroundColor
        {
            get { return backgroundColor; }
            set
            {
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    NotifyPropertyChanged(nameof(BackgroundColor));
                }
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public int ColorId
        {
            get { return colorId; }
            set
            {
                if (colorId != value)
                {
                    colorId = value;
                    NotifyPropertyChanged(nameof(ColorId));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null check skips raising when no handler is attached. The handler is read twice, so
        /// a handler removed on another thread between the check and the call is not guarded
        /// against here.
        /// </summary>
        protected void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
