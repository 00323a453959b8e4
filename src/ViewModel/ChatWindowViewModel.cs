/*
 * Gives the chat window its icons and a network-error flag. A dispatcher timer checks network
 * availability every second on the UI thread and updates IsNetworkError, which HideNoNetwork can
 * suppress until the network comes back. Dispose stops the timer and detaches its handler.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Command;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Windows;
using Application = System.Windows.Application;

namespace LorraRex.ViewModel
{
    class ChatWindowViewModel : BindableBase, IDisposable
    {
        
        #region 네트워크 체크 시간 정의
        System.Windows.Threading.DispatcherTimer checkNetworkTimer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        #endregion
        bool isMaximized;
        public bool HideNoNetwork = false;
        bool isNetworkError = false;

        public ChatWindowViewModel()
        {
            LanguageUtil.SetLanguage();
            checkNetworkTimer.Tick += checkNetworkTimer_Tick;
            checkNetworkTimer.Start();

            this.TopBarLogo = "/Resources/topbar_logo_register.png";
            this.AppIcon = "/Resources/app_icon64_new.ico";
        }
        /// <summary>
        /// HideNoNetwork is reset as soon as the network is available, so dismissing the error
        /// silences only the current outage. For example, if the flag is set during an outage,
        /// IsNetworkError stays false, and the next outage shows it again.
        /// </summary>
        private void checkNetworkTimer_Tick(object sender, EventArgs e)
        {
            bool isError = !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            if (HideNoNetwork && !isError) { HideNoNetwork = false; }
            IsNetworkError = isError && !HideNoNetwork;

            GC.Collect();
        }
        public bool IsMaximized
        {
            get
            {
                return isMaximized;
            }
            set
            {
                if (isMaximized != value)
                {
                    isMaximized = value;
                    OnPropertyChanged("IsMaximized");
                }
            }
        }
        
        public bool IsNetworkError
        {
            get
            {
                return isNetworkError;
            }
            set
            {
                if (isNetworkError != value)
                {
                    isNetworkError = value;
                    OnPropertyChanged("IsNetworkError");
                }
            }
        }

        /// <summary>
        /// Stopping the timer releases the dispatcher's hold on it; detaching the handler drops its
        /// reference to this instance.
        /// </summary>
        public void Dispose()
        {
            checkNetworkTimer.Stop();
            checkNetworkTimer.Tick -= checkNetworkTimer_Tick;
        }

        public string AppIcon { get; set; }
        public string TopBarLogo { get; set; }
    }
}
