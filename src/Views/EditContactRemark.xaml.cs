/*
 * A WPF window for editing a contact's remark, or for showing arbitrary text with an optional save
 * button and a caller-chosen title. On save, ChangeRemark resolves the contact through
 * DataManager, cleans the typed text and sends it to the account service. Only a reply whose
 * status is 1 writes the remark to the database and the contact cache, updates the UI on the
 * dispatcher and raises a remark-change event. The window closes right after the request is
 * issued, without waiting for the reply, and typing is capped by the view model's RemarkLimit.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.ViewModel;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Api.Account;
using LorraRex.Mqtt.Handler;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// EditContactRemark.xaml 的互動邏輯
    /// </summary>
    public partial class EditContactRemark : Window, IDisposable
    {
        /// <summary>
        /// Remark as it was when the window opened, so that saving unchanged text sends no request.
        /// </summary>
        private String OriRemark = "";
        private EditContactRemarkViewModel viewModel;
        private Contact Contact;
        public EditContactRemark(Contact contact)
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            viewModel = new EditContactRemarkViewModel("");
            this.DataContext = viewModel;
            // With a null contact the window closes at once and Contact stays null.
            if (contact != null)
            {
                viewModel.Remark = contact.Remark;
                OriRemark = contact.Remark;
                Contact = contact;
            }
            else
            {
                Close();
            }
            viewModel.WindowTitle = Application.Current.Resources["Editcontactremark"].ToString();
        }

        /// <summary>
        /// This constructor never sets Contact or OriRemark; showSave and contentEnabled control
        /// whether the text can be edited and saved.
        /// </summary>
        public EditContactRemark(string content, bool showSave, bool contentEnabled, string title = "")
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            viewModel = new EditContactRemarkViewModel("");
            this.DataContext = viewModel;
            viewModel.ShowSave = showSave;
            viewModel.Remark = content;
            viewModel.ContentEnabled = contentEnabled;
            viewModel.WindowTitle = title;
        }

        public void Dispose()
        {
            viewModel.Dispose();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Applies only to a contact without a positive ID: it reuses the cached contact with the
        /// same account name, or creates a database row and copies a non-empty photo key onto it,
        /// then replaces Contact with the result.
        /// </summary>
        private void CheckDBContact()
        {
            if (Contact.ID <= 0)
            {
                Contact contact = DataManager.GetInstance().GetContact(Contact.AccountName);
                if (contact == null)
                {
                    contact = DBManager.GetInstance().AddContact(Contact.AccountName, Contact.DisplayName, Contact.UserId);
                    if (!ProfileHandler.IsEmptyPhotoKey(Contact.PhotoKey))
                    {
                        contact.PhotoKey = Contact.PhotoKey;
                        DBManager.GetInstance().UpdatePhotoKey(contact, Contact.PhotoKey);
                    }
                }
                Contact = contact;
            }
        }

        private void ChangeRemark()
        {
            String modi_remark;
            try
            {
                // Later steps use the contact object that DataManager returns here, not the one
                // passed to the constructor.
                Contact = DataManager.GetInstance().CheckDBContact(Contact);
                // The raw text is compared, so an edit that only adds whitespace still goes
                // through.
                if (OriRemark == textRemark.Text)
                {
                    return;
                }

                modi_remark = textRemark.Text.TrimStart();
                // Removes a trailing backslash, space, CR or LF one at a time and trims the
                // remaining run of spaces and line breaks after each removal. For example, "hi
                // \\\r\n" loses '\n' and then '\r' to become "hi \\", then loses the backslash and
                // the space to become "hi". Backslashes inside the text are kept.
                while( modi_remark != "" && (modi_remark.EndsWith("\\", StringComparison.Ordinal)
                        || modi_remark.EndsWith(' ') 
                        || modi_remark.EndsWith('\r')
                        || modi_remark.EndsWith('\n')) )
                {
                    modi_remark = modi_remark.Substring(0, modi_remark.Length - 1);
                    modi_remark = modi_remark.TrimEnd(['\r', '\n', ' ']);
                }

                // The success callback reads an integer "status" from the JSON reply; any value
                // other than 1 leaves local data untouched.
                AccountManager.GetInstance().EditContactPersonalSetting((data) =>
                {
                    var json_data = data as System.Text.Json.Nodes.JsonObject;
                    int status = (int)json_data["status"];
                    if (status == 1)
                    {
                        DBManager.GetInstance().UpdateRemark(Contact, modi_remark);
                        DataManager.GetInstance().SetContact(Contact.AccountName, Contact);

                        // The text box and Contact.Remark are set through the dispatcher because
                        // they touch UI-bound state from the reply callback.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            textRemark.Text = modi_remark;
                            Contact.Remark = modi_remark;
                        });

                        Mqtt.Event.MqttEvent.GetInstance().DispatchRemarkChange(Mqtt.Event.MqttEvent.MqttEventFrom.None, Contact);

                    }
                }, (e) =>
                {
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), Contact.AccountName, null, 
                        modi_remark, -1, -1, -1);
            }
            catch (Exception)
            {
                // Catches exceptions raised while the request is being prepared or sent, resets
                // any wait cursor and shows the server error dialog.
                DispatcherUtil.BeginInvoke(() =>
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    ShowServiceErrorDialog();
                });
            }
        }

        private void ShowServiceErrorDialog()
        {
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = LorraRex.Util.DialogUtil.FindOwnerWindow(this)
            };
            dialog.ShowDialog();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            this.ChangeRemark();
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }


        private void textRemark_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput fires before the new text is inserted, so the length is checked
            // before the input. With a limit of 20, a 21st character is still accepted, and only
            // later input is blocked.
            if((sender as TextBox).Text.Length > viewModel.RemarkLimit)
            {
                e.Handled = true;

                viewModel.AlertMsg = Application.Current.Resources["alert_message_remark_limit"].ToString();
                (this.FindResource("AlertStoryboard") as System.Windows.Media.Animation.Storyboard).Begin();

                // Restores the text from the view model and moves the caret back by one position,
                // never below zero.
                int iPos = (sender as TextBox).SelectionStart;
                (sender as TextBox).Text = viewModel.Remark;
                (sender as TextBox).SelectionStart = iPos > 0 ? iPos - 1 : 0;
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button is not pressed, and that exception is
                // ignored here.
                if (e.ChangedButton == MouseButton.Left) this.DragMove();
            }
            catch (Exception) { }
        }
    }
}
