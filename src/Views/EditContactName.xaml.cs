/*
 * A window for renaming a contact's display name, bound to an EditContactNameViewModel built from
 * the given account name. Saving, by the button or by Enter in the name box, sends the new name
 * through AccountManager and closes the window without waiting for the reply. When the service
 * answers with status 1, the contact's name is updated in memory, in the database and in
 * DataManager's name map, and a nickname-change event is dispatched. A failed request shows a
 * server error dialog instead.
 */
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for EditContactName.xaml
    /// </summary>
    public partial class EditContactName : Window, IDisposable
    {
        EditContactNameViewModel viewModel;
        public EditContactName(string accountName)
        {

            if(accountName == "")
            {
                this.Close();
            }
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new EditContactNameViewModel(accountName);
            DataContext = viewModel;
            
            // The title comes from application resources; a missing resource key makes ToString
            // throw.
            viewModel.WindowTitle = Application.Current.Resources[Constant.TitleEditDisplayName_NAME].ToString();
        }

        public void Dispose()
        {
            // Disposal only reaches the view model; closing the window is separate.
            viewModel.Dispose();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ChangeDisplayName()
        {
            // The view model's contact is replaced with CheckDBContact's result before the
            // request, so the success callback updates that instance.
            viewModel.contact = DataManager.GetInstance().CheckDBContact(viewModel.contact);
            AccountManager.GetInstance().EditContactPersonalSetting(
                new AccountManager.OnRequestSuccessHandler((data) =>
                {
                    var rootObject = data as System.Text.Json.Nodes.JsonObject;
                    int code = (int)rootObject["status"];

                    // Any status other than 1 leaves the contact, the database and the name map
                    // unchanged.
                    if (code == 1)
                    {
                        // EditDisplayName is assigned before GetDisplayName is called, so the
                        // recomputed name is read from the contact after the update.
                        viewModel.contact.EditDisplayName = viewModel.EditDisplayName;
                        viewModel.contact.NameForDisplay = viewModel.contact.GetDisplayName();
                        DBManager.GetInstance().UpdateEditDisplayName(viewModel.contact, viewModel.EditDisplayName);
                        DataManager.GetInstance().AddToEditDisplayNameMap(viewModel.contact.AccountName, viewModel.EditDisplayName);
                        MqttEvent.GetInstance().DispatchNickNameChange(MqttEvent.MqttEventFrom.None, viewModel.contact);
                    }
                })
                , new AccountManager.OnRequestFailHandler((Exception e) =>
                {
                    // Dispatcher.Invoke shows the dialog on this window's thread, whatever thread
                    // calls the failure handler.
                    Dispatcher.Invoke(() =>
                    {
                        ShowServiceErrorDialog();
                    });
                })
            , DataManager.GetInstance().GetAccount()
            , DataManager.GetInstance().GetSetting(SettingKeys.Token)
            , viewModel.contact.AccountName
            , viewModel.EditDisplayName);
        }

        private void ShowServiceErrorDialog()
        {
            // The dialog is centered on the owner found by FindOwnerWindow, and ShowDialog blocks
            // until the dialog closes.
            Window dialog = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // With original "Bob" and edited "Rob", the name is sent. With "Bob" left as "Bob", or
            // an empty original edited to "Rob", nothing is sent. An empty edited name is always
            // sent.
            if ( (viewModel.EditDisplayName != viewModel.OriEditDisplayName && viewModel.OriEditDisplayName!= "") || viewModel.EditDisplayName == "")
            {
                ChangeDisplayName();
            }
            // The window closes whether or not a request was sent; the result arrives later
            // through the callbacks.
            this.Close();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Drag the window Rectangle while the left mouse button switch is left down.
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception) { }
        }

        private void EditDisplayName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Passing nulls works because Save_Click never reads its arguments.
                Save_Click(null, null);
            }
        }
    }
}
