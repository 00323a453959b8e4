/*
 * Code-behind for a window that either creates a new tag or edits an existing one, depending on
 * which constructor is used. Contact clicks toggle IsSelected and keep
 * viewModel.SelectedContactList in step, and entries with ContactType 3 stand for tags whose
 * members are matched to ContactList by UserName (type 1) or UserId (type 2). Creating sends a
 * CreateTag message through WeakReferenceMessenger, while editing calls viewModel.CreateTag(false)
 * directly. Both constructors register for CreateTagWindowAction messages and the MQTT tag event,
 * and OnClosed removes both. A tag's members can also be picked in a popup: Select_Click fills
 * NowTagContactList, TagSelectOK_Click merges it, and Popup_Closed discards it when not confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Resx = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    public partial class CreateTagWindow : Window, IRecipient<CreateTagWindowAction>
    {
        /// <summary>
        /// Length cap for the tag name box, enforced in editDisplayNameBox_PreviewTextInput.
        /// </summary>
        public const int TagLimit = 30;
        private CreateTagWindowViewModel viewModel;
        private TagData Tag = null; //null為create,not null為edit
        private PropertyGroupDescription contactDescription = new PropertyGroupDescription(Resx.Contact);

        /// <summary>
        /// Set by TagSelectOK_Click so that Popup_Closed keeps the popup's member flags instead of
        /// resetting them.
        /// </summary>
        private bool DoSelectTag = false;
        /// <summary>
        /// Guards SelectAll_MouseLeftButtonDown against reentry while it is looping over the popup
        /// list.
        /// </summary>
        private bool IsBusy = false;

        //create
        public CreateTagWindow(Contact contact = null, GroupInfo groupInfo = null, bool ChatroomSetting = false)
        {
            InitializeComponent();
            viewModel = new CreateTagWindowViewModel(contact, groupInfo, ChatroomSetting);
            this.DataContext = viewModel;
            // The action button label comes from the application resources, so create and edit
            // mode show different text.
            viewModel.BtnText = Application.Current.Resources[Resx.Create_Tag].ToString();

            // Registration lets Receive get CreateTagFail replies, and it must be undone in
            // OnClosed.
            WeakReferenceMessenger.Default.Register<CreateTagWindowAction>(this);
            // The MQTT singleton keeps a reference to this window until the handler is removed in
            // OnClosed.
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += OnCreateTagOrRefreshTag;
        }

        //update tag
        public CreateTagWindow(TagData tagData)
        {
            InitializeComponent();
            viewModel = new CreateTagWindowViewModel(tagData);
            this.DataContext = viewModel;
            Tag = tagData;
            viewModel.TagName = tagData.TagName;
            // The name is copied into the view model so the name box starts with the current tag
            // name.
            viewModel.BtnText = Application.Current.Resources[Resx.Edit_Completed].ToString();

            WeakReferenceMessenger.Default.Register<CreateTagWindowAction>(this);
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag += OnCreateTagOrRefreshTag;
        }

        public void Receive(CreateTagWindowAction obj)
        {
            // Only CreateTagFail is handled, and any other action type is ignored.
            switch (obj.Type)
            {
                case CreateTagWindowActionType.CreateTagFail:
                    // The error dialog is queued through DispatcherUtil instead of being opened
                    // inside the message send.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog();
                    });
                    break;
            }
        }

        private void ShowServiceErrorDialog()
        {
            // ShowDialog blocks until the dialog closes, and Owner centers it over the window that
            // DialogUtil finds.
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            dialog.ShowDialog();
        }

        private void ShowAtLeastOneMemberDialog()
        {
            Window dialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources[Resx.QuickMessage].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[Resx.AtLeastOneMemberSelected].ToString(),
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            dialog.ShowDialog();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the view model and removes both subscriptions so that no message or MQTT
            // event reaches a closed window.
            viewModel.Dispose();
            WeakReferenceMessenger.Default.Unregister<CreateTagWindowAction>(this);
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= OnCreateTagOrRefreshTag;
            base.OnClosed(e);
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            // A null Tag means create mode and a non-null Tag means edit mode.
            if (Tag == null)
            {//create
                //防呆
                if (viewModel.TagName.Length == 0)
                {
                    editDisplayNameBorder.BorderBrush = Brushes.Red;
                }
                else if (viewModel.SelectedContactList.Count == 0)
                {
                    listTagContact.BorderBrush = Brushes.Red;
                    ShowAtLeastOneMemberDialog();
                }
                else
                {
                    // Each selected contact is logged with its display name, user name and status.
                    foreach (TagContactData contact in viewModel.SelectedContactList)
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), contact.DisplayName + Resx.LogSeparationCharacter + contact.UserName + Resx.LogSeparationCharacter + contact.Status);
                    }

                    // The create request goes out as a message. A failure comes back as
                    // CreateTagFail, which Receive handles.
                    WeakReferenceMessenger.Default.Send(new CreateTagWindowAction()
                    {
                        Type = CreateTagWindowActionType.CreateTag
                    });
                }
            }
            else
            {//update
                //防呆
                if (viewModel.TagName.Length == 0)
                {
                    editDisplayNameBorder.BorderBrush = Brushes.Red;
                }
                else
                    viewModel.CreateTag(false);
            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any exception in this handler, such as a null from a sender that is not a Grid,
                // is logged and swallowed in the catch.
                TagContactData M = (sender as Grid).DataContext as TagContactData;

                M.IsSelected = !M.IsSelected;

                if (M.IsSelected)//勾選
                {
                    // Selecting a type-3 entry loads that tag's members from the database and
                    // selects every unselected matching contact. The type-3 entry itself is not
                    // added to SelectedContactList.
                    if (M.ContactType == 3)//勾選mtrc
                    {
                        List<TagContactData> tagContactDatas = DBManager.GetInstance().GetTagContactInfo(M.TagId);
                        foreach (TagContactData tagContactData in tagContactDatas)
                        {
                            foreach (TagContactData contactData in viewModel.ContactList)
                            {
                                // Example: a member with UserName "a" selects a type-1 contact
                                // whose UserName is "a", and a type-2 contact matches on UserId
                                // instead. Contacts that are already selected are skipped, so none
                                // is added twice.
                                if (((contactData.ContactType == 1 && contactData.UserName.Equals(tagContactData.UserName))
                                  || (contactData.ContactType == 2 && contactData.UserId == tagContactData.UserId)) && !contactData.IsSelected)
                                {
                                    contactData.IsSelected = true;
                                    viewModel.SelectedContactList.Add(contactData);
                                }
                            }
                        }
                    }
                    else
                    {
                        viewModel.SelectedContactList.Add(M);
                    }
                }
                else
                    viewModel.SelectedContactList.Remove(M);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "Contact_MouseLeftButtonDown " + ex.Message);
            }
        }

        public void Dispose()
        {
            WeakReferenceMessenger.Default.Unregister<CreateTagWindowAction>(this);
            MqttEvent.GetInstance().OnCreateTagOrRefreshTag -= OnCreateTagOrRefreshTag;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape first clears SearchText when a focused text box has text, and it closes the
            // window only when there is nothing to clear.
            if (e.Key == Key.Escape)
            {
                IInputElement focusItem = FocusManager.GetFocusedElement(this);
                if (focusItem != null && focusItem.IsKeyboardFocused && focusItem is TextBox focusTextBox && focusTextBox.Text != "")
                {
                    viewModel.SearchText = "";
                }
                else
                {
                    btnClose_Click(sender, e);
                }
            }
            else if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))//判斷是不是有按control
            {
                // Ctrl+W closes the window whatever the focus is.
                if (e.Key == Key.W)
                {
                    // 按下 Ctrl + W
                    btnClose_Click(null, null);
                }
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Clicking the image deselects the contact and drops it from the selected list,
                // and exceptions are logged.
                TagContactData M = (sender as Image).DataContext as TagContactData;

                M.IsSelected = false;
                viewModel.SelectedContactList.Remove(M);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "ContactImage_MouseLeftButtonDown " + ex.Message);
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove is only called for the left button, and any exception it throws is
                // ignored.
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void CancelSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.TagName = "";
        }

        private void CancelSearchMember_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.SearchText = "";
        }

        private void editDisplayNameBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // PreviewTextInput runs before the typed text is inserted, so the check uses the
            // current length. Example: with 31 characters already present, the input is blocked
            // and the alert storyboard plays.
            if ((sender as TextBox).Text.Length > TagLimit)
            {
                e.Handled = true;
                viewModel.AlertMsg = Application.Current.Resources[Resx.Tag_Text_Limit].ToString();
                (FindResource("AlertBox") as Storyboard).Begin();
                // The text is restored from viewModel.TagName, and the caret moves back one place,
                // stopping at 0.
                int cp = (sender as TextBox).SelectionStart;
                (sender as TextBox).Text = viewModel.TagName;
                (sender as TextBox).SelectionStart = cp > 0 ? cp - 1 : 0;
            }
        }

        private void OnCreateTagOrRefreshTag(MqttEvent.MqttEventFrom from, TagData tagData)
        {
            // Any MQTT create or refresh tag event closes the window, whatever its source or tag
            // data.
            DispatcherUtil.BeginInvoke(() =>
            {
                Close();
            });
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            TagContactData M = (sender as Button).DataContext as TagContactData;

            // A type-3 entry opens the member popup only when SetTagContactList returns true, and
            // other entries toggle directly.
            if (M.ContactType == 3)
            {
                if (viewModel.SetTagContactList(M))
                {
                    this.PopupOpenTag.IsOpen = true;
                }
            }
            else
            {
                M.IsSelected = !M.IsSelected;

                if (M.IsSelected)
                {
                    viewModel.SelectedContactList.Add(M);
                }
                else
                {
                    viewModel.SelectedContactList.Remove(M);
                }
            }
        }

        private void ClosePopup_Click(object sender, RoutedEventArgs e)
        {
            this.PopupOpenTag.IsOpen = false;
        }

        private void SelectAll_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A second call while IsBusy is set returns at once, and the finally block always
                // clears the flag.
                if (this.IsBusy)
                {
                    return;
                }
                else
                {
                    this.IsBusy = true;
                }

                // IsSelectAll flips even when there is no popup list, and the method then returns
                // early.
                viewModel.IsSelectAll = !viewModel.IsSelectAll;

                if (viewModel.NowTagContactList == null)
                {
                    this.IsBusy = false;
                    return;
                }

                // Every popup member takes the new IsSelectAll value.
                if (viewModel.IsSelectAll == false)
                {
                    foreach (TagContactData tagContact in viewModel.NowTagContactList)
                    {
                        tagContact.IsSelected = false;
                    }
                }
                else
                {
                    foreach (TagContactData tagContact in viewModel.NowTagContactList)
                    {
                        tagContact.IsSelected = true;
                    }
                }
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        private void TagContact_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TagContactData M = (sender as Grid).DataContext as TagContactData;

            M.IsSelected = !M.IsSelected;
            // Select-all turns on only when this click selects the last unselected member.
            // Example: with 2 of 3 selected, selecting the third sets it to true, while any
            // deselect sets it to false.
            if (M.IsSelected && viewModel.NowTagContactList.Where(x => x.IsSelected == true).Count() == viewModel.NowTagContactList.Count)
            {
                viewModel.IsSelectAll = true;
            }
            else
            {
                viewModel.IsSelectAll = false;
            }
        }

        private void TagSelectOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each popup member is compared against each contact using the same UserName or
                // UserId rule as above.
                foreach (TagContactData tagContact in viewModel.NowTagContactList)
                {
                    foreach (TagContactData contactData in viewModel.ContactList)
                    {
                        if (((contactData.ContactType == 1) && contactData.UserName.Equals(tagContact.UserName))
                          || ((contactData.ContactType == 2) && contactData.UserId == tagContact.UserId))
                        {
                            // The contact list follows the popup choice. A newly checked member is
                            // added, a newly unchecked one is removed, and unchanged ones are left
                            // alone.
                            if (!contactData.IsSelected && tagContact.IsSelected)
                            {
                                contactData.IsSelected = true;
                                viewModel.SelectedContactList.Add(contactData);
                            }
                            else if (contactData.IsSelected && !tagContact.IsSelected)
                            {
                                contactData.IsSelected = false;
                                viewModel.SelectedContactList.Remove(contactData);
                            }
                        }
                    }
                }

                // With false, ResetTagContactSelect leaves NowTagContactList and its flags
                // untouched.
                ResetTagContactSelect(false);
                // DoSelectTag must be set before IsOpen is set to false, because closing raises
                // Popup_Closed, which checks it.
                DoSelectTag = true;
                PopupOpenTag.IsOpen = false;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(this.GetType(), "TagSelectOK_Click " + ex.Message);
            }
        }

        private void Popup_Closed(object sender, EventArgs e)
        {
            // A popup closed without confirming has its member flags cleared and its list dropped.
            if (!DoSelectTag)
            {
                ResetTagContactSelect(true);
                DoSelectTag = false;
            }
        }

        private void ResetTagContactSelect(bool reset = true)
        {
            // Nothing happens when there is no popup list or when reset is false.
            if (viewModel.NowTagContactList != null & reset)
            {
                foreach (TagContactData tagContact in viewModel.NowTagContactList)
                {
                    tagContact.IsSelected = false;
                }

                // Dropping the list also makes SelectAll_MouseLeftButtonDown return early until a
                // new list is set.
                viewModel.NowTagContactList = null;
            }
        }
    }
}
