/*
 * Backs the notification settings view: builds its description from a resource format string
 * filled with Constant.MONTH_LIMIT and holds the balloon-text option, which starts off.
 */
using LorraRex.Command;
using LorraRex.DB;
using LorraRex.Model;
using LorraRex.Util;
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace LorraRex.ViewModel
{
    class SettingNotificationsViewModel : BindableBase
    {
        public SettingNotificationsViewModel()
        {
            LanguageUtil.SetLanguage();

            NotificationDescription = string.Format(Application.Current.Resources["003_dialog_preferences_desc_notification"].ToString(), Constant.MONTH_LIMIT);
        }

        public String NotificationDescription { get; set; }

        private bool balloonDisplayText = false;

        /// <summary>
        /// Raises PropertyChanged only on a real change; nothing here saves the value.
        /// </summary>
        public bool BalloonDisplayText
        {
            get => balloonDisplayText;
            set
            {
                if (balloonDisplayText != value)
                {
                    balloonDisplayText = value;
                    OnPropertyChanged(nameof(BalloonDisplayText));
                }
            }
        }
    }
}
