/*
 * Drives a contact profile window and keeps the current one in a static field. GetInstance closes
 * any previous window and creates a new one, SetContact loads a contact into
 * EditContactWindowViewModel, and ShowWindow shows or activates it. While the window is open it
 * subscribes to MqttEvent events and WeakReferenceMessenger messages, copying nickname, remark,
 * tag, mute and group-position changes into the view model; OnClosed removes those subscriptions
 * and clears the static state. Tag buttons are laid out by hand across two panels, TagLineOne and
 * TagLineTwo, by a chain of SizeChanged handlers steered by the TestAddOne field. Group actions
 * call AccountManager with callbacks that queue UI work back to the dispatcher to close a progress
 * dialog and report the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using LorraRex.ViewModel;
using LorraRex.Util;
using LorraRex.Command;

namespace LorraRex.Views
{
    public partial class EditContactWindow : Window, IRecipient<EditContactWindowViewModel.EditContactWindowAction>, IRecipient<AnonymousEditData.AnonymousDataFeeback>
    {
        /// <summary>
        /// Created in the constructor and set as DataContext. Every handler reads and writes the
        /// shown contact, its group and the display state through this object.
        /// </summary>
        private EditContactWindowViewModel viewModel;
        /// <summary>
        /// Step of the TagLineTwo layout run by TagLineTwo_SizeChanged. TagLineOne_SizeChanged sets
        /// 1 after placing a tag in TagLineTwo. Removing a wrapped button moves to 2, adding a
        /// shortened button moves to 3, and a finished or full row moves to 4. Value 0 is set by
        /// LoadTag and each time the add-more button is appended, and no step runs for it.
        /// </summary>
        private int TestAddOne = 0; // 0:可以加Button

        /// <summary>
        /// Unrendered TextBlock with the text of the tag being fitted into TagLineTwo, measured by
        /// MeasureString and shortened by ReSize_TagList2. It is set to null whenever the panels
        /// are cleared, so a rebuild does not reuse text from an earlier tag.
        /// </summary>
        private TextBlock LastTextBlock = null;
        /// <summary>
        /// Number of buttons that DefaultTagLineOne kept in TagLineOne, including a single
        /// shortened first tag. TagLineOne_SizeChanged removes the last TagLineOne child only while
        /// the panel holds more children than this.
        /// </summary>
        private int TestIndex = 0;
        /// <summary>
        /// TagLineTwo width recorded just before a shortened button is added. State 3 uses it when
        /// the panel width minus the tag's text width comes out negative.
        /// </summary>
        private double TestAddOneOriWidth = 0;

        /// <summary>
        /// Shared by all windows of this class. False means the current window has not been shown
        /// since it was created, so ShowWindow calls Show rather than Activate. OnTagChange ignores
        /// tag events while it is false.
        /// </summary>
        private static bool show = true;
        /// <summary>
        /// The one window that GetInstance, CloseInstance and the close handlers act on. OnClosed
        /// sets it to null.
        /// </summary>
        private static EditContactWindow instance;
        /// <summary>
        /// Modeless progress window opened by ShowProgressDialog. CloseProgressDialog sets it to
        /// null after closing, so a second call from another callback does nothing.
        /// </summary>
        private Window progressDialog = null;
        /// <summary>
        /// Modeless JointGroupDialog for the shown contact. Its Closing handler sets this to null,
        /// and SetContact and OnClosed close it.
        /// </summary>
        private JointGroupDialog jointGroupDialog = null;

        /// <summary>
        /// Calls LanguageUtil.SetLanguage before InitializeComponent, so its settings are in place
        /// when the XAML loads. Then it creates the view model, subscribes to events and gives the
        /// view model a HandleAddFriend command that sends add-friend failures back into this
        /// window.
        /// </summary>
        public EditContactWindow()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new EditContactWindowViewModel();
            DataContext = viewModel;
            RegisterEvent();
            viewModel.HandleAddFriend = new Command.SimpleCommand(HandleAddFriend);
        }

        /// <summary>
        /// Returns a new window on every call. An existing window is closed first; its OnClosed
        /// unsubscribes it and clears instance and show before the new window is stored. show is
        /// set to false so the next ShowWindow calls Show.
        /// </summary>
        public static EditContactWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new EditContactWindow();
                show = false;
            }
            else
            {
                // Closing before creating keeps only one set of MqttEvent subscriptions alive. The
                // closed window's OnClosed sets instance to null, and the next line then replaces
                // it.
                instance.Close();
                instance = new EditContactWindow();
                show = false;
            }
            return instance;
        }

        /// <summary>
        /// Does nothing when no window exists. The field is not cleared here because OnClosed
        /// clears it.
        /// </summary>
        public static void CloseInstance()
        {
            if (instance != null)
            {
                instance.Close();
            }


        }

        /// <summary>
        /// Topmost is set so the window comes in front when shown or activated. The queued callback
        /// then restores a minimized window, clears Topmost so the window stops covering others,
        /// and gives it focus once the show has been processed. Setting show to true makes later
        /// calls take the Activate path.
        /// </summary>
        public void ShowWindow()
        {
            Topmost = true;
            if (show)
            {
                Activate();
            }
            else
            {
                Show();
            }

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                Topmost = false;
                Focus();
            }), 0);
            show = true;
        }

        #region event

        /// <summary>
        /// Each subscription here needs a matching removal in UnRegisterEvent. The MqttEvent
        /// singleton holds its handlers strongly and would otherwise keep a closed window alive and
        /// keep calling it. Logout and language change both close the window. RegisterAll registers
        /// both IRecipient message types declared on the class.
        /// </summary>
        private void RegisterEvent()
        {
            MqttEvent.GetInstance().OnNickNameChange += OnNickNameChange;
            MqttEvent.GetInstance().OnRemarkChange += OnRemarkChange;
            MqttEvent.GetInstance().OnTagChange += OnTagChange;
            MqttEvent.GetInstance().OnDeleteBroadcastTag += OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += OnCreateTagOrRefreshTag;
            MqttEvent.GetInstance().OnDoLogout += OnEventCloseInstance;
            MqttEvent.GetInstance().OnChangeLanguage += OnEventCloseInstance;
            MqttEvent.GetInstance().OnChangeBanStatus += OnChangeBanStatus;
            MqttEvent.GetInstance().OnChangeGroupPos += OnChangeGroupPos;
            WeakReferenceMessenger.Default.RegisterAll(this);
        }

        /// <summary>
        /// Called from OnClosed. It removes exactly the handlers added in RegisterEvent and
        /// unregisters this window from the messenger.
        /// </summary>
        private void UnRegisterEvent()
        {
            MqttEvent.GetInstance().OnNickNameChange -= OnNickNameChange;
            MqttEvent.GetInstance().OnRemarkChange -= OnRemarkChange;
            MqttEvent.GetInstance().OnTagChange -= OnTagChange;
            MqttEvent.GetInstance().OnDeleteBroadcastTag -= OnDeleteBroadcastTag;
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= OnCreateTagOrRefreshTag;
            MqttEvent.GetInstance().OnDoLogout -= OnEventCloseInstance;
            MqttEvent.GetInstance().OnChangeLanguage -= OnEventCloseInstance;
            MqttEvent.GetInstance().OnChangeBanStatus -= OnChangeBanStatus;
            MqttEvent.GetInstance().OnChangeGroupPos -= OnChangeGroupPos;
            WeakReferenceMessenger.Default.UnregisterAll(this);
        }


        /// <summary>
        /// Reacts only when the changed contact has the shown AccountName. The updates are queued
        /// through DispatcherUtil, so they run on the dispatcher whatever thread raised the event.
        /// EditDisplayName is reset too, so the name edit box shows the new name.
        /// </summary>
        private void OnNickNameChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (viewModel.contact.AccountName == contact.AccountName)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    viewModel.DisplayName = contact.GetDisplayName();
                    viewModel.EditDisplayName = viewModel.DisplayName;
                }), 0);
            }
        }

        /// <summary>
        /// A null contact is ignored. The update is matched by AccountName and queued to the
        /// dispatcher.
        /// </summary>
        private void OnRemarkChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (contact == null)
            {
                return;
            }

            if (viewModel.contact.AccountName == contact.AccountName)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // RemakeRemark makes the displayed text. An empty result switches
                    // RemarkAddOrMore to the add-remark label and turns AddOrMore off. A non-empty
                    // result blanks the label and turns AddOrMore on.
                    viewModel.Remark = viewModel.RemakeRemark(contact.Remark);
                    viewModel.RemarkAddOrMore = viewModel.Remark == "" ?
                        Application.Current.Resources["CHAT_EDIT_REMARK_ADD"].ToString() : "";
                    viewModel.AddOrMore = viewModel.Remark == "" ? false : true;
                    if (viewModel.contact != null)
                    {
                        // The raw remark is also stored on viewModel.contact, so the copy menu in
                        // Remark_PreviewMouseRightButtonDown copies the new value and not the
                        // trimmed display text.
                        viewModel.contact.Remark = contact.Remark;
                    }
                }), 0);
            }
        }


        /// <summary>
        /// Ignores events raised from the contact card, and any event before the window has been
        /// shown. For the shown contact, a removal deletes the entry with the same TagId, and an
        /// add appends the tag only when its TagId is not already listed. Both paths empty the two
        /// panels and reset LastTextBlock, then rely on TagLineOne_SizeChanged, which refills the
        /// first line when it fires with an empty panel.
        /// </summary>
        private void OnTagChange(MqttEvent.MqttEventFrom from, TagData tagData, object data, bool add)
        {
            // 這裡不考慮好友加上標籤後拉下來，解綁後再拉下來，所以一樣的標籤只有新增tag
            if (from == MqttEvent.MqttEventFrom.ContactCard)
            {
                return;
            }
            if (show == false)
            {
                return;
            }

            // The data argument must be a Contact whose AccountName matches the shown contact.
            // Events for other objects or contacts change nothing.
            if (tagData != null && data != null && data is Contact)
            {
                if ((data as Contact).AccountName == viewModel.contact.AccountName)
                {
                    if (add == false)
                    {
                        foreach (TagData tagItem in viewModel.TagList)
                        {
                            if (tagItem.TagId == tagData.TagId)
                            {
                                // The break right after Remove ends the foreach before it would
                                // move on over the changed collection. Only the first entry with
                                // the TagId is removed.
                                viewModel.TagList.Remove(tagItem);
                                TagLineTwo.Children.Clear();
                                TagLineOne.Children.Clear();
                                LastTextBlock = null;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A duplicate TagId returns before anything is cleared, so an add that is
                        // already shown leaves the layout as it is.
                        foreach (TagData tagItem in viewModel.TagList)
                        {
                            if (tagItem.TagId == tagData.TagId)
                            {
                                return;
                            }
                        }
                        viewModel.TagList.Add(tagData);
                        TagLineTwo.Children.Clear();
                        TagLineOne.Children.Clear();
                        LastTextBlock = null;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a tag deleted everywhere: at most one entry with that ID is removed, and then
        /// both panels are cleared for a rebuild. If no entry matches, the panels are left alone.
        /// </summary>
        private void OnDeleteBroadcastTag(long tagId)
        {
            foreach (TagData item in viewModel.TagList)
            {
                if (item.TagId == tagId)
                {
                    viewModel.TagList.Remove(item);
                    TagLineTwo.Children.Clear();
                    TagLineOne.Children.Clear();
                    LastTextBlock = null;
                    break;
                }
            }
        }

        /// <summary>
        /// Ignores the source and tag it is passed. It reloads the whole list through
        /// GetBroadcastTag and clears both panels, so the layout starts over from the first line.
        /// </summary>
        private void OnCreateTagOrRefreshTag(MqttEvent.MqttEventFrom from, TagData tagData)
        {
            viewModel.GetBroadcastTag();
            TagLineTwo.Children.Clear();
            TagLineOne.Children.Clear();
            LastTextBlock = null;
        }

        private void OnEventCloseInstance()
        {
            CloseInstance();
        }

        #endregion

        #region property

        /// <summary>
        /// A JointGroupDialog left open for an earlier contact is handled first: DiffUserClose is
        /// tried with the new account, and if it throws the dialog is simply closed. The method
        /// returns LoadData's result. An exception from LoadData or from the dialog fallback is
        /// swallowed and the method returns false.
        /// </summary>
        public bool SetContact(Contact contact, string from, bool admin = false, GroupInfo groupInfo = null)
        {
            bool ret = false;
            try
            {
                if (jointGroupDialog != null)
                {
                    try
                    {
                        jointGroupDialog.DiffUserClose(contact.AccountName);
                    }
                    catch
                    {
                        jointGroupDialog.Close();
                    }
                }

                ret = viewModel.LoadData(contact, from, admin, groupInfo);

            }
            catch (Exception)
            {

            }
            return ret;
        }
        /// <summary>
        /// Set by the code that opens the window. Receive invokes it with null sender and arguments
        /// when the view model sends AddOfficial, just before the window closes.
        /// </summary>
        public RoutedEventHandler ButtonAdd { set; get; }

        #endregion

        #region private function

        /// <summary>
        /// Shortens a tag text in place and returns whether it changed. The TextBlock's Tag is a
        /// mode. Mode 0 (text of 6 or more characters) swaps the last three characters for an
        /// ellipsis and switches to mode 1. Mode 1 (9 or more characters) drops six characters, the
        /// old ellipsis and three real ones, then adds a new ellipsis. For example, ABCDEFGHIJ
        /// becomes ABCDEFG... then ABCD..., and at 7 characters it returns false, which stops every
        /// fitting loop that calls it.
        /// </summary>
        private bool ReSize_TagList2(TextBlock textBlock)
        {
            bool bRet = false;

            int type = 0; // 0 broadcast tag  1 search tag
            // TryParse leaves type at 0 when Tag does not parse, so such a TextBlock is treated as
            // being on its first pass.
            int.TryParse(textBlock.Tag.ToString(), out type);
            if (type == 0 && textBlock.Text.Length >= 6 || (type != 0 && textBlock.Text.Length >= 9))
            {
                if (type == 0)
                {
                    // The first pass keeps the length the same, because three characters are
                    // swapped for three dots. The width only drops by the difference between those
                    // characters and the dots.
                    textBlock.Text = textBlock.Text.Substring(0, textBlock.Text.Length - 3);
                    textBlock.Text += "...";
                    textBlock.Tag = 1;
                }
                else
                {
                    textBlock.Text = textBlock.Text.Substring(0, textBlock.Text.Length - 6);
                    textBlock.Text += "...";

                }

                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// Returns the width the text would take on screen with this TextBlock's font family,
        /// style, weight, stretch and size, at one pixel per DIP, without displaying it. Margins
        /// are not included, so callers add their own constant, such as + 52 in DefaultTagLineOne.
        /// </summary>
        private double MeasureString(TextBlock textBlock)
        {
            var formattedText = new FormattedText(
                textBlock.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                1);
            return formattedText.Width;
        }

        #endregion

        #region EditContactWindow Receive AddOfficialAccount

        /// <summary>
        /// WeakReferenceMessenger calls Receive on the sender's thread, so each action is queued to
        /// the dispatcher before it touches the window. GoChat and CloseEdit only close the current
        /// window. AddOfficial invokes ButtonAdd first and then closes. Other action types are
        /// ignored.
        /// </summary>
        public void Receive(EditContactWindowViewModel.EditContactWindowAction obj)
        {
            switch (obj.Type)
            {
                case EditContactWindowViewModel.EditContactWindowActionType.GoChat:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        instance?.Close();

                    }), 0);
                    break;

                case EditContactWindowViewModel.EditContactWindowActionType.CloseEdit:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        instance?.Close();

                    }), 0);
                    break;
                case EditContactWindowViewModel.EditContactWindowActionType.AddOfficial:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ButtonAdd?.Invoke(null, null);
                        instance?.Close();
                    }), 0);
                    break;
            }
        }
        #endregion

        #region block eventHandler
        /// <summary>
        /// Closes the static instance rather than this object. It is also reached from Escape and
        /// Ctrl+W in Window_KeyDown.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            instance.Close();
        }

        /// <summary>
        /// Order of teardown: dispose the view model, close any JointGroupDialog (ignoring errors),
        /// remove all event subscriptions, then clear the static state. After that, GetInstance and
        /// ShowWindow treat the next window as new.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            viewModel.Dispose();
            try
            {
                if (jointGroupDialog != null)
                {
                    jointGroupDialog.Close();
                    jointGroupDialog = null;
                }
            }
            catch
            {
            }

            UnRegisterEvent();
            show = false;
            instance = null;
            base.OnClosed(e);
        }


        /// <summary>
        /// Escape, or W with Control held, closes the window through btnClose_Click. Other keys
        /// pass through.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                btnClose_Click(sender, e);
            }
            else
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.W)
                {
                    btnClose_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// Lets the user drag the window by this grid. DragMove throws InvalidOperationException
        /// when the left button is not pressed, and the catch covers that case.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            {
                //DoNothing
            }
        }

        /// <summary>
        /// Clicking the image toggles the favourite state in the view model.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.ToogleFavorite();
        }

        /// <summary>
        /// The event is marked handled so it goes no further. A new copy menu is built on every
        /// click, attached to the clicked TextBlock and opened at once.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            (sender as TextBlock).ContextMenu = BuildContextMenu();
            (sender as TextBlock).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// 建立右鍵選單 (複製List)
        /// </summary>
        /// <returns></returns>
        private ContextMenu BuildContextMenu()
        {
            // Each call builds a new single-item menu, so nothing is shared between TextBlocks.
            ContextMenu menu = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Header = Application.Current.Resources["COMMON_COPY"].ToString();
            item.Click += (sender1, e1) =>
            {
                // Copies CustomId when the contact has a non-empty one, otherwise AccountName. The
                // value is read when the item is clicked, not when the menu is built.
                Clipboard.SetDataObject(viewModel.contact.CustomId.Length > 0 ? viewModel.contact.CustomId : viewModel.contact.AccountName);
            };
            menu.Items.Add(item);

            return menu;
        }


        #endregion

        #region remark

        /// <summary>
        /// Clicking the add or more link opens the same remark editor as Remark_Click.
        /// </summary>
        private void AddOrMore_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Remark_Click(null, null);
        }

        /// <summary>
        /// Finds the contact by viewModel.SeedText in DataManager and opens the remark editor as a
        /// modal dialog. Nothing is read back from it after ShowDialog returns.
        /// </summary>
        private void Remark_Click(object sender, RoutedEventArgs e)
        {
            EditContactRemark dialog = new EditContactRemark(DataManager.GetInstance().GetContact(viewModel.SeedText, false));
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();

        }

        /// <summary>
        /// When the remark wraps to more than two lines, the view model gets line one plus line
        /// two. Line two loses its last three characters to an ellipsis when it is longer than
        /// three characters, and is dropped entirely when it is three or fewer. For example, the
        /// lines "Hello " and "world!" give "Hello wor...". RemarkAddOrMore is then set to the
        /// notice-add resource so the more link shows.
        /// </summary>
        private void Remark_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if ((sender as TextBox).LineCount > 2)
            {
                TextBox textBox = (sender as TextBox);

                string second = "";
                if (textBox.GetLineText(1).Length > 3)
                {
                    second = textBox.GetLineText(1).Substring(0, textBox.GetLineText(1).Length - 3);
                    second += "...";
                }
                string first = textBox.GetLineText(0) + second;
                viewModel.Remark = first;
                viewModel.RemarkAddOrMore = Application.Current.Resources["CHAT_GROUPROOM_ROOM_NOTICE_ADD"].ToString();
            }
        }

        #endregion

        #region bottom operation

        #region go chat

        /// <summary>
        /// Handled stops the mouse event from bubbling to the draggable grid. The chat is opened in
        /// a queued callback after the mouse event finishes. The other MouseDown handlers below use
        /// the same pattern.
        /// </summary>
        private void GoChat_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                GoChat_Click(null, null);
            }), 0);
        }


        /// <summary>
        /// Passes null for the captcha response. ShowHCaptchaVerifyWindow calls the same view model
        /// method with a token after a successful check.
        /// </summary>
        private void GoChat_Click(object sender, RoutedEventArgs e)
        {
            viewModel.GoChat(null);
        }
        #endregion

        #region call

        /// <summary>
        /// Queues Call_Click after the mouse event has been handled.
        /// </summary>
        private void Call_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                Call_Click(null, null);
            }), 0);
        }

        /// <summary>
        /// 通話
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Call_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation before a voice call. The message is filled with the contact's display
            // name, Button1 cancels, and only Button2 calls viewModel.Call.
            CustomDialog dialog = new CustomDialog()
            {
                DialogMessage = string.Format(Application.Current.Resources["CHAT_CALL_CALL_CONFIRM_CONTENT"].ToString(), viewModel.contact.GetDisplayName()),
                Button1Label = Application.Current.Resources["PHONE_LINES_CANCEL"].ToString(),
                Button2Label = Application.Current.Resources["CHAT_CALL_CALL_CONFIRM_TITLE"].ToString(),
                Button2Click = (obj, ex) =>
                {
                    viewModel.Call();
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }
        #endregion

        #region video call
        /// <summary>
        /// Queues VideoCall_Click after the mouse event has been handled.
        /// </summary>
        private void VideoCall_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                VideoCall_Click(null, null);
            }), 0);
        }

        /// <summary>
        /// 視訊通話
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VideoCall_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same confirmation text and labels as the voice call, but Button2 calls
            // viewModel.VideoCall.
            CustomDialog dialog = new CustomDialog()
            {
                DialogMessage = string.Format(Application.Current.Resources["CHAT_CALL_CALL_CONFIRM_CONTENT"].ToString(), viewModel.contact.GetDisplayName()),
                Button1Label = Application.Current.Resources["PHONE_LINES_CANCEL"].ToString(),
                Button2Label = Application.Current.Resources["CHAT_CALL_CALL_CONFIRM_TITLE"].ToString(),
                Button2Click = (obj, ex) =>
                {
                    viewModel.VideoCall();
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        #endregion

        #region moment

        /// <summary>
        /// Queues GoMoment_Click after the mouse event has been handled.
        /// </summary>
        private void GoMoment_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                GoMoment_Click(null, null);
            }), 0);
        }


        /// <summary>
        /// Hands the moment navigation to the view model.
        /// </summary>
        private void GoMoment_Click(object sender, RoutedEventArgs e)
        {
            viewModel.GoMoment();
        }
        /// <summary>
        /// 萬用跳轉moment
        /// </summary>
        public void GoMoment()
        {
            // CheckDBContact runs at once, on the caller's thread. Closing the static instance is
            // queued to the dispatcher, so it runs after this call returns.
            viewModel.CheckDBContact();

            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                instance.Close();
            }), 0);
        }
        #endregion

        #endregion

        #region broadcast Tag

        /// <summary>
        /// Starts the two-line tag layout. An empty TagLineOne, as after a clear, is refilled by
        /// DefaultTagLineOne. Otherwise, when some tags are not in TagLineOne, the last TagLineOne
        /// button is dropped if the panel holds more than TestIndex. The next unplaced tag is then
        /// added to TagLineTwo at full length, and TestAddOne becomes 1, which hands the work to
        /// TagLineTwo_SizeChanged.
        /// </summary>
        private void TagLineOne_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TagLineOne.Children.Count == 0)
            {
                DefaultTagLineOne();
            }
            else
            {
                if (viewModel.TagList.Count > TagLineOne.Children.Count)
                {
                    if (TagLineOne.Children.Count > 1 && TagLineOne.Children.Count > TestIndex)
                        TagLineOne.Children.RemoveAt(TagLineOne.Children.Count - 1);

                    if (TagLineOne.Children.Count < viewModel.TagList.Count)
                    {
                        // The next tag's index equals TagLineOne's child count, because TagLineOne
                        // holds the leading tags in list order.
                        TextBlock txt1 = DefaultTagTextBlock(viewModel.TagList[TagLineOne.Children.Count].TagName);
                        Button button = new Button()
                        {
                            Style = (Style)Application.Current.Resources["tagButtonStyle"],
                            Content = viewModel.TagList[TagLineOne.Children.Count].TagName
                        };
                        button.Click += TagButton_Click;
                        TagLineTwo.Children.Add(button);
                        TestAddOne = 1;
                    }
                    else
                    {
                        TestAddOne = 3;
                    }
                }
            }
        }


        /// <summary>
        /// Loads the tags and fills the first line once. Later rebuilds come from the SizeChanged
        /// handlers after the panels are cleared.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            viewModel.GetBroadcastTag();
            DefaultTagLineOne();
        }

        /// <summary>
        /// Fills TagLineOne in list order, adding each tag's measured width plus 52 to a running
        /// total and checking it against 315. An overflowing tag is removed and the loop stops,
        /// unless it is the panel's first button. In that case it is shortened until it fits or
        /// cannot shrink, then kept. For example, widths 100 and 150 give totals 152 and 354, so
        /// the second button is removed and TestIndex ends at 1.
        /// </summary>
        private void DefaultTagLineOne()
        {
            if (viewModel.TagList.Count > 0)
            {
                double addWidth = 0;
                TestIndex = 0;
                foreach (TagData tagItem in viewModel.TagList)
                {
                    TextBlock txt1 = DefaultTagTextBlock(tagItem.TagName);
                    Button button = new Button()
                    {
                        Style = (Style)Application.Current.Resources["tagButtonStyle"],
                        Content = tagItem.TagName
                    };
                    button.Click += TagButton_Click;
                    TagLineOne.Children.Add(button);
                    // The button has already been added, so Children.Count in the next test
                    // includes it. A count of 1 means this is the first button in the panel.
                    addWidth += (MeasureString(txt1) + 52);
                    button.Content = txt1.Text;

                    // A first tag too wide for the line is shortened rather than removed, so
                    // TagLineOne never starts empty while tags exist.
                    if (addWidth > 315 && (viewModel.TagList.Count == 1 || TagLineOne.Children.Count == 1))
                    {
                        while (addWidth > 315)
                        {
                            if (ReSize_TagList2(txt1))
                            {
                                // Only one button is in the panel here, so the total is recomputed
                                // from this tag alone instead of adding to it.
                                addWidth = MeasureString(txt1) + 52;
                                button.Content = txt1.Text;
                            }
                            else
                            {
                                break;
                            }
                        }
                        TestIndex++;
                        break;
                    }
                    else if (addWidth > 315)
                    {
                        // The overflowing tag is removed without touching TestIndex, so TestIndex
                        // counts only the kept buttons.
                        TagLineOne.Children.Remove(button);
                        break;
                    }
                    TestIndex++;
                }
            }
        }

        /// <summary>
        /// Resets the layout state and reloads the tags. Clearing the panels lets the SizeChanged
        /// handlers rebuild both lines.
        /// </summary>
        private void LoadTag()
        {
            TestAddOne = 0;
            LastTextBlock = null;
            viewModel.GetBroadcastTag();
            TagLineOne.Children.Clear();
            TagLineTwo.Children.Clear();
            LastTextBlock = null;
        }

        /// <summary>
        /// Moves the second-line layout one step each time TagLineTwo resizes. Each step adds,
        /// removes or shortens one button, and the resize that follows brings the handler back in
        /// the next TestAddOne state. The chain stops at a step that changes nothing. Widths are
        /// checked against 212, 240, 274, 310 and 315, and height against 32.
        /// </summary>
        private void TagLineTwo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TagLineTwo.Children.Count <= 0)
            {
                return;
            }

            // Only Buttons are expected at the end of TagLineTwo. A TextBlock found there is
            // removed and the step ends.
            if (TagLineTwo.Children[TagLineTwo.Children.Count - 1] is TextBlock)
            {
                TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                return;
            }

            if (TestAddOne == 1)
            {
                // State 1: if the button just added made the panel taller than 32, it is removed
                // and state 2 tries the next tag, possibly shortened.
                if (TagLineTwo.ActualHeight / 32 > 1 && TagLineTwo.Children.Count > 0)
                {
                    TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                    TestAddOne = 2;
                }
                else
                {
                    // Once the panel is wider than 310 with exactly one tag outside TagLineOne, or
                    // wider than 240 with more than one, the last button's text must be shortened.
                    // Otherwise the else branch appends the next tag.
                    if (TagLineTwo.ActualWidth > 310 && viewModel.TagList.Count - TagLineOne.Children.Count == 1 ||
                    TagLineTwo.ActualWidth > 240 && viewModel.TagList.Count - TagLineOne.Children.Count > 1)
                    {
                        Button button = TagLineTwo.Children[TagLineTwo.Children.Count - 1] as Button;
                        if (LastTextBlock == null)
                        {
                            TextBlock txt = DefaultTagTextBlock(button.Content.ToString());
                            LastTextBlock = txt;
                        }

                        // When the single button in TagLineTwo holds the final tag, its text is
                        // shortened until it measures 274 or less. The layout then ends in state
                        // 4.
                        if (TagLineTwo.Children.Count == 1 && TagLineOne.Children.Count + 1 == viewModel.TagList.Count)
                        {
                            double txt2addWidth = MeasureString(LastTextBlock);
                            while (txt2addWidth > 274)
                            {
                                if (ReSize_TagList2(LastTextBlock))
                                {
                                    txt2addWidth = MeasureString(LastTextBlock);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            button.Content = LastTextBlock.Text;
                            TestAddOne = 4;
                        }
                        else
                        {
                            // The remaining width is worked out once from the unshortened text, so
                            // only newTagWidth shrinks inside the loop. For example, a panel of
                            // 260 and a text of 120 give 140, so the text must shrink to 100 or
                            // less to meet the 240 limit.
                            double newTagWidth = MeasureString(LastTextBlock);
                            double tagLineTwoRemainWidth = TagLineTwo.ActualWidth - MeasureString(LastTextBlock);
                            tagLineTwoRemainWidth = tagLineTwoRemainWidth < 0 ? 0 : tagLineTwoRemainWidth;
                            while ((tagLineTwoRemainWidth + newTagWidth) > 240)
                            {
                                if (ReSize_TagList2(LastTextBlock))
                                {
                                    newTagWidth = MeasureString(LastTextBlock);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            button.Content = LastTextBlock.Text;
                            // If the tag still does not fit after the last possible shortening,
                            // its button is removed and the layout ends. If it fits and tags
                            // remain, the add-more button follows.
                            if ((tagLineTwoRemainWidth + newTagWidth) > 240) // This is subTag or tag out,can't contain
                            {
                                TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                                TestAddOne = 4;
                            }
                            else if (TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count)
                            {
                                TestAddOne = 0;
                                AddTagMore();
                            }
                        }
                    }
                    else
                    {
                        // The panel still has room, so the next unplaced tag is appended. Its
                        // index is the count of children in both lines. When no tag is left, the
                        // layout ends in state 4.
                        int ind = TagLineOne.Children.Count + TagLineTwo.Children.Count;
                        if (ind < viewModel.TagList.Count)
                        {
                            TextBlock txt1 = DefaultTagTextBlock(viewModel.TagList[ind].TagName);
                            Button button = new Button()
                            {
                                Style = (Style)Application.Current.Resources["tagButtonStyle"],
                                Content = viewModel.TagList[ind].TagName
                            };
                            button.Click += TagButton_Click;
                            TagLineTwo.Children.Add(button);
                        }
                        else
                        {
                            TestAddOne = 4;
                        }
                    }
                }
            }
            else if (TestAddOne == 2)
            {
                // State 2: the next tag is fitted only while TagLineTwo is narrower than 212. Its
                // measured width plus 52 is checked against 240 when more tags follow it, or
                // against 315 when it is the final tag.
                if (TagLineTwo.ActualWidth < 212)
                {
                    LastTextBlock = DefaultTagTextBlock(viewModel.TagList[TagLineOne.Children.Count + TagLineTwo.Children.Count].TagName);
                    double LastTextBlockAddWidth = MeasureString(LastTextBlock);
                    if (TagLineTwo.ActualWidth + LastTextBlockAddWidth + 52 > 240 &&
                        TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count - 1 ||
                        TagLineTwo.ActualWidth + LastTextBlockAddWidth + 52 > 315 &&
                        TagLineOne.Children.Count + TagLineTwo.Children.Count == viewModel.TagList.Count - 1)
                    {
                        // A tag that is too wide gets one shortening pass. If it cannot be
                        // shortened, the add-more button ends the row when tags remain. Otherwise
                        // the shortened button is added, and state 3 checks it again on the next
                        // resize.
                        if (!ReSize_TagList2(LastTextBlock))
                        {
                            if (TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count)
                            {
                                TestAddOne = 0;
                                AddTagMore();
                            }
                        }
                        else
                        {
                            TestAddOneOriWidth = TagLineTwo.ActualWidth;
                            Button button = new Button()
                            {
                                Style = (Style)Application.Current.Resources["tagButtonStyle"],
                                Content = LastTextBlock.Text
                            };
                            button.Click += TagButton_Click;
                            TestAddOne = 3;
                            TagLineTwo.Children.Add(button); //先加大的上去，長度會不對
                        }
                    }
                    else
                    {
                        // The tag fits: state 4 if it is the final tag, otherwise state 2 stays,
                        // so the next resize tries the following tag.
                        if (TagLineOne.Children.Count + TagLineTwo.Children.Count == viewModel.TagList.Count - 1)
                            TestAddOne = 4;
                        else
                            TestAddOne = 2;

                        TestAddOneOriWidth = TagLineTwo.ActualWidth;
                        Button button = new Button()
                        {
                            Style = (Style)Application.Current.Resources["tagButtonStyle"],
                            Content = LastTextBlock.Text
                        };
                        button.Click += TagButton_Click;
                        TagLineTwo.Children.Add(button); //先加大的上去，長度會不對
                    }
                }
                else
                {
                    // A panel already 212 wide or more takes no more tags. The add-more button
                    // ends the row.
                    TestAddOne = 0;
                    AddTagMore();
                }
            }
            else if (TestAddOne == 3)
            {
                // State 3 measures the shortened LastTextBlock against 240 again and keeps
                // shortening while it is too wide. A negative remaining width is replaced by
                // TestAddOneOriWidth, the panel width recorded before the add.
                double newTagWidth = MeasureString(LastTextBlock);
                double tagLineTwoRemainWidth = TagLineTwo.ActualWidth - MeasureString(LastTextBlock);
                tagLineTwoRemainWidth = tagLineTwoRemainWidth < 0 ? TestAddOneOriWidth : tagLineTwoRemainWidth;
                while ((tagLineTwoRemainWidth + newTagWidth) > 240)
                {
                    if (ReSize_TagList2(LastTextBlock))
                    {
                        newTagWidth = MeasureString(LastTextBlock);
                    }
                    else
                    {
                        break;
                    }

                }

                // It still overflows, so the button is removed and the layout ends. If it fits and
                // tags remain, the button gets the shortened text and the add-more button is
                // appended.
                if ((tagLineTwoRemainWidth + newTagWidth) > 240) // This is subTag or tag out,can't contain   
                {
                    TagLineTwo.Children.RemoveAt(TagLineTwo.Children.Count - 1);
                    TestAddOne = 4;
                }
                else if (TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count)
                {
                    Button button = TagLineTwo.Children[TagLineTwo.Children.Count - 1] as Button;
                    button.Content = LastTextBlock.Text;
                    TestAddOne = 0;
                    AddTagMore();
                }

            }
            else if (TestAddOne == 4)
            {
                // State 4 has one task left: append the add-more button when tags remain. State 0
                // then stops further steps.
                if (TagLineOne.Children.Count + TagLineTwo.Children.Count < viewModel.TagList.Count)
                {
                    TestAddOne = 0;
                    AddTagMore();
                }
            }
        }

        /// <summary>
        /// Appends the add-more button. Its click opens the same tag window as the tag buttons, and
        /// TagLineTwo's child count includes it afterwards.
        /// </summary>
        private void AddTagMore()
        {
            Button button = new Button()
            {
                Style = (Style)Application.Current.Resources["tagAddButtonStyle"]
            };
            button.Click += TagButton_Click;
            TagLineTwo.Children.Add(button);
        }

        /// <summary>
        /// Any tag button opens the tag window for the shown contact as a modal dialog owned by the
        /// resolved owner window.
        /// </summary>
        private void TagButton_Click(object sender, RoutedEventArgs e)
        {
            Window window = new ContactBroadcastTagWindow(viewModel.contact);
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }



        #endregion

        #region AlertView

        /// <summary>
        /// The border opens the same modal tag window as a tag button.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Window window = new ContactBroadcastTagWindow(viewModel.contact);
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }

        /// <summary>
        /// Builds the unrendered TextBlock used to measure and shorten tag text. Measurements use
        /// this TextBlock's font (size 13, default family), not the button style. Tag 0 puts
        /// ReSize_TagList2 in its first-pass mode.
        /// </summary>
        private TextBlock DefaultTagTextBlock(string tagName)
        {
            TextBlock txt2 = new TextBlock
            {
                Text = tagName,
                FontSize = 13,
                Foreground = (Brush)Application.Current.Resources["RED"],
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = 0 //0 for broadcast tag
            };
            return txt2;
        }
        #endregion

        #region Status
        /// <summary>
        /// When the status wraps past two lines, the view model keeps line one plus line two. Line
        /// two is measured at font size 15. If it is longer than three characters and wider than
        /// 300, its last three characters are swapped for an ellipsis. Otherwise line two is kept
        /// whole with carriage returns removed. StatusMore is then set so the more link shows.
        /// </summary>
        private void Status_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if ((sender as TextBox).LineCount > 2)
            {
                TextBox textBox = (sender as TextBox);
                TextBlock txt = new TextBlock
                {
                    FontSize = 15,
                    Text = textBox.GetLineText(1)
                };

                if (textBox.GetLineText(1).Length > 3 && MeasureString(txt) > 300)
                {
                    string second = "";

                    second = textBox.GetLineText(1).Substring(0, textBox.GetLineText(1).Length - 3);
                    second += "...";
                    viewModel.StatusMessage = textBox.GetLineText(0) + second;
                }
                else
                {
                    viewModel.StatusMessage = textBox.GetLineText(0) + textBox.GetLineText(1).Replace("\r", "");
                }

                viewModel.StatusMore = true;
            }
        }


        /// <summary>
        /// Opens EditContactRemark with the full status from viewModel.OriStatus, two false flags
        /// and the COMMON_EDIT string as its title, as a modal dialog.
        /// </summary>
        private void StatusMore_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EditContactRemark editContactRemark = new EditContactRemark(viewModel.OriStatus, false, false, Application.Current.Resources["COMMON_EDIT"].ToString());
            editContactRemark.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            editContactRemark.Owner = DialogUtil.FindOwnerWindow(this);
            editContactRemark.ShowDialog();
        }

        #endregion

        #region edit name
        /// <summary>
        /// Handles the PreviewTextInput event of the textBox control.
        /// 處理在名稱輸入框中輸入文字時的情況
        /// </summary>
        private void editDisplayNameBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Runs before the typed text is added. When the box already holds more than
            // DisplayNameLimit characters, the input is marked handled, the alert text is set and
            // the HideMsgEvent storyboard starts. The text is then reset to
            // viewModel.EditDisplayName.
            if ((sender as TextBox).Text.Length > viewModel.DisplayNameLimit)
            {
                e.Handled = true;
                viewModel.AlertMsg = Application.Current.Resources["FRIEND_REMIND"].ToString();
                ((Storyboard)FindResource("HideMsgEvent")).Begin();

                // The caret moves back one position from where it was, never below 0, after the
                // text is reset.
                int caretIndex = (sender as TextBox).SelectionStart;
                (sender as TextBox).Text = viewModel.EditDisplayName;
                (sender as TextBox).SelectionStart = caretIndex > 0 ? caretIndex - 1 : 0;
            }
        }
        #endregion

        #region thumb
        /// <summary>
        /// Handles the MouseLeftButtonDown event of the Image control.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the photo viewer only for an actual avatar. The path must be non-null, outside
            // ImageUtil.SystemImageDir, and either start with the file domain from ServerConstant
            // or exist on disk.
            if (viewModel.ThumbPath != null && !viewModel.ThumbPath.StartsWith(ImageUtil.SystemImageDir) &&
                (viewModel.ThumbPath.StartsWith(ServerConstant.GetFileS3Domain()) || File.Exists(viewModel.ThumbPath)))
            {
                Window window = new ThumbPhotoWindow(viewModel.ThumbPath, viewModel.contact.GetDisplayName());
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                window.Owner = DialogUtil.FindOwnerWindow(this);
                window.ShowDialog();
            }
        }
        #endregion



        #region ChatRoomSetting
        /// <summary>
        /// Gets or creates the chat room for the contact's account and opens its settings window.
        /// For a secret-base contact, selecting tab 1 is queued, so it runs after ShowWindow, which
        /// is called at once below.
        /// </summary>
        private void ChatRoomSetting_Click(object sender, RoutedEventArgs e)
        {
            ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(viewModel.contact.AccountName);
            ChatRoomSetting window = ChatRoomSetting.GetInstance(chatRoom);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (chatRoom.Contact.IsSecretBase())
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    window.MainTab.SelectedIndex = 1;
                }), 0);
            }
            window.ShowWindow();
        }
        #endregion


        #region Kick

        /// <summary>
        /// Red-line confirmation owned directly by this window. The message is the formatted prompt
        /// with the group name added in quotes. Confirming calls Kick.
        /// </summary>
        private void Kick_Click(object sender, RoutedEventArgs e)
        {
            CustomDialog dialog = new CustomDialog()
            {
                Title = viewModel.Group.GroupName,
                DialogMessage = string.Format(Application.Current.Resources["CHAT_GROUPROOM_SET_ADMIN_CONFIRM_2"].ToString(),
                                        viewModel.contact.GetDisplayName()) + "\"" + viewModel.Group.GroupName + "\"",
                Button1Label = Application.Current.Resources["PHONE_LINES_CANCEL"].ToString(),
                Button2Label = Application.Current.Resources["PHONE_LINES_CONFIRM"].ToString(),
                Button2Click = (obj, ee) =>
                {
                    Kick();
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.SetBtnStyle(CustomDialog.BtnColor.RedLine);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Sends KickFromChatroom with the group ID and account name. The progress dialog is opened
        /// after the call. Every callback queues its work through DispatcherUtil.BeginInvoke, so
        /// the close cannot run before ShowProgressDialog has finished. Status 1 reports the
        /// removal and closes the window, 31 shows the no-permission dialog, and any other status
        /// or an exception shows the service error.
        /// </summary>
        private void Kick()
        {
            AccountManager.GetInstance().KickFromChatroom(
                        (data) =>
                        {
                            InviteeData json = data as InviteeData;
                            int status = json.status;
                            if (status == 1)
                            {
                                // Send also reaches this window's own Receive, which closes the
                                // current instance when viewModel.AccountID equals the removed
                                // account.
                                WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                                {
                                    Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                                    Param = viewModel.contact
                                });
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    this.Close();
                                }), 0);
                            }
                            else if (status == 31)
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowNoPermissionDialog();
                                }), 0);
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowServiceErrorDialog();
                                }), 0);
                            }
                        },
                        (Exception) =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog();
                            }), 0);
                        },
                        DataManager.GetInstance().GetAccount(),
                        DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        viewModel.Group.ID, viewModel.contact.AccountName);

            ShowProgressDialog();
        }

        /// <summary>
        /// Modal single-button tip owned by this window, shown when a group action returns status
        /// 31.
        /// </summary>
        private void ShowNoPermissionDialog()
        {
            Window customDialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["CHAT_GAME_TIP_2"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["CHAT_ID_requestForass_msg"].ToString()
            };
            customDialog.Owner = this;
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Applies a mute change for the shown group, and ignores it when no group is loaded. A
        /// matching accountName sets Ban directly. An empty accountName with a list is a batch, and
        /// the shown contact is searched for in it. The work runs synchronously on the dispatcher
        /// through DispatcherUtil.Invoke, and exceptions are swallowed.
        /// </summary>
        private void OnChangeBanStatus(long groupId, string accountName, bool ban, List<Contact> contactList = null)
        {
            if (viewModel.Group == null) return;

            try
            {
                DispatcherUtil.Invoke(() =>
                {
                    if (viewModel.Group.ID == groupId)
                    {
                        if (viewModel.contact.AccountName == accountName)
                        {
                            viewModel.Ban = ban;
                        }
                        else if (accountName == "" && contactList != null)
                        {
                            foreach (var item in contactList)
                            {
                                if (viewModel.contact.AccountName == item.AccountName)
                                {
                                    viewModel.Ban = ban;
                                    break;
                                }
                            }
                            // The batch list passed in is cleared after the check, so the caller's
                            // list is empty afterwards.
                            contactList.Clear();
                        }
                    }
                });
            }
            catch
            {

            }
        }

        /// <summary>
        /// Acts only when the group and the contact both match. A pos at or above
        /// ConstantUtil.GROUP_ADMIN_POS sets Manager, and pos 11 also clears GroupFunc. A lower pos
        /// clears Manager. Either way the new position is stored on the contact, and exceptions are
        /// swallowed.
        /// </summary>
        private void OnChangeGroupPos(long groupId, string accountName, int pos, string account)
        {
            try
            {
                if (viewModel.Group != null && viewModel.Group.ID == groupId && viewModel.contact.AccountName == accountName)
                {
                    if (pos >= ConstantUtil.GROUP_ADMIN_POS)
                    {
                        viewModel.Manager = true;
                        if (pos == 11)
                        {
                            viewModel.GroupFunc = false; // FALSE代表不能加人,不存在或解散
                        }
                    }
                    else
                    {
                        viewModel.Manager = false;
                    }
                    viewModel.contact.Position = pos;
                }
            }
            catch (Exception)
            {

            }
        }

        // 此名單已達上限10人
        private void ShowFiendLimitDialog()
        {
            // Shown by HandleAddFriend for error code 802. It is a modal single-button tip owned
            // by this window.
            Window customDialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["CHAT_THEME_TIP_3"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["CHAT_OVERFRIEND_MAX"].ToString()
            };
            customDialog.Owner = this;
            customDialog.ShowDialog();
        }

        /// <summary>
        /// A non-empty context is shown in quotes in Sub2, exactly as given, while an empty one
        /// leaves Sub2 blank. Callers pass an error code or a literal text such as
        /// ADMINLOUNGE_MUTE_FAIL.
        /// </summary>
        private void ShowServiceErrorDialog(string context = "")
        {
            ServerErrorDialog window = new ServerErrorDialog(true);
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Sub2 = context == "" ? "" : ("\"" + context + "\"");
            window.Owner = this;
            window.ShowDialog();
        }

        /// <summary>
        /// Opens the progress window modelessly, so the calling code goes on. The reference is kept
        /// for CloseProgressDialog.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = this;
            progressDialog.Show();
        }

        /// <summary>
        /// Safe to reach from several result paths: after the first close the field is null and
        /// later calls do nothing.
        /// </summary>
        private void CloseProgressDialog()
        {
            if (progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }
        }

        /// <summary>
        /// Command callback for add-friend failures. An int parameter is an error code: 802 shows
        /// the list-limit dialog, and any other code shows the service error with the code. Any
        /// other parameter, including null, is taken as too many attempts. The captcha window is
        /// shown when Cef is initialized, otherwise the try-too-much message. Both paths run
        /// through DispatcherUtil.InvokeAsync.
        /// </summary>
        private void HandleAddFriend(object param)
        {
            if (param != null && param is int) // 處理error code
            {
                DispatcherUtil.InvokeAsync(new Action(() =>
                {
                    int errorCode = (int)param;

                    //此名單已達上限十人
                    if (errorCode == 802)
                    {
                        ShowFiendLimitDialog();
                    }
                    else
                    {
                        ShowServiceErrorDialog(errorCode.ToString());
                    }
                }));

            }
            else // 處理試用次數過多
            {
                DispatcherUtil.InvokeAsync(new Action(() =>
                {
                    if (DataManager.CefInialized)
                    {
                        ShowHCaptchaVerifyWindow();
                    }
                    else
                    {
                        ShowTryTooMuchDialog();
                    }

                }));
            }
        }

        /// <summary>
        /// Formats MIDI_TRYTOOMUCH with FEEDBACK_PIC_LIMIT_2 prefixed by an opening parenthesis. A
        /// missing resource makes ToString throw, and the catch swallows that, so no dialog
        /// appears.
        /// </summary>
        private void ShowTryTooMuchDialog()
        {

            try
            {
                string error = '(' + Application.Current.Resources["FEEDBACK_PIC_LIMIT_2"].ToString();

                Window dialog = new SingleCustomDialog()
                {
                    Title = Application.Current.Resources["CHAT_THEME_TIP_3"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = string.Format(Application.Current.Resources["MIDI_TRYTOOMUCH"].ToString(), error)
                };
                if (dialog != null)
                {
                    dialog.Owner = DialogUtil.FindOwnerWindow(this);
                    dialog.ShowDialog();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Modal captcha window centred on the screen. A non-empty HCaptchaResponse after it closes
        /// retries GoChat with that token. An empty response does nothing.
        /// </summary>
        private void ShowHCaptchaVerifyWindow()
        {
            VerifyWindow window = new VerifyWindow();

            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowDialog();

            if (window.HCaptchaResponse.Length > 0)
            {
                viewModel.GoChat(window.HCaptchaResponse);
            }
        }

        /// <summary>
        /// A left click on the remark opens the same editor as Remark_Click.
        /// </summary>
        private void Remark_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Remark_Click(null, null);
        }

        /// <summary>
        /// A right click opens a copy menu built on the spot. It copies contact.Remark, the full
        /// text, rather than viewModel.Remark, which Remark_SizeChanged may have trimmed.
        /// </summary>
        private void Remark_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ContextMenu menu = new ContextMenu();
            MenuItem item = new MenuItem();
            item.Header = Application.Current.Resources["COMMON_COPY"].ToString();
            item.Click += (sender1, e1) =>
            {
                Clipboard.SetDataObject(viewModel.contact.Remark);
            };
            menu.Items.Add(item);
            (sender as TextBlock).ContextMenu = menu;
            (sender as TextBlock).ContextMenu.IsOpen = true;
        }

        #region admin setting

        /// <summary>
        /// Toggles admin status, with target position 0 when the contact is currently a manager and
        /// 9 otherwise. ori_status keeps the old value, so every failure path (status other than 1,
        /// an unparsable reply, a request exception) can put viewModel.Manager back. On status 1
        /// the contact's position and Manager are set from the target. The change is then sent on
        /// through MqttEvent.DispatchChangeGroupPos, and the progress dialog closes.
        /// </summary>
        private void SetManager_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int position = viewModel.Manager ? 0 : 9;
            bool ori_status = viewModel.Manager;
            AccountManager.GetInstance().SetPosition(
                       (data) =>
                       {
                           JsonObject json = data as JsonObject;
                           try
                           {
                               // An absent or non-numeric status throws here and goes to the catch
                               // below, which treats it like a failure.
                               int status = int.Parse(json["status"].ToString());
                               if (status == 1)
                               {
                                   DispatcherUtil.Invoke(new Action(() =>
                                   {
                                       viewModel.contact.Position = position;
                                       if (position == 0)
                                       {
                                           viewModel.Manager = false;
                                       }
                                       else
                                       {
                                           viewModel.Manager = true;
                                       }
                                       DispatcherUtil.Invoke(new Action(() =>
                                       {
                                           MqttEvent.GetInstance().DispatchChangeGroupPos(viewModel.Group.ID, viewModel.contact.AccountName,
                                                    position, DataManager.GetInstance().GetAccount());
                                       }));
                                       CloseProgressDialog();
                                   }));
                               }
                               else
                               {
                                   DispatcherUtil.BeginInvoke(new Action(() =>
                                   {
                                       CloseProgressDialog();
                                       viewModel.Manager = ori_status;
                                       ShowServiceErrorDialog();
                                   }), 0);
                               }
                           }
                           catch (Exception)
                           {
                               DispatcherUtil.BeginInvoke(new Action(() =>
                               {
                                   CloseProgressDialog();
                                   viewModel.Manager = ori_status;
                                   ShowServiceErrorDialog();
                               }), 0);
                           }
                       },
                       (Exception) =>
                       {
                           DispatcherUtil.BeginInvoke(new Action(() =>
                           {
                               CloseProgressDialog();
                               viewModel.Manager = ori_status;
                               ShowServiceErrorDialog();
                           }), 0);
                       },
                       DataManager.GetInstance().GetAccountId(),
                       DataManager.GetInstance().GetSetting(SettingKeys.Token),
                       viewModel.Group.ID,
                       viewModel.contact.UserId,
                       position, false);

            // Flipped right after the request is sent, so the switch moves at once. The failure
            // callbacks restore ori_status.
            viewModel.Manager = !viewModel.Manager;
        }

        /// <summary>
        /// Toggles mute for one member. A muted member goes to ApproveGroupMemberToSpeak, any other
        /// to BanGroupMemberToSpeak. Both get a one-element JsonArray with the account and a flag
        /// that is true for GroupType 1. On status 1 the banned flag is updated in DataManager's
        /// group info and in the view model's group, MqttEvent and the messenger are told, and Ban
        /// is set on the dispatcher. Failures show the error dialog and log the status or message.
        /// </summary>
        private void Ban_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Captured before the request, so the log lines report the group the request was sent
            // for.
            long groupId = viewModel.Group.ID;

            JsonArray memberList = new JsonArray
            {
                viewModel.contact.AccountName
            };
            if (viewModel.Ban) //ban --> false
            {
                AccountManager.GetInstance().ApproveGroupMemberToSpeak(
                    (data) =>
                    {
                        JsonObject json = data as JsonObject;
                        try
                        {
                            int status = int.Parse(json["status"].ToString());
                            if (status == 1)
                            {
                                // These updates and notifications run on the callback's thread.
                                // Only the Ban change and the progress close are queued to the
                                // dispatcher.
                                DataManager.GetInstance().GetGroupInfo(viewModel.Group.ID).SetIsBanned(viewModel.contact.AccountName, false);
                                viewModel.Group.SetIsBanned(viewModel.contact.AccountName, false);
                                MqttEvent.GetInstance().DispatchChangeBanStatus(viewModel.Group.ID, viewModel.contact.AccountName, false);
                                WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                                {
                                    Type = AnonymousEditData.AnonymousDataFeebackType.BannedListChange
                                });
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    viewModel.Ban = false;
                                    CloseProgressDialog();
                                }), 0);
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowServiceErrorDialog("ADMINLOUNGE_UNMUTE_FAIL");

                                    LogUtil.GetInstance().Debug(typeof(EditContactWindow), string.Format("(Ban) unban group member to speak failed {0} groupId:{1} account:{2} ",
                                          status.ToString(), groupId.ToString(), viewModel.contact.AccountName));

                                }), 0);
                            }
                        }
                        catch (Exception err)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("ADMINLOUNGE_UNMUTE_FAIL");

                                LogUtil.GetInstance().Debug(typeof(EditContactWindow), string.Format("(Ban) unban group member to speak failed {0} groupId:{1} account:{2} ",
                                      err.Message, groupId.ToString(), viewModel.contact.AccountName));

                            }), 0);
                        }
                    },
                    (Exception) =>
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("ADMINLOUNGE_UNMUTE_FAIL");

                            LogUtil.GetInstance().Debug(typeof(EditContactWindow), string.Format("(Ban) unban group member to speak failed {0} groupId:{1} account:{2} ",
                                    Exception.Message, groupId.ToString(), viewModel.contact.AccountName));

                        }), 0);
                    },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    groupId,
                    memberList,
                    viewModel.Group.GroupType == 1);
            }
            else
            {
                AccountManager.GetInstance().BanGroupMemberToSpeak(
                    (data) =>
                    {
                        JsonObject json = data as JsonObject;
                        try
                        {
                            int status = int.Parse(json["status"].ToString());
                            if (status == 1)
                            {
                                DataManager.GetInstance().GetGroupInfo(viewModel.Group.ID).SetIsBanned(viewModel.contact.AccountName, true);
                                viewModel.Group.SetIsBanned(viewModel.contact.AccountName, true);
                                MqttEvent.GetInstance().DispatchChangeBanStatus(viewModel.Group.ID, viewModel.contact.AccountName, true);
                                WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                                {
                                    Type = AnonymousEditData.AnonymousDataFeebackType.BannedListChange
                                });
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    viewModel.Ban = true;
                                    CloseProgressDialog();
                                }), 0);
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowServiceErrorDialog("ADMINLOUNGE_MUTE_FAIL");

                                    LogUtil.GetInstance().Debug(typeof(EditContactWindow), string.Format("(Ban) ban group member to speak failed {0} groupId:{1} account:{2} ",
                                           status.ToString(), groupId.ToString(), viewModel.contact.AccountName));

                                }), 0);
                            }
                        }
                        catch (Exception err)
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("ADMINLOUNGE_MUTE_FAIL");

                                LogUtil.GetInstance().Debug(typeof(EditContactWindow), string.Format("(Ban) ban group member to speak failed {0} groupId:{1} account:{2} ",
                                       err.Message, groupId.ToString(), viewModel.contact.AccountName));

                            }), 0);
                        }
                    },
                    (Exception) =>
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("ADMINLOUNGE_MUTE_FAIL");

                            LogUtil.GetInstance().Debug(typeof(EditContactWindow), string.Format("(Ban) ban group member to speak failed {0} groupId:{1} account:{2} ",
                                     Exception.Message, groupId.ToString(), viewModel.contact.AccountName));

                        }), 0);
                    },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    groupId,
                    memberList,
                    viewModel.Group.GroupType == 1);
            }
            // Shown after either request is sent. The callbacks queue their close through
            // DispatcherUtil.BeginInvoke, so it runs after this line.
            ShowProgressDialog();
        }

        /// <summary>
        /// Keeps at most one JointGroupDialog. The first click creates it and queues Show, and
        /// later clicks activate the open one. The Closing handler sets the field to null, so the
        /// next click creates a new dialog.
        /// </summary>
        private void Joint_Group_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (jointGroupDialog == null)
            {
                jointGroupDialog = new JointGroupDialog(viewModel.contact.AccountName);
                jointGroupDialog.Closing += (object s, CancelEventArgs args) => jointGroupDialog = null;

                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    jointGroupDialog.Show();
                }), 0);
            }
            else
            {
                jointGroupDialog.Activate();
            }
        }

        /// <summary>
        /// Only the IllegalAlert identity shows the info dialog. Any other value marks the click
        /// handled and returns without a dialog.
        /// </summary>
        private void IdentityIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.IsTalleraOfficial != LorraRex.Util.ConstantUtil.IDENTITY_ICON.IllegalAlert)
            {
                e.Handled = true;
                return;
            }
            DispatcherUtil.Invoke(new Action(() =>
            {
                // Single-button notice with the cancel button hidden and the blue button style.
                var dialog = new CustomDialog()
                {
                    DialogMessage = Application.Current.Resources["CHAT_GROUPROOM_INFO_TIP"].ToString(),
                    Button2Label = Application.Current.Resources["PHONE_LINES_CONFIRM"].ToString(),
                    DialogTitle = Application.Current.Resources["CHAT_GAME_TIP_3"].ToString(),
                    CancelBtnVisibility = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                dialog.SetBtnStyle(CustomDialog.BtnColor.Blue);
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }));
        }

        #region removeMember
        /// <summary>
        /// Closes the window when a RemoveMember message carries a contact whose AccountName equals
        /// viewModel.AccountID. Other message types are ignored. A null or non-Contact Param throws
        /// on the comparison, and the catch swallows it.
        /// </summary>
        public void Receive(AnonymousEditData.AnonymousDataFeeback obj)
        {
            switch (obj.Type)
            {
                case AnonymousEditData.AnonymousDataFeebackType.RemoveMember:
                    try
                    {
                        var contact = obj.Param as Contact;
                        if (viewModel.AccountID == contact.AccountName)
                        {
                            CloseInstance();
                        }
                    }
                    catch (Exception)
                    {

                    }
                    break;

            }
        }

        /// <summary>
        /// Red-button confirmation for removing the member. When the group's MainChatroomId is 0,
        /// an extra kick tip naming the contact is the message; otherwise the message is empty.
        /// Confirming runs DoKickContact.
        /// </summary>
        private void RemoveMember_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CustomDialog dialog = new CustomDialog()
            {
                DialogTitle = String.Format(Application.Current.Resources["CHAT_GROUPROOM_SET_ADMIN_CONFIRM_2"].ToString(), viewModel.contact.GetDisplayName()
                ),
                DialogMessage = viewModel.Group.MainChatroomId == 0
                ? string.Format(Application.Current.Resources["CHAT_SUBGROUPROOM_KICK_TIP"].ToString(), viewModel.contact.GetDisplayName()) : "",
                Button1Label = Application.Current.Resources["PHONE_LINES_CANCEL"].ToString(),
                Button2Label = Application.Current.Resources["PHONE_LINES_CONFIRM"].ToString(),
                Button2Click = (obj, e1) =>
                {
                    DoKickContact();
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.SetBtnStyle(CustomDialog.BtnColor.Red);
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Opens the same remark editor as Remark_Click, as a modal dialog.
        /// </summary>
        private void Remark_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EditContactRemark dialog = new EditContactRemark(DataManager.GetInstance().GetContact(viewModel.SeedText, false));
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Queues the progress dialog before any request is sent, so it is ahead of any close
        /// queued by the result callbacks. Bot accounts go to KickBotFromChatroom and all others to
        /// KickFromChatroom.
        /// </summary>
        private void DoKickContact()
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                ShowProgressDialog();
            }), 0);

            if (viewModel.contact.IsBotAccount())
            {
                KickBotFromChatroom();
            }
            else
            {
                KickFromChatroom();
            }
        }

        /// <summary>
        /// Picks one of three requests by group kind. GroupType 1 uses AnonymousRoomKickMember with
        /// a List of the account. A positive MainChatroomId uses KickOutOfSubChatroom with a
        /// JsonArray and the ApiJwtTokenV4 setting. Any other group uses KickFromChatroom with the
        /// account name. All three map the result the same way: status 1 reports RemoveMember and
        /// closes, 31 shows no permission, and anything else or an exception shows the service
        /// error.
        /// </summary>
        private void KickFromChatroom()
        {
            if (viewModel.Group.GroupType == 1)
            {
                List<string> accountList = new List<string>();
                accountList.Add(viewModel.contact.AccountName);
                AccountManager.GetInstance().AnonymousRoomKickMember(
                   (data) =>
                   {
                       JsonObject json = data as JsonObject;
                       // The explicit int conversion of the JsonNode reads the numeric status from
                       // the reply.
                       var status = (int)json["status"];

                       if (status == 1)
                       {
                           WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                           {
                               Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                               Param = viewModel.contact
                           });
                           DispatcherUtil.BeginInvoke(new Action(() =>
                           {
                               CloseProgressDialog();
                               this.Close();
                           }), 0);
                       }
                       else if (status == 31)
                       {
                           DispatcherUtil.BeginInvoke(new Action(() =>
                           {
                               CloseProgressDialog();
                               ShowNoPermissionDialog();
                           }), 0);
                       }
                       else
                       {
                           DispatcherUtil.BeginInvoke(new Action(() =>
                           {
                               CloseProgressDialog();
                               ShowServiceErrorDialog();
                           }), 0);
                       }
                   },
                   (e) =>
                   {
                       LogUtil.GetInstance().Debug(typeof(AnonymousMemberList), e.Message);
                       DispatcherUtil.BeginInvoke(new Action(() =>
                       {
                           CloseProgressDialog();
                           ShowServiceErrorDialog();
                       }), 0);
                   },
                   DataManager.GetInstance().GetAccount(),
                   DataManager.GetInstance().GetSetting(SettingKeys.Token),
                   viewModel.Group.ID,
                   accountList
               );
            }
            else
            {
                if (viewModel.Group.MainChatroomId > 0)
                {
                    JsonArray accountList = new JsonArray
                    {
                        viewModel.contact.AccountName
                    };
                    AccountManager.GetInstance().KickOutOfSubChatroom(
                        (data) =>
                        {
                            JsonObject json = data as JsonObject;
                            var status = (int)json["status"];

                            if (status == 1)
                            {
                                WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                                {
                                    Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                                    Param = viewModel.contact
                                });

                                if (viewModel.Group.MainChatroomId == 0)
                                {
                                    DealWithSubGroup(viewModel.contact);
                                }

                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    this.Close();
                                }), 0);
                            }
                            else if (status == 31)
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowNoPermissionDialog();
                                }), 0);
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowServiceErrorDialog();
                                }), 0);
                            }
                        },
                        (e) =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog();
                            }), 0);
                        },

                        DataManager.GetInstance().GetAccount(),
                        DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4),
                        viewModel.Group.ID,
                        accountList
                    );
                }
                else
                {
                    AccountManager.GetInstance().KickFromChatroom(
                        (data) =>
                        {
                            InviteeData json = data as InviteeData;
                            int status = json.status;
                            if (status == 1)
                            {
                                WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                                {
                                    Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                                    Param = viewModel.contact
                                });
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    this.Close();
                                }), 0);
                            }
                            else if (status == 31)
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowNoPermissionDialog();
                                }), 0);
                            }
                            else
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    CloseProgressDialog();
                                    ShowServiceErrorDialog();
                                }), 0);
                            }
                        },
                        (e) =>
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog();
                            }), 0);
                        },
                        DataManager.GetInstance().GetAccount(),
                        DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        viewModel.Group.ID, viewModel.contact.AccountName);
                }
            }
        }

        /// <summary>
        /// Removes the contact from the cached member list of every sub chatroom of the current
        /// group. The IDs come from DBManager on the calling thread, and the rewrite then runs on a
        /// thread-pool thread. For each group the MemberList JSON is parsed, the first entry whose
        /// account key equals the AccountName is removed, and the text is stored back.
        /// </summary>
        private void DealWithSubGroup(Contact contact)
        {
            // to sub groups
            List<long> subgroupIdList = DBManager.GetInstance().GetSubChatroomIdByMainGroupId(viewModel.Group.ID);
            // A failure for one sub chatroom is swallowed, and the loop goes on to the next ID.
            ThreadPool.QueueUserWorkItem(o =>
            {
                foreach (long id in subgroupIdList)
                {
                    try
                    {
                        GroupInfo subGroupInfo = DataManager.GetInstance().GetGroupInfo(id);
                        JsonArray temp = CommonUtil.GetJArray(subGroupInfo.MemberList);
                        for (int j = 0; j < temp.Count; j++)
                        {
                            JsonObject json = temp[j] as JsonObject;
                            string acc = json[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString();
                            if (acc.Equals(contact.AccountName))
                            {
                                temp.RemoveAt(j);
                                break;
                            }
                        }
                        subGroupInfo.MemberList = temp.ToString();
                    }
                    catch
                    {

                    }
                }
            });
        }

        /// <summary>
        /// For a GroupType 1 group, no bot request is sent: the queued callback closes the progress
        /// dialog and shows the service error. Otherwise the account name without its first
        /// character is sent, so x123 is sent as 123. Status 1 reports RemoveMember and closes only
        /// the progress dialog. The window closes only if its own Receive matches the account.
        /// </summary>
        private void KickBotFromChatroom()
        {
            if (viewModel.Group.GroupType == 1)
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog();
                }), 0);
                return;
            }

            AccountManager.GetInstance().KickBotFromChatroom(
                (data) =>
                {
                    JsonObject json = data as JsonObject;
                    // The status is parsed from its text form, so a number or a numeric string
                    // both work. An exception from this line is not caught inside the callback.
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        WeakReferenceMessenger.Default.Send(new AnonymousEditData.AnonymousDataFeeback()
                        {
                            Type = AnonymousEditData.AnonymousDataFeebackType.RemoveMember,
                            Param = viewModel.contact
                        });
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                        }), 0);
                    }
                    else if (status == 31)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowNoPermissionDialog();
                        }), 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog();
                        }), 0);
                    }
                },
                (e) =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog();
                    }), 0);
                },
               DataManager.GetInstance().GetAccount(),
               DataManager.GetInstance().GetSetting(SettingKeys.Token),
               viewModel.Group.ID,
               viewModel.contact.AccountName.Substring(1));
        }

        #endregion

        #region share

        /// <summary>
        /// Queues ShareContact_Click after the mouse event has been handled.
        /// </summary>
        private void ShareContact_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                ShareContact_Click(null, null);
            }), 0);
        }

        /// <summary>
        /// banList starts empty and is given to ForwardContactDialog. It is read after the modal
        /// dialog closes, so any entries the dialog added are reported. A non-empty list shows a
        /// notice with the count. Its Button1 stays open (Button1Close is false) and opens
        /// BanGroupListWindow with the list.
        /// </summary>
        private void ShareContact_Click(object sender, RoutedEventArgs e)
        {
            List<CompoundContact> banList = new List<CompoundContact>();
            ForwardContactDialog ForwardWindow = new ForwardContactDialog(viewModel.contact.AccountName, banList, typeof(EditContactWindow));
            ForwardWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ForwardWindow.Owner = DialogUtil.FindOwnerWindow(this);
            ForwardWindow.ShowDialog();

            if (banList != null && banList.Count > 0)
            {
                CustomDialog dialog = new CustomDialog()
                {
                    Title = Application.Current.Resources["CHAT_THEME_TIP_3"].ToString(),
                    DialogMessage = string.Format(Application.Current.Resources["MIDI_TRYTOOMUCH_CONTENT"].ToString(), banList.Count),
                    Button1Label = Application.Current.Resources["PHONE_LINES_CONFIRM"].ToString(),
                    Button2Label = Application.Current.Resources["CHAT_GROUPROOM_SET_ADMIN_CONFIRM_1"].ToString(),
                    Button1Close = false,
                    Button1Click = (obj, ex) =>
                    {
                        BanGroupListWindow banGroupListWindow = new BanGroupListWindow(banList);
                        banGroupListWindow.Owner = DialogUtil.FindOwnerWindow(this);
                        banGroupListWindow.ShowDialog();
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
        }
        #endregion

        #region EditDisplayName
        /// <summary>
        /// Opens the display-name editor for the shown account as a modal, fixed-size dialog.
        /// </summary>
        private void EditDisplayName_Click(object sender, RoutedEventArgs e)
        {
            EditContactName dialog = new EditContactName(viewModel.contact.AccountName);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }
        #endregion

        #endregion

        #endregion
    }
}
