/*
 * Code-behind for a chat settings panel: the constructor reads the MessageSend, ShowDraft and
 * PreviewUrl settings from the DataManager singleton into a new SettingChatViewModel that becomes
 * the DataContext, and the event handlers write the user's choices back through SetSetting.
 * Changes to the draft option also broadcast a MainMenuAction of type ReloadChatroom through
 * WeakReferenceMessenger.Default. The JustChecked flag links ShowDraft_Checked and
 * RadioButton_Click so that one press is not applied twice.
 */
using System.Windows;
using System.Windows.Controls;

using LorraRex.ViewModel;
using LorraRex.Data;
using LorraRex.DB;

using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util.NewMvvmAction;
using CommunityToolkit.Mvvm.Messaging.__Internals;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for SettingChat.xaml
    /// </summary>
    public partial class SettingChat : UserControl
    {
        SettingChatViewModel viewModel;

        /// <summary>
        /// Set by ShowDraft_Checked and cleared by the next RadioButton_Click, which then skips its
        /// own toggle.
        /// </summary>
        bool JustChecked = false;
        
        public SettingChat()
        {
            InitializeComponent();
            viewModel = new SettingChatViewModel();
            DataContext = viewModel;

            var messageSend = DataManager.GetInstance().GetSetting(SettingKeys.MessageSend);
            viewModel.MessageSendAlt = messageSend.Equals(dbzi.ro9grkz0("", "", 1, 1));
            // MessageSendEnter is kept as the inverse of MessageSendAlt, so exactly one of the two
            // send options is set.
            viewModel.MessageSendEnter = !viewModel.MessageSendAlt;

            var showDraft = DataManager.GetInstance().GetSetting(SettingKeys.ShowDraft);
            viewModel.ShowDraft = showDraft.Equals(dbzi.ro9grkz0("", "", 1, 1));

            var previewUrl = DataManager.GetInstance().GetSetting(SettingKeys.PreviewUrl);
            // Uses == rather than Equals, so a null stored value gives true here instead of
            // throwing.
            viewModel.PreviewUrl = previewUrl == (dbzi.ro9grkz0("", "", 1, 1)) ? false : true;
        }

        private void Enter_Checked(object sender, RoutedEventArgs e)
        {
            DataManager.GetInstance().SetSetting(SettingKeys.MessageSend, dbzi.ro9grkz0("", "", 1, 1));
        }

        private void Alt_Checked(object sender, RoutedEventArgs e)
        {
            DataManager.GetInstance().SetSetting(SettingKeys.MessageSend, dbzi.ro9grkz0("", "", 1, 1));
        }

        private void ShowDraft_Checked(object sender, RoutedEventArgs e)
        {
            JustChecked = true;

            // Stores a value chosen from the current viewModel.ShowDraft, then asks the main menu
            // to reload the chatroom so the change is shown.
            DataManager.GetInstance().SetSetting(SettingKeys.ShowDraft, viewModel.ShowDraft ? dbzi.ro9grkz0("", "", 1, 1) : dbzi.ro9grkz0("", "", 1, 1));

            WeakReferenceMessenger.Default.Send(new MainMenuAction()
            {
                Type = MainMenuActionType.ReloadChatroom
            });
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // When Checked has just handled this press, the flag is consumed and nothing else
            // happens; otherwise the click flips ShowDraft itself, persists it and sends the same
            // reload message.
            if (JustChecked)
            {
                JustChecked = false;
                return;
            }

            viewModel.ShowDraft = !viewModel.ShowDraft;
            DataManager.GetInstance().SetSetting(SettingKeys.ShowDraft, viewModel.ShowDraft ? dbzi.ro9grkz0("", "", 1, 1) : dbzi.ro9grkz0("", "", 1, 1));

            WeakReferenceMessenger.Default.Send(new MainMenuAction()
            {
                Type = MainMenuActionType.ReloadChatroom
            });
        }

        private void PreviewUrl_Click(object sender, RoutedEventArgs e)
        {
            // Persists whatever viewModel.PreviewUrl holds at click time; unlike the draft option,
            // no reload message is sent.
            DataManager.GetInstance().SetSetting(SettingKeys.PreviewUrl, viewModel.PreviewUrl ? dbzi.ro9grkz0("", "", 1, 1) : dbzi.ro9grkz0("", "", 1, 1));
        }
    }
}
