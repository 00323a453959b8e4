/*
 * Code-behind for the add-contact window. It builds a MainMenuAddGroupViewModel, loads the country
 * list and the official-account list, and responds to actions the view model raises through
 * HandleAddContactAction by showing block, verify-code, hCaptcha or error dialogs through the
 * dispatcher. The contact, phone and official tabs set viewModel.Mode to 0, 1 and 2. Rows in the
 * official list can be added straight away through AccountManager.AddFriend, which writes the
 * contact to the local database and broadcasts it, or opened as a contact or group card. The
 * window subscribes to the MqttEvent language-change and logout events in its constructor, removes
 * them in OnClosed, and closes itself when either one fires.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using LorraRex.Views;
using static LorraRex.ViewModel.MainMenuAddGroupViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using LOC = LorraRex.Util.ResourceKeys;

namespace LorraRex
{
    /// <summary>
    /// Interaction logic for AddContactWindow.xaml
    /// </summary>
    /// 
    public partial class AddContactWindow : Window
    {

        /// <summary>
        /// The one view model for this window's lifetime. It is also the DataContext, so the XAML
        /// bindings and these handlers share the same state.
        /// </summary>
        MainMenuAddGroupViewModel viewModel;
        /// <summary>
        /// Maps each official-list group name to whether its Expander was last expanded (true) or
        /// collapsed (false). Offical_Expanded and Offical_Collapsed write it, and
        /// Offical_Initialized reads it when a new Expander is created.
        /// </summary>
        Dictionary<string, bool> ExpandMap = new Dictionary<string, bool>();

        /// <summary>
        /// A non-empty searchText pre-fills the search box. Window_Activated then moves to the
        /// contact tab if needed and places the caret at the end of the text.
        /// </summary>
        public AddContactWindow(string searchText = "")
        {
            // Called before InitializeComponent, so whatever it configures is in place while the
            // XAML loads.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new MainMenuAddGroupViewModel();
            // The view model asks for dialogs through this command, and HandleAddContact chooses
            // one by the action type.
            viewModel.HandleAddContactAction = new SimpleCommand(HandleAddContact);
            viewModel.LoadCountryList();
            // Starts the official-account request. Its success callback chains GetRecommand, so
            // recommended chatrooms are requested only after that request returns result 1.
            LoadOfficial();
            this.DataContext = viewModel;
            gridMain.MouseDown += MainGrid_MouseDown;

            // From here until OnClosed removes them, the MqttEvent singleton holds references to
            // this window through these handlers.
            MqttEvent.GetInstance().OnChangeLanguage += CloseWindowEvent;
            MqttEvent.GetInstance().OnDoLogout += CloseWindowEvent;

            // Because the parameter defaults to an empty string, only an explicit non-empty value
            // replaces the view model's SearchText.
            if (searchText != "")
            {
                viewModel.SearchText = searchText;
            }
        }

        /// <summary>
        /// Takes an AddContactAction from the view model and opens the matching dialog. Each branch
        /// is queued through DispatcherUtil.InvokeAsync rather than run inline. Action types that
        /// are not listed here do nothing.
        /// </summary>
        private void HandleAddContact(object param)
        {
            AddContactAction action = param as AddContactAction;
            switch (action.Type) {
                case AddContactActionType.ShowSearchBlockDialog:
                    DispatcherUtil.InvokeAsync(() =>
                    {
                        // Param is unboxed as long, so the sender must box a long value. It is
                        // passed to ShowSearchBlockDialog as the ttl shown in the message.
                        ShowSearchBlockDialog((long)action.Param);
                    });
                    break;
                case AddContactActionType.SearchShowVerifyCode:
                    DispatcherUtil.InvokeAsync(() =>
                    {
                        // Param is the "from" value and Param2 the search text. VERIFY_MODE_SEARCH
                        // makes ShowVerifyWindow pass a successful result to HandleSearchMember.
                        ShowVerifyWindow(action.Param as string, action.Param2 as string, LorraRex.Util.Constants.VERIFY_MODE_SEARCH);
                    });
                    break;
                case AddContactActionType.ShowHCaptchaVerify:
                    DispatcherUtil.InvokeAsync(() =>
                    {
                        // When DataManager.CefInialized is false, the hCaptcha window is skipped
                        // and the too-many-tries dialog is shown instead.
                        if (DataManager.CefInialized)
                        {
                            ShowHCaptchaVerifyWindow();
                        }
                        else
                        {
                            ShowTryTooMuchDialog();
                        }
                    });
                    break;
                case AddContactActionType.ShowAddError:
                    DispatcherUtil.InvokeAsync(() =>
                    {
                        // Only a boxed int code opens a dialog, so a null or non-int Param shows
                        // nothing. Example: Param 802 opens the friend-limit dialog, and Param 500
                        // opens the server error dialog with the sub-text "(500)".
                        if (action.Param != null && action.Param is int)
                        {
                            int code = (int)action.Param;
                            if (code == 802)
                            {
                                ShowFiendLimitDialog();
                            }
                            else
                            {
                                ShowServiceErrorDialog(code.ToString());
                            }
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Shows a caution dialog with the AddFriendFull resource text. Its owner is this window
        /// itself, not the one DialogUtil finds.
        /// </summary>
        private void ShowFiendLimitDialog()
        {
            Window dlg = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[LOC.Caution].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[LOC.AddFriendFull].ToString(),
            };
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// A non-empty context is shown in parentheses as Sub2, and an empty context leaves Sub2
        /// empty.
        /// </summary>
        private void ShowServiceErrorDialog(string context = "")
        {
            Window dlg = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = context != "" ? "(" + context + ")" : "",

            };
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        /// <summary>
        /// CommonUtil.GetTimeDisplayName turns ttl into display text, which fills the format
        /// placeholder of the SearchBlockText resource.
        /// </summary>
        private void ShowSearchBlockDialog(long ttl)
        {

            try
            {
                Window dlg = new SingleCustomDialog()
                {
                    Title = Application.Current.Resources[LOC.Caution].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = string.Format(Application.Current.Resources[LOC.SearchBlockText].ToString(), CommonUtil.GetTimeDisplayName(ttl))
                };

                if (dlg != null)
                {
                    // The owner comes from DialogUtil.FindOwnerWindow here, whereas the
                    // friend-limit and server-error dialogs are owned by this window directly.
                    dlg.Owner = DialogUtil.FindOwnerWindow(this);
                    dlg.ShowDialog();

                }
            }
            catch (Exception ex)
            {
            }


        }

        /// <summary>
        /// A left-button press on gridMain drags the window. DragMove throws
        /// InvalidOperationException if the left button is no longer down, which is why the call is
        /// inside a try.
        /// </summary>
        private void MainGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Unsubscribing here releases the MqttEvent singleton's references to this window. Without
        /// it, a closed window would stay reachable and would have Close called again on later
        /// language-change or logout events.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            gridMain.MouseDown -= MainGrid_MouseDown;

            MqttEvent.GetInstance().OnChangeLanguage -= CloseWindowEvent;
            MqttEvent.GetInstance().OnDoLogout -= CloseWindowEvent;

            base.OnClosed(e);
        }

        /// <summary>
        /// Pressing Enter in the search box runs the view model's search immediately.
        /// </summary>
        private void textSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                viewModel.Search();
            }
        }

        /// <summary>
        /// Escape first closes the country picker and closes the window only on a later press.
        /// Ctrl+W closes the window, F1 opens settings, and F2 to F5 dispatch app-wide MqttEvent
        /// requests. Because this is an else-if chain, a function key pressed while Control is held
        /// only reaches the Control branch, which acts on W alone.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (this.countryPanel.Visibility == Visibility.Visible)
                {
                    this.countryPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.Close();
                }

            }
            else if (System.Windows.Input.Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    e.Handled = true;
                    this.Close();
                }
            }
            else if (e.Key == Key.F1)
            {
                e.Handled = true;
                // Opens settings modally with the argument 12, owned by the window DialogUtil
                // finds.
                SettingWindow setting = new SettingWindow(12);
                setting.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                setting.Owner = DialogUtil.FindOwnerWindow(this);
                setting.ShowDialog();
            }
            else if (e.Key == Key.F2)
            {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowMoment(null);
            }
            else if (e.Key == Key.F3)
            {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowMe();
            }
            else if (e.Key == Key.F4)
            {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowSaveBox();
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                MqttEvent.GetInstance().DispatchShowKanban();
            }
        }

        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        /// <summary>
        /// Sets IsChecked on the clicked tab button whatever its previous state was.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as RadioButton).IsChecked = true;
        }

        /// <summary>
        /// Opens the country picker. It closes again on Escape, on a press outside it
        /// (Outside_PreviewMouseDown) or when a country is chosen.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.countryPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Matches any run of non-digit characters, so a text is allowed only if it has no such
        /// run. Example: "12a" matches and is rejected, while "0912" does not match and is allowed.
        /// </summary>
        private static readonly Regex _regex = new Regex("[^0-9]+"); //regex that matches disallowed text
        private void textSearchPhone_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the typed text, so the phone box takes digits only.
            // Typing "+" or "-" is discarded.
            e.Handled = !IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(string text)
        {
            return !_regex.IsMatch(text);
        }

        /// <summary>
        /// A paste is cancelled unless the clipboard holds a string made only of digits, and
        /// non-text data is always cancelled. Example: pasting "0912 345" is rejected because of
        /// the space.
        /// </summary>
        private void TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                if (!IsTextAllowed(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }


        private void Outside_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.countryPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its ListViewItem, so a click on any
        /// child of a row selects that row. A click that is not inside a row returns early.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject depObj = (DependencyObject)e.OriginalSource;

            while ((depObj != null) && !(depObj is ListViewItem))
            {
                depObj = System.Windows.Media.VisualTreeHelper.GetParent(depObj);
            }

            if (depObj == null) return;


            if (listCountry.ItemContainerGenerator.ItemFromContainer(depObj) is CountryData)
            {
                CountryData country = (CountryData)listCountry.ItemContainerGenerator.ItemFromContainer(depObj);

                // Only entries whose IsCountryData is true set the dial code and country name and
                // close the picker. Any other entry leaves the selection unchanged and the picker
                // open.
                if (country.IsCountryData)
                {
                    viewModel.CountryCode = country.DialCode;
                    viewModel.Country = country.CountryName;
                    this.countryPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Contact tab: Mode 0, leaves the official-account view and sets search type 0.
        /// </summary>
        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Mode = 0;
            viewModel.OfficalAccount = false;
            viewModel.SetSearchType(0);
        }

        /// <summary>
        /// Phone tab: Mode 1, leaves the official-account view and sets search type 1.
        /// </summary>
        private void Phone_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Mode = 1;
            viewModel.OfficalAccount = false;
            viewModel.SetSearchType(1);
        }

        /// <summary>
        /// Requests official accounts for the current account and token. On result 1, the list is
        /// rebuilt on the dispatcher, recommended chatrooms are requested, and HasOfficial is set
        /// from whether ListOfficalAccount is non-empty at that moment. Any other result, and the
        /// error callback, leave the view model unchanged.
        /// </summary>
        private void LoadOfficial()
        {
            AccountManager.GetInstance().GetOfficalAccount((data) =>
            {
                JsonObject response = data as JsonObject;
                // result is parsed from the node's text, so int.Parse needs it to be an integer.
                int result = int.Parse(response[AccountManager.RequestField.result.ToString()].ToString());
                if (result == 1)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        JsonArray records = CommonUtil.GetJArrayFromJson(response, AccountManager.RequestField.records.ToString());
                        viewModel.MakeOAList(records);

                        GetRecommand();
                        if (viewModel.ListOfficalAccount.Count > 0)
                        {
                            viewModel.HasOfficial = true;
                        }
                        else
                        {
                            viewModel.HasOfficial = false;
                        }
                    });
                }
            }, (error) =>
            {
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// Reloads only when the list is empty, so a server that returns no records gets a new
        /// request on every visit to the official tab.
        /// </summary>
        private void Official_Click(object sender, RoutedEventArgs e)
        {
            viewModel.Mode = 2;
            if (viewModel.ListOfficalAccount.Count <= 0)
            {
                LoadOfficial();
            }
            viewModel.OfficalAccount = true;
        }

        /// <summary>
        /// Fills recommended chatrooms through MakeOAList_Recommand when the result is 1. It is
        /// called only from LoadOfficial's success path.
        /// </summary>
        private void GetRecommand()
        {
            AccountManager.GetInstance().GetRecommandChatroom((data) =>
            {
                JsonObject response = data as JsonObject;
                int result = int.Parse(response[AccountManager.RequestField.result.ToString()].ToString());
                if (result == 1)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        JsonArray records = CommonUtil.GetJArrayFromJson(response, AccountManager.RequestField.records.ToString());
                        viewModel.MakeOAList_Recommand(records);

                    });
                }
            }, (error) =>
            {
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// Adds the official account bound to the clicked image as a friend. On result 1, the
        /// contact is written to the local database one step at a time: insert, status 1 and
        /// unblocked, display name, empty status message, new-contact flag, key flag. The cache is
        /// then refreshed, bot info is requested, the contact is broadcast to the main menu through
        /// WeakReferenceMessenger, and finally it is removed from this list.
        /// </summary>
        private void AddOA_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Blocked oa = ((Image)sender).DataContext as Blocked;

            AccountManager.GetInstance().AddFriend((data) =>
            {
                JsonObject response = data as JsonObject;
                // Here result is cast directly from the JsonNode, unlike the int.Parse of its text
                // in LoadOfficial and GetRecommand.
                int result = (int)response[AccountManager.RequestField.result.ToString()];
                if (result == 1)
                {
                    // add contact to db
                    DBManager.GetInstance().AddContact(oa.DefaultThumbText, oa.DisplayName, 0, "");
                    DBManager.GetInstance().UpdateContactStatusAndBlock(oa.DefaultThumbText, 1, false);
                    DBManager.GetInstance().UpdateDisplayName(DataManager.GetInstance().GetContact(oa.DefaultThumbText, false), oa.DisplayName);
                    DBManager.GetInstance().UpdateStatusMessage(DataManager.GetInstance().GetContact(oa.DefaultThumbText, false), "");

                    DBManager.GetInstance().UpdateNewContact(oa.DefaultThumbText, true);
                    DBManager.GetInstance().UpdateHaveKey(DataManager.GetInstance().GetContact(oa.DefaultThumbText, false));

                    DataManager.GetInstance().RefreshContact(oa.DefaultThumbText);

                    GetMessageManager.GetInstance().GetBotInfo(oa.DefaultThumbText);

                    // add to friend list
                    WeakReferenceMessenger.Default.Send(new MainMenuAddGroupAction
                    {
                        Type = MainMenuAddGroupActionType.AddContact,
                        Param = DataManager.GetInstance().GetContact(oa.DefaultThumbText, false)
                    });

                    // The list bound to the UI is changed only on the dispatcher, while the
                    // database writes above run in the callback itself.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        viewModel.ListOfficalAccount.Remove(oa);
                    });
                }
            }, (ex) =>
            {
                LogUtil.GetInstance().Debug(typeof(MainMenuAddGroupViewModel), ex.Message);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), oa.DefaultThumbText, 0);

        }
        /// <summary>
        /// When an Expander is created for a group whose ExpandMap entry is true, it is reopened on
        /// a later dispatcher pass. Groups with no entry, or with false, keep their default state.
        /// </summary>
        private void Offical_Initialized(object sender, EventArgs e)
        {
            CollectionViewGroup group = (sender as Expander).DataContext as CollectionViewGroup;
            if (group != null)
            {
                string key = group.Name.ToString();
                if (ExpandMap.ContainsKey(key))
                {
                    if (ExpandMap[key])
                    {
                        if (!(sender as Expander).IsExpanded)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                (sender as Expander).IsExpanded = true;
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records the group as expanded and adds the key the first time it is seen.
        /// Offical_Collapsed does the same with false.
        /// </summary>
        private void Offical_Expanded(object sender, RoutedEventArgs e)
        {
            CollectionViewGroup group = (sender as Expander).DataContext as CollectionViewGroup;
            if (group != null)
            {
                string key = group.Name.ToString();
                if (ExpandMap.ContainsKey(key))
                {
                    ExpandMap[key] = true;
                }
                else
                {
                    ExpandMap.Add(key, true);
                }
            }
        }

        private void Offical_Collapsed(object sender, RoutedEventArgs e)
        {
            CollectionViewGroup group = (sender as Expander).DataContext as CollectionViewGroup;
            if (group != null)
            {
                string key = group.Name.ToString();
                if (ExpandMap.ContainsKey(key))
                {
                    ExpandMap[key] = false;
                }
                else
                {
                    ExpandMap.Add(key, false);
                }
            }
        }

        /// <summary>
        /// Rows whose GroupItemDisplay equals the localized Contact text open a contact card at the
        /// mouse position. Every other row is treated as a group and opens a group card, with
        /// ChatroomId parsed as long.
        /// </summary>
        private void Official_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Blocked official = (sender as StackPanel).DataContext as Blocked;
            if (official.GroupItemDisplay == Application.Current.Resources[LOC.Contact].ToString())
            {
                // ChatroomId, DisplayName, PhotoKey and UserId are the only values taken from the
                // row, and the rest are fixed defaults.
                Contact contact = new Contact(0, official.ChatroomId, "", official.DisplayName, "", false, false, "", "", false, "", official.DisplayName, official.PhotoKey, 0, false, false, false, 0, 0, false, "", 0, 
                    official.UserId, 0, false, "", 0, -1, 0, 0, 0, 0);

                ShowEditContactWindow(contact, official, PointToScreen(Mouse.GetPosition(this)));

            }
            else
            {
                ShowGroupCard(null, long.Parse(official.ChatroomId), official.Title, official.Introduction, official.MemberCount, official.PhotoKey, official.QRToken, 1, official);
            }
        }

        /// <summary>
        /// Does nothing for the signed-in account itself or for a contact whose IsSecretBase is
        /// true.
        /// </summary>
        private void ShowEditContactWindow(Contact contact, Blocked official, Point position)
        {
            if (contact.AccountName == DataManager.GetInstance().GetAccount() || contact.IsSecretBase())
            {
                return;
            }
            EditContactWindow editContact = EditContactWindow.GetInstance();
            editContact.WindowStartupLocation = WindowStartupLocation.Manual;

            // PointToScreen gives device pixels, and dividing by the TransformToDevice scale
            // converts them to WPF units. Example: at 150% scaling (M11 = 1.5), a screen X of 900
            // places the window at Left 600.
            PresentationSource source = PresentationSource.FromVisual(this);
            double dpiX = source.CompositionTarget.TransformToDevice.M11;
            double dpiY = source.CompositionTarget.TransformToDevice.M22;
            editContact.Left = position.X / dpiX;
            editContact.Top = position.Y / dpiY;

            // When the card's add button fires, the row is removed from the official list and
            // HasOfficial is recomputed from what remains.
            editContact.ButtonAdd = new RoutedEventHandler((obj, e1) =>
            {
                viewModel.ListOfficalAccount.Remove(official);
                if (viewModel.ListOfficalAccount.Count > 0)
                {
                    viewModel.HasOfficial = true;
                }
                else
                {
                    viewModel.HasOfficial = false;
                }
            });

            // When SetContact returns false, the shared EditContactWindow instance is closed
            // instead of shown.
            if (editContact.SetContact(contact, "", false))
            {
                editContact.ShowWindow();
            }
            else
            {
                EditContactWindow.CloseInstance();
            }
        }

        /// <summary>
        /// Opens the group card modally on the dispatcher, with type and the trailing 1 passed
        /// through unchanged. A true dialog result removes the row and recomputes HasOfficial, the
        /// same as the contact-card path.
        /// </summary>
        private void ShowGroupCard(GroupInfo groupInfo, long groupId, string title, string introduction, int memberCount, string photo, string qrCodeToken, int type, Blocked official)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                GroupCardWindow groupCard = GroupCardWindow.GetInstance(groupInfo, groupId, title, introduction, memberCount, photo, qrCodeToken, type, 1);
                groupCard.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                groupCard.Owner = DialogUtil.FindOwnerWindow(this);
                if (groupCard.ShowDialog() == true)
                {
                    viewModel.ListOfficalAccount.Remove(official);
                    if (viewModel.ListOfficalAccount.Count > 0)
                    {
                        viewModel.HasOfficial = true;
                    }
                    else
                    {
                        viewModel.HasOfficial = false;
                    }
                }
            });
        }

        /// <summary>
        /// Shared handler for the MqttEvent language-change and logout events.
        /// </summary>
        private void CloseWindowEvent()
        {
            this.Close();
        }

        private void ShowTryTooMuchDialog()
        {
            try
            {
                // A line break followed by the localized Close label fills the format placeholder
                // of the TooMuchTry resource.
                string close = "\r\n" + Application.Current.Resources[LOC.Close].ToString();
                Window dlg = new SingleCustomDialog()
                {
                    Title = Application.Current.Resources[LOC.Caution].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = string.Format(Application.Current.Resources[LOC.TooMuchTry].ToString(), close)
                };

                if (dlg != null)
                {
                    dlg.Owner = DialogUtil.FindOwnerWindow(this);
                    dlg.ShowDialog();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Shown centered on screen with no owner. A non-empty HCaptchaResponse after it closes is
        /// passed to viewModel.Add, and an empty one adds nothing.
        /// </summary>
        private void ShowHCaptchaVerifyWindow()
        {
            VerifyWindow verifyWindow = new VerifyWindow();
            verifyWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            verifyWindow.ShowDialog();

            if (verifyWindow.HCaptchaResponse.Length > 0)
            {
                viewModel.Add(verifyWindow.HCaptchaResponse);
            }
        }

        /// <summary>
        /// VerifyCodeWindow writes its outcome into result, which this method reads after the
        /// dialog closes, looking only at the first entry. A MESSAGE key counts as failure except
        /// in add mode. Otherwise, search mode passes a JsonObject value to HandleSearchMember and
        /// add mode calls AddFriendSuccess. A dialog that does not return true, or that throws,
        /// reports SerachException except in add mode. A true result with an empty object does
        /// nothing.
        /// </summary>
        private void ShowVerifyWindow(string from, string searchText, string mode)
        {
            JsonObject result = new JsonObject();

            VerifyCodeWindow verifyWindow = new VerifyCodeWindow(result, viewModel.AccountName, from, searchText, mode)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };

            verifyWindow.Owner = DialogUtil.FindOwnerWindow(this);

            try
            {
                // ShowDialog returns bool?, so a null result counts as not confirmed.
                if (verifyWindow.ShowDialog() ?? false)
                {
                    if (result.Count > 0)
                    {
                        if (result.First().Key == LorraRex.Mqtt.MessageKeyConstant.MESSAGE && mode != LorraRex.Util.Constants.VERIFY_MODE_ADD)
                        {
                            LogUtil.GetInstance().Debug(typeof(AddContactWindow), "Result error : " + result.First().Value.ToRelaxedJson());
                            viewModel.SerachException(null);
                        }
                        else
                        {
                            if (mode == LorraRex.Util.Constants.VERIFY_MODE_SEARCH)
                            {
                                if (result.First().Value is JsonObject)
                                {
                                    viewModel.HandleSearchMember(result.First().Value as JsonObject);
                                }
                            }
                            else if (mode == LorraRex.Util.Constants.VERIFY_MODE_ADD)
                            {
                                viewModel.AddFriendSuccess();
                            }
                        }
                        return;
                    }
                }
                else
                {
                    if (mode != LorraRex.Util.Constants.VERIFY_MODE_ADD)
                    {
                        viewModel.SerachException(null);
                    }
                }
            }
            catch
            {
                if (mode != LorraRex.Util.Constants.VERIFY_MODE_ADD)
                {
                    viewModel.SerachException(null);
                }
            }
        }

        /// <summary>
        /// Updates the search text of a window that is already open.
        /// </summary>
        public void SetSearchText(string searchText)
        {
            viewModel.SearchText = searchText;
        }

        /// <summary>
        /// Each time the window is activated with non-empty search text, it switches to the contact
        /// tab if it is on another one and moves the caret to the end. The text is saved before
        /// Contact_Click runs and written back on a later dispatcher pass.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (viewModel.SearchText != "")
            {
                string temp = viewModel.SearchText;
                if (viewModel.Mode != 0)
                {
                    Contact_Click(null, null);
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        viewModel.SearchText = temp;
                    });
                }
                textSearch.Focus();
                textSearch.SelectionLength = 0;
                textSearch.SelectionStart = viewModel.SearchText.Length;
            }
        }

        /// <summary>
        /// Asks for confirmation, and only the second (yes) button calls viewModel.Add. It passes
        /// null, whereas ShowHCaptchaVerifyWindow passes the hCaptcha response.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            CustomDialog cd = new CustomDialog
            {
                DialogMessage = Application.Current.Resources[LOC.LBAdd].ToString(),
                Button1Label = Application.Current.Resources[LOC.No].ToString(),
                Button2Label = Application.Current.Resources[LOC.yes].ToString(),
                DialogTitle = Application.Current.Resources[LOC.Caution].ToString(),
                Button2Click = new RoutedEventHandler((obj, ex) => {
                    viewModel.Add(null);
                }),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            cd.SetBtnStyle(2);
            cd.Owner = DialogUtil.FindOwnerWindow(this);
            cd.ShowDialog();
        }
    }
}
