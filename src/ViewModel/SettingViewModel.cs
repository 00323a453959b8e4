/*
 * Hosts the settings screen by switching which settings page view model is shown. The constructor
 * creates one instance of every page view model up front and starts on the account page. After
 * that, navigation is driven by the side menu: when its CurrentFunction changes, OnNavi maps the
 * index to a page and assigns CurrentViewModel, which a bound view follows. OnNavi also sets the
 * application-wide mouse cursor, which becomes a wait cursor on the privacy policy page.
 */
namespace LorraRex.ViewModel
{
    class SettingViewModel : BindableBase
    {
        private SettingSideMenuViewModel sideMenuViewModel;
        private SettingAccountViewModel accountViewModel;
        private SettingBasicViewModel basicViewModel;
        private SettingLanguageViewModel languageViewModel;
        private SettingFeedbackViewModel feedbackViewModel;
        private SettingInvitationViewModel invitationViewModel;
        private SettingPrivacyPolicyViewModel privacyPoclivyViewModel;
        private SettingVersionViewModel versionViewModel;
        private SettingBlockedListViewModel blockedListViewModel;

        /// <summary>
        /// Backing field for CurrentViewModel. It always points at one of the page instances held
        /// above, so switching pages reuses them and keeps their state.
        /// </summary>
        private BindableBase currentViewModel;

        private SettingNotificationsViewModel notificationsViewModel;
        private SettingChatViewModel chatViewModel;
        private SettingFileViewModel fileViewModel;
        private SettingChatBubbleViewModel chatBubbleViewModel;
        private SettingHotKeyViewModel hotKeyViewModel;
        public SettingViewModel(SettingSideMenuViewModel sideMenuViewModel)
        {
            LanguageUtil.SetLanguage();
            this.sideMenuViewModel = sideMenuViewModel;
            // The side menu's change notification is the only route into OnNavi from within this
            // class; OnNavi is also public for direct calls.
            sideMenuViewModel.PropertyChanged += SideMenuViewModel_PropertyChanged; ;
            accountViewModel = new SettingAccountViewModel();
            basicViewModel = new SettingBasicViewModel();
            languageViewModel = new SettingLanguageViewModel();
            feedbackViewModel = new SettingFeedbackViewModel();
            invitationViewModel = new SettingInvitationViewModel();
            privacyPoclivyViewModel = new SettingPrivacyPolicyViewModel();
            versionViewModel = new SettingVersionViewModel();
            blockedListViewModel = new SettingBlockedListViewModel(true);
            notificationsViewModel = new SettingNotificationsViewModel();
            chatViewModel = new SettingChatViewModel();
            fileViewModel = new SettingFileViewModel();
            chatBubbleViewModel = new SettingChatBubbleViewModel();
            hotKeyViewModel = new SettingHotKeyViewModel();
            // Assigns the field directly, so no change notification is raised for the starting
            // page. It matches what index 0 selects in OnNavi.
            currentViewModel = accountViewModel;
        }

        private void SideMenuViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The string must match the side menu's property name exactly; a different name would
            // stop navigation without any error.
            if (e.PropertyName == "CurrentFunction")
            {
                OnNavi(sideMenuViewModel.CurrentFunction);
            }
        }

        /// <summary>
        /// Index to page mapping; for example, index 5 shows the privacy policy page with a wait
        /// cursor, and a later index 8 shows notifications and clears the cursor. Index 3 only
        /// resets the cursor and keeps the current page. Indices outside 0 to 12 match no case and
        /// change neither the page nor the cursor.
        /// </summary>
        public void OnNavi(int currentFunction)
        {
            switch (currentFunction)
            {
                case 0:
                    CurrentViewModel = accountViewModel;
                    // Setting Mouse.OverrideCursor to null lets each element show its own cursor
                    // again.
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 1:
                    CurrentViewModel = languageViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 2:
                    CurrentViewModel = basicViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 3:
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 4:
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    CurrentViewModel = versionViewModel;
                    break;
                case 5:
                    CurrentViewModel = privacyPoclivyViewModel;
                    // This override applies across the application and stays in place until
                    // another index resets the cursor to null.
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    break;
                case 6:
                    CurrentViewModel = feedbackViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 7:
                    CurrentViewModel = blockedListViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 8:
                    CurrentViewModel = notificationsViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 9:
                    CurrentViewModel = chatViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 10:
                    CurrentViewModel = fileViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 11:
                    CurrentViewModel = chatBubbleViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
                case 12:
                    CurrentViewModel = hotKeyViewModel;
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    break;
            }
        }

        public BindableBase CurrentViewModel
        {
            get => currentViewModel;
            set
            {
                // The name passed here must stay "CurrentViewModel", since bindings refresh by
                // matching it to the property.
                SetProperty(ref currentViewModel, value, "CurrentViewModel");
                
            }
        }
    }
}
